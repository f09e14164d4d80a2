// Stand-in for the cloud stores: starts the server on the port given, with the stores kept in the folder given.
using System;
using System.Threading;

namespace CloudStoreServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CloudStoreServer.exe <port> <data folder>");
                Environment.Exit(2);
            }
            using (var server = new StoreServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"Cloud stores on http://localhost:{server.Port}/<store>/, kept in {server.DataFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
