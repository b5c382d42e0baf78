/*
 * Tests LogonAsAdmin.Logon against the real credentials dialog and message boxes. The constructor
 * writes an accounts file of domain-qualified user lines, each with a password and a "user" or
 * "admin" marker, and points BRAROVO_ACCOUNTS at it. RunWithUi runs Logon on its own STA thread
 * while the test thread plays scripted steps in turn. Each step waits for the next matching form
 * to appear and then acts on it through Invoke, so the steps have to be listed in the same order
 * as the forms Logon shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Brarovo.Common.UI.Controls;
using Brarovo.Deployment;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// Drives the real dialog and message boxes; needs an X display (xvfb-run).
    /// </summary>
    public class LogonAsAdminTests
    {
        /// <summary>
        /// This is a single fixed path, so the constructor rewrites it for every fact and a fact's
        /// appended lines do not carry over.
        /// </summary>
        private readonly string accounts = Path.Combine(Path.GetTempPath(), "brarovo-accounts.txt");

        public LogonAsAdminTests()
        {
            File.WriteAllLines(accounts, new[] { @"OFFICE\clerk:1234:user", @"OFFICE\admin:secret:admin" });
            Environment.SetEnvironmentVariable("BRAROVO_ACCOUNTS", accounts);
        }

        [Fact]
        public void Logon_CurrentAdministratorGetsTrueWithoutDialog()
        {
            // Adding the account the tests run as, marked admin, lets Logon succeed without
            // showing anything; a dialog here would block, because this call runs on the test
            // thread with no steps beside it.
            File.AppendAllText(accounts, $"{Environment.UserDomainName}\\{Environment.UserName}:x:admin\n");
            var logon = new LogonAsAdmin();

            Assert.True(logon.Logon("braratroRMS"));
            Assert.False(logon.LogonAsAnotherUser);
            // No other account was used, so no user name is kept.
            Assert.Null(logon.User);
        }

        [Fact]
        public void Logon_AsksAgainUntilAnAdministratorsCredentials()
        {
            var logon = new LogonAsAdmin();

            // Steps in order: OK with an empty name keeps the dialog open with an error, a wrong
            // admin password brings a message box, and so does a correct password for a non-admin
            // account; only the admin's correct credentials end the loop.
            var result = RunWithUi(() => logon.Logon("braratroRMS"),
                () => OnDialog(dialog =>
                {
                    Assert.Contains("braratroRMS", dialog.Message);
                    Click(dialog, "OK");
                }),
                // An empty user name is refused inside the dialog.
                () => OnDialog(dialog =>
                {
                    Assert.Equal("Enter a user name.", dialog.Controls["error"].Text);
                    Type(dialog, @"OFFICE\admin", "wrong");
                }),
                () => OnMessageBox("OK"),
                () => OnDialog(dialog => Type(dialog, @"OFFICE\clerk", "1234")),
                () => OnMessageBox("OK"),
                () => OnDialog(dialog => Type(dialog, @"OFFICE\admin", "secret")));

            Assert.True(result);
            Assert.True(logon.LogonAsAnotherUser);
            Assert.Equal("OFFICE", logon.Domain);
            Assert.Equal("admin", logon.User);
            // Password is a SecureString, read back here through a BSTR to compare its text.
            Assert.Equal("secret", Marshal.PtrToStringBSTR(Marshal.SecureStringToBSTR(logon.Password)));
        }

        [Fact]
        public void Logon_CancelAsksToConfirm()
        {
            // Cancel followed by "No" on the confirmation returns to the dialog; a second Cancel
            // followed by "Yes" ends Logon with false.
            var result = RunWithUi(() => new LogonAsAdmin().Logon("braratroRMS"),
                () => OnDialog(dialog => Click(dialog, "Cancel")),
                () => OnMessageBox("No"),
                () => OnDialog(dialog => Click(dialog, "Cancel")),
                () => OnMessageBox("Yes"));

            Assert.False(result);
        }

        /// <summary>
        /// Runs the call on a UI thread while the steps act on the forms it shows, one by one.
        /// </summary>
        private static bool RunWithUi(Func<bool> call, params Action[] steps)
        {
            var result = false;
            // An unhandled exception on a worker thread would end the whole test process, so it is
            // caught and then asserted null after the join.
            Exception failure = null;
            var ui = new Thread(() =>
            {
                try
                {
                    result = call();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            // Windows Forms dialogs need a single-threaded apartment, and the apartment state must
            // be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The steps run on the test thread; each one blocks until its form is shown, so they
            // follow the UI's pace.
            foreach (var step in steps)
                step();
            Assert.True(ui.Join(20000), "Logon did not return.");
            Assert.Null(failure);
            return result;
        }

        /// <summary>
        /// Polls Application.OpenForms for up to 20 seconds for a visible form that matches, then
        /// pauses 300 ms before handing it back.
        /// </summary>
        private static Form WaitForForm(Func<Form, bool> match)
        {
            Form found = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    found = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible && match(form));
                }
                catch (InvalidOperationException)
                {
                    // The list changed meanwhile.
                }
                return found != null;
            }, 20000), "No such form is shown.");
            Thread.Sleep(300);
            return found;
        }

        private static void OnDialog(Action<UserCredentialsDialog> action)
        {
            var dialog = (UserCredentialsDialog)WaitForForm(form => form is UserCredentialsDialog);
            // Invoke runs the action on the thread that owns the dialog, and an exception thrown
            // there, such as a failed assertion, is raised again on the test thread.
            dialog.Invoke(new Action(() => action(dialog)));
        }

        private static void OnMessageBox(string button)
        {
            // Any visible form other than the credentials dialog is taken to be the message box,
            // and its caption is then checked.
            var box = WaitForForm(form => !(form is UserCredentialsDialog));
            box.Invoke(new Action(() =>
            {
                Assert.Equal("Logon as administrator", box.Text);
                Click(box, button);
            }));
        }

        private static void Type(Form dialog, string user, string password)
        {
            // Controls are looked up by their Name keys, so these names must match the dialog's
            // controls.
            dialog.Controls["userName"].Text = user;
            dialog.Controls["password"].Text = password;
            Click(dialog, "OK");
        }

        private static void Click(Form form, string text)
        {
            // Single throws unless exactly one button carries this text.
            form.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
        }
    }
}
