/*
 * Checks WSE 3.0 username tokens against BCrypt hashes read from the TBL_Admin table of a SQL
 * Server database. AuthenticateToken looks up the stored hash and returns "tokenName|hash". The
 * WSE pipeline passes that string to VerifyPlainTextPassword, which does the actual comparison.
 * Names containing "_&id&_" are cached for five minutes in a dictionary that both methods share
 * under one static lock, and a cached entry is hash-checked only until a token first passes
 * against it. Names with "@" or "\" after the first character skip both the lookup and the check.
 */
using System;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Linq;
using System.Security.Authentication;
using System.Security.Policy;
using Microsoft.Web.Services3.Security.Tokens;
using Microsoft.Web.Services3.Security;
using System.Collections.Generic;
using DALRITRO.Common;

namespace DALRITRO.WseBase
{
    /// <summary>
    /// Overrides the token lookup and the plain-text check of UsernameTokenManager so that token
    /// passwords are compared against stored hashes.
    /// </summary>
    public class CustomUsernameTokenManager : UsernameTokenManager
    {
        /// <summary>
        /// Holds the directory of the executing assembly, filled on first use; an empty string
        /// means it has not been resolved yet.
        /// </summary>
        private string _serverConfigPath = string.Empty;
        /// <summary>
        /// Holds the decrypted connection string, built once; it stays null while the config cannot
        /// be read, so every later cache miss tries to load it again.
        /// </summary>
        private System.Data.SqlClient.SqlConnectionStringBuilder _connectionString = null;

        /// <summary>
        /// Cache entry for one token name: the stored hash, when it was fetched, and whether a
        /// token has already passed BCrypt against it.
        /// </summary>
        private class UserPass
        {
            public string LoginPass { get; set; }
            public DateTime LastCheckTime { get; set; }
            public bool IsVerify { get; set; }
        }
        /// <summary>
        /// Keyed by the full token name including the "_&amp;id&amp;_" suffix, so each suffix gets
        /// its own entry and its own expiry.
        /// </summary>
        private Dictionary<string, UserPass> _userPass = new Dictionary<string, UserPass>();
        /// <summary>
        /// Static, so every instance shares this lock even though each instance has its own
        /// dictionary.
        /// </summary>
        private static object _syncRoot = new Object();
        public CustomUsernameTokenManager() { }
        public CustomUsernameTokenManager(XmlNodeList nodes)
            : base(nodes)
        {
        }

        /// <summary>
        /// The hash part of the result is empty when no password could be found.
        /// </summary>
        protected override string AuthenticateToken(UsernameToken token)
        {
            string mixUserName = token.Username;
            // A match at position 0 does not count, so "@admin" still goes through the normal
            // lookup, while "x@y" returns an empty string and VerifyPlainTextPassword skips it as
            // well.
            if (mixUserName.IndexOf("@") > 0
                || mixUserName.IndexOf("\\") > 0)
                return string.Empty; //表示是交换数据客户端发送的请求

            string serverPassword = string.Empty;
            string userName = mixUserName;
            // For "alice_&id&_42", idx is 5 and the database is queried for "alice"; without the
            // marker the whole name is used and nothing is cached.
            int idx = mixUserName.IndexOf("_&id&_");
            if (idx > 0)
            {
                userName = mixUserName.Substring(0, idx);
                lock (_syncRoot)
                {
                    int count = _userPass.Count;
                    if (count > 0)
                    {
                        string key = "";
                        // Walks backwards so that removing an expired key does not disturb the
                        // positions still to be visited; every call prunes the whole cache, not
                        // only the requested key.
                        for (int i = count - 1; i >= 0; i--)
                        {
                            key = _userPass.Keys.ElementAt(i);
                            // An entry fetched at 10:00 is served until 10:05 and removed on the
                            // first call after that.
                            if (_userPass[key].LastCheckTime.AddMinutes(5) > DateTime.Now)
                            {
                                if (key == mixUserName)
                                    serverPassword = _userPass[key].LoginPass;
                            }
                            else
                            {
                                _userPass.Remove(key);
                            }
                        }
                    }
                }
            }

            // Reached on a cache miss, on an expired entry, or for any name without the marker.
            if (serverPassword.Length == 0)
            {
                if (_serverConfigPath.Length == 0)
                {
                    _serverConfigPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                }

                if (_connectionString == null)
                {
                    ServiceConfigFileHelper configFileHelper = null;
                    try
                    {
                        // If the constructor throws, the exception is swallowed, the connection
                        // string stays null, and no database query is made.
                        configFileHelper = new ServiceConfigFileHelper(_serverConfigPath);
                    }
                    catch
                    {
                    }

                    if (configFileHelper != null)
                    {
                        System.Data.SqlClient.SqlConnectionStringBuilder cn = configFileHelper.GetConnectionString();
                        if (cn != null)
                        {
                            // The stored connection string must be decrypted before it can be
                            // used.
                            cn = ConfigFileHelper.DecryptConnectionString(cn);
                            if (ConnectionStringHelper.IsEmbeddedDatabase(cn))
                            {
                                string rootPath = string.Empty;
                                // The |DataDirectory| placeholder is resolved to App_Data under
                                // this directory when it holds a WebApp folder, otherwise two
                                // levels up; for D:\app\bin\svc that gives D:\app\App_Data.
                                if (System.IO.Directory.Exists(System.IO.Path.Combine(_serverConfigPath, "WebApp")))
                                {
                                    rootPath = _serverConfigPath;
                                }
                                else
                                {
                                    rootPath = System.IO.Directory.GetParent(_serverConfigPath).Parent.FullName;
                                }
                                cn.AttachDBFilename = cn.AttachDBFilename.Replace("|DataDirectory|", System.IO.Path.Combine(rootPath, "App_Data"));
                            }
                            _connectionString = cn;
                        }
                    }
                }
                if (_connectionString != null)
                {
                    // Uses a parameterised query; only the first row's Password column is read,
                    // and BCryptVerify later treats it as a hash.
                    string sql = "SELECT Password FROM TBL_Admin WHERE UserName=@UserName";
                    System.Data.SqlClient.SqlParameter[] parms = new System.Data.SqlClient.SqlParameter[]{ 
                        new System.Data.SqlClient.SqlParameter("@UserName",userName) };

                    System.Data.SqlClient.SqlDataReader dr = null;
                    try
                    {
                        dr = SqlHelper.ExecuteReader(_connectionString.ConnectionString, System.Data.CommandType.Text, sql, parms);
                        if (dr.Read())
                        {
                            serverPassword = dr.GetString(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to get password for user \"{0}\" from database: {1}", userName, ex), EventLogEntryType.Error);
                    }
                    finally
                    {
                        if (dr != null)
                        {
                            dr.Close();
                        }
                    }

                    // Only names with the marker are cached, and an empty result is never cached,
                    // so the next call queries the database again.
                    if (serverPassword.Length > 0)
                    {
                        if (idx > 0)
                        {
                            lock (_syncRoot)
                            {
                                // IsVerify starts false, so the first token for this name must
                                // still pass BCrypt.
                                _userPass.Add(mixUserName, new UserPass() { LoginPass = serverPassword
                                    , LastCheckTime = DateTime.Now , IsVerify = false });
                            }
                        }
                    }
                    else
                    {
                        System.Data.SqlClient.SqlConnectionStringBuilder logableCN = ConnectionStringHelper.LoggableConnectionString(_connectionString);
                        Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to get password. Connection string: \"{0}\", UserName: \"{1}\"", logableCN.ConnectionString, userName), EventLogEntryType.Error);
                    }
                }
            }

