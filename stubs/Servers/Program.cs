// Starts the server stand-ins: dotnet run --project stubs/Servers -- <port> [--manifest <file>] [--uploads <dir>] [--vision-answer <text>]
using System;
using System.Threading;

namespace MineMex.Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: <port> [--manifest <release.json>] [--uploads <folder>] [--vision-answer <text>]");
                return 2;
            }

            StandInServerOptions options = new StandInServerOptions();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--manifest")
                {
                    options.ManifestPath = args[i + 1];
                }
                else if (args[i] == "--uploads")
                {
                    options.UploadDirectory = args[i + 1];
                }
                else if (args[i] == "--vision-answer")
                {
                    options.VisionAnswer = args[i + 1];
                }
            }

            using (StandInServer server = StandInServer.Start(port, options))
            {
                Console.WriteLine("Listening on " + server.BaseUrl + " (GET .../releases/latest, POST .../activate, POST /v1/chat/completions, any other POST is stored in " + options.UploadDirectory + ")");
                ManualResetEvent stopped = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                stopped.WaitOne();
            }
            return 0;
        }
    }
}
