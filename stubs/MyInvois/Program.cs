// A stand-in of the MyInvois API, for trying and testing the eInvoice library. It is not the real server.
// Usage: dotnet run --project stubs/MyInvois -- [url] [taxpayers file]
using System;
using System.IO;
using System.Threading;

namespace MyInvois
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var taxpayersFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "taxpayers.json");
            using (var server = new MyInvoisServer(url, taxpayersFile))
            {
                server.Start();
                Console.WriteLine("MyInvois stand-in listening on {0}; Ctrl+C stops it.", url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
