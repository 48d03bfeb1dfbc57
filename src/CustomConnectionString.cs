/*
 * Holds SQL Server connection settings as separate properties and converts them to and from
 * connection strings through SqlConnectionStringBuilder. Reading ConnectionString or
 * MasterConnectionString builds a string from the current properties, and the second always
 * targets the master catalog. Assigning either one parses a string back into the properties. Only
 * the setters keep LocalServer/RemoteServer and WindowsAuthentication/ServerAuthentication as
 * opposites; the getters read just LocalServer and WindowsAuthentication.
 */
using System.Data.SqlClient;

namespace despatcherLocationPatch
{
    public class CustomConnectionString
    {
        /// <summary>
        /// Static, so it is shared by every instance: each getter overwrites it with the string it
        /// built, and each constructor resets it to null.
        /// </summary>
        private static string _connectionString;
        public string SqlServer { get; set; }
        public string SqlUsername { get; set; }
        public string SqlPassword { get; set; }
        public bool LocalServer { get; set; }
        public bool WindowsAuthentication { get; set; }
        public bool ServerAuthentication { get; set; }
        public bool RemoteServer { get; set; }
        public string DatabaseName { get; set; }



        /// <summary>
        /// Defaults to a local server with Windows authentication and no server name, so both
        /// getters return an empty string until SqlServer is set.
        /// </summary>
        public CustomConnectionString()
        {
            SqlServer            = string.Empty;
            SqlUsername          = string.Empty;
            SqlPassword          = string.Empty;
            LocalServer          = true;
            RemoteServer         = false;
            WindowsAuthentication= true;
            ServerAuthentication = false;
            DatabaseName         = string.Empty;
            _connectionString    = null;
        }

        public string ConnectionString
        {
            get
            {
                // An empty SqlServer yields an empty string even when LocalServer is true,
                // although the server name would otherwise be replaced by localhost.
                if (string.IsNullOrEmpty(SqlServer))
                {
                    return string.Empty;
                }

                var strConn = new SqlConnectionStringBuilder
                {
                    DataSource = (LocalServer) ? @"localhost" : SqlServer

                };
                // Credentials go into the string only with SQL authentication; with Windows
                // authentication the stored username and password are ignored.
                if (WindowsAuthentication)
                {
                    strConn.IntegratedSecurity = true;
                }
                else
                {
                    strConn.IntegratedSecurity = false;
                    strConn.UserID = SqlUsername;
                    strConn.Password = SqlPassword;
                }
                strConn.InitialCatalog = DatabaseName;
                _connectionString = strConn.ConnectionString;
                return _connectionString;
            }
            set
            {
                var strConn = new SqlConnectionStringBuilder(value);
                // Classifies the data source. "localhost" or "." counts as local. A named instance
                // such as ".\SQLEXPRESS" or "localhost\SQL1" counts as remote because it contains
                // a backslash, so the getter keeps that name as given instead of replacing it with
                // localhost.
                if (strConn.DataSource.StartsWith(".") || strConn.DataSource.ToUpper().StartsWith("LOCAL"))
                {
                    if (strConn.DataSource.Contains(@"\"))
                    {
                        LocalServer = false;
                    }
                    else
                    {
                        LocalServer = true;
                    }
                }
                else
                {
                    LocalServer = false;
                }
                // SqlServer keeps the parsed name even when LocalServer is true; the getters
                // substitute localhost only at build time, so "." comes back out as localhost.
                SqlServer = strConn.DataSource;
                RemoteServer = LocalServer ? false : true;
                WindowsAuthentication = strConn.IntegratedSecurity;
                ServerAuthentication = WindowsAuthentication ? false : true;
                DatabaseName = strConn.InitialCatalog;
                SqlUsername = strConn.UserID;
                SqlPassword = strConn.Password;
                
               
            }
        }

        public string MasterConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(SqlServer))
                {

                    return string.Empty;
                }

                var strConn = new SqlConnectionStringBuilder
                {
                    DataSource = (LocalServer) ? @"localhost" : SqlServer

                };
                if (WindowsAuthentication)
                {
                    strConn.IntegratedSecurity = true;
                }
                else
                {
                    strConn.IntegratedSecurity = false;
                    strConn.UserID = SqlUsername;
                    strConn.Password = SqlPassword;
                }
                strConn.InitialCatalog = @"master";
                _connectionString = strConn.ConnectionString;
                return _connectionString;
            }
            set
            {
                var strConn = new SqlConnectionStringBuilder(value);
                if (strConn.DataSource.StartsWith(".") || strConn.DataSource.ToUpper().StartsWith("LOCAL"))
                {
                    if (strConn.DataSource.Contains(@"\"))
                    {
                        LocalServer = false;
                    }
                    else
                    {
                        LocalServer = true;
                    }
                }
                else
                {
                    LocalServer = false;
                }
                SqlServer = strConn.DataSource;
                RemoteServer = LocalServer ? false : true;
                WindowsAuthentication = strConn.IntegratedSecurity;
                ServerAuthentication = WindowsAuthentication ? false : true;
                // Assigning the master string also changes DatabaseName to master, so a later read
                // of ConnectionString targets master as well.
                DatabaseName = @"master";
                SqlUsername = strConn.UserID;
                SqlPassword = strConn.Password;


            }
        }
    }
}
