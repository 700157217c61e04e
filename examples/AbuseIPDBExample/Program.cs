using System;
using AbuseIPDBComponent;

namespace AbuseIPDBExample
{
    /// <summary>
    /// Checks, blocks or reports one address through AbuseIPDBRestClient.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var client = new AbuseIPDBRestClient();
            Console.WriteLine(client.version());
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: AbuseIPDBExample.exe <api key> check|block|report <ip> [categories] [comment]");
                return 1;
            }

            try
            {
                client.SetApiKey(args[0]);
                switch (args[1])
                {
                    case "check":
                        Console.WriteLine(client.GetConfidenceScore(args[2]));
                        break;
                    case "block":
                        Console.WriteLine(client.BlockEndpoint(args[2]));
                        break;
                    case "report":
                        Console.WriteLine(client.ReportEndpoint(args[2], args.Length > 3 ? args[3] : String.Empty, args.Length > 4 ? args[4] : String.Empty));
                        break;
                    default:
                        Console.WriteLine($"Unknown command {args[1]}");
                        return 1;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
