/*
 * Opens a new connection on each call and runs one command with the given parameters, returning a
 * reader over the still-open connection.
 */
using System.Data;
using System.Data.SqlClient;

namespace DALRITRO.Common
{
    public static class SqlHelper
    {
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            command.Parameters.AddRange(commandParameters);
            // CloseConnection ties the connection to the reader: disposing the reader closes the
            // connection, so the caller must dispose it.
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }
    }
}
