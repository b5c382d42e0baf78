using System.Security.Principal;

namespace Brarovo.Framework.Common
{
    public static class WindowsIdentityExtensions
    {
        /// <summary>
        /// True when the identity acts as an administrator.
        /// </summary>
        public static bool IsElevated(this WindowsIdentity identity)
        {
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
