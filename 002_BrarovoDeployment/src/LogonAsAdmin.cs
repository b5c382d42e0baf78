using System;
using System.Security.Principal;
using System.Windows.Forms;
using Brarovo.Common.UI.Controls;
using Brarovo.Framework.Windows;

namespace Brarovo.Deployment
{
    /// <summary>
    /// Provides a user interface for the Windows security credentials management. 
    /// </summary>
    public class LogonAsAdmin
    {
        /// <summary>
        /// The window that owns the logon dialog.
        /// </summary>
        public IWin32Window Parent { get; set; }

        /// <summary>
        /// Indicates whether UI authentication should be displayed using the On screen keyboard. 
        /// </summary>
        public bool UseOnScreenKeyboard { get; set; }

        /// <summary>
        /// The value indicates that successful authentication was performed using another user's credentials.
        /// </summary>
        public bool LogonAsAnotherUser { get; private set; }

        /// <summary>
        /// User's domain in 'DOMAIN' format.
        /// </summary>
        /// <remarks>
        /// Empty result indicates that no successful authentication was performed.
        /// </remarks>
        public string Domain { get; private set; }

        /// <summary>
        /// User name. 
        /// </summary>
        /// <remarks>
        /// Empty result indicates that no successful authentication was performed.
        /// </remarks>
        public string User { get; private set; }

        /// <summary>
        /// Returns the SecureString object that contains the processo asociated to the user.
        /// </summary>
        /// <remarks>
        /// Null result indicates that no successful authentication was performed.
        /// </remarks>
        public System.Security.SecureString Password { get; private set; }

        /// <summary>
        /// Initializes an instance of a 'LogonAsAdmin' class.
        /// </summary>
        public LogonAsAdmin() : this(null, false)
        {}

        /// <summary>
        /// Initializes an instance of a 'LogonAsAdmin' class.
        /// </summary>
        public LogonAsAdmin(IWin32Window parentWindow) : this(parentWindow, false)
        {}
        
        /// <summary>
        /// Initializes an instance of a 'LogonAsAdmin' class.
        /// </summary>
        public LogonAsAdmin(bool useOnScreenKeyboard) : this(null, useOnScreenKeyboard)
        {}

        /// <summary>
        /// Initializes an instance of a 'LogonAsAdmin' class.
        /// </summary>
        public LogonAsAdmin(IWin32Window parentWindow, bool useOnScreenKeyboard)
        {
            Parent = parentWindow;
            UseOnScreenKeyboard = useOnScreenKeyboard;
            LogonAsAnotherUser = false;
        }

        /// <summary>
        /// Invokes the UI for the user authentication.
        /// Return non zero if authentication was successful or zero if not.
        /// </summary>
        public bool Logon(string productName)
        {
            // Already elevated, so no dialog is shown and User, Domain and Password stay unset.
            // LogonAsAnotherUser stays false.
            if (AuthenticationHelper.IsCurrentUserInAdminRole(true))
                return true;

            using (var dialog = CreateCredentialsDialog(UseOnScreenKeyboard, productName)) {
                // Loops until the user enters valid admin credentials or confirms the cancel.
                // Invalid input or a refused cancel shows the dialog again.
                while (true) {
                    switch (dialog.ShowDialog(Parent)) {
                        case DialogResult.OK:
                            if (IsValidAdminCredentials(dialog)) {
                                User = dialog.User;
                                Domain = dialog.Domain;
                                // Copied because the dialog, and its SecureString, is disposed
                                // when the using block ends.
                                Password = dialog.Password.Copy();
                                LogonAsAnotherUser = true;
                                return true;
                            }
                            dialog.Flags |= WinApi.CredUiFlags.IncorrectPassword;
                            break;

                        case DialogResult.Cancel:
                            if (CancelAuthentication(productName))
                                return false;
                            break;

                        default:
                            // Any result besides OK or Cancel is treated as a contract break, not
                            // as a cancel.
                            throw new NotSupportedException("Unsupported dialog result.");
                    }
                }
            }
        }

        private static UserCredentialsDialog CreateCredentialsDialog(bool useOnScreenKeyboard, string productName)
        {
            // IncorrectPassword is set only after a failed try, so the first showing has no
            // wrong-password state.
            return new UserCredentialsDialog {
                Flags = WinApi.CredUiFlags.Generic | WinApi.CredUiFlags.ValidateUsername | WinApi.CredUiFlags.Persist,
                UseOnScreenKeyboard = useOnScreenKeyboard,
                Message = string.Format(Properties.Resources.LogonAsAdminSpecifyTheUserWithAdministratorRights, productName),
            };
        }

        private bool IsValidAdminCredentials(UserCredentialsDialog dialog)
        {
            var identity = AuthenticationHelper.LogonUser(
                dialog.User, dialog.Domain, dialog.Password);
            try {
                // The short-circuit skips the admin check, and its second message box, when the
                // credentials themselves fail.
                return IsValidCredentials(identity) && IsAdminCredentials(identity);
            }
            finally {
                // The token is closed even when a check throws or shows a message box.
                AuthenticationHelper.CloseToken(identity);
            }
        }

        private bool IsValidCredentials(WindowsIdentity identity)
        {
            if (AuthenticationHelper.IsUserCredentialsValid(identity))
                return true;
            MessageBox.Show(Parent, Properties.Resources.LogonAsAdminInvalidCredentials, Properties.Resources.LogonAsAdminWarningCaption,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        private bool IsAdminCredentials(WindowsIdentity identity)
        {
            if (AuthenticationHelper.IsUserInAdminRole(identity, true))
                return true;
            MessageBox.Show(Parent, Properties.Resources.LogonAsAdminProvidedUserIsNotAnAdmin, Properties.Resources.LogonAsAdminWarningCaption,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        private bool CancelAuthentication(string productName)
        {
            // Defaults to No, so pressing Enter returns to the dialog instead of giving up. The
            // second format argument inserts a line break into the message.
            return MessageBox.Show(Parent, string.Format(Properties.Resources.LogonAsAdminCancelLogonFormat, productName, Environment.NewLine), 
                Properties.Resources.LogonAsAdminWarningCaption,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
