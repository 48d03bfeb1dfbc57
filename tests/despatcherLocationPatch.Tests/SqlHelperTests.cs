/*
 * Runs SQLHelper's execute, scalar, reader and parameter cache helpers and DataAccess's
 * transaction calls against a TestDatabase. xUnit makes a new instance of this class for each test
 * and disposes it afterwards, so every test gets its own server, database file and freshly created
 * LOC table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace despatcherLocationPatch.Tests
{
    public class SqlHelperTests : IDisposable
    {
        private readonly TestDatabase _database = new TestDatabase();

        /// <summary>
        /// Built on each use, because UpdateLocations reads the settings from the SystemRoot that
        /// this test's TestDatabase pointed at its own folder.
        /// </summary>
        private string ConnectionString => new UpdateLocations().ConnectionString;

        public void Dispose() => _database.Dispose();

        [Fact]
        public void WritesRowsAndReadsThemBack()
        {
            var rows = new List<string>();
            const string insert = "INSERT INTO LOC (LOCATION, POSTCODE) VALUES (@Location, @Postcode)";
            using (var conn = new SqlConnection(ConnectionString))
            {
                // A null parameter value must reach the table as NULL: the read at the end expects
                // SYDNEY|NULL.
                Assert.Equal(1, SQLHelper.ExecuteNonQuery(conn, null, CommandType.Text, insert,
                    new SqlParameter("Location", "SYDNEY"), new SqlParameter("Postcode", null)));
                SQLHelper.ExecuteNonQueryNoParm(conn, null, CommandType.Text, "INSERT INTO LOC (LOCATION, POSTCODE) VALUES ('PERTH', '6000')");
                // The update has no WHERE clause, so both inserted rows count and it returns 2.
                Assert.Equal(2, SQLHelper.ExecuteNonQuerySingleParm(conn, null, CommandType.Text,
                    "UPDATE LOC SET STATE = @State", new SqlParameter("State", "2")));
            }

            // A second connection is the first one handed out again by the pool.
            using (var conn = new SqlConnection(ConnectionString))
            {
                // COUNT(*) fits in 4 bytes, so it arrives as Int32 and equals the boxed 2; a
                // 64-bit value would not be equal.
                Assert.Equal(2, SQLHelper.ExecuteScalar(conn, null, CommandType.Text, "SELECT COUNT(*) FROM LOC WHERE STATE = '2'"));
                Assert.Equal(1, SQLHelper.ExecuteScalarSingleParm(conn, null, CommandType.Text,
                    "SELECT COUNT(*) FROM LOC WHERE POSTCODE IS NULL AND LOCATION = @Location", new SqlParameter("Location", "SYDNEY")));
                // 6,000 bytes each way: more than one TDS packet.
                var longText = new string('x', 3000);
                // Sent as a parameter and returned as a column, so both the request and the reply
                // span several packets.
                Assert.Equal(longText, SQLHelper.ExecuteScalar(conn, null, CommandType.Text, "SELECT @Text", new SqlParameter("Text", longText)));
                using (var reader = SQLHelper.ExecuteReaderNoParm(conn, null, CommandType.Text, "SELECT LOCATION, POSTCODE FROM LOC ORDER BY LOCATION"))
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0) + "|" + (reader.IsDBNull(1) ? "NULL" : reader.GetString(1)));
                    }
                }
            }
            // ORDER BY LOCATION puts PERTH before SYDNEY.
            Assert.Equal(new[] { "PERTH|6000", "SYDNEY|NULL" }, rows);
        }

        [Fact]
        public void CachedParametersComeBackAsCopies()
        {
            SQLHelper.CacheParameters("location", new SqlParameter("Location", "SYDNEY"));

            // Changing the returned parameter must not reach the cached one, which still reads
            // SYDNEY below; an unknown key gives null.
            SQLHelper.GetCacheParameters("location")[0].Value = "PERTH";

            Assert.Equal("SYDNEY", SQLHelper.GetCacheParameters("location")[0].Value);
            Assert.Null(SQLHelper.GetCacheParameters("unknown"));
        }

        [Fact]
        public void TransactionsBeginAndEndOnTheServer()
        {
            var dataAccess = new DataAccess(ConnectionString);
            dataAccess.Open();
            // The test passes only if no call throws, so a rollback right after a commit, with no
            // transaction open, must be accepted.
            dataAccess.BeginADOTransaction();
            dataAccess.CommitADOTransaction();
            dataAccess.RollBackTransaction();

            dataAccess.BeginADOTransaction();
            dataAccess.RollBackTransaction();
            dataAccess.BeginADOTransaction();
            dataAccess.CommitADOTransaction();
            dataAccess.Close();
        }
    }
}
