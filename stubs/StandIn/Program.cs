// Stand-in server program: StandIn.exe <port> <mailRoot> <outbox> [actDatabase.json]; serves until killed.
using System;
using System.Threading;

namespace StandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: StandIn.exe <port> <mailRoot> <outbox> [actDatabase.json]");
                return 2;
            }
            Server server = new Server(port, args[1], args[2], args.Length > 3 ? args[3] : null);
            server.Start();
            Console.WriteLine("StandIn listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
