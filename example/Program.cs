using System;
using ProxyFramework.Helpers;

namespace ProxyFramework.Example
{
    /// <summary>
    /// Tests a URL as a calling program would: directly, then through the saved proxy, then with
    /// the No Connection and Proxy Settings dialogs. Needs Windows, where WPF runs.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: ProxyFramework.Example <url>");
                return 2;
            }

            var result = ProxyHelper.TestUrlAndConfigureProxyEnhancedAsync(args[0], true).Result;
            Console.WriteLine(result.GetSummary());
            Console.WriteLine(result.GetUserActionSummary());
            return result.FinalConnectionSuccess ? 0 : 1;
        }
    }
}
