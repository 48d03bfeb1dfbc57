/*
 * Reads a list of location records, checks that it holds the SYDNEY record with state code "2",
 * and writes the records to a database inside one transaction. The connection string is built
 * lazily on the first read of ConnectionString. SetupConnection takes the BDE directory and
 * database alias from StarTrak.ini under the system root, finds IDAPI32.CFG, and scans that file
 * byte by byte for the server name and database name listed under the alias. Every failure path
 * prints a console message and returns, so Update reports its outcome only through console output.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.Collections.Generic;

namespace despatcherLocationPatch
{
    public class UpdateLocations
    {
        /// <summary>
        /// Stays null until it is assigned or SetupConnection succeeds, so a failed setup runs
        /// again on the next read of ConnectionString.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Every outcome ends with a console line telling the user to press a key, but this method
        /// does not wait for one.
        /// </summary>
        public void Update()
        {
            // A null list means loading failed, while an empty list passes this check and then
            // fails the SYDNEY lookup as an invalid file.
            List<LocationDetail> locations = new LocationExtension().GetLocations();

            if (locations == null)
            {
                Console.WriteLine("There was a problem loading the locations data!!");
                Console.WriteLine("Update failed!! Press any key to exit.");
                return;
            }

            // FindIndex returns -1 unless some record matches both values exactly; the comparison
            // is case-sensitive, so "Sydney" does not match.
            int validRecord = locations.FindIndex(l => l.Location == "SYDNEY" && l.StateCode == "2");

            if (validRecord > -1)
            {
                // The first read here triggers SetupConnection, and an empty result means the
                // config files could not be found or read.
                if (string.IsNullOrEmpty(this.ConnectionString))
                {
                    Console.WriteLine("There was a problem obtaining the connection string!!");
                    Console.WriteLine("Update failed!! Press any key to exit.");
                    return;
                }

                // This second read returns the value cached by the first read.
                DataAccess da = new DataAccess(this.ConnectionString);

                // Any exception from the insert, not only a connection failure, is reported as a
                // connection problem.
                // One transaction covers the delete and the inserts; closing before the commit rolls
                // it back, so a failed update leaves LOC as it was.
                try
                {
                    da.Open();
                    da.BeginADOTransaction();
                    da.InsertLocations(locations);
                    da.CommitADOTransaction();
                }
                catch (Exception)
                {
                    Console.WriteLine("There was a problem connecting to the database!!");
                    Console.WriteLine("Update failed!! Press any key to exit.");
                    return;
                }
                finally
                {
                    // Runs on success and on failure, including before the return in the catch
                    // block.
                    da.Close();
                }

                Console.WriteLine("Update was successful! Press any key to exit.");
            }
            else
            {
                Console.WriteLine("Invalid Location File.");
                Console.WriteLine("Update failed!! Press any key to exit.");
            }
        }

        /// <summary>
        /// The getter calls SetupConnection only while the field is null, so an assigned empty
        /// string is returned as it is, with no setup.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (_connectionString == null)
                {
                    this.SetupConnection();
                }

                return _connectionString;
            }
            set
            {
                _connectionString = value;
            }
        }

        private void SetupConnection()
        {
            // If SystemRoot is unset, this returns null and Path.Combine throws
            // ArgumentNullException.
            string windowsPath = Environment.GetEnvironmentVariable("SystemRoot");
            string startrakIniPath = Path.Combine(windowsPath, "StarTrak.ini");

            string strBde = string.Empty;
            string strAlias = string.Empty;
            string idapiPath = string.Empty;

            if (File.Exists(startrakIniPath))
            {
                using (StreamReader file = new StreamReader(startrakIniPath))
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        // The value is the text between the first and second '=', with spaces
                        // kept, and a later matching line overwrites an earlier one; for example
                        // "DataBase Alias=mydb" gives "MYDB".
                        if (line.StartsWith("Bde Directory"))
                            strBde = line.Split('=')[1];
                        if (line.StartsWith("DataBase Alias"))
                            strAlias = line.Split('=')[1].ToUpper();
                    }
                }
                
                // Setup stops here only when both values are missing; if either one is present it
                // continues.
                if (string.IsNullOrEmpty(strBde) && string.IsNullOrEmpty(strAlias))
                {
                    return;
                }

                // With an empty strBde the result is just "IDAPI32.CFG", which is looked up
                // relative to the working directory.
                idapiPath = Path.Combine(strBde, "IDAPI32.CFG");

                // The three fixed install paths are tried in order, and the first that exists is
                // kept.
                if (!File.Exists(idapiPath))
                {
                    idapiPath = @"C:\Program Files (x86)\Borland\Common Files\BDE\IDAPI32.CFG";

                    if (!File.Exists(idapiPath))
                    {
                        idapiPath = @"C:\Program Files\Common Files\Borland\Common Files\BDE\IDAPI32.CFG";
                    }

                    if (!File.Exists(idapiPath))
                    {
                        idapiPath = @"C:\Program Files (x86)\Common Files\Borland\Common Files\BDE\IDAPI32.CFG";
                    }

                    // Returning here leaves the field null, so Update goes on to print its
                    // connection string message after this one.
                    if (!File.Exists(idapiPath))
                    {
                        Console.WriteLine("Unable to locate the borland database path!!");
                        Console.WriteLine("Update failed!! Press any key to exit.");
                        
                        return;
                    }
                }

                if (File.Exists(idapiPath))
                {
                    bool commaFound = false;
                    bool boundaryFound = false;
                    bool dataBaseFoundIndicator1 = false;
                    bool valueBoundaryFound = false;
                    bool dataBaseFoundKey = false;
                    bool dataBaseFoundValue = false;
                    bool serverNameStart = false;
                    bool databaseNameStart = false;
                    string databaseName = string.Empty;
                    string serverName = string.Empty;

                    using (StreamReader sr = new StreamReader(idapiPath))
                    {
                        int character = sr.Read();
                        string buffer = string.Empty;

                        // The loop runs until Read returns -1, so a boundary in the last byte is
                        // handled too; a final token with no trailing boundary is not.
                        while (character != -1)
                        {
                            // Byte values 0 to 4 end a token, and 0, 3 and 4 also set flags; 0
                            // sets commaFound, which clears dataBaseFoundIndicator1 at the end of
                            // the boundary handling.
                            if (character == 0)
                            {
                                commaFound = true;
                                boundaryFound = true;
                            }

                            if (character == 1)
                            {
                                boundaryFound = true;
                            }

                            if (character == 2)
                            {
                                boundaryFound = true;
                            }

                            if (character == 3)
                            {
                                dataBaseFoundIndicator1 = true;
                                boundaryFound = true;
                            }

                            if (character == 4)
                            {
                                valueBoundaryFound = true;
                                boundaryFound = true;
                            }

                            // Example: the token "DATABASES" sets dataBaseFoundKey, a later token
                            // equal to the alias sets dataBaseFoundValue, "SERVER NAME" sets
                            // serverNameStart, and the next non-empty token ended while
                            // valueBoundaryFound is set, such as "sql01" ended by byte 4, becomes
                            // serverName.
                            if (boundaryFound)
                            {
                                boundaryFound = false;

                                if (serverNameStart)
                                {
                                    if (valueBoundaryFound && string.IsNullOrEmpty(serverName))
                                    {
                                        // If a byte 3 has been seen since the last byte 0, the
                                        // pending name search is dropped instead of taking the
                                        // token, and an empty token leaves the search open.
                                        if (dataBaseFoundIndicator1)
                                        {
                                            valueBoundaryFound = false;
                                            serverNameStart = false;
                                        }

                                        if (!string.IsNullOrEmpty(buffer))
                                        {
                                            serverName = buffer;
                                            serverNameStart = false;
                                            valueBoundaryFound = false;
                                        }
                                    }
                                }

                                // The keyword comparison is exact and case-sensitive, unlike the
                                // alias comparison below.
                                if (dataBaseFoundValue && !serverNameStart && buffer == "SERVER NAME")
                                {
                                    serverNameStart = true;
                                }

                                if (databaseNameStart)
                                {
                                    if (valueBoundaryFound && string.IsNullOrEmpty(databaseName))
                                    {
                                        if (dataBaseFoundIndicator1)
                                        {
                                            valueBoundaryFound = false;
                                            databaseNameStart = false;
                                        }

                                        if (!string.IsNullOrEmpty(buffer))
                                        {
                                            databaseName = buffer;
                                            databaseNameStart = false;
                                            valueBoundaryFound = false;
                                        }
                                    }
                                }

                                if (dataBaseFoundValue && !databaseNameStart && buffer == "DATABASE NAME")
                                {
                                    databaseNameStart = true;
                                }

                                // The token is upper-cased because strAlias was upper-cased when
                                // it was read from StarTrak.ini.
                                if (dataBaseFoundKey && !string.IsNullOrEmpty(buffer) && strAlias == buffer.ToUpper())
                                {
                                    dataBaseFoundValue = true;
                                }

                                // The scan stops once both names are found; otherwise it runs to
                                // the end of the file and either name can stay empty.
                                if (dataBaseFoundKey && !string.IsNullOrEmpty(databaseName) && !string.IsNullOrEmpty(serverName))
                                {
                                    break;
                                }

                                // Because this check comes after the alias test, the first token
                                // that can match the alias is the one after "DATABASES".
                                if (buffer == "DATABASES")
                                {
                                    dataBaseFoundKey = true;
                                }

                                if (commaFound)
                                {
                                    commaFound = false;
                                    dataBaseFoundIndicator1 = false;
                                }

                                // The buffer is cleared at every boundary, so consecutive boundary
                                // bytes produce empty tokens that match none of the keywords.
                                buffer = string.Empty;
                            }
                            else
                            {
                                // Every value other than 0 to 4 is appended as a char, building
                                // the token one character at a time.
                                buffer += (char)character;
                            }

                            character = sr.Read();
                        }
                    }
                           
                                // The connection string is built even when serverName or
                                // databaseName is still empty, and the names are used exactly as
                                // they were read.
                                CustomConnectionString cstr = new CustomConnectionString
                                {
                                    LocalServer = false,
                                    SqlServer = serverName,
                                    DatabaseName = databaseName,
                                    WindowsAuthentication = false,
                                    SqlUsername = "<DB_USERNAME>",
                                    SqlPassword = "<DB_PASSWORD>"
                                };

                                // Assigning through the property caches the value, so later reads
                                // skip the setup.
                                this.ConnectionString =  cstr.ConnectionString;                                 
                }
                else
                {
                    Console.WriteLine("Unable to locate the borland database path!!");
                    Console.WriteLine("Update failed!! Press any key to exit.");
                }
            }
        }
    }
}
