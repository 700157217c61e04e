/*
 * Checks and reports IP addresses against the AbuseIPDB v2 REST API for COM-visible callers. The
 * settings are held in static fields: the API key, timeout, score threshold and age window. A
 * value set through any instance therefore applies to every instance, and SetApiKey must run first
 * or both request methods throw. GetConfidenceScore validates the address and rejects private
 * ranges via IsPrivateIpAddress. It serves repeat lookups from the process-wide MemoryCache for 30
 * seconds and otherwise calls the check endpoint, and BlockEndpoint compares that score with the
 * threshold. ReportEndpoint normalises a category list and posts it to the report endpoint, and
 * every failure surfaces as a plain Exception carrying a message.
 */
using System;
using RestSharp;
using Newtonsoft.Json;
using System.Net.Sockets;
using System.Net;
using NetTools;
using System.Linq;
using System.Runtime.Caching;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AbuseIPDBComponent
{
    /// <summary>
    /// AutoDispatch exposes the public methods to COM clients through late binding only; the
    /// setters accept strings and parse them themselves.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class AbuseIPDBRestClient
    {
        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so CacheGet and CachePut prefix
        /// every key with the assembly name.
        /// </summary>
        protected MemoryCache _cache = MemoryCache.Default;
        /// <summary>
        /// One key for all instances; empty means unset, and both request methods throw until
        /// SetApiKey stores a non-empty value.
        /// </summary>
        private static string _apikey = String.Empty;
        /// <summary>
        /// Threshold used by BlockEndpoint; SetMaxConfidenceScore keeps it within 0 to 100.
        /// </summary>
        private static int _maxScore = 50;
        /// <summary>
        /// Sent as maxAgeInDays on check requests; kept within 1 to 365.
        /// </summary>
        private static int _maxDays = 30;
        /// <summary>
        /// Milliseconds, kept within 0 to 100000; the read/write timeout of each request is three
        /// times this value.
        /// </summary>
        private static int _requestTimeout = 100000;
        /// <summary>
        /// Evaluated once per process and used as the cache key prefix.
        /// </summary>
        private static readonly string _assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        public AbuseIPDBRestClient()
        { }

        public string version()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Returns the assembly name, a space and its version; a null Version leaves just the
            // name and a trailing space.
            return $"{assembly.GetName().Name} {assembly.GetName().Version?.ToString()}";
        }

        public void SetApiKey(string key)
        {
            // Null or empty keys are ignored, leaving any earlier key in place.
            if (!String.IsNullOrEmpty(key))
            {
                _apikey = key;
            }
        }

        public void SetTimeOut(string value)
        {
            int intVal;
            if (int.TryParse(value, out intVal))
            {
                // Unparsable text leaves the old value; numbers are clamped, so "250000" becomes
                // 100000 and "-5" becomes 0.
                _requestTimeout = intVal > 100000 ? 100000 : (intVal < 0 ? 0 : intVal);
            }
        }

        public void SetMaxConfidenceScore(string value)
        {
            int intVal;
            if(int.TryParse(value, out intVal))
            {
                // Clamped to 0..100, so "120" gives 100 and "-1" gives 0.
                _maxScore = intVal > 100 ? 100 : (intVal < 0 ? 0 : intVal);
            }
        }

        public void SetMaxAgeInDays(string value)
        {
            int intVal;
            if (int.TryParse(value, out intVal))
            {
                // Clamped to 1..365, so "0" becomes 1 and "400" becomes 365.
                _maxDays = intVal > 365 ? 365 : (intVal < 1 ? 1 : intVal);
            }
        }

        /// <summary>
        /// The environment variable ABUSEIPDB_API_URL, read on every request, replaces the API's
        /// base address when it is set.
        /// </summary>
        static string ApiUrl(string endpoint)
        {
            // For example, with the variable unset, ApiUrl("report") gives the default base
            // followed by "/report".
            return $"{Environment.GetEnvironmentVariable("ABUSEIPDB_API_URL") ?? "https://api.abuseipdb.com/api/v2"}/{endpoint}";
        }

        static string ConvertStringArrayToStringJoin(string[] array)
        {
            // Produces the comma-separated form sent to the report endpoint, e.g. {"18","3"}
            // becomes "18,3".
            return string.Join(",", array);
        }

        public bool ReportEndpoint(string ipAddress, string categories, string comment)
        {
            bool returnstatus = false;
            // Only an empty string is rejected here; a value such as ", ," passes this check and
            // yields no categories after the split below.
            if (categories.Length == 0)
            {
                throw new Exception("Category is required");
            }

            // Split and trim categories, filter null and empty categories
            string[] strCategories = categories.Split(',').Select(tag => tag.Trim()).Where(tag => !string.IsNullOrEmpty(tag)).ToArray();

            // Validate that all categories are integers
            if (!strCategories.All(x => Int32.TryParse(x, out _)))
            {
                throw new Exception("Only Numerical Categories Accepted");
            }
            
            //filter distinct values and add to an array
            string[] categoriesArray = strCategories.Distinct().ToArray();
            // Distinct then sort: " 18, 3,,18" becomes {"18","3"}; the values sort as text, so
            // "18" precedes "3".
            Array.Sort(categoriesArray);

            // The key check comes after category validation, so bad categories are reported even
            // when no key is set.
            if (String.IsNullOrEmpty(_apikey))
            {
                throw new Exception("First initialize ApiKey\r\nSetApiKey(\"YOUR_API_KEY\")");
            }

            // At most 29 distinct categories are accepted.
            if (categoriesArray.Count() >= 30)
            {
                throw new Exception("Too Many Categories");
            }

            IPAddress ip;
            if (IPAddress.TryParse(ipAddress, out ip))
            {
                // Loopback, private and link-local addresses are refused before any network call.
                if (!IsPrivateIpAddress(ip))
                {
                    // This assignment sets the protocols for every connection in the process, not
                    // just this request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var client = new RestClient(ApiUrl("report"));
                    // ReadWriteTimeout is three times Timeout, e.g. 300000 ms with the default
                    // 100000.
                    var request = new RestRequest(Method.POST)
                    {
                        Timeout = _requestTimeout,
                        ReadWriteTimeout = _requestTimeout * 3
                    };

                    request.AddHeader("Key", _apikey);
                    request.AddHeader("Accept", "application/json");
                    request.AddParameter("ip", ip);
                    request.AddParameter("categories", ConvertStringArrayToStringJoin(categoriesArray));
                    request.AddParameter("comment", comment);
                    // The outcome is read from StatusCode and ResponseStatus below and turned into
                    // a return value or an exception.
                    IRestResponse response = client.Execute(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        try
                        {
                            dynamic jsonResponse = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                            // Returns true when data.abuseConfidenceScore in the response converts
                            // to a value of at least zero.
                            returnstatus = (Convert.ToInt32(jsonResponse.data.abuseConfidenceScore) >= 0);
                        }
                        catch (JsonException ep)
                        {
                            // Only the parser's message is kept; the original exception type and
                            // stack are not carried over.
                            throw new Exception(ep.Message);
                        }
                    }
                    else if (response.ResponseStatus == ResponseStatus.TimedOut)
                    {
                        throw new Exception(string.Format("Request {0}", ResponseStatus.TimedOut));
                    }
                    else
                    {
                        throw new Exception(string.Format("{0}{1}",
                                                            (int)response.StatusCode,
                                                            string.IsNullOrEmpty(response.StatusDescription)
                                                              ? string.Empty
                                                              : string.Format(" - {0}", response.StatusDescription)
                                                          )
                                            );
                    }
                }
                else
                {
                    throw new Exception("Private IP address");
                }
            }
            else
            {
                throw new Exception("Invalid IP address");
            }
            return returnstatus;
        }

        public bool BlockEndpoint(string ipAddress)
        {
            // Uses the cached or freshly fetched score; with the default threshold of 50, a score
            // of exactly 50 blocks.
            return GetConfidenceScore(ipAddress) >= _maxScore;
        }

        public int GetConfidenceScore(string ipAddress)
        {
            int abuseConfidenceScore = 0;

            // Checked before the cache, so even an address that is already cached needs a key set.
            if (String.IsNullOrEmpty(_apikey))
            {
                throw new Exception("First initialize ApiKey\r\nSetApiKey(\"YOUR_API_KEY\")");
            }

            IPAddress ip;
            if (IPAddress.TryParse(ipAddress, out ip))
            {
                if (!IsPrivateIpAddress(ip))
                {
                    // The cache key is the caller's string rather than ip.ToString(), so
                    // differently written forms of one address are cached separately.
                    int? cachedScore = CacheGet(ipAddress);
                    if (cachedScore.HasValue)
                    {
                        abuseConfidenceScore = cachedScore.Value;
                    }
                    else
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var client = new RestClient(ApiUrl("check"));
                        var request = new RestRequest(Method.GET)
                        {
                            Timeout = _requestTimeout,
                            ReadWriteTimeout = _requestTimeout * 3
                        };

                        request.AddHeader("Key", _apikey);
                        request.AddHeader("Accept", "application/json");
                        // The parsed address is sent in its canonical text form.
                        request.AddParameter("ipAddress", ip.ToString());
                        request.AddParameter("maxAgeInDays", _maxDays);
                        IRestResponse response = client.Execute(request);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            try
                            {
                                dynamic jsonResponse = Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                                abuseConfidenceScore = Convert.ToInt32(jsonResponse.data.abuseConfidenceScore);
                                // Kept for 30 seconds; MemoryCache.Add leaves an existing
                                // unexpired entry unchanged.
                                CachePut(ipAddress, abuseConfidenceScore, 30);
                            }
                            catch (JsonException ep)
                            {
                                throw new Exception(ep.Message);
                            }
                        }
                        else
                        {
                            // Timeouts are checked first so they get their own message rather than
                            // a status code.
                            if (response.ResponseStatus == ResponseStatus.TimedOut)
                            {
                                throw new Exception(string.Format("Request {0}", ResponseStatus.TimedOut));
                            }

                            throw new Exception(string.Format("{0}{1}",
                                                                (int)response.StatusCode,
                                                                string.IsNullOrEmpty(response.StatusDescription)
                                                                  ? string.Empty
                                                                  : string.Format(" - {0}", response.StatusDescription)
                                                              )
                                                );
                        }
                    }
                }
                else
                {
                    throw new Exception("Private IP address");
                }
            }
            else
            {
                throw new Exception("Invalid IP address");
            }
            return abuseConfidenceScore;
        }

        private int? CacheGet(string sIP)
        {
            int? response = null;

            try
            {
                // A missing or expired entry yields null, which makes GetConfidenceScore call the
                // API; any cache error is swallowed and treated the same way.
                response = ((int?)_cache.Get($"{_assemblyName}::{sIP}"));
            }
            catch {/*ignore*/}

            return response;
        }

        private void CachePut(string sIP, int value, int seconds)
        {
            try
            {
                // Absolute expiry based on local time; failures are ignored, so a lookup still
                // succeeds when caching does not.
                _cache.Add($"{_assemblyName}::{sIP}", value, DateTime.Now.AddSeconds(seconds));
            }
            catch {/*ignore*/}
        }

        private static bool IsPrivateIpAddress(IPAddress ipAddress)
        {
            // The ranges are parsed again on every call.
            if (ipAddress.AddressFamily == AddressFamily.InterNetwork) //IPv4
            {
                var loopback = IPAddressRange.Parse("127.0.0.0/8"); // RFC 1122 loopback
                var private24BitBlock = IPAddressRange.Parse("10.0.0.0/8"); //RFC 1918
                var private20BitBlock = IPAddressRange.Parse("172.16.0.0/12"); //RFC 1918
                var private16BitBlock = IPAddressRange.Parse("192.168.0.0/16"); //RFC 1918
                var rfcApipaBlock = IPAddressRange.Parse("169.254.0.0/16"); //RFC 3927 - Automatic Private IP Addressing

                if (loopback.Contains(ipAddress)) { return true; }
                if (private24BitBlock.Contains(ipAddress) || private20BitBlock.Contains(ipAddress) || private16BitBlock.Contains(ipAddress)) { return true; }
                if (rfcApipaBlock.Contains(ipAddress)) { return true; }
            }
            else if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6) //IPv6
            {
                var localHostIpV6AddressBlock = IPAddressRange.Parse("::1/128");
                var ulaIpV6AddressBlock = IPAddressRange.Parse("fc00::/7");
                var rfcLinkLocalIpV6AddressBlock = IPAddressRange.Parse("fe80::/10");

                if (localHostIpV6AddressBlock.Contains(ipAddress)) { return true; }
                if (ulaIpV6AddressBlock.Contains(ipAddress)) { return true; }
                if (rfcLinkLocalIpV6AddressBlock.Contains(ipAddress)) { return true; }

            }
            // Anything outside the listed blocks, including addresses of other families, is
            // treated as public.
            return false;
        }
    }
}
