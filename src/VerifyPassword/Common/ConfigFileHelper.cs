/*
 * Turns the machine-protected password in a connection string builder back into plain text,
 * changing and returning that same builder.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DALRITRO.Common
{
    public static class ConfigFileHelper
    {
        // The password is stored as Base64 of ProtectedData.Protect(UTF-8 bytes, null, LocalMachine).
        public static System.Data.SqlClient.SqlConnectionStringBuilder DecryptConnectionString(System.Data.SqlClient.SqlConnectionStringBuilder cn)
        {
            // Unprotect works only on the machine that protected the bytes, and Convert throws
            // FormatException if the stored password is not Base64.
            byte[] password = ProtectedData.Unprotect(Convert.FromBase64String(cn.Password), null, DataProtectionScope.LocalMachine);
            cn.Password = Encoding.UTF8.GetString(password);
            return cn;
        }
    }
}
