// Stand-in for the central server's cloud service: starts the server on the port given, with its data in the folder given.
using System;
using System.Threading;

namespace ClarityCloudServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ClarityCloudServer.exe <port> <data folder>");
                Environment.Exit(2);
            }
            using (var server = new CloudServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"Clarity Cloud stand-in on http://localhost:{server.Port}/, data in {server.DataFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
