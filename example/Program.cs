/*
 * Checks command-line arguments, read as user name and password pairs, with
 * CustomUsernameTokenManager and prints each name with "accepted" or the fault message.
 */
using System;
using DALRITRO.WseBase;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Example
{
    public class Program
    {
        // Does WSE's part: a plain-text UsernameToken for each user name and password pair.
        public static void Main(string[] args)
        {
            CustomUsernameTokenManager manager = new CustomUsernameTokenManager();
            // The i + 1 bound drops an unpaired last argument: with five arguments, pairs 0,1 and
            // 2,3 run and args[4] is ignored.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                try
                {
                    manager.VerifyToken(new UsernameToken(args[i], args[i + 1], PasswordOption.SendPlainText));
                    Console.WriteLine("{0}: accepted", args[i]);
                }
                catch (SecurityFault fault)
                {
                    Console.WriteLine("{0}: {1}", args[i], fault.Message);
                }
            }
        }
    }
}
