/*
 * Finds, downloads and launches installer releases kept under a per-product updates folder in the
 * machine-wide application data directory. GetUpdateInfoAsync gathers release descriptions from
 * the registered providers, or from DefaultReleaseProvider when none are registered.
 * EnsureUpdateOnStorage downloads a chosen release into its version directory through the lazily
 * created download manager, checks the result with IsUpdateReady and deletes the other version
 * directories. ApplyAsync then picks an installer executable from that directory, writes
 * Update.cmd and starts the installer, first through a running service process and otherwise
 * directly. Every Status change is posted through a Progress callback and raised as
 * UpdaterStatusChanged, and IsUpdating, derived from Status, blocks a second download while one
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Brarovo.Deployment.Update.Configuration;
using Brarovo.Deployment.Update.Service;
using Brarovo.Front.Common.Dependency;
using Brarovo.Framework.Common;

namespace Brarovo.Deployment.Update {
    /// <summary>
    /// A component that manages download and start process for an "assembled release"
    /// </summary>
    public sealed partial class Updater {
        /// <summary>
        /// Shared by all instances and by the static helpers below.
        /// </summary>
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(Updater));

        /// <summary>
        /// The name of file in the repository that contains information about the latest available version.
        /// </summary>
        const string UpdateIniFileName = "updates.ini";

        /// <summary>
        /// File name for autoupdate executable to be run.
        /// </summary>
        private const string UpdateCmdFileName = "Update.cmd";

        /// <summary>
        /// A default folder name 
        /// </summary>
        const string DefaultUpdatesDirectoryName = @"braratro\Updates";

        /// <summary>
        /// Created on first use by the DownloadManager property, so every download and release
        /// query of this instance goes through one manager rooted at UpdatesStorageRootPath.
        /// </summary>
        private DownloadManager _downloadManager;
        /// <summary>
        /// Fixed for the lifetime of the instance; GetUpdateParams uses it only to pick the restart
        /// flag passed to the installer.
        /// </summary>
        private readonly RmsComponentType _updateInitiator;
        private CancellationTokenSource _cancelationSource;
        /// <summary>
        /// The batch started by the last download; TryPause and Resume act on it, and both do
        /// nothing to it while it is null.
        /// </summary>
        private IDownloadFileBatch _currentJob;
        /// <summary>
        /// Status changes go through this reporter rather than straight to the event, so
        /// UpdaterStatusChanged is raised on the context captured at construction.
        /// </summary>
        private readonly IProgress<UpdaterStatusType> statusUpdateInvoker;

        /// <summary>
        /// Lazy creation means an instance whose storage path is never used for a download or a
        /// release query never builds a manager.
        /// </summary>
        private DownloadManager DownloadManager {
            get {
                return _downloadManager ??
                       (_downloadManager = GetDownloadManager());
            }
        }

        /// <summary>
        /// Initializes a new instance <see cref="Updater"/> class.
        /// </summary>
        public Updater(RmsComponentType updateInitiator) : this(updateInitiator, string.Empty) {
        }

        /// <summary>
        /// Default provider for RMS releases.
        /// Default value is: <see cref="ServerManifestReleaseInfoProvider.ServerManifestReleaseInfoProvider"/> instance with relative Uri Uri("updates.ini")
        /// </summary>
        public IReleaseInfoProvider DefaultReleaseProvider { get; set; } = new ServerManifestReleaseInfoProvider(new Uri(UpdateIniFileName, UriKind.Relative));

        /// <summary>
        /// Registered provider list.
        /// </summary>
        private readonly List<IReleaseInfoProvider> _providers = new List<IReleaseInfoProvider>();

        // restart parameters passed to the installer, by update initiator
        private readonly Dictionary<RmsComponentType, string> ComponentRestartParameter = new Dictionary<RmsComponentType, string> {
            { RmsComponentType.Unknown, string.Empty },
            { RmsComponentType.Agent, RestartAgentParameter },
            { RmsComponentType.Front, RestartFrontParameter },
            { RmsComponentType.Office, RestartOfficeParameter }
        };

        /// <summary>
        /// First placeholder is the update server URI from the context, second is the restart flag
        /// chosen by update initiator.
        /// </summary>
        private const string InstallerAutoUpdateParametersFormat = "/passive UPDATE_SERVER={0} {1}";
        private const string RestartFrontParameter = "RESTART_FRONT=TRUE";
        private const string RestartOfficeParameter = "RESTART_OFFICE=TRUE";
        private const string RestartAgentParameter = "RESTART_AGENT=TRUE";
        /// <summary>
        /// Appended only when the context carries a restart context; the value is wrapped in quotes
        /// so it stays one installer argument.
        /// </summary>
        private const string RestartContextParameterFormat = " \"RestartContext={0}\"";

        /// <summary>
        /// The retry count for updating
        /// </summary>
        public int UpdateRetryCount = 3;
        /// <summary>
        /// The retry interval for updating
        /// </summary>
        public TimeSpan UpdateRetryInterval = TimeSpan.FromMinutes(1.0);

        /// <summary>
        /// Updater storage path
        /// </summary>
        public string UpdatesStorageRootPath { get; }

        /// <summary>
        /// Volatile so that a read of Status or IsUpdating on another thread sees the latest value
        /// written by the async methods.
        /// </summary>
        private volatile UpdaterStatusType status;


        /// <summary>
        /// Initializes a new instance of the <see cref="Updater"/> class.
        /// </summary>
        /// <param name="updateInitiator">update initiator.</param>
        /// <param name="productUpdateSubfolder">The product update subfolder.</param>
        public Updater(RmsComponentType updateInitiator, string productUpdateSubfolder) {
            Status = UpdaterStatusType.NotExecuted;

            this._updateInitiator = updateInitiator;
            // Progress<T> captures the SynchronizationContext current on the constructing thread
            // and posts reports there (to the thread pool when there is none), so status events
            // arrive asynchronously, possibly after Status has moved on.
            this.statusUpdateInvoker = new Progress<UpdaterStatusType>(OnUpdaterStatusChanged);
            // The root is computed once; download storage, version directories, cleanup and
            // Update.cmd all live under it.
            this.UpdatesStorageRootPath = GetUpdatesStorePath(productUpdateSubfolder);
        }

        private static string GetUpdatesStorePath(string productUpdateSubfolder) {
            // For example, CommonApplicationData\braratro\Updates\<subfolder>. An empty subfolder
            // leaves the root at the Updates directory itself.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                DefaultUpdatesDirectoryName, productUpdateSubfolder);
        }

        /// <summary>
        /// Registers additional sources for release manifest.
        /// </summary>
        /// <param name="provider"><see cref="IReleaseInfoProvider"/> inctance.</param>
        /// <returns><see cref="Updater"/> instance.</returns>
        public Updater RegisterReleaseProvider(IReleaseInfoProvider provider) {
            // Contains uses the provider's equality, so registering the same provider twice has no
            // effect and it is queried only once.
            if (!_providers.Contains(provider)) {
                _providers.Add(provider);
            }

            // Returning the instance lets registrations be chained.
            return this;
        }

        /// <summary>
        /// The asynchronous method that retrieves a navigatable information about a release.
        /// </summary>
        /// <param name="ctx">An update context.</param>
        /// <returns>An instance of  <see cref="UpdateInfo"/> class that contains the navigatable information about an update.</returns>
        public Task<UpdateInfo> GetUpdateInfoAsync(DeploymentUpdateContext ctx) {
            // Checked before the guard so a null context throws at the call rather than inside the
            // returned task.
            if (ctx == null) throw new ArgumentNullException("ctx");

            return ExceptionGuardAsync(async () => {
                Status = UpdaterStatusType.LoadingUpdateInfo;
                var currentVersion = ctx.CurrentVersion;

                // The default provider is used only when no provider has been registered; once one
                // is added, DefaultReleaseProvider is never queried.
                var requests = (_providers.Any() ? _providers.AsEnumerable() : new[] { DefaultReleaseProvider })
                    .Select(async provider => {
                        // All providers are started together and run concurrently; each failure is
                        // handled here so one bad source cannot fail the whole query.
                        try {
                            return await provider.GetReleasesAsync(ctx, DownloadManager).ConfigureAwait(false);
                        } catch(Exception ex) when (ex is System.Net.WebException || ex is System.IO.IOException) {
                            Log.Warn("Error loading update info: " + ex.Message);
                        } catch (Exception ex) {
                            Log.Error("Error loading update info.", ex);
                        }

                        // A failed provider contributes no releases, so if every provider fails
                        // the result is built from an empty release list.
                        return Enumerable.Empty<ReleaseInfo>();
                    }).ToArray();

                // WhenAll keeps provider order, and SelectMany below flattens the per-provider
                // lists in that order.
                var releases = await Task.WhenAll(requests).ConfigureAwait(false);

                var result = UpdateInfo.Create(
                    currentVersion,
                    releases.SelectMany(items => items));
                // Reset to the idle status so IsUpdating becomes false again once the query
                // finishes.
                Status = UpdaterStatusType.NotExecuted;
                return result;
            });
        }

        /// <summary>
        /// Checks if installation files are present on local storage.
        /// </summary>
        public bool IsUpdateReady(ReleaseInfo target) {
            if (target == null) {
                throw new ArgumentNullException(nameof(target));
            }

            // The same directory naming as the download step, so a downloaded release is looked up
            // where it was stored.
            var updatePath = GetTargetDirectory(target.Version);
            if (!Directory.Exists(updatePath))
                return false;

            // Each content entry maps an entry key to a relative file path; every file must exist
            // inside the version directory and pass the release's EntryValidator. An empty Content
            // yields true once the directory exists.
            return target.Content.
                AsParallel().
                All(pair => {
                    // A path that escapes the version directory becomes null and makes the whole
                    // check fail.
                    var executablePath = GetContainedPath(updatePath, pair.Value);
                    return executablePath != null && File.Exists(executablePath) && target.EntryValidator(pair.Key, executablePath);
                });
        }

        private static string GetContainedPath(string baseDirectory, string relativePath) {
            // The trailing separator keeps a sibling such as C:\U\1.0x from passing as inside
            // C:\U\1.0.
            var root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, and Path.Combine returns a rooted relativePath
            // unchanged, so both cases are checked by the prefix test below.
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            // Example: base C:\U\1.0 with "..\x.exe" resolves to C:\U\x.exe, which lacks the
            // prefix C:\U\1.0\, so null is returned; "sub\x.exe" gives C:\U\1.0\sub\x.exe.
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        /// <summary>
        /// updates application 
        /// </summary>
        /// <param name="ctx">installation context</param>
        /// <param name="release">release to download</param>
        public async Task ApplyAsync(DeploymentUpdateContext ctx, ReleaseInfo release) {
            if (ctx == null) {
                throw new ArgumentNullException(nameof(ctx));
            }

            if (release == null) {
                throw new ArgumentNullException(nameof(release));
            }

            var updateDir = GetTargetDirectory(release.Version);
            // Entries escaping the version directory become null here and are dropped by
            // InvokeUpdateAsync's filter.
            var filesToUpdate = release.Content.Values.Select(s => GetContainedPath(updateDir, s)).ToArray();

            // Failures are not rethrown; callers learn of them through Status becoming Error and
            // through InternalError.
            try {
                await InvokeUpdateAsync(ctx, filesToUpdate);
            } catch (UpdateLaunchingFailedException updateEx) {
                Log.Error("Error while running update: " + updateEx.Message);
                InternalError = updateEx;
                Status = UpdaterStatusType.Error;
            } catch (Exception ex) {
                Log.Error(ex);
                InternalError = ex;
                Status = UpdaterStatusType.Error;
            }
        }

        /// <summary>
        /// Computes update target directory
        /// </summary>
        public string GetTargetDirectory(Version version) {
            // The version string goes through FileHelper.NormalizeFileName before becoming a
            // folder name under the storage root.
            return Path.Combine(UpdatesStorageRootPath, FileHelper.NormalizeFileName(version.ToString(), ' '));
        }

        /// <summary>
        /// Asynchronously downloads files to the local used to performs the update.
        /// </summary>
        /// <param name="ctx">an instance of <see cref="DeploymentUpdateContext"/> class that contains  an update context.</param>
        public Task EnsureUpdateOnStorage(DeploymentUpdateContext ctx, ReleaseInfo target) {
            if (ctx == null) {
                throw new ArgumentNullException(nameof(ctx));
            }

            if (target == null) {
                throw new ArgumentNullException(nameof(target));
            }

            // This check runs on the calling thread before any work starts, so a second call
            // during a running query or download throws at once.
            if (IsUpdating) {
                throw new InvalidOperationException("Updater is already running an update procedure.");
            }

            // The payload is built inside the lambda, so duplicate file URIs make ToDictionary
            // throw when the guarded work runs.
            return ExceptionGuardAsync(() =>
                InternalEnsureUpdateAsync(
                    target.Version.ToString(),
                    target.Content.ToDictionary(pair => ctx.GetFileLocationUri(pair.Key), pair => pair.Value),
                    files => IsUpdateReady(target)));
        }

        /// <summary>
        /// Cancels update process.
        /// </summary>
        public void Cancel() {
            Log.Info("Update procedure canceling");
            // With no cancellation source this only logs.
            _cancelationSource?.Cancel();
        }

        /// <summary>
        /// Tries to suspend update process
        /// </summary>
        public bool TryPause() {
            Log.Info("TryPause operation initiated");
            // Status becomes Pause and true is returned whether or not a job exists to suspend.
            _currentJob?.Suspend();
            Status = UpdaterStatusType.Pause;
            return true;
        }

        /// <summary>
        /// Resumes update after suspend.
        /// </summary>
        public void Resume() {
            // Resume is skipped while a query or download is marked running, and when no batch has
            // been queued.
            if (IsUpdating || _currentJob == null) {
                return;
            }

            Log.Info("Resume operation initiated");
            // Set before resuming the job so IsUpdating already reports a running download when
            // progress starts arriving.
            Status = UpdaterStatusType.Downloading;
            _currentJob.Resume();
        }

        /// <summary>
        /// update application
        /// </summary>
        /// <returns>execution result</returns>
        private async Task<string[]> InternalEnsureUpdateAsync(string id, IDictionary<Uri, string> payload, Func<IEnumerable<string>, bool> validator = null) {
            Log.Info("Downloading installer files started");
            
            // Version is published before the status changes so status handlers can read it.
            Version = id;
            Status = UpdaterStatusType.UpdateVersionResolved;

            // Both statuses are reported in turn because the setter only skips a value equal to
            // the current one.
            Status = UpdaterStatusType.Downloading;
            this._currentJob = await DownloadManager.QueueBatchAsync(id, payload);

            // Progress reports are raised as UpdaterProgressChanged on the context captured when
            // this Progress is created here, marked as installer download and determinate.
            var result = await this._currentJob.Run(
                    new Progress<DownloadProgressInfo>(info => { OnUpdaterProgressChanged(UpdaterOperationType.DownloadingInstallerExecutable, false, info); }),
                    _cancelationSource.Token)
                .ConfigureAwait(false);

            // A failed check throws before cleanup, so the old version directories survive a
            // corrupted download.
            if (validator != null && !validator.Invoke(result)) {
                throw new UpdateBinariesCorruptedException("Download result verification is failed");
            }

            // Runs only after a verified download, deleting every other version directory.
            CleanupUpdates(id);
            Status = UpdaterStatusType.Complete;
            return result;
        }

        private void CleanupUpdates(string target) {
            if (target == null) {
                throw new ArgumentNullException(nameof(target));
            }

            // Only directories are removed; files in the root such as Update.cmd remain. Names are
            // compared case-insensitively with the id, and deletion runs in parallel.
            Directory.EnumerateDirectories(UpdatesStorageRootPath, "*")
                .Where(s => !target.Equals(Path.GetFileName(s), StringComparison.InvariantCultureIgnoreCase))
                .AsParallel()
                .ForAll(s => {
                    Log.Debug("Removing content from: " + s);
                    try {
                        // Each failure is logged and skipped so one locked directory does not stop
                        // removal of the others.
                        Directory.Delete(s, true);
                    } catch (Exception ex) {
                        Log.Warn("Cleanup error: [" + ex.GetType().Name + "] " + ex.Message);
                    }
                });
        }

        /// <summary>
        /// Create installer parameters string from <see cref="DeploymentUpdateContext"/> instance
        /// </summary>
        /// <param name="context"><see cref="DeploymentUpdateContext"/> instance</param>
        /// <returns>String format: /passive UPDATE_SERVER={0} [RESTART_...=TRUE] ["RestartContext={1}"]</returns>
        private string GetUpdateParams(DeploymentUpdateContext context) {
            var sb = new StringBuilder();
            // Example: initiator Front with restart context abc gives /passive UPDATE_SERVER=<uri>
            // RESTART_FRONT=TRUE "RestartContext=abc"; Unknown leaves a trailing space. An
            // initiator missing from the map throws KeyNotFoundException.
            sb.AppendFormat(InstallerAutoUpdateParametersFormat, context.UpdateUri, ComponentRestartParameter[_updateInitiator]);

            if (context.ClientRestartContext != null) {
                sb.AppendFormat(RestartContextParameterFormat, context.ClientRestartContext);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Asynchronously starts update procedure.
        /// </summary>
        /// <exception cref="UpdateLaunchingFailedException">Cannot be run due to unknown error.</exception>
        /// <exception cref="InvalidOperationException">Not found any suitable files to update.</exception>
        private async Task InvokeUpdateAsync(DeploymentUpdateContext context, string[] requestedFiles) {
            // Keeps existing .exe files only, shallowest directory first; OrderBy is stable, so
            // equal depths keep content order.
            var setupFiles = requestedFiles
                .Where(s => !String.IsNullOrEmpty(s))
                .Where(s => ".exe".Equals(Path.GetExtension(s), StringComparison.InvariantCultureIgnoreCase))
                .Where(File.Exists)
                .OrderBy(s => Path.GetDirectoryName(s)?.Length ?? 0).ToArray();

            // Priority: first file whose name starts with Setup, then UpdateLoader.exe, then any
            // executable. A Setup file in a subfolder beats UpdateLoader.exe at the top.
            string startupFile = setupFiles.FirstOrDefault(s =>
                    Path.GetFileName(s).StartsWith("Setup", StringComparison.InvariantCultureIgnoreCase)) ??
                setupFiles.FirstOrDefault(s =>
                    "UpdateLoader.exe".Equals(Path.GetFileName(s), StringComparison.InvariantCultureIgnoreCase)) ??
                setupFiles.FirstOrDefault() ??
                throw new InvalidOperationException("There is no setup executable in batch");

            var installerParams = GetUpdateParams(context);

            Log.InfoFormat("Starting installer executable process; FilePath: '{0}'; Params: {1}; SpecialUserCredentials: {2}; Domain: '{3}'; UserName: '{4}'",
                startupFile,
                installerParams,
                context.Credential != null,
                context.Credential?.Domain,
                context.Credential?.UserName);

            // The command file is written before any launch attempt; a write failure is only
            // logged and the launch continues.
            CreateCommandFile(startupFile, installerParams);
            // The service is assumed available only when a matching process is running.
            if (IsAutoUpdatePossible()) {
                Log.Info("Trying to invoke autoupdate service");
                // A successful invocation means the service answered; its own result decides
                // success or failure below.
                var (success, lastResult) = await UpdateServiceCaller.TryInvokeAsync(startupFile, installerParams);

                if (success) {
                    // Any answer ends the method, either returning or throwing; only a failed
                    // invocation falls through to a direct start.
                    switch (lastResult.ExecutionResult) {
                        case RunApplicationResult.ExecuteApplicationResult.Success:
                            return;
                        case RunApplicationResult.ExecuteApplicationResult.UnknownError:
                            throw new UpdateLaunchingFailedException("Autoupdate service invocation error", lastResult.Error);
                        default:
                            throw new UpdateLaunchingFailedException($"Autoupdate service encountered  a error ({lastResult?.ExecutionResult}, ExitCode = {lastResult?.ExitCode}).", null);
                    }
                } else {
                    Log.Warn("Autoupdate service is failed to run update.");
                }
            } else {
                Log.Warn("Autoupdate service is not running or installed!");
            }

            // A direct start needs an interactive session or an elevated identity; without either
            // the update is refused.
            if (!Environment.UserInteractive && !WindowsIdentity.GetCurrent().IsElevated()) {
                throw new UpdateLaunchingFailedException("Running update in non elevated and non user interactive session is imposssible.", null);
            }
            try {
                Log.Info("Running update as regular application.");
                // The installer is started and not awaited; its exit and result are not observed
                // here.
                Process.Start(GetProcessStartInfo(startupFile, installerParams, context.Credential));
            } catch (Exception ex) {
                throw new UpdateLaunchingFailedException("Error when starting update executable", ex);
            }
        }

        /// <summary>
        /// Determines whether [is auto update possible].
        /// </summary>
        /// <returns><c>true</c> if [is auto update possible]; otherwise, <c>false</c>.</returns>
        public static bool IsAutoUpdatePossible() {
            // The name is matched by prefix, so any process whose name begins with the service
            // name counts.
            var watchdog = Process.GetProcesses().FirstOrDefault(process => {
                return process.ProcessName.StartsWith("Brarovo.Troubleshooter.Service");
            });

            return watchdog != null;
        }

        private static ProcessStartInfo GetProcessStartInfo(string fileName, string arguments, NetworkCredential credential = null)
        {
            // UseShellExecute must be false for the UserName and Password fields to take effect;
            // the working directory is the installer's own folder.
            var processInfo = new ProcessStartInfo(fileName, arguments) {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(fileName)
            };

            if (credential != null)
            {
                Log.Info("Setting special user credentials");
                // The account gets full control of the installer folder, inherited by subfolders
                // and files, before the process starts as that user.
                AddDirectorySecurity(processInfo.WorkingDirectory, credential.UserName, FileSystemRights.FullControl, AccessControlType.Allow);

                processInfo.UserName = credential.UserName;

                // An empty password is left unset rather than passed as an empty secure string.
                if (credential.SecurePassword != null && credential.SecurePassword.Length > 0)
                    processInfo.Password = credential.SecurePassword;

                // A domain is set only when given, so local accounts work without one.
                if (!string.IsNullOrEmpty(credential.Domain))
                    processInfo.Domain = credential.Domain;
            }
            return processInfo;
        }

        private static void AddDirectorySecurity(string path, string account, FileSystemRights rights, AccessControlType controlType)
        {
            DirectoryInfo dInfo = new DirectoryInfo(path);
            // The rule is added to the folder's existing ACL and the whole ACL is written back.
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
            dInfo.SetAccessControl(dSecurity);
        }

        private void CreateCommandFile(string filePath, string arguments) {
            var builder = new StringBuilder();
            //Switch the console code page of Update.cmd to UTF-8
            builder.AppendLine("@chcp 65001");
            // The path is quoted so spaces in it do not split the command; the arguments follow
            // unquoted.
            builder.AppendLine("\"" + filePath + "\" " + arguments);

            // Stored in the storage root, outside any version folder, so cleanup does not delete
            // it; each call overwrites it.
            var fullName = Path.Combine(UpdatesStorageRootPath, UpdateCmdFileName);
            Log.Info($"Creating file '{fullName}', Content:{Environment.NewLine}{builder}");
            try {
                // WriteAllText writes UTF-8 without a byte-order mark, matching the 65001 code
                // page.
                File.WriteAllText(fullName, builder.ToString());
                Log.Info("File successfully created");
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                Log.Error("Error creating file", ex);
            }
        }

        /// <summary>
        /// Occurs when the status of the <see cref="Updater"/> object is changed.
        /// </summary>
        public event EventHandler<UpdaterStatusChangedEventArgs> UpdaterStatusChanged;

        /// <summary>
        /// Occurs when update progress is changed.
        /// </summary>
        public event EventHandler<UpdaterProgressChangedEventArgs> UpdaterProgressChanged;

        /// <summary>
        /// Gets a current status of the <see cref="Updater"/> object.
        /// </summary>
        public UpdaterStatusType Status {
            get {
                return status;
            }
            private set {
                // Repeated equal values raise no event.
                if (status == value) {
                    return;
                }
                status = value;
                // Report posts to the captured context, so handlers may run after further changes.
                statusUpdateInvoker.Report(status);
            }
        }

        /// <summary>
        /// Gets a current update version.
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// Gets whether an update process is running.
        /// </summary>
        public bool IsUpdating {
            get {
                // Only an active query or download counts as updating; a status outside these
                // cases throws ArgumentOutOfRangeException.
                switch (Status) {
                    case UpdaterStatusType.NotExecuted:
                    case UpdaterStatusType.Pause:
                    case UpdaterStatusType.Abort:
                    case UpdaterStatusType.Error:
                    case UpdaterStatusType.Complete:
                    case UpdaterStatusType.UpdateVersionResolved:
                        return false;
                    case UpdaterStatusType.LoadingUpdateInfo:
                    case UpdaterStatusType.Downloading:
                        return true;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(Status), Status, null);
                }
            }
        }

        /// <summary>
        /// Gets an internal error occurred in update.
        /// </summary>
        public Exception InternalError { get; private set; }
        
        /// <summary>
        /// Called through the Progress reporter, so it runs on the captured context, not on the
        /// thread that changed Status.
        /// </summary>
        private void OnUpdaterStatusChanged(UpdaterStatusType statusType) {
            UpdaterStatusChanged?.Invoke(this, new UpdaterStatusChangedEventArgs(statusType));
        }

        /// <summary>
        /// Raised once per download progress report.
        /// </summary>
        private void OnUpdaterProgressChanged(UpdaterOperationType operationType, bool isIndeterminate, DownloadProgressInfo downloadProgressInfo) {
            UpdaterProgressChanged?.Invoke(this, new UpdaterProgressChangedEventArgs(operationType, isIndeterminate, downloadProgressInfo));
        }

        private DownloadManager GetDownloadManager() {
            // Files are stored under UpdatesStorageRootPath with the built-in download engine.
            return new DownloadManager(new BuiltinDownloadEngine(), UpdatesStorageRootPath);
        }
    }
}
