// Stand-in for the remote token, licence and directory services (see StandInServer): started
// beside the dashboard as "RemoteServices <port>", it serves http://127.0.0.1:<port>/ until Enter.
using System;

namespace RemoteServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: RemoteServices <port>");
                return 2;
            }

            using (var server = new StandInServer(port))
            {
                server.Start();
                Console.WriteLine($"Stand-in remote services on http://127.0.0.1:{port}/ - press Enter to stop");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
