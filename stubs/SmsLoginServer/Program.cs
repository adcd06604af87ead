// Starts the SMS gateway stand-in: SmsLoginServer.exe [port] [accounts file].
using System;
using System.IO;
using System.Threading;

namespace SmsLoginServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            string accountsPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");

            new Gateway(Gateway.LoadAccounts(accountsPath)).Start(port);
            Console.WriteLine($"SMS gateway stand-in at http://127.0.0.1:{port}/v3/api.php (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
