/*
 * Checks a password against a stored BCrypt hash with BCrypt.Net.
 */
namespace DALRITRO.Common
{
    public static class Hash
    {
        public static bool BCryptVerify(string password, string hash)
        {
            return BCrypt.Net.BCrypt.Verify(password, hash);
        }
    }
}
