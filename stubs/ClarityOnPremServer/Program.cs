// Stand-in for the central server's on-premise services: starts the server on port 80 of the host name given, with its data in the folder given.
using System;
using System.Threading;

namespace ClarityOnPremServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ClarityOnPremServer.exe <host name> <data folder>");
                Environment.Exit(2);
            }
            using (var server = new OnPremServer(args[0], args[1]))
            {
                Console.WriteLine($"Clarity on-premise stand-in on http://{server.Host}/, data in {server.DataFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
