using System;

namespace Brarovo.Framework.Windows
{
    public static class WinApi
    {
        /// <summary>
        /// CREDUI_FLAGS of the Windows credentials dialog.
        /// </summary>
        [Flags]
        public enum CredUiFlags
        {
            IncorrectPassword = 0x1,
            ValidateUsername = 0x400,
            Persist = 0x1000,
            Generic = 0x40000
        }
    }
}
