// Stand-in for SQL Server, for trying the program here: serves one SQLite database file over TDS on 127.0.0.1.
// Start: dotnet run --project stubs/SqlServer -- <port> <database file> [script.sql ...]
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1]);
            for (var i = 2; i < args.Length; i++)
            {
                server.RunScript(File.ReadAllText(args[i]));
            }
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
