// Stands in for the Vellevio API server: the console entry point (the server is ApiServer.cs).
// Options: --port N (18080) --data DIR (data/ next to the exe) --maildrop DIR --jwt-lifetime SECONDS (3600).
// Runs until Ctrl+C or until standard input closes (so start it with stdin kept open, e.g. from a terminal).
using System;
using System.IO;
using System.Threading;

namespace VellevioApiStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 18080, lifetime = 3600;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"), drop = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--data": data = Path.GetFullPath(args[++i]); break;
                        case "--maildrop": drop = Path.GetFullPath(args[++i]); break;
                        case "--jwt-lifetime": lifetime = int.Parse(args[++i]); break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + "\nusage: VellevioApiStandIn.exe [--port N] [--data DIR] [--maildrop DIR] [--jwt-lifetime SECONDS]");
                return 2;
            }
            var server = new ApiServer(port, data, drop, lifetime);
            server.Start();
            Console.WriteLine("Vellevio API stand-in listening on " + server.Url + " (data " + data + ", mail drop " + (drop ?? "none") + ", JWT lifetime " + lifetime + " s)");
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            new Thread(() => { try { while (Console.In.ReadLine() != null) { } } catch { } done.Set(); }) { IsBackground = true }.Start();
            done.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
