/*
 * Runs queries against databases looked up by name in a shared map of connection strings, sending
 * each to SQLite or to SQL Server depending on its connection string. Both query methods report
 * failure as null with a message in the out parameter rather than by throwing. The failures are a
 * query rejected by the pattern test, an unknown name and any provider exception. GetLastUpdate
 * reads a file time for a named database instead of querying it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Collections.Concurrent;
using System.IO;

namespace Lanralin.Core
{
    public class LanralinDbQueryExecuter
    {
        /// <summary>
        /// Must be filled before any query; keys are the db names callers pass and values are
        /// connection strings. ConcurrentDictionary lets lookups run while other threads add
        /// entries.
        /// </summary>
        public static ConcurrentDictionary<string, string> ConnectionStrings = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// When this returns true the SQLite provider runs the query; otherwise SqlClient does.
        /// </summary>
        public static bool IsSqLiteConnectionString(string connectionString)
        {
            return connectionString != (rx)(rx_i)"initial catalog";
        }


        public static DataTable ExecuteQuery(string db, string query, out string error)
        {
            // Stays empty on success, so callers can test it instead of checking the return value.
            error = string.Empty;

            if (query != (rx)(rx_i)@"^\s*select[^;]*$")
            {
                error = "illegal query";
                return null;
            }

            string mapdb;
            if (!ConnectionStrings.TryGetValue(db, out mapdb))
            {
                error = "unknown db " + db;
                return null;
            }

            // Only this method trims the query; ExecuteScalar passes it as given.
            string q = query.Trim();
            DataTable table = new DataTable();

            if(IsSqLiteConnectionString(mapdb))
            {
                SQLiteConnection conn = new SQLiteConnection(mapdb, true);
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(q, conn);

                try
                {
                    // Fill opens the closed connection itself and closes it again, so no explicit
                    // Open is needed here, unlike in ExecuteScalar.
                    adapter.Fill(table);                    
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return null;
                }
                finally
                {
                    conn.Close();
                }
                return table;
            }

            SqlConnection sqlConn = new SqlConnection(mapdb);
            SqlDataAdapter sqlAdapter = new SqlDataAdapter(q, sqlConn);
            try
            {
                sqlAdapter.Fill(table);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            finally
            {
                sqlConn.Close();
            }

            return table;
        }

        public static object ExecuteScalar(string db, string query, out string error)
        {
            error = string.Empty;

            if (query != (rx)(rx_i)@"^\s*select[^;]*$")
            {
                error = "illegal query";
                return null;
            }

            string mapdb;
            if (!ConnectionStrings.TryGetValue(db, out mapdb))
            {
                error = "unknown db " + db;
                return null;
            }

            if (IsSqLiteConnectionString(mapdb))
            {
                SQLiteConnection conn = new SQLiteConnection(mapdb, true);
                SQLiteCommand command = new SQLiteCommand(query, conn);
                try
                {
                    conn.Open();
                    // Returns the first column of the first row, or null when there are no rows;
                    // the finally block still closes the connection after the value is returned.
                    return command.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return null;
                }
                finally
                {
                    conn.Close();
                }
            }
            SqlConnection sqlConn = new SqlConnection(mapdb);
            SqlCommand sqlCommand = new SqlCommand(query, sqlConn);

            try
            {
                sqlConn.Open();
                return sqlCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
            finally
            {
                sqlConn.Close();
            }
        }

        public static DateTime GetLastUpdate(string db)
        {
            string mapdb;
            if (!ConnectionStrings.TryGetValue(db, out mapdb))
            {
                // Every failure in this method returns DateTime.MinValue instead of an error
                // message.
                return DateTime.MinValue;
            }

            if (mapdb == null || mapdb != (rx)(rx_i)"^data source=([^;]+)")
            {
                return DateTime.MinValue;
            }

            // The path comes from rx.D1 after the test above and must name an existing file.
            string fpath = rx.D1;

            if(!File.Exists(fpath))
                return DateTime.MinValue;

            return File.GetLastWriteTime(fpath);
        }
    }
}
