using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AbuseIPDBApi;
using Xunit;

// The component's settings are static and its cache is process-wide, so the tests run one at a
// time and each uses addresses that no other test uses.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AbuseIPDBComponent.Tests
{
    public class AbuseIPDBRestClientTests : IDisposable
    {
        private readonly AbuseIPDBRestClient _client = new AbuseIPDBRestClient();
        private readonly ApiServer _api;

        public AbuseIPDBRestClientTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _api = new ApiServer($"http://127.0.0.1:{port}/", "test-key");
            _api.Start();
            Environment.SetEnvironmentVariable("ABUSEIPDB_API_URL", $"http://127.0.0.1:{port}/api/v2");
            _client.SetApiKey("test-key");
            _client.SetTimeOut("100000");
            _client.SetMaxConfidenceScore("50");
            _client.SetMaxAgeInDays("30");
        }

        public void Dispose()
        {
            _api.Stop();
        }

        private void Reported(string ipAddress, int count, int daysAgo = 0)
        {
            lock (_api.Reports)
            {
                for (int i = 0; i < count; i++)
                {
                    _api.Reports.Add(new Report { IpAddress = ipAddress, Time = DateTime.UtcNow.AddDays(-daysAgo), Categories = "18" });
                }
            }
        }

        private static string Failure(Action call)
        {
            return Assert.Throws<Exception>(call).Message;
        }

        [Fact]
        public void VersionNamesTheAssemblyAndItsVersion()
        {
            Assert.Equal("AbuseIPDBComponent " + typeof(AbuseIPDBRestClient).Assembly.GetName().Version, _client.version());
        }

        [Fact]
        public void TextThatIsNoAddressIsRefused()
        {
            Assert.Equal("Invalid IP address", Failure(() => _client.GetConfidenceScore("203.0.113.300")));
        }

        [Fact]
        public void PrivateAddressesAreNotChecked()
        {
            Assert.Equal("Private IP address", Failure(() => _client.GetConfidenceScore("172.31.255.1")));
            Assert.Equal("Private IP address", Failure(() => _client.BlockEndpoint("fd12:3456::1")));
            Reported("172.32.0.1", 1);
            Assert.Equal(25, _client.GetConfidenceScore("172.32.0.1"));
        }

        [Fact]
        public void CheckReturnsTheScoreAndCachesIt()
        {
            Reported("203.0.113.1", 2);
            Assert.Equal(50, _client.GetConfidenceScore("203.0.113.1"));
            Reported("203.0.113.1", 1);
            Assert.Equal(50, _client.GetConfidenceScore("203.0.113.1"));
        }

        [Fact]
        public void FailedCheckThrowsAndIsNotCached()
        {
            Reported("203.0.113.2", 2);
            _client.SetApiKey("wrong-key");
            Assert.Equal("401 - Unauthorized", Failure(() => _client.GetConfidenceScore("203.0.113.2")));
            Assert.Equal("401 - Unauthorized", Failure(() => _client.GetConfidenceScore("203.0.113.2")));
            _client.SetApiKey("test-key");
            Assert.Equal(50, _client.GetConfidenceScore("203.0.113.2"));
        }

        [Fact]
        public void CheckWithNoAnswerTimesOut()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                Environment.SetEnvironmentVariable("ABUSEIPDB_API_URL", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/v2");
                _client.SetTimeOut("500");
                Assert.Equal("Request TimedOut", Failure(() => _client.GetConfidenceScore("203.0.113.3")));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void BlockAtOrAboveTheLimit()
        {
            Reported("203.0.113.4", 2);
            Reported("203.0.113.5", 1);
            Reported("203.0.113.6", 4);
            Assert.True(_client.BlockEndpoint("203.0.113.4"));
            Assert.False(_client.BlockEndpoint("203.0.113.5"));
            _client.SetMaxConfidenceScore("150");
            Assert.False(_client.BlockEndpoint("203.0.113.4"));
            Assert.True(_client.BlockEndpoint("203.0.113.6"));
            _client.SetMaxConfidenceScore("no number");
            Assert.False(_client.BlockEndpoint("203.0.113.4"));
        }

        [Fact]
        public void MaxAgeInDaysBoundsTheReportsThatCount()
        {
            Reported("203.0.113.7", 1, 40);
            Reported("203.0.113.8", 1, 40);
            Assert.Equal(0, _client.GetConfidenceScore("203.0.113.7"));
            _client.SetMaxAgeInDays("400");
            Assert.Equal(25, _client.GetConfidenceScore("203.0.113.8"));
        }

        [Fact]
        public void ReportSendsDistinctSortedCategories()
        {
            Assert.True(_client.ReportEndpoint("203.0.113.9", " 22, 18,22 ,", "brute force"));
            Report report = _api.Reports.Single();
            Assert.Equal(new[] { "203.0.113.9", "18,22", "brute force" }, new[] { report.IpAddress, report.Categories, report.Comment });
        }

        [Fact]
        public void ReportRefusesBadCategories()
        {
            Assert.Equal("Category is required", Failure(() => _client.ReportEndpoint("203.0.113.20", "", "comment")));
            Assert.Equal("Only Numerical Categories Accepted", Failure(() => _client.ReportEndpoint("203.0.113.20", "18, ssh", "comment")));
            string thirty = string.Join(",", Enumerable.Range(1, 30));
            Assert.Equal("Too Many Categories", Failure(() => _client.ReportEndpoint("203.0.113.20", thirty, "comment")));
            Assert.Equal("422 - Unprocessable Entity", Failure(() => _client.ReportEndpoint("203.0.113.20", "99", "comment")));
            Assert.Empty(_api.Reports);
        }

        [Fact]
        public void DependenciesLoadFromTheEmbeddedResources()
        {
            Reported("203.0.113.10", 1);
            Assert.Equal(25, _client.GetConfidenceScore("203.0.113.10"));
            foreach (string name in new[] { "RestSharp", "Newtonsoft.Json", "IPAddressRange" })
            {
                Assembly dependency = AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == name);
                Assert.Equal(string.Empty, dependency.Location);
            }
        }
    }
}
