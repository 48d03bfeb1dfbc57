/*
 * Checks UpdateLocations end to end: how it builds its connection string from StarTrak.ini and
 * IDAPI32.CFG under SystemRoot, what it prints when either is missing, and that Update replaces
 * the rows of LOC in the database TestDatabase serves, leaving the old rows when an insert fails
 * partway. Results are read straight from the SQLite file rather than through the TDS server.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace despatcherLocationPatch.Tests
{
    public class UpdateLocationsTests
    {
        [Fact]
        public void ConnectionStringNamesTheServerOfTheConfiguredAlias()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Nothing listens on port 14330; only the string built from this folder's settings is
            // examined.
            TestDatabase.WriteSettings(folder, "127.0.0.1,14330");

            var settings = new SqlConnectionStringBuilder(new UpdateLocations().ConnectionString);

            // Server and database of the DESPATCHER alias, not otherhost or otherdb, with
            // integrated security off.
            Assert.Equal(("127.0.0.1,14330", "despatcher", false),
                (settings.DataSource, settings.InitialCatalog, settings.IntegratedSecurity));
        }

        [Fact]
        public void MissingSettingsLeaveNoConnectionString()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // An empty folder as SystemRoot has no StarTrak.ini, so Update reports that it has no
            // connection string.
            System.Environment.SetEnvironmentVariable("SystemRoot", folder);
            Assert.Contains("There was a problem obtaining the connection string!!",
                TestDatabase.ConsoleOutput(() => new UpdateLocations().Update()));

            TestDatabase.WriteSettings(folder, "127.0.0.1,14330");
            File.Delete(Path.Combine(folder, "IDAPI32.CFG"));
            string connectionString = "unset";
            // With the ini present but IDAPI32.CFG gone, the getter prints its own message and
            // yields null, replacing the unset marker.
            Assert.Contains("Unable to locate the borland database path!!",
                TestDatabase.ConsoleOutput(() => connectionString = new UpdateLocations().ConnectionString));
            Assert.Null(connectionString);
        }

        [Fact]
        public void UpdateReplacesTheRowsOfLoc()
        {
            using var database = new TestDatabase();
            // A row absent from the location data; the count of 12 below shows Update removed it.
            database.Server.RunScript("INSERT INTO LOC (LOCATION, POSTCODE) VALUES ('STALE', '9999')");

            Assert.Contains("Update was successful!", TestDatabase.ConsoleOutput(() => new UpdateLocations().Update()));

            var rows = new List<string>();
            // Pooling=False closes the file when this connection is disposed, before
            // TestDatabase.Dispose deletes the folder.
            using (var db = new SqliteConnection("Data Source=" + database.DatabaseFile + ";Pooling=False"))
            using (var cmd = new SqliteCommand("SELECT LOCATION, POSTCODE, STATE, NEARESTDEPOT, SERVICINGCITY, DIRECTZONE, " +
                "ONFORWARDINGZONE, ALTCITY, ALTONFORWARDINGZONE, ALTSTATECODES FROM LOC", db))
            {
                db.Open();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    // string.Join writes a NULL as an empty field, so SYDNEY's missing alternates
                    // end in three bars.
                    rows.Add(string.Join("|", values));
                }
            }
            Assert.Equal(12, rows.Count);
            Assert.Contains("SYDNEY|2000|2|SYD|SYD|S01|F01|||", rows);
            // CANBERRA's alternate states 2, empty and 3 are stored joined in ALTSTATECODES as 23.
            Assert.Contains("CANBERRA|2600|A|CBR|CBR|C01|F01|SYD|F09|23", rows);
            Assert.Contains(rows, row => row.StartsWith("RICHMOND (NSW)|2753|2|"));
            Assert.Contains(rows, row => row.StartsWith("RICHMOND (VIC)|3121|3|"));
        }

        [Fact]
        public void FailedUpdateReportsADatabaseProblemAndKeepsLoc()
        {
            using (new TestDatabase(withLocTable: false))
            {
                // With no LOC table at all, Update fails and reports a database problem.
                Assert.Contains("There was a problem connecting to the database!!",
                    TestDatabase.ConsoleOutput(() => new UpdateLocations().Update()));
            }

            // LOCATION too short for "RICHMOND (NSW)", so the second insert fails after SYDNEY went in.
            using var database = new TestDatabase(withLocTable: false);
            // SQLite does not enforce VARCHAR lengths, so the CHECK is what makes names longer
            // than 12 characters fail.
            database.Server.RunScript(TestDatabase.LocScript.Replace("VARCHAR(40)", "VARCHAR(12) CHECK (length(LOCATION) <= 12)") +
                "INSERT INTO LOC (LOCATION, POSTCODE) VALUES ('STALE', '9999')");

            Assert.Contains("There was a problem connecting to the database!!",
                TestDatabase.ConsoleOutput(() => new UpdateLocations().Update()));

            using var db = new SqliteConnection("Data Source=" + database.DatabaseFile + ";Pooling=False");
            using var cmd = new SqliteCommand("SELECT group_concat(LOCATION) FROM LOC", db);
            db.Open();
            // SYDNEY, inserted before the failure, is gone and STALE remains, so the failed update
            // left LOC as it was.
            Assert.Equal("STALE", cmd.ExecuteScalar());
        }
    }
}
