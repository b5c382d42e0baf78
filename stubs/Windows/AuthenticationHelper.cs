// STAND-IN for Windows sign-in (LogonUser and the administrators group), which this machine
// lacks. The accounts come from the file that the environment variable BRAROVO_ACCOUNTS names,
// one "DOMAIN\user:password:admin" or "DOMAIN\user:password:user" a line. An unknown user or a
// wrong password is refused; the current user (Environment.UserDomainName\Environment.UserName)
// is an administrator only when the file says so.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace Brarovo.Framework.Windows
{
    internal static class AuthenticationHelper
    {
        /// <param name="ignoreUac">The stand-in has no UAC, so it does not change the answer.</param>
        public static bool IsCurrentUserInAdminRole(bool ignoreUac)
        {
            var account = FindAccount(Environment.UserName, Environment.UserDomainName);
            return account != null && account.IsAdministrator;
        }

        /// <summary>
        /// The signed-on account, or null when the user is unknown or the password wrong. With no
        /// domain, the first account of that user name is taken.
        /// </summary>
        public static WindowsIdentity LogonUser(string user, string domain, SecureString password)
        {
            var account = FindAccount(user, domain);
            return account != null && account.Password == ToPlainText(password) ? new AccountIdentity(account) : null;
        }

        public static void CloseToken(WindowsIdentity identity)
        {
            identity?.Dispose();
        }

        public static bool IsUserCredentialsValid(WindowsIdentity identity)
        {
            return identity is AccountIdentity;
        }

        /// <param name="ignoreUac">The stand-in has no UAC, so it does not change the answer.</param>
        public static bool IsUserInAdminRole(WindowsIdentity identity, bool ignoreUac)
        {
            return (identity as AccountIdentity)?.Account.IsAdministrator == true;
        }

        private static Account FindAccount(string user, string domain)
        {
            var fileName = Environment.GetEnvironmentVariable("BRAROVO_ACCOUNTS");
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return null;
            return File.ReadAllLines(fileName)
                .Select(line => line.Split(':'))
                .Where(parts => parts.Length == 3)
                .Select(parts => new Account(parts[0].Trim(), parts[1], parts[2].Trim().Equals("admin", StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(account => account.User.Equals(user, StringComparison.OrdinalIgnoreCase)
                                           && (string.IsNullOrEmpty(domain) || account.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)));
        }

        private static string ToPlainText(SecureString password)
        {
            if (password == null)
                return string.Empty;
            var text = Marshal.SecureStringToBSTR(password);
            try
            {
                return Marshal.PtrToStringBSTR(text);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(text);
            }
        }

        private sealed class Account
        {
            public Account(string name, string password, bool isAdministrator)
            {
                var separator = name.IndexOf('\\');
                Domain = separator < 0 ? string.Empty : name.Substring(0, separator);
                User = name.Substring(separator + 1);
                Password = password;
                IsAdministrator = isAdministrator;
            }

            public string Domain { get; }
            public string User { get; }
            public string Password { get; }
            public bool IsAdministrator { get; }
        }

        /// <summary>
        /// A signed-on account of the file; it rides on the current process's token.
        /// </summary>
        private sealed class AccountIdentity : WindowsIdentity
        {
            public AccountIdentity(Account account)
                : base(WindowsIdentity.GetCurrent().Token, "BrarovoAccounts", WindowsAccountType.Normal, true)
            {
                Account = account;
            }

            public Account Account { get; }

            public override string Name => Account.Domain + "\\" + Account.User;
        }
    }
}
