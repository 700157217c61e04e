using System;
using Xunit;

// The component's settings are static and its cache is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AbuseIPDBComponent.Tests
{
    public class AbuseIPDBRestClientTests
    {
        private readonly AbuseIPDBRestClient _client = new AbuseIPDBRestClient();

        public AbuseIPDBRestClientTests()
        {
            _client.SetApiKey("test-key");
        }

        [Fact]
        public void VersionNamesTheAssemblyAndItsVersion()
        {
            Assert.Equal("AbuseIPDBComponent " + typeof(AbuseIPDBRestClient).Assembly.GetName().Version, _client.version());
        }

        [Fact]
        public void TextThatIsNoAddressIsRefused()
        {
            Assert.Equal("Invalid IP address", Assert.Throws<Exception>(() => _client.GetConfidenceScore("203.0.113.300")).Message);
        }

        [Fact]
        public void PrivateAddressesAreNotChecked()
        {
            Assert.Equal("Private IP address", Assert.Throws<Exception>(() => _client.GetConfidenceScore("172.31.255.1")).Message);
            Assert.Equal("Private IP address", Assert.Throws<Exception>(() => _client.BlockEndpoint("fd12:3456::1")).Message);
        }

        [Fact]
        public void ReportNeedsNumericalCategories()
        {
            Assert.Equal("Category is required", Assert.Throws<Exception>(() => _client.ReportEndpoint("203.0.113.20", "", "comment")).Message);
            Assert.Equal("Only Numerical Categories Accepted", Assert.Throws<Exception>(() => _client.ReportEndpoint("203.0.113.20", "18, ssh", "comment")).Message);
        }
    }
}
