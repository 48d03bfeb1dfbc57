/*
 * Wraps one connection string with an optionally held connection and transaction, and replaces the
 * contents of the LOC table with a list of locations. Open creates and opens the held connection.
 * BeginADOTransaction then starts a read-committed transaction on it, which CommitADOTransaction
 * or RollBackTransaction ends, and Close closes and drops the connection. InsertLocations runs on
 * that transaction when one exists, otherwise on a short-lived connection of its own, and sends
 * every statement through SQLHelper.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace despatcherLocationPatch
{
    public class DataAccess
    {
        public string ConnectionString { get; set; }

        /// <summary>
        /// Created by Open and set to null by Close, so the next Open builds a new connection from
        /// the current ConnectionString.
        /// </summary>
        private SqlConnection _internalConnection;

        /// <summary>
        /// Non-null only between BeginADOTransaction and a commit or rollback; InsertLocations
        /// checks it to choose which connection to use.
        /// </summary>
        private SqlTransaction _internalADOTransaction;
        



        public DataAccess(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Requires Open to have been called first, since this reads the held connection without
        /// creating one; it only reopens a connection that exists but is not open.
        /// </summary>
        public void BeginADOTransaction()
        {
            if (_internalConnection.State != ConnectionState.Open)
            {
                _internalConnection.Open();
            }
            _internalADOTransaction = _internalConnection.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Does nothing when no transaction is active, so it can be called on any error path.
        /// </summary>
        public void RollBackTransaction()
        {
            if(_internalADOTransaction == null)
            {
                return;
            }
            _internalADOTransaction.Rollback();

            _internalADOTransaction = null;
        }

        /// <summary>
        /// Requires an active transaction; clearing the field afterwards makes later
        /// InsertLocations calls use their own connection again.
        /// </summary>
        public void CommitADOTransaction()
        {
            _internalADOTransaction.Commit();
            _internalADOTransaction = null;
        }



        public void Open()
        {
            if (_internalConnection == null)
            {
                _internalConnection = new SqlConnection(ConnectionString);
            }
            if (_internalConnection.State != ConnectionState.Open)
            {
                _internalConnection.Open();
            }
            
        }

        public void Close()
        {
            if (_internalConnection != null && _internalConnection.State != ConnectionState.Closed)
            {
                _internalConnection.Close();
            }
            _internalConnection = null;
        }

        public void InsertLocations(System.Collections.Generic.List<LocationDetail> locations)
        {

            // A transaction begun by BeginADOTransaction runs on the connection opened by Open;
            // without one the commands run on a connection of their own.
            using (var ownConnection = _internalADOTransaction == null ? new SqlConnection(ConnectionString) : null)
            {
                // The new connection is not opened here; SQLHelper opens it on first use, and the
                // using block disposes it at the end.
                var conn = ownConnection ?? _internalConnection;

                // The table is emptied before any row is inserted, so without a transaction a
                // failure partway through leaves it holding only the rows added so far.
                var strSql = "DELETE FROM LOC";

                SQLHelper.ExecuteNonQueryNoParm(
                    conn, _internalADOTransaction, 
                    CommandType.Text, 
                    strSql);

                strSql = "INSERT INTO LOC (LOCATION,POSTCODE,STATE,NEARESTDEPOT,SERVICINGCITY,DIRECTZONE,ONFORWARDINGZONE,ALTCITY,ALTONFORWARDINGZONE,ALTSTATECODES) Values(@Location,@Postcode,@State,@NearestDepot,@ServicingCity,@DirectZone,@OnforwardingZone,@AltCity,@AltOnforwardingZone,@AltStateCodes)";



                var i = 1;
                foreach (var location in locations)
                {
                    // The carriage return moves the cursor back to the start of the line, so each
                    // count such as 5/120 overwrites the previous one.
                    Console.Write("\rUpdating location {0}/{1}. Please wait...", i++, locations.Count);

                    var parms = new SqlParameter[10];

                    parms[0] = new SqlParameter
                    {
                        ParameterName = "Location",
                        Value = location.Location
                    };

                    parms[1] = new SqlParameter
                    {
                        ParameterName = "Postcode",
                        Value = location.Postcode
                    };

                    // Sends StateCode as parsed from the file, the one-character code rather than
                    // an abbreviation.
                    parms[2] = new SqlParameter
                    {
                        ParameterName = "State",
                        Value = location.StateCode
                    };

                    parms[3] = new SqlParameter
                    {
                        ParameterName = "NearestDepot",
                        Value = location.NearestDepot
                    };

                    parms[4] = new SqlParameter
                    {
                        ParameterName = "ServicingCity",
                        Value = location.ServicingCity
                    };

                    parms[5] = new SqlParameter
                    {
                        ParameterName = "DirectZone",
                        Value = location.DirectZone
                    };

                    parms[6] = new SqlParameter
                    {
                        ParameterName = "OnforwardingZone",
                        Value = location.OnforwardingZone
                    };

                    parms[7] = new SqlParameter
                    {
                        ParameterName = "AltCity",
                        Value = location.AlternateCity
                    };

                    parms[8] = new SqlParameter
                    {
                        ParameterName = "AltOnforwardingZone",
                        Value = location.AlternateOnforwardingZone
                    };
                    
                    // The seven alternate codes are joined end to end and null parts add nothing,
                    // so codes "3" and "4" with five empty strings give "34".
                    parms[9] = new SqlParameter
                    {
                        ParameterName = "AltStateCodes",
                        Value = (location.AlternateState1+
                        location.AlternateState2 +
                        location.AlternateState3 +
                        location.AlternateState4 +
                        location.AlternateState5 +
                        location.AlternateState6 +
                        location.AlternateState7).Trim()
                    };
                    

                    // Null property values reach the database as NULL because ExecuteNonQuery
                    // passes these parameters through PrepareCommand.
                    SQLHelper.ExecuteNonQuery(conn, _internalADOTransaction,
                        CommandType.Text,
                        strSql, parms);

                }
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine();


            }

        }


    }
}
