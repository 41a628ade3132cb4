// Stand-in for the web mail service, written for the Telderia project: runs the service alone.
using System;
using System.Threading;

namespace Telderia.Stubs.MailServer
{
    public static class Program
    {
        /// <summary>dotnet run --project stubs/MailServer -- [--port N] [--seed file.json] [--verbose]</summary>
        public static int Main(string[] args)
        {
            int port = 0;
            string seed = null;
            bool verbose = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--seed" && i + 1 < args.Length) seed = args[++i];
                else if (args[i] == "--verbose") verbose = true;
                else { Console.Error.WriteLine("usage: MailServer [--port N] [--seed file.json] [--verbose]"); return 2; }
            }
            using (var server = MailServer.Start(seed, port))
            {
                if (verbose) server.Log = Console.Error.WriteLine;
                Console.WriteLine(server.Port);
                Console.Out.Flush();
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { while (Console.In.Read() >= 0) { } stop.Set(); }) { IsBackground = true }.Start();
                stop.Wait();
            }
            return 0;
        }
    }
}
