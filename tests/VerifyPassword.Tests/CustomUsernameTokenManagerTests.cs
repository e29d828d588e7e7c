/*
 * Tests CustomUsernameTokenManager end to end. Each test either deletes Service.config beside the
 * assembly or writes one that points at the local TDS stub, then sends tokens through VerifyToken.
 * It checks which tokens are accepted, the SecurityFault code, and what reached the event log. The
 * event log is sent through MONO_EVENTLOG_TYPE to a temp folder, and the user table holds alice
 * with a BCrypt hash of "right".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DALRITRO.WseBase;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Xunit;

namespace VerifyPassword.Tests
{
    // One class, so the tests run one at a time: they share Service.config beside the assembly.
    public class CustomUsernameTokenManagerTests
    {
        private static readonly string Folder = Path.GetDirectoryName(typeof(CustomUsernameTokenManager).Assembly.Location);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh GUID folder and
        /// EventLogText sees only its own entries.
        /// </summary>
        private readonly string _eventLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _table = Path.GetTempFileName();
        private readonly CustomUsernameTokenManager _manager = new CustomUsernameTokenManager();

        public CustomUsernameTokenManagerTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _eventLog);
            // Deleting the file first means a test that never calls UseDatabase runs with no
            // config file.
            File.Delete(Path.Combine(Folder, "Service.config"));
            File.WriteAllText(_table, "alice\t" + BCrypt.Net.BCrypt.HashPassword("right") + "\n");
        }

        private void UseDatabase(string table, string attachDBFilename)
        {
            // Port 0 lets the stub pick a free port, and each call starts a new server that
            // accepts only the login password dbpass.
            int port = SqlServer.Program.Start(0, "dbpass", table);
            // The password is protected just as ConfigFileHelper.DecryptConnectionString expects:
            // Base64 of LocalMachine ProtectedData over UTF-8 bytes.
            string password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("dbpass"), null, DataProtectionScope.LocalMachine));
            File.WriteAllText(Path.Combine(Folder, "Service.config"), string.Format("<configuration><connectionStrings><add connectionString=\""
                + "Data Source=127.0.0.1,{0};User ID=sa;Password={1};AttachDBFilename={2}\" /></connectionStrings></configuration>", port, password, attachDBFilename));
        }

        private void Verify(string userName, string password, PasswordOption option = PasswordOption.SendPlainText)
        {
            _manager.VerifyToken(new UsernameToken(userName, password, option));
        }

        private void Refused(string userName, string password, PasswordOption option = PasswordOption.SendPlainText)
        {
            SecurityFault fault = Assert.Throws<SecurityFault>(() => Verify(userName, password, option));
            Assert.Equal(SecurityFault.FailedAuthenticationCode, fault.Code);
        }

        private string EventLogText()
        {
            return string.Concat(Directory.GetFiles(_eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void DataExchangeNamesPassWithAnyPassword()
        {
            // No config file exists here, so names with @ or a backslash pass with any password
            // without a database lookup.
            Verify("client@host", "any");
            Verify("domain\\client", "any");
        }

        [Fact]
        public void WithoutConfigFileTokenIsRefusedAndLogged()
        {
            Refused("alice", "right");
            Assert.Contains("Source: MeeServer", EventLogText());
        }

        [Fact]
        public void SignInChecksPasswordAgainstStoredHash()
        {
            UseDatabase(_table, string.Empty);
            Verify("alice", "right");
            Refused("alice", "wrong");
            Refused("alice", "right", PasswordOption.SendHashed);
        }

        [Fact]
        public void UnknownUserIsRefusedAndLoggedWithMaskedPassword()
        {
            UseDatabase(_table, string.Empty);
            Refused("bob", "right");
            // The logged connection string must end in the masked password, and the real database
            // password must appear nowhere in the log.
            Assert.Contains("Password=******\", UserName: \"bob\"", EventLogText());
            Assert.DoesNotContain("dbpass", EventLogText());
        }

        [Fact]
        public void SessionNameIsCheckedOnceThenPasses()
        {
            UseDatabase(_table, string.Empty);
            Refused("alice_&id&_1", "wrong");
            Verify("alice_&id&_2", "right");
            // Once the table is emptied, _2 still passes with a wrong password because it was
            // checked before, while the new _3 is refused.
            File.WriteAllText(_table, string.Empty);
            Verify("alice_&id&_2", "wrong");
            Refused("alice_&id&_3", "right");
        }

        [Fact]
        public void EmbeddedDatabaseIsFoundUnderAppDataTwoFoldersUp()
        {
            // Two folders up from the assembly, App_Data is where |DataDirectory| must resolve,
            // and the server's own table path is bogus, so only the attached file can supply
            // alice.
            string appData = Path.Combine(Folder, "..", "..", "App_Data");
            Directory.CreateDirectory(appData);
            File.Copy(_table, Path.Combine(appData, "users.txt"), true);
            UseDatabase("no such table", "|DataDirectory|/users.txt");
            Verify("alice", "right");
        }
    }
}
