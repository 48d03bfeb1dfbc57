/*
 * Static helpers that each run one SQL command on a caller-supplied connection and optional
 * transaction. Every execute method opens the connection if it is not open, builds a fresh
 * SqlCommand, and enlists it in the transaction when one is given. It then runs the command
 * through InvokeWithRetries with three retries, so a call that keeps failing is tried four times,
 * with two-second pauses, before its exception propagates. Methods taking a parameter array pass
 * it through PrepareCommand, while single-parameter ones add the parameter directly. A separate
 * table caches parameter arrays by key and hands out clones.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Data;
using System.Collections.Generic;

namespace despatcherLocationPatch
{
    public abstract class SQLHelper
    {

        /// <summary>
        /// The synchronized wrapper serializes individual reads and writes across threads; it
        /// stores the caller's array itself, not a copy.
        /// </summary>
        private static readonly Hashtable ParmCache = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Returns the reader still open on the connection, and the caller must read and dispose
        /// it. No other command can run on that connection until the reader is closed, unless the
        /// connection string enables multiple active result sets.
        /// </summary>
        public static SqlDataReader ExecuteReaderSingleParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter singleParm)
        {
            SqlDataReader rdr = null;

            var cmd = new SqlCommand();

            // A closed connection is opened here and left open afterwards; closing it is up to the
            // caller.
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            cmd.Connection = conn;
            cmd.CommandType = cmdType;
            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;


            // Added as given, without PrepareCommand, so a parameter whose Value is null is
            // treated by ADO.NET as not supplied rather than as SQL NULL.
            cmd.Parameters.Add(singleParm);

            // The lambda assigns the captured rdr, so the value returned below comes from the
            // attempt that succeeded.
            ExtensionMethods.InvokeWithRetries(() =>
            {
                rdr = cmd.ExecuteReader(CommandBehavior.SingleResult);
            }, 3);

            return rdr;
        }

        /// <summary>
        /// SingleRow tells the provider that only the first row of the first result set is
        /// expected, which it may use to optimise the query.
        /// </summary>
        public static SqlDataReader ExecuteReaderSingleRowSingleParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter singleParm)
        {
            SqlDataReader rdr = null;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;
            cmd.Parameters.Add(singleParm);

            ExtensionMethods.InvokeWithRetries(() =>
            {
                rdr = cmd.ExecuteReader(CommandBehavior.SingleRow);
            }, 3);


            return rdr;
        }

        /// <summary>
        /// Like the single-row variant above, but for a parameter array that PrepareCommand adds
        /// after replacing null values with DBNull.
        /// </summary>
        public static SqlDataReader ExecuteReaderSingleRow(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            SqlDataReader rdr = null;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }
            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;
            PrepareCommand(cmd, cmdParms);

            ExtensionMethods.InvokeWithRetries(() =>
            {
                rdr = cmd.ExecuteReader(CommandBehavior.SingleRow);
            }, 3);


            return rdr;
        }


        /// <summary>
        /// SingleResult limits the reader to the first result set of the batch.
        /// </summary>
        public static SqlDataReader ExecuteReaderNoParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText)
        {
            SqlDataReader rdr = null;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;

            ExtensionMethods.InvokeWithRetries(() =>
            {
                rdr = cmd.ExecuteReader(CommandBehavior.SingleResult);
            }, 3);


            return rdr;
        }

        public static SqlDataReader ExecuteReader(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            SqlDataReader rdr = null;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;
            PrepareCommand(cmd, cmdParms);

            ExtensionMethods.InvokeWithRetries(() =>
            {
                rdr = cmd.ExecuteReader(CommandBehavior.SingleResult);
            }, 3);

            return rdr;
        }



        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows.
        /// </summary>
        public static object ExecuteScalar(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            object returnValue = null;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }


            var cmd = new SqlCommand
            {
                CommandText = cmdText,
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            PrepareCommand(cmd, cmdParms);

            ExtensionMethods.InvokeWithRetries(() =>
            {
                returnValue = cmd.ExecuteScalar();
            }, 3);

            return returnValue;
        }




        /// <summary>
        /// Convert.ToInt32 turns a null result from a query with no rows into 0; any successful
        /// attempt overwrites the -1 default.
        /// </summary>
        public static int ExecuteScalarSingleParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter singleParm)
        {
            var val = -1;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                CommandText = cmdText,
                Connection = conn,
                CommandType = cmdType
            };
            if (trans != null)
                cmd.Transaction = trans;
            cmd.Parameters.Add(singleParm);

            ExtensionMethods.InvokeWithRetries(() =>
            {
                val = Convert.ToInt32(cmd.ExecuteScalar());
            }, 3);

            return val;
        }


        public static object ExecuteScalarNoParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText)
        {
            object returnValue = null;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                CommandText = cmdText,
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;

            ExtensionMethods.InvokeWithRetries(() =>
            {
                returnValue = cmd.ExecuteScalar();
            }, 3);

            return returnValue;
        }



        /// <summary>
        /// Returns the row count reported by ExecuteNonQuery, e.g. 1 for a single-row INSERT, and
        /// -1 for statement types other than UPDATE, INSERT and DELETE.
        /// </summary>
        public static int ExecuteNonQuery(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, params SqlParameter[] cmdParms)
        {
            var returnValue = -1;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;
            PrepareCommand(cmd, cmdParms);


            // Each retry re-executes the same SqlCommand, with the same parameters and
            // transaction.
            ExtensionMethods.InvokeWithRetries(() =>
            {
                returnValue = cmd.ExecuteNonQuery();
            }, 3);

            return returnValue;
        }

        public static int ExecuteNonQuerySingleParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText, SqlParameter singleParam)
        {
            var returnValue = -1;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;
            cmd.CommandText = cmdText;
            cmd.Parameters.Add(singleParam);

            ExtensionMethods.InvokeWithRetries(() =>
            {
                returnValue = cmd.ExecuteNonQuery();
            }, 3);

            return returnValue;
        }



        /// <summary>
        /// InsertLocations uses this for the DELETE that empties the table before the inserts.
        /// </summary>
        public static int ExecuteNonQueryNoParm(SqlConnection conn, SqlTransaction trans, CommandType cmdType, string cmdText)
        {
            var returnValue = -1;

            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
            }

            var cmd = new SqlCommand
            {
                Connection = conn,
                CommandType = cmdType
            };

            if (trans != null)
                cmd.Transaction = trans;

            cmd.CommandText = cmdText;

            ExtensionMethods.InvokeWithRetries(() =>
            {
                returnValue = cmd.ExecuteNonQuery();
            }, 3);

            return returnValue;
        }


        /// <summary>
        /// Stores the array under the key, replacing any earlier entry; later changes to these
        /// parameter objects show through in every clone made afterwards.
        /// </summary>
        public static void CacheParameters(string cacheKey, params SqlParameter[] cmdParms)
        {
            ParmCache[cacheKey] = cmdParms;
        }

        /// <summary>
        /// Returns null for an unknown key, otherwise a new array of cloned parameters. Cloning is
        /// needed because a SqlParameter can belong to only one command's collection at a time, and
        /// a reused one would throw when added again.
        /// </summary>
        public static SqlParameter[] GetCacheParameters(string cacheKey)
        {
            var cachedParms = (SqlParameter[])ParmCache[cacheKey];

            if (cachedParms == null)
                return null;

            var clonedParms = new SqlParameter[cachedParms.Length];

            for (int i = 0, j = cachedParms.Length; i < j; i++)
                clonedParms[i] = (SqlParameter)((ICloneable)cachedParms[i]).Clone();

            return clonedParms;
        }

        /// <summary>
        /// Changes the caller's parameters in place: a null Value becomes DBNull.Value, so it is
        /// sent as SQL NULL instead of being treated as missing. A null array adds nothing.
        /// </summary>
        private static void PrepareCommand(SqlCommand cmd, IEnumerable<SqlParameter> cmdParms)
        {

            if (cmdParms != null)
            {
                foreach (SqlParameter parm in cmdParms)
                {
                    if (parm.Value == null)
                        parm.Value = DBNull.Value;
                    cmd.Parameters.Add(parm);
                }
            }
        }
    }
}
