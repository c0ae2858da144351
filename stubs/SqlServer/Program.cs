// Stand-in for SQL Server, for ServiceAPI.Moadian on machines without one: listens on 127.0.0.1
// (port by --port, default 1433), keeps its data in SQLite (--database FILE, else in memory),
// runs the .sql scripts named on its command line (batches split by GO) and serves clients over TDS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 1433;
            string database = ":memory:";
            var scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[++i]);
                }
                else if (args[i] == "--database")
                {
                    database = args[++i];
                }
                else
                {
                    scripts.Add(args[i]);
                }
            }

            var engine = new Engine(database);
            foreach (var script in scripts)
            {
                foreach (var batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    engine.Run(batch);
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, engine).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
