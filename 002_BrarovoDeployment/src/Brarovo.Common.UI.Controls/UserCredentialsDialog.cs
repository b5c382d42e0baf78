/*
 * Builds a fixed-layout Windows Forms dialog for a user name and password. OK splits the name at
 * its first backslash into Domain and User and copies the password box into a new read-only
 * SecureString, which the dialog owns and disposes. Each showing clears the password and, when
 * asked, opens osk.exe, which is killed when the form hides or is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Security;
using System.Windows.Forms;
using Brarovo.Framework.Common;
using Brarovo.Framework.Windows;

namespace Brarovo.Common.UI.Controls
{
    /// <summary>
    /// Asks for a user name, as DOMAIN\user or user, and a password.
    /// </summary>
    public class UserCredentialsDialog : Form
    {
        private static readonly log4net.ILog Log = LogFactory.Instance.GetLogger(typeof(UserCredentialsDialog));

        private readonly Label messageLabel = new Label { Location = new Point(12, 12), Size = new Size(356, 48) };
        private readonly TextBox userNameBox = new TextBox { Name = "userName", Location = new Point(100, 68), Width = 268 };
        private readonly TextBox passwordBox = new TextBox { Name = "password", Location = new Point(100, 98), Width = 268, UseSystemPasswordChar = true };
        private readonly Label errorLabel = new Label { Name = "error", Location = new Point(12, 128), Size = new Size(356, 20), ForeColor = Color.Firebrick };
        private readonly Button okButton = new Button { Name = "ok", Text = "OK", Location = new Point(212, 156) };
        private readonly Button cancelButton = new Button { Name = "cancel", Text = "Cancel", Location = new Point(293, 156), DialogResult = DialogResult.Cancel };
        /// <summary>
        /// Starts empty so Password is not null before the first OK.
        /// </summary>
        private SecureString password = new SecureString();
        private Process keyboard;

        public UserCredentialsDialog()
        {
            Text = "Enter credentials";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(380, 190);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // Only OK has a handler, and it sets DialogResult only when the input passes, so Enter
            // through AcceptButton cannot close the dialog with an empty name under
            // ValidateUsername.
            okButton.Click += OnOkClick;
            Controls.AddRange(new Control[]
            {
                messageLabel,
                new Label { Text = "User name:", Location = new Point(12, 71), AutoSize = true },
                userNameBox,
                new Label { Text = "Password:", Location = new Point(12, 101), AutoSize = true },
                passwordBox,
                errorLabel,
                okButton,
                cancelButton
            });
        }

        /// <summary>
        /// ValidateUsername refuses OK with an empty user name; IncorrectPassword shows that the
        /// last try failed.
        /// </summary>
        public WinApi.CredUiFlags Flags { get; set; }

        /// <summary>
        /// Opens the system's on-screen keyboard beside the dialog.
        /// </summary>
        public bool UseOnScreenKeyboard { get; set; }

        public string Message
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        public string User { get; private set; }

        public string Domain { get; private set; }

        public SecureString Password
        {
            get { return password; }
        }

        /// <summary>
        /// Each showing asks for the password anew.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible)
            {
                CloseKeyboard();
                return;
            }
            // The error text is set from Flags alone, so a message left by a refused OK is reset
            // on the next showing.
            errorLabel.Text = (Flags & WinApi.CredUiFlags.IncorrectPassword) != 0 ? "The user name or password is incorrect." : string.Empty;
            passwordBox.Clear();
            (userNameBox.TextLength == 0 ? userNameBox : passwordBox).Focus();
            if (UseOnScreenKeyboard)
                OpenKeyboard();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CloseKeyboard();
                password.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            var name = userNameBox.Text.Trim();
            if ((Flags & WinApi.CredUiFlags.ValidateUsername) != 0 && name.Length == 0)
            {
                errorLabel.Text = "Enter a user name.";
                userNameBox.Focus();
                return;
            }
            var separator = name.IndexOf('\\');
            Domain = separator < 0 ? string.Empty : name.Substring(0, separator);
            User = name.Substring(separator + 1);
            // Disposing the previous instance makes a reference taken from Password before this OK
            // unusable.
            password.Dispose();
            password = new SecureString();
            foreach (var c in passwordBox.Text)
                password.AppendChar(c);
            // SecureString takes single chars only; MakeReadOnly then stops later appends.
            password.MakeReadOnly();
            DialogResult = DialogResult.OK;
        }

        private void OpenKeyboard()
        {
            try
            {
                // UseShellExecute false starts osk.exe directly; a failure is only logged, so the
                // dialog still works without the keyboard.
                keyboard = Process.Start(new ProcessStartInfo("osk.exe") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't open the on-screen keyboard.", ex);
            }
        }

        private void CloseKeyboard()
        {
            try
            {
                // HasExited skips a keyboard the user already closed; an
                // InvalidOperationException, as when the process is gone, is logged and ignored.
                if (keyboard != null && !keyboard.HasExited)
                    keyboard.Kill();
            }
            catch (InvalidOperationException ex)
            {
                Log.Warn("Couldn't close the on-screen keyboard.", ex);
            }
            // Cleared in every case so a later call does nothing.
            keyboard = null;
        }
    }
}
