// Entry point of the servers' stand-in: Server.exe [port] [updates-folder]
using System;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public const int DefaultPort = 8787;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            string updates = args.Length > 1 ? args[1] : null;
            ServerHost server = ServerHost.Start(port, updates);
            Console.WriteLine("Server stand-in on " + server.Url + (updates == null ? "" : " (update files: " + updates + ")"));
            Console.WriteLine("Add-in setting: FENLALOR_SERVER_URL=" + server.Url + "   (Ctrl+C stops)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
