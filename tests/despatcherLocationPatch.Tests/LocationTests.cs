/*
 * Checks, without any database, the location list that LocationExtension.GetLocations returns, the
 * two-way state code tables of AddressData and AddressHelper, how CustomConnectionString builds
 * and parses connection strings, and that InvokeWithRetries rethrows after its retries. The
 * assembly attribute turns off parallel runs for every test class in the assembly, because
 * TestDatabase sets SystemRoot and Console.Out, which the whole process shares.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace despatcherLocationPatch.Tests
{
    public class LocationTests
    {
        [Fact]
        public void GetLocationsReadsEveryLineOfTheEmbeddedFile()
        {
            var locations = new LocationExtension().GetLocations();

            // Twelve entries, and each name looked up below must occur exactly once, since
            // Assert.Single fails on no match and on several.
            Assert.Equal(12, locations.Count);
            var sydney = Assert.Single(locations, l => l.Location == "SYDNEY");
            // Comparing one tuple checks all nine fields at once and shows the whole set on a
            // mismatch.
            Assert.Equal(("2000", "2", "SYD", "S01", "F01", "SYD", "AU", "SYD", "MEL"),
                (sydney.Postcode, sydney.StateCode, sydney.ServicingCity, sydney.DirectZone, sydney.OnforwardingZone,
                    sydney.NearestDepot, sydney.CountryCode, sydney.PrimaryPortAir, sydney.SecondaryPortAir));
            // The two RICHMOND entries are told apart only by the state in brackets, each with its
            // own postcode.
            Assert.Equal("2753", Assert.Single(locations, l => l.Location == "RICHMOND (NSW)").Postcode);
            Assert.Equal("3121", Assert.Single(locations, l => l.Location == "RICHMOND (VIC)").Postcode);
            var canberra = Assert.Single(locations, l => l.Location == "CANBERRA");
            // CANBERRA's state code is A, which GetState maps back to ACT below; its alternate
            // states come as three separate fields, the second one empty.
            Assert.Equal(("A", "SYD", "F09", "2", "", "3"),
                (canberra.StateCode, canberra.AlternateCity, canberra.AlternateOnforwardingZone,
                    canberra.AlternateState1, canberra.AlternateState2, canberra.AlternateState3));
        }

        [Fact]
        public void StateCodesMapBothWays()
        {
            // Setting StateCode takes a state name and stores its digit code: NSW reads back as 2,
            // and ITL, which has no code in this table, as an empty string.
            var data = new AddressData { StateCode = "NSW" };
            Assert.Equal("2", data.StateCode);
            data.StateCode = "ITL";
            Assert.Equal("", data.StateCode);
            Assert.Equal("ACT", data.GetState("A"));
            Assert.Equal("", data.GetState("9"));

            // AddressHelper's table differs for ITL: it gives 9 here, where AddressData gave an
            // empty string and maps 9 to nothing.
            var helper = new AddressHelper { StateCode = "ITL" };
            Assert.Equal("9", helper.StateCode);
            // SetState goes from code to name: 0 gives NT, and a name passed where a code belongs,
            // NSW, leaves State empty.
            helper.SetState("0");
            Assert.Equal("NT", helper.State);
            helper.SetState("NSW");
            Assert.Equal("", helper.State);
        }

        [Fact]
        public void ConnectionStringsAreBuiltFromTheSettings()
        {
            var remote = new CustomConnectionString
            {
                LocalServer = false,
                SqlServer = "db1,1433",
                DatabaseName = "despatcher",
                WindowsAuthentication = false,
                SqlUsername = "user",
                SqlPassword = "secret"
            };
            // With LocalServer and WindowsAuthentication off, the string names the given server
            // and carries the SQL login.
            Assert.Equal("Data Source=db1,1433;Initial Catalog=despatcher;Integrated Security=False;User ID=user;Password=secret",
                remote.ConnectionString);
            // Only the catalog is checked here: MasterConnectionString points Initial Catalog at
            // master.
            Assert.Contains("Initial Catalog=master;", remote.MasterConnectionString);

            // LocalServer and WindowsAuthentication left unset act as true: the SqlServer value
            // db1 gives way to localhost and no credentials appear.
            var local = new CustomConnectionString { SqlServer = "db1", DatabaseName = "despatcher" };
            Assert.Equal("Data Source=localhost;Initial Catalog=despatcher;Integrated Security=True", local.ConnectionString);
            // With nothing set the result is an empty string.
            Assert.Equal("", new CustomConnectionString().ConnectionString);
        }

        [Fact]
        public void ConnectionStringSettersParseAStringBack()
        {
            var settings = new CustomConnectionString
            {
                ConnectionString = @"Data Source=.\SQLEXPRESS;Initial Catalog=despatcher;User ID=user;Password=secret"
            };
            // Parsing sets the flags back: a Data Source other than localhost gives a remote
            // server, and a User ID with Password turns Windows authentication off.
            Assert.Equal((false, true, @".\SQLEXPRESS", false, "despatcher", "user", "secret"),
                (settings.LocalServer, settings.RemoteServer, settings.SqlServer, settings.WindowsAuthentication,
                    settings.DatabaseName, settings.SqlUsername, settings.SqlPassword));

            // This setter parses too, but DatabaseName comes out as master whatever Initial
            // Catalog the string named.
            settings.MasterConnectionString = "Data Source=localhost;Initial Catalog=despatcher;Integrated Security=True";
            Assert.Equal((true, false, true, "master"),
                (settings.LocalServer, settings.RemoteServer, settings.WindowsAuthentication, settings.DatabaseName));
        }

        [Fact]
        public void InvokeWithRetriesRethrowsTheLastErrorAfterTheRetries()
        {
            var runs = 0;
            // Each run raises the counter before throwing, so the message names the run it came
            // from.
            Action failing = () => throw new InvalidOperationException("run " + ++runs);

            var error = Assert.Throws<InvalidOperationException>(() => failing.InvokeWithRetries(1));

            // One retry means two runs in all, and the exception that escapes is the one from the
            // last run, not the first.
            Assert.Equal(2, runs);
            Assert.Equal("run 2", error.Message);
        }
    }
}