            if (serverPassword.Length == 0)
            {
                Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to get password. Token.UserName: {0}", mixUserName), EventLogEntryType.Error);
            }

            // The token name is carried along so that VerifyPlainTextPassword can find the cache
            // entry; the password half is the stored hash, not the token's plain password.
            return mixUserName + "|" + serverPassword;
        }

        /// <summary>
        /// 自定义验证密码
        /// </summary>
        /// <param name="token"></param>
        /// <param name="authenticatedPassword"></param>
        protected override void VerifyPlainTextPassword(UsernameToken token, string authenticatedPassword)
        {
            if (token == null) throw new ArgumentNullException("token");
            if (token.Username.IndexOf("@") > 0
                || token.Username.IndexOf("\\") > 0)
                return; //表示是交换数据客户端发送的请求

            // BCrypt needs the plain password, so tokens that send a hashed password or none are
            // rejected.
            if (token.PasswordOption != PasswordOption.SendPlainText)
                throw new ArgumentException(string.Format("The UsernameToken must have a PasswordOption property equal to {0}.",
                "PasswordOption.SendPlainText"), "token");
            
            if (authenticatedPassword == null)
                throw new ArgumentException("The built-in UsernameTokenManager failed to provide a password. Please see the documentation for more details on the UsernameTokenManager.AuthenticateToken method.");
            
            // Index 0 is the token name and index 1 the stored hash, as joined by
            // AuthenticateToken.
            string[] userPass = authenticatedPassword.Split(new char[] { '|' });
            if (userPass == null || userPass.Length < 2)
                throw new InvalidOperationException("The password provided by the SecurityTokenManager does not match the one on the incoming token.");
            
            // Names not in the cache (no marker, or expired and removed) are checked with BCrypt
            // on every request.
            lock (_syncRoot){
                if (!_userPass.ContainsKey(userPass[0])){
                    if (!Common.Hash.BCryptVerify(token.Password, userPass[1]))
                        throw new InvalidOperationException("The password provided by the SecurityTokenManager does not match the one on the incoming token.");
                }else{
                    // For a cached name only the first token is checked; once IsVerify is set,
                    // tokens with the same name are accepted without a comparison until the entry
                    // expires after five minutes.
                    if(!_userPass[userPass[0]].IsVerify){
                        if (!Common.Hash.BCryptVerify(token.Password, userPass[1]))
                            throw new InvalidOperationException("The password provided by the SecurityTokenManager does not match the one on the incoming token.");
                        _userPass[userPass[0]].IsVerify = true;
                    }            
                }
            }
        }

        /// <summary>
        /// 自定义报错内容
        /// </summary>
        /// <param name="token"></param>
        protected override void OnLogonUserFailed(UsernameToken token)
        {
            // Any exception from logging is caught and logged, so control still reaches the fault
            // below.
            try
            {
                Utility.WriteEventLogWithNoException("MeeServer", "The security token could not be authenticated or authorized.", EventLogEntryType.Error);
                // The stack trace records which caller path led to the failed logon.
                System.Diagnostics.StackTrace logStackTrace = new System.Diagnostics.StackTrace();
                Utility.WriteEventLogWithNoException("MeeServer", logStackTrace.ToString(), EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Utility.WriteEventLogWithNoException("MeeServer", ex.ToString(), EventLogEntryType.Error);
            }
            // Thrown as a SOAP security fault with the FailedAuthentication code, so the client
            // receives an authentication error.
            throw new SecurityFault("The security token could not be authenticated or authorized.", SecurityFault.FailedAuthenticationCode);
        }
    }
}
