// Stand-in for WSE 3.0, the host, which no registry serves: the types the project names, and
// VerifyToken, which does WSE's part with a token.
using System;
using System.Xml;

namespace Microsoft.Web.Services3.Security
{
    public class SecurityFault : Exception
    {
        public static readonly XmlQualifiedName FailedAuthenticationCode = new XmlQualifiedName("FailedAuthentication",
            "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

        public SecurityFault(string message, XmlQualifiedName code)
            : base(message)
        {
            Code = code;
        }

        public XmlQualifiedName Code { get; private set; }
    }
}

namespace Microsoft.Web.Services3.Security.Tokens
{
    public enum PasswordOption
    {
        SendHashed,
        SendPlainText
    }

    public class UsernameToken
    {
        public UsernameToken(string username, string password, PasswordOption passwordOption)
        {
            Username = username;
            Password = password;
            PasswordOption = passwordOption;
        }

        public string Username { get; private set; }
        public string Password { get; private set; }
        public PasswordOption PasswordOption { get; private set; }
    }

    public abstract class UsernameTokenManager
    {
        protected UsernameTokenManager() { }
        protected UsernameTokenManager(XmlNodeList nodes) { }

        protected abstract string AuthenticateToken(UsernameToken token);
        protected abstract void VerifyPlainTextPassword(UsernameToken token, string authenticatedPassword);
        protected abstract void OnLogonUserFailed(UsernameToken token);

        public void VerifyToken(UsernameToken token)
        {
            try
            {
                // This stub sends every token to VerifyPlainTextPassword whatever its
                // PasswordOption, where WSE sends hashed passwords to VerifyHashedPassword.
                VerifyPlainTextPassword(token, AuthenticateToken(token));
            }
            catch (Exception)
            {
                OnLogonUserFailed(token);
            }
        }
    }
}
