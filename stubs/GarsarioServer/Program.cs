// A stand-in for the Garsario recognition service, for running and testing the app on this
// machine: `dotnet run --project stubs/GarsarioServer -- --port 8080` serves it until Ctrl+C.
using System;
using System.Threading;

namespace GarsarioServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8080;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
            }

            StandInServer server = new StandInServer(port);
            server.Start();
            Console.WriteLine("Garsario stand-in listening on http://localhost:" + port + "/ (Ctrl+C stops it)");

            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
