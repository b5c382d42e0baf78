/*
 * Tests Updater end to end against a local HTTP server. Each fact gets its own UpdateServer on a
 * free loopback port and its own storage folder, and the updater's status and progress events are
 * gathered in concurrent queues. PublishRelease serves an updates.ini manifest along with a setup
 * and a cab, then reads the manifest back into a ReleaseInfo that the download facts pass to
 * EnsureUpdateOnStorage. The ApplyAsync facts use Installers instead, which places copies of a
 * compiled stub program in the version folder; the stub writes its own file name and arguments to
 * started.txt, and that shows which file was started and with what. UpdateServer sends file bodies
 * in 4 KB chunks with optional delays, so Pause and Cancel can reach a download while it is still
 * running.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Deployment.Update;
using Brarovo.Deployment.Update.Configuration;
using Brarovo.Front.Common.Dependency;
using Microsoft.CSharp;
using Xunit;

namespace Brarovo.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each fact and disposes it afterwards, so every fact has its
    /// own server and storage folder.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly UpdateServer server = new UpdateServer();
        /// <summary>
        /// A new GUID per fact keeps the storage folders of different facts apart.
        /// </summary>
        private readonly string storage = Path.Combine(Path.GetTempPath(), "brarovo-updater-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Concurrent queues, since the event handlers may run on other threads while the test
        /// reads the queues.
        /// </summary>
        private readonly ConcurrentQueue<UpdaterStatusType> statuses = new ConcurrentQueue<UpdaterStatusType>();
        private readonly ConcurrentQueue<DownloadProgressInfo> progress = new ConcurrentQueue<DownloadProgressInfo>();

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// The initiator controls the restart flag: the ApplyAsync facts expect RESTART_FRONT for
        /// Front, RESTART_AGENT for Agent and no flag for Unknown.
        /// </summary>
        private Updater CreateUpdater(RmsComponentType initiator = RmsComponentType.Unknown)
        {
            // An absolute subfolder puts the storage root there.
            var updater = new Updater(initiator, storage);
            updater.UpdaterStatusChanged += (sender, e) => statuses.Enqueue(e.Status);
            updater.UpdaterProgressChanged += (sender, e) => progress.Enqueue(e.ProgressInfo);
            return updater;
        }

        private DeploymentUpdateContext Context(string currentVersion = "8.2")
        {
            return new DeploymentUpdateContext(new Version(currentVersion), server.Uri);
        }

        /// <summary>
        /// Gives upper-case hex without separators; for example, bytes AB 01 become "AB-01" and
        /// then "AB01".
        /// </summary>
        private static string Sha256(byte[] content)
        {
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", string.Empty);
        }

        /// <summary>
        /// A release of a setup (with its checksum) and a cab, in a folder of the server.
        /// </summary>
        private ReleaseInfo PublishRelease(string setupChecksum = null, int setupDelay = 0)
        {
            // A 64 KiB setup takes 16 chunks of 4096 bytes, so per-chunk delays can slow its
            // download noticeably.
            var setup = Encoding.ASCII.GetBytes(new string('s', 64 * 1024));
            server.Add("8.3/Setup.exe", setup, setupDelay);
            server.Add("8.3/data/a.cab", Encoding.ASCII.GetBytes("cab"));
            // The manifest includes a comment line, spaces around "=", a SHA256 checksum after "|"
            // and a second file key, all of which the parser has to accept.
            server.Add("updates.ini", "[UpdateInfo]\r\n; comment\r\nVersion = 8.3.0.0\r\n" +
                                      "FileName=8.3/Setup.exe|SHA256=" + (setupChecksum ?? Sha256(setup)) + "\r\nFileName1=8.3/data/a.cab\r\n");
            // Result blocks until the manifest has been read, and Single asserts that exactly one
            // release applies.
            return CreateUpdater().GetUpdateInfoAsync(Context()).Result.ApplicableUpdates.Single();
        }

        private void WaitFor(UpdaterStatusType status)
        {
            Assert.True(SpinWait.SpinUntil(() => statuses.Contains(status), 10000), "No status " + status);
        }

        [Fact]
        public async Task GetUpdateInfoAsync_ReadsTheServersManifest()
        {
            var release = PublishRelease();

            Assert.Equal(new Version(8, 3, 0, 0), release.Version);
            // Both files sit below the common "8.3" folder, so the local paths drop it:
            // "8.3/data/a.cab" becomes data/a.cab, and the keys remain full server URIs.
            Assert.Equal(new[] { "Setup.exe", Path.Combine("data", "a.cab") }, release.Content.Values);
            Assert.Equal(new Uri(server.Uri, "8.3/data/a.cab"), release.Content.Keys.Last());
            Assert.Empty((await CreateUpdater().GetUpdateInfoAsync(Context("8.3.0.0"))).ApplicableUpdates);
        }

        [Fact]
        public async Task GetUpdateInfoAsync_WithoutVersionOrServerGivesNoRelease()
        {
            // A manifest without a Version line gives no release; so does a stopped server, with
            // no InternalError and a status of NotExecuted.
            server.Add("updates.ini", "[UpdateInfo]\r\nFileName=Setup.exe\r\n");
            var updater = CreateUpdater();

            Assert.Empty((await updater.GetUpdateInfoAsync(Context())).ApplicableUpdates);
            server.Dispose();
            Assert.Empty((await updater.GetUpdateInfoAsync(Context())).ApplicableUpdates);
            Assert.Null(updater.InternalError);
            Assert.Equal(UpdaterStatusType.NotExecuted, updater.Status);
        }

        [Fact]
        public async Task GetUpdateInfoAsync_AsksOnlyTheRegisteredProviders()
        {
            PublishRelease();
            // Once a provider is registered, only that provider is asked; the 8.3 manifest
            // published above is ignored and only 9.0 comes back.
            var updater = CreateUpdater().RegisterReleaseProvider(new DelegatedSingleReleaseInfoProvider(
                (context, manager) => ReleaseInfo.Create("9.0", 0, new[] { (context.GetFileLocationUri("9.0/Setup.exe"), "Setup.exe") })));

            var release = (await updater.GetUpdateInfoAsync(Context())).ApplicableUpdates.Single();

            Assert.Equal(new Version(9, 0), release.Version);
            Assert.Equal(new Uri(server.Uri, "9.0/Setup.exe"), release.Content.Keys.Single());
        }

        [Fact]
        public async Task GetUpdateInfoAsync_KeepsTheFoldersBelowTheCommonOneAndFilesAtTheServersRoot()
        {
            // Here the files have no common folder, so their paths are kept relative to the
            // server's root; the first file carries an md5 checksum instead of SHA256.
            server.Add("updates.ini", "[UpdateInfo]\r\nVersion=8.3\r\nFileName=Setup.exe|md5=00\r\nFileName2=tools/Tool.exe\r\n");
            var updater = CreateUpdater();

            var release = (await updater.GetUpdateInfoAsync(Context())).ApplicableUpdates.Single();

            Assert.Equal(new[] { "Setup.exe", Path.Combine("tools", "Tool.exe") }, release.Content.Values);
            // The test expects this entry's validator to accept even a path to a file that does
            // not exist.
            Assert.True(release.EntryValidator(release.Content.Keys.First(), "no such file"));
        }

        [Fact]
        public async Task EnsureUpdateOnStorage_DownloadsTheReleaseAndRemovesOtherVersions()
        {
            var release = PublishRelease();
            var updater = CreateUpdater();
            // A stale version folder that is expected to be gone once the new release is on
            // storage.
            Directory.CreateDirectory(Path.Combine(storage, "8.1.0.0"));

            await updater.EnsureUpdateOnStorage(Context(), release);

            Assert.Equal(UpdaterStatusType.Complete, updater.Status);
            Assert.True(updater.IsUpdateReady(release));
            Assert.Equal("cab", File.ReadAllText(Path.Combine(storage, "8.3.0.0", "data", "a.cab")));
            Assert.Equal(new[] { Path.Combine(storage, "8.3.0.0") }, Directory.GetDirectories(storage));
            // Events can still arrive after the await returns, so the test waits for Complete
            // before it checks the queues.
            WaitFor(UpdaterStatusType.Complete);
            Assert.Contains(UpdaterStatusType.Downloading, statuses);
            // The total covers both files: 65536 bytes of setup plus the 3-byte cab gives 65539.
            Assert.Contains(progress, p => p.TotalBytesToDownload == 64 * 1024 + 3 && p.TotalBytesDownloaded > 0);
        }

        [Fact]
        public async Task EnsureUpdateOnStorage_DeletesAFileFailingItsChecksum()
        {
            // The manifest carries the checksum of other content, so the downloaded setup cannot
            // pass validation.
            var release = PublishRelease(Sha256(new byte[1]));
            var updater = CreateUpdater();

            await updater.EnsureUpdateOnStorage(Context(), release);

            Assert.Equal(UpdaterStatusType.Error, updater.Status);
            Assert.IsType<UpdateBinariesCorruptedException>(updater.InternalError);
            Assert.False(File.Exists(Path.Combine(storage, "8.3.0.0", "Setup.exe")));
            Assert.False(updater.IsUpdateReady(release));
        }

        [Fact]
        public async Task EnsureUpdateOnStorage_CancelAborts()
        {
            // A 50 ms pause after each of the 16 chunks keeps the setup downloading for at least
            // 800 ms, enough time for Cancel to land mid-transfer.
            var release = PublishRelease(setupDelay: 50);
            var updater = CreateUpdater();

            var download = updater.EnsureUpdateOnStorage(Context(), release);
            // Cancel is sent only after some bytes have arrived, so it hits a running download and
            // not one that has yet to start.
            Assert.True(SpinWait.SpinUntil(() => progress.Any(p => p.TotalBytesDownloaded > 0), 10000));
            updater.Cancel();
            await download;

            Assert.Equal(UpdaterStatusType.Abort, updater.Status);
            Assert.False(updater.IsUpdateReady(release));
        }

        [Fact]
        public async Task EnsureUpdateOnStorage_PauseHoldsTheCompletionUntilResume()
        {
            // A 10 ms pause per chunk makes the download take at least 160 ms, so it is still
            // running when TryPause is called.
            var release = PublishRelease(setupDelay: 10);
            var updater = CreateUpdater();

            var download = updater.EnsureUpdateOnStorage(Context(), release);
            Assert.True(SpinWait.SpinUntil(() => progress.Any(p => p.TotalBytesDownloaded > 0), 10000));
            Assert.True(updater.TryPause());
            // The file arrives in the cache meanwhile, but the batch does not complete.
            await Task.WhenAny(download, Task.Delay(3000));
            Assert.Equal(UpdaterStatusType.Pause, updater.Status);
            updater.Resume();
            await download;

            Assert.Equal(UpdaterStatusType.Complete, updater.Status);
        }

        [Fact]
        public async Task ApplyAsync_WritesUpdateCmdAndStartsTheSetupWithTheUpdateParameters()
        {
            // SetupTool.exe in a subfolder is expected to be chosen over UpdateLoader.exe and
            // Other.exe.
            var release = Installers("Other.exe", "UpdateLoader.exe", "sub/SetupTool.exe");
            var context = Context();
            // The restart context contains a space, so Update.cmd must quote the whole
            // RestartContext argument.
            context.ClientRestartContext = "tab orders";

            await CreateUpdater(RmsComponentType.Front).ApplyAsync(context, release);

            var parameters = $"/passive UPDATE_SERVER={server.Uri} RESTART_FRONT=TRUE \"RestartContext=tab orders\"";
            // Update.cmd is written to the storage root, with the quoted full path of the chosen
            // setup followed by its parameters.
            Assert.Contains($"\"{Path.Combine(storage, "8.3.0.0", "sub", "SetupTool.exe")}\" {parameters}", File.ReadAllText(Path.Combine(storage, "Update.cmd")));
            // The stub sees the quoted restart context as a single argument and joins all its
            // arguments with spaces, so the quotes are gone from what it writes.
            Assert.Equal($"SetupTool.exe /passive UPDATE_SERVER={server.Uri} RESTART_FRONT=TRUE RestartContext=tab orders", InstallerOutput("sub"));
        }

        [Fact]
        public async Task ApplyAsync_ChoosesUpdateLoaderThenAnyExecutableAndIgnoresPathsLeavingTheVersionFolder()
        {
            // "../Setup.exe" resolves to the storage root, outside the version folder, so it is
            // skipped and UpdateLoader.exe is chosen over Other.exe.
            await CreateUpdater(RmsComponentType.Agent).ApplyAsync(Context(), Installers("Other.exe", "UpdateLoader.exe", "../Setup.exe"));
            Assert.Equal($"UpdateLoader.exe /passive UPDATE_SERVER={server.Uri} RESTART_AGENT=TRUE", InstallerOutput());

            // Each run writes to the same started.txt, so it is deleted first; otherwise
            // InstallerOutput would return the previous run's text.
            File.Delete(Path.Combine(storage, "8.3.0.0", "started.txt"));
            await CreateUpdater().ApplyAsync(Context(), Installers("Other.exe"));
            Assert.Equal($"Other.exe /passive UPDATE_SERVER={server.Uri}", InstallerOutput());

            var updater = CreateUpdater();
            // The only executable lies outside the version folder and readme.txt is not an
            // executable, so there is nothing to start and the updater is expected to end in
            // Error.
            await updater.ApplyAsync(Context(), Installers("../Setup.exe", "readme.txt"));
            Assert.Equal(UpdaterStatusType.Error, updater.Status);
            Assert.IsType<InvalidOperationException>(updater.InternalError);
        }

        /// <summary>
        /// A release whose files are copies of a program that writes its name and arguments to
        /// started.txt beside it, already in the version folder.
        /// </summary>
        private ReleaseInfo Installers(params string[] files)
        {
            // Overwrite is true because several facts place the same file names in the same
            // version folder.
            foreach (var file in files)
            {
                var path = Path.Combine(storage, "8.3.0.0", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(Installer.Value, path, true);
            }
            return ReleaseInfo.Create("8.3.0.0", 0, files.Select(file => (new Uri(server.Uri, "8.3/" + file), file)));
        }

        private string InstallerOutput(string folder = "")
        {
            var path = Path.Combine(storage, "8.3.0.0", folder, "started.txt");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(path), 20000), "The installer did not start.");
            // The stub's write creates the file before it writes the text, so a short pause keeps
            // the read from seeing an empty file.
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Lazy compiles the stub once per test process; every release then copies it under the
        /// names it needs.
        /// </summary>
        private static readonly Lazy<string> Installer = new Lazy<string>(() =>
        {
            var path = Path.Combine(Path.GetTempPath(), "brarovo-updater-tests", "Installer.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The stub looks up its own location through the entry assembly, so each copy writes
            // started.txt into the folder it was started from.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
                "using System.IO; class Installer { static void Main(string[] args) { var exe = System.Reflection.Assembly.GetEntryAssembly().Location;" +
                " File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), \"started.txt\"), Path.GetFileName(exe) + \" \" + string.Join(\" \", args)); } }");
            Assert.Empty(result.Errors);
            return path;
        });
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers HEAD and GET for the files given to it.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Answer reads this map on thread-pool threads while Add may write it, so both sides lock
        /// it.
        /// </summary>
        private readonly Dictionary<string, (byte[] content, int delay)> files = new Dictionary<string, (byte[], int)>();

        public UpdateServer()
        {
            // Binding to port 0 makes the operating system choose a free port, which is read back
            // and then released for HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            // The prefix ends with "/" as HttpListener requires, and Uri.ToString keeps that
            // trailing slash.
            listener.Prefixes.Add(Uri.ToString());
            listener.Start();
            Task.Run(Serve);
        }

        public Uri Uri { get; }

        /// <summary>
        /// A file sent in 4 KB chunks, with a delay in milliseconds after each.
        /// </summary>
        public void Add(string path, byte[] content, int delay = 0)
        {
            // Adding the same path again replaces its content and delay.
            lock (files)
                files[path] = (content, delay);
        }

        public void Add(string path, string text)
        {
            Add(path, Encoding.ASCII.GetBytes(text));
        }

        public void Dispose()
        {
            // The check lets Dispose be called twice, as when a fact stops the server itself
            // before xUnit disposes the test.
            if (listener.IsListening)
                listener.Stop();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Stopping the listener makes this wait throw, and the throw is what ends the
                    // loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered on its own task, so a slow, delayed GET does not hold
                // up other requests.
                var _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                (byte[] content, int delay) file;
                lock (files)
                {
                    // The key is the URL path without its leading slash; for example,
                    // "/8.3/Setup.exe" looks up "8.3/Setup.exe".
                    if (!files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out file))
                    {
                        // An unknown path gets a 404 with no body, and the finally block still
                        // closes the response.
                        response.StatusCode = 404;
                        return;
                    }
                }
                response.ContentLength64 = file.content.Length;
                // The ETag is built from the length and the byte sum; for "cab" that is 3 and
                // 99+97+98=294, giving "3-294" in quotes, so the same content always yields the
                // same tag.
                response.Headers["ETag"] = "\"" + file.content.Length + "-" + file.content.Sum(b => b) + "\"";
                response.Headers["Last-Modified"] = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc).ToString("R");
                // A HEAD request gets the length and the headers but no body.
                if (context.Request.HttpMethod != "GET")
                    return;
                for (var offset = 0; offset < file.content.Length; offset += 4096)
                {
                    // Flush sends each chunk at once, so the client's progress shows partial byte
                    // counts; the delay also follows the last chunk.
                    response.OutputStream.Write(file.content, offset, Math.Min(4096, file.content.Length - offset));
                    response.OutputStream.Flush();
                    Thread.Sleep(file.delay);
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                try
                {
                    // Close can throw when the client has already disconnected, so it has its own
                    // try.
                    response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }
    }
}
