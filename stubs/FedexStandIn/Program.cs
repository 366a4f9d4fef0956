// Stand-in for the carrier's servers, for runs on this machine: not the carrier's code.
// Usage: mono FedexStandIn.exe [prefix]   (default http://localhost:8931/)
using System;
using System.Threading;

namespace FedexStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8931/";
            FedexStandInServer server = new FedexStandInServer(prefix);
            server.Log = Console.WriteLine;
            server.Start();
            Console.WriteLine("Carrier stand-in listening on " + prefix + "; stop it with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
