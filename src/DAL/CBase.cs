/*
 * Helpers that each open a new SqlConnection from the "HIS" connection string, build a command
 * with optional parameters, and run it in one way. ExecuteNonQuery, ExecuteScalar and
 * ExecuteDataSet dispose of their connection before returning. ExecuteReader instead passes its
 * open connection to the returned reader, so the caller must close the reader to close the
 * connection.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace DAL
{
    /// <summary>
    /// Runs SQL on the database of the "HIS" connection string in Web.config.
    /// </summary>
    public class CBase
    {
        private static string ConnectionString
        {
            // Read on every call, so each query uses the current configuration; a missing "HIS"
            // entry makes the indexer return null and this line throw.
            get { return ConfigurationManager.ConnectionStrings["HIS"].ConnectionString; }
        }

        private static SqlCommand Command(SqlConnection connection, string sql, SqlParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            // Calls with no parameters pass an empty params array; the null check covers a null
            // passed explicitly.
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }
            return command;
        }

        /// <summary>A reader that closes its connection when it is closed.</summary>
        public static SqlDataReader ExecuteReader(string sql, params SqlParameter[] parameters)
        {
            SqlConnection connection = new SqlConnection(ConnectionString);
            connection.Open();
            try
            {
                return Command(connection, sql, parameters).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // When building or running the command throws, no reader owns the connection, so
                // it is closed here before the exception is rethrown.
                connection.Close();
                throw;
            }
        }

        public static int ExecuteNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                return Command(connection, sql, parameters).ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                return Command(connection, sql, parameters).ExecuteScalar();
            }
        }

        public static DataSet ExecuteDataSet(string sql, params SqlParameter[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                DataSet ds = new DataSet();
                // The connection is never opened here; Fill opens a closed connection itself and
                // closes it again when done.
                new SqlDataAdapter(Command(connection, sql, parameters)).Fill(ds);
                return ds;
            }
        }
    }
}
