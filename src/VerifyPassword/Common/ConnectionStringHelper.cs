/*
 * Helpers on connection string builders: one tells whether a database file is attached, and one
 * makes a copy that is fit for logs.
 */
namespace DALRITRO.Common
{
    public static class ConnectionStringHelper
    {
        public static bool IsEmbeddedDatabase(System.Data.SqlClient.SqlConnectionStringBuilder cn)
        {
            // Any non-empty AttachDBFilename counts as embedded.
            return cn.AttachDBFilename.Length > 0;
        }

        public static System.Data.SqlClient.SqlConnectionStringBuilder LoggableConnectionString(System.Data.SqlClient.SqlConnectionStringBuilder cn)
        {
            // The copy is built from the string, so masking its password leaves the caller's
            // builder untouched.
            System.Data.SqlClient.SqlConnectionStringBuilder loggable = new System.Data.SqlClient.SqlConnectionStringBuilder(cn.ConnectionString);
            loggable.Password = "******";
            return loggable;
        }
    }
}
