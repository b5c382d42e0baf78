/*
 * A command-line tool with three modes picked by the first argument: detect prints what
 * InstallerHelper finds of each edition, logon asks LogonAsAdmin for administrator rights, and
 * update checks a server for a newer release, downloads it and starts its installer through
 * Updater. The exit code is 0 on success, 1 when the logon is cancelled or the update records an
 * error, and 2 for a wrong command line.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Deployment;
using Brarovo.Deployment.Update;
using Brarovo.Deployment.Update.Configuration;
using Brarovo.Framework.Common.Office;
using Brarovo.Front.Common.Dependency;

namespace DeploymentExample
{
    /// <summary>
    /// Usage: DeploymentExample.exe detect | update server-url current-version | logon product-name
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // With no arguments the switch gets null and falls to default; "update" and "logon"
            // also land there unless the count is exact, e.g. "update" with one extra argument
            // prints usage and returns 2.
            switch (args.Length > 0 ? args[0] : null)
            {
                case "detect":
                    Detect();
                    return 0;
                case "update" when args.Length == 3:
                    // new Uri and Version.Parse throw on malformed text; GetResult blocks until
                    // the update ends and rethrows its exception as it is, not wrapped in an
                    // AggregateException.
                    return UpdateAsync(new Uri(args[1]), Version.Parse(args[2])).GetAwaiter().GetResult();
                case "logon" when args.Length == 2:
                    return Logon(args[1]);
                default:
                    Console.Error.WriteLine("Usage: DeploymentExample.exe detect | update server-url current-version | logon product-name");
                    return 2;
            }
        }

        private static void Detect()
        {
            // Every property is read once while the array is built; the loop then joins by string
            // concatenation, so a null value prints as nothing after the colon.
            var found = new (string, object)[]
            {
                ("RMS product", InstallerHelper.GetProductName(BackVisualizationMode.RMS)),
                ("RMS registry key", InstallerHelper.RmsMainRegistryKey),
                ("RMS server installed", InstallerHelper.IsServerInstalled),
                ("RMS server folder", InstallerHelper.RmsServerInstallationFolder),
                ("RMS office installed", InstallerHelper.IsOfficeInstalled),
                ("RMS office executable", InstallerHelper.RmsOfficeExecutablePath),
                ("RMS front installed", InstallerHelper.IsFrontInstalled),
                ("RMS front folder", InstallerHelper.RmsFrontInstallationFolder),
                ("RMS agent installed", InstallerHelper.IsAgentInstalled),
                ("Chain product", InstallerHelper.GetProductName(BackVisualizationMode.Chain)),
                ("Chain registry key", InstallerHelper.ChainMainRegistryKey),
                ("Chain server installed", InstallerHelper.IsChainServerInstalled),
                ("Chain server folder", InstallerHelper.ChainServerInstallationFolder),
                ("Chain office installed", InstallerHelper.IsChainOfficeInstalled),
                ("FineReader Engine installed", InstallerHelper.IsFineReaderEngineInstalled),
                ("FineReader Engine folder", InstallerHelper.FineReaderEngineInstallationFolder),
                ("FineReader Engine license manager", InstallerHelper.FineReaderEngineLicenseManagerExecutable),
                ("System reboot pending", InstallerHelper.IsSystemRebootPending),
                ("RMS temp folder", InstallerHelper.RmsTempFolder),
                ("Chain temp folder", InstallerHelper.ChainTempFolder)
            };
            foreach (var (name, value) in found)
                Console.WriteLine(name + ": " + value);
        }

        private static int Logon(string productName)
        {
            var logon = new LogonAsAdmin();
            // A false result ends the command with exit code 1 before any user name is printed.
            if (!logon.Logon(productName))
            {
                Console.WriteLine("Logon cancelled");
                return 1;
            }
            Console.WriteLine(logon.LogonAsAnotherUser
                                  ? $"Logged on as the administrator {logon.Domain}\\{logon.User}"
                                  : "The current user is an administrator");
            return 0;
        }

        private static async Task<int> UpdateAsync(Uri server, Version currentVersion)
        {
            // The second argument is the folder the downloaded updates are kept in, here beneath
            // the user's temp path.
            var updater = new Updater(RmsComponentType.Unknown, Path.Combine(Path.GetTempPath(), "brarovo-updates"));
            updater.UpdaterStatusChanged += (sender, e) => Console.WriteLine("Status: " + e.Status);
            updater.UpdaterProgressChanged += (sender, e) =>
                Console.WriteLine($"Downloaded {e.ProgressInfo.TotalBytesDownloaded} of {e.ProgressInfo.TotalBytesToDownload} bytes");
            // ClientRestartContext and Credential stay null, so the installer gets no restart
            // context and runs as the current account.
            var context = new DeploymentUpdateContext(currentVersion, server);

            // The last applicable release is taken; an empty list gives null, which ends the
            // command with exit code 0.
            var release = (await updater.GetUpdateInfoAsync(context)).ApplicableUpdates.LastOrDefault();
            if (release == null)
            {
                Console.WriteLine("No update newer than " + currentVersion);
                return 0;
            }
            Console.WriteLine($"Update {release.Version}: {string.Join(", ", release.Content.Values)}");
            // Download, readiness check and launch run in this order; ApplyAsync is called only
            // when IsUpdateReady reports the release's files ready.
            await updater.EnsureUpdateOnStorage(context, release);
            if (updater.IsUpdateReady(release))
                await updater.ApplyAsync(context, release);
            // Success is judged only by InternalError, which ExceptionGuardAsync fills on a
            // failure instead of throwing it; the same test picks the exit code.
            Console.WriteLine(updater.InternalError == null
                                  ? "Installer started from " + updater.GetTargetDirectory(release.Version)
                                  : "Update failed: " + updater.InternalError.Message);
            return updater.InternalError == null ? 0 : 1;
        }
    }
}
