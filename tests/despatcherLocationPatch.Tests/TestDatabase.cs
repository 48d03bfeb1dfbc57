using System;
using System.IO;
using SqlServerStandIn;

namespace despatcherLocationPatch.Tests
{
    /// <summary>
    /// A temporary SystemRoot whose StarTrak.ini and IDAPI32.CFG point at the SQL Server stand-in, started
    /// in-process on a free port with an SQLite file that holds the LOC table.
    /// </summary>
    internal sealed class TestDatabase : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly TdsServer Server;

        public TestDatabase(bool withLocTable = true)
        {
            Server = new TdsServer(0, DatabaseFile);
            if (withLocTable) Server.RunScript(LocScript);
            Server.Start();
            WriteSettings(Folder, "127.0.0.1," + Server.Port);
        }

        /// <summary>
        /// sql/LOC.sql, copied beside the tests.
        /// </summary>
        public static string LocScript => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LOC.sql"));

        public string DatabaseFile => Path.Combine(Folder, "despatcher.db");

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Another alias comes first in IDAPI32.CFG, so only the configured one may be taken.
        /// </summary>
        public static void WriteSettings(string folder, string server)
        {
            File.WriteAllLines(Path.Combine(folder, "StarTrak.ini"),
                new[] { "[Despatcher]", "Bde Directory=" + folder, "DataBase Alias=Despatcher" });
            File.WriteAllText(Path.Combine(folder, "IDAPI32.CFG"),
                "\0DATABASES\0OTHER\0SERVER NAME\u0004otherhost\u0004DATABASE NAME\u0004otherdb\u0004" +
                "\0DESPATCHER\0SERVER NAME\u0004" + server + "\u0004DATABASE NAME\u0004despatcher\u0004\0\0");
            Environment.SetEnvironmentVariable("SystemRoot", folder);
        }

        public static string ConsoleOutput(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
