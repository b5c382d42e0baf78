/*
 * Downloads batches of remote files to local paths through a shared on-disk cache, so that
 * concurrent batches asking for the same file share a single network transfer. CreateBatchAsync
 * sends a HEAD request for each file and turns the response into a cache path. It then looks up or
 * creates a FileDownloadContext in a static dictionary keyed by that path, and the contexts plus
 * their target paths form an InternalFileBatch. Run starts or joins each context's loader task
 * under a lock on the context, waits for it, and moves or copies the cached file to the target.
 * Each context's CountdownEvent counts the batches waiting on it, and when that count reaches zero
 * the running transfer is cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Framework.Common.Office.Config;
using Brarovo.Framework.Windows;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// Radical cache-based implementation of <see cref="IDownloadEngine"/>.
    /// </summary>
    public sealed class BuiltinDownloadEngine : IDownloadEngine
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly log4net.ILog Log = Brarovo.Framework.Common.LogFactory.Instance.GetLogger(typeof(BuiltinDownloadEngine));

        /// <summary>
        /// Buffer size.
        /// </summary>
        private const int BufferSize= 4096;

        /// <summary>
        /// Request file from server.
        /// </summary>
        /// <param name="uri">File url.</param>
        /// <param name="filePath">Result file location.</param>
        /// <param name="canResume">Support of resume feature.</param>
        /// <param name="progress">Report callback.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>Downloader task.</returns>
        public static async Task GetFileDataAsync(Uri uri, string filePath, bool canResume, IProgress<DownloadProgressInfo> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = WebRequest.Create(uri);

            var buffer = new byte[BufferSize];
            // The default truncates any existing file; it switches to Append only when a ranged
            // request is sent.
            var outFileMode = FileMode.Create;

            var outFile = new FileInfo(filePath);

            if (request is HttpWebRequest httpRequest)
            {
                httpRequest.KeepAlive = CommonConfig.Instance.KeepAliveHttpWebRequestFlag;
                // Resuming needs both the caller's permission and a non-empty partial file; for
                // example, a 1000-byte partial file requests bytes from position 1000 onward and
                // appends them.
                if (canResume && outFile.Exists && outFile.Length > 0)
                {
                    httpRequest.AddRange(outFile.Length);
                    outFileMode = FileMode.Append;
                    Log.Info($"Resume downloading from {uri} at position {outFile.Length}");
                }
            }

            // The output file is opened for asynchronous writes with no sharing, so other attempts
            // to open it fail while the copy runs.
            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var inFileStream = response.GetResponseStream())
            using (var outFileStream = new FileStream(filePath, outFileMode, FileAccess.Write, FileShare.None, BufferSize, true))
            {
                Log.Debug($"Content range: {response.Headers[HttpResponseHeader.ContentRange]}");
                try
                {
                    var sw = Stopwatch.StartNew();
                    // On a resumed download ContentLength covers only the remaining bytes, so the
                    // current file position is added: 1000 bytes already on disk plus a 4000-byte
                    // response gives 5000.
                    var fileSize = outFileStream.Position + response.ContentLength;
                    for (var bytesRead = 0;
                        (bytesRead = await inFileStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0;)
                    {
                        await outFileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                        // Each report carries the expected total, the size of this chunk and the
                        // bytes now on disk, with the time since the copy loop began.
                        progress?.Report(new DownloadProgressInfo(fileSize, bytesRead, outFileStream.Position, sw.Elapsed));
                        // This is checked after the write, so a chunk that was already read is
                        // still stored before stopping.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                catch(OperationCanceledException)
                {
                    // Aborting tears down the request before the streams are disposed; the
                    // exception is rethrown so the caller still sees the cancellation.
                    request.Abort();

                    Log.Warn($"Canceling download at position {outFileStream.Position}.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Cloned info about files as is.
        /// </summary>
        private sealed class FileDownloadContext
        {
            /// <summary>
            /// Local path to cached files.
            /// </summary>
            public string CachePath;

            /// <summary>
            /// Event for cancelation start.
            /// </summary>
            public volatile CountdownEvent CancelationEvent;

            /// <summary>
            /// Task of current downloader. <c>null</c> if has stopped.
            /// </summary>
            public volatile Task<string> LoaderTask;

            /// <summary>
            /// Remote file progress.
            /// </summary>
            public volatile IProgress<DownloadProgressInfo> Progress;

            /// <summary>
            /// Download file size.
            /// </summary>
            public long Size;

            /// <summary>
            /// Does file supports ranges.
            /// </summary>
            public bool SupportsResume;

            /// <summary>
            /// Remote url.
            /// </summary>
            public Uri Uri;

            /// <summary>
            /// Last file modification time.
            /// </summary>
            public DateTime LastModified;
        }

        /// <summary>
        /// Radical cache
        /// </summary>
        private static readonly ConcurrentDictionary<string, FileDownloadContext> fileContextCache = new ConcurrentDictionary<string, FileDownloadContext>();

        /// <summary>
        /// Downloader file cache.
        /// </summary>
        private readonly IDownloadCache cache = new DownloadCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "braratro", "cache"));

        /// <summary>
        /// Get context for requested file information.
        /// </summary>
        /// <param name="source">Source address.</param>
        /// <returns><see cref="FileDownloadContext"/> for requested file.</returns>
        private async Task<FileDownloadContext> GetDownloadFileContextAsync(Uri source)
        {
            Log.Info($"Getting information for file from: {source}");

            var request = WebRequest.Create(source);
            // A HEAD request fetches only headers, giving size, ETag, Last-Modified and range
            // support without transferring the body.
            request.Method = "HEAD";

            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            {
                // With DownloadCache the returned path hashes the URL and the ETag, so a changed
                // ETag yields a new context; the call may also delete a stale partial cache file.
                var key = cache.Get(request.RequestUri, response.Headers);

                // GetOrAdd keeps the first context stored for a key, so later HEAD results for the
                // same path are discarded and every batch for that file shares one loader,
                // progress sink and counter. The counter starts at zero, meaning there is no
                // consumer yet. LastModified falls back to the local time when the response is not
                // HTTP.
                return fileContextCache.GetOrAdd(key, cachePath => new FileDownloadContext
                {
                    Uri = source,
                    Size = response.ContentLength,
                    LastModified = (response as HttpWebResponse)?.LastModified ?? DateTime.Now,
                    SupportsResume = string.Equals(response.Headers[HttpResponseHeader.AcceptRanges], "bytes", StringComparison.OrdinalIgnoreCase),
                    CachePath = key,
                    Progress = new Progress<DownloadProgressInfo>(),
                    CancelationEvent = new CountdownEvent(0),
                });
            }
        }


        /// <summary>
        /// Closure for internal file batch operations.
        /// </summary>
        private sealed class InternalFileBatch : IDownloadFileBatch
        {
            /// <summary>
            /// File batch task progress details.
            /// </summary>
            private readonly Dictionary<Uri, DownloadProgressInfo> jobRunDetails = new Dictionary<Uri, DownloadProgressInfo>();

            /// <summary>
            /// Toggle for progress notifications.
            /// </summary>
            private readonly ManualResetEventSlim suspendNotificationsEvent = new ManualResetEventSlim(true);

            /// <summary>
            /// Create download file batch instance.
            /// </summary>
            /// <param name="content">All files to download.</param>
            public InternalFileBatch(IDictionary<FileDownloadContext, string> content)
            {
                Files = content ?? throw new ArgumentNullException(nameof(content));
                // The total is the sum of the HEAD sizes; for example, files of 3 MB and 5 MB give
                // 8 MB.
                TotalSize = Files.Aggregate(0L, (i, pair) => i + pair.Key.Size);


                // The starting value counts bytes already on disk for each file: the cache file,
                // or, once the loader has completed, the file it produced, which can be an earlier
                // target after a move.
                CachedSize = content.Keys.Aggregate(0L, (i, context) =>
                {
                    var path = context.CachePath;
                    if (context.LoaderTask?.Status == TaskStatus.RanToCompletion)
                    {
                        path = context.LoaderTask.Result;
                    }

                    var fileInfo = new FileInfo(path);

                    return i + (fileInfo.Exists ? fileInfo.Length : 0);
                });
            }

            /// <summary>
            /// Batched file info related to each file system path..
            /// </summary>
            private IDictionary<FileDownloadContext, string> Files { get; }

            /// <summary>
            /// Total download batch size.
            /// </summary>
            public long TotalSize { get; }

            /// <inheritdoc />
            public void Suspend()
            {
                // Clearing the event both drops progress notifications and makes finished files
                // wait before they report completion, until Resume sets the event again.
                suspendNotificationsEvent.Reset();
            }

            /// <inheritdoc />
            public void Resume()
            {
                suspendNotificationsEvent.Set();
            }

            /// <inheritdoc />
            public long CachedSize { get; private set; }

            /// <inheritdoc />
            public async Task<string[]> Run(IProgress<DownloadProgressInfo> progress, CancellationToken token)
            {
                // Each file gets one thread-pool task; Select is lazy, so the tasks start when
                // WhenAll enumerates them.
                var tasks = Files.Select(entry =>
                {
                    return Task.Run(async () =>
                    {
                        var context = entry.Key;
                        var info = new FileInfo(entry.Value);
                        if (info.Exists)
                        {
                            Log.Info($"Target file from {entry.Key.Uri} is already downloaded to: {entry.Value}");

                            // An existing target is kept only if both its length and its last
                            // write time match the HEAD data. Refresh makes info.Exists false, so
                            // the file is fetched again.
                            if (info.Length != context.Size || File.GetLastWriteTime(info.FullName) != context.LastModified)
                            {
                                Log.Warn("Downloaded file is not valid. Deleting and reloading new copy from source.");
                                info.Delete();
                                info.Refresh();
                            }
                        }

                        // A local handler closes over this file's entry, so its subscription can
                        // be removed again in the finally block.
                        void OnCachedFileProgressChanged(object sender, DownloadProgressInfo value)
                        {
                            if (!suspendNotificationsEvent.IsSet)
                            {
                                return;
                            }

                            // This is a non-blocking attempt on the context lock: reports that
                            // arrive while another thread holds the lock, for example while the
                            // file is being finalized, are skipped instead of blocking the
                            // progress callback.
                            if (!Monitor.TryEnter(context))
                            {
                                return;
                            }

                            try
                            {
                                long downloadedCacheSize;
                                lock (jobRunDetails)
                                {
                                    // The latest report for each URL replaces the previous one,
                                    // and the sum of their on-disk totals becomes the batch-wide
                                    // CachedSize; for example, files at 2 MB and 1 MB give 3 MB.
                                    jobRunDetails[entry.Key.Uri] = value;
                                    downloadedCacheSize = jobRunDetails.Aggregate(0L, (i, pair) => i + pair.Value.TotalBytesDownloaded);
                                    CachedSize = downloadedCacheSize;
                                }

                                // The batch report pairs the batch total with this file's chunk
                                // size and the summed progress; elapsed time is not tracked at
                                // batch level.
                                progress?.Report(new DownloadProgressInfo(TotalSize, value.BytesDownloaded, downloadedCacheSize, TimeSpan.Zero));
                            }
                            finally
                            {
                                Monitor.Exit(entry.Key);
                            }
                        }

                        Task<string> task;

                        // ensure only one cache copy of file is being requested.
                        lock (context)
                        {
                            // A new loader is needed when none exists, or when the previous one
                            // was cancelled, faulted, or finished but its file is gone.
                            if (context.LoaderTask == null || context.LoaderTask.IsCanceled || context.LoaderTask.IsFaulted
                                || ((context.LoaderTask.Status == TaskStatus.RanToCompletion) && !File.Exists(context.LoaderTask.Result)))
                            {
                                // Reset(1) makes this run the only consumer of the fresh loader.
                                context.CancelationEvent.Reset(1);
                                // If the target already exists, the loader is just a completed
                                // task holding its path, so no transfer starts.
                                context.LoaderTask = info.Exists ? Task.FromResult(info.FullName) : RunPrimaryDownloadAsync(context);
                            }
                            // keep cached copy safe from file cleanup
                            else if (!info.Exists)
                            {
                                // Joining a loader adds one consumer, so the transfer is cancelled
                                // or the cache file moved only after every waiting batch has
                                // signalled.
                                context.CancelationEvent.TryAddCount();
                            }

                            task = context.LoaderTask;

                            // The context's Progress is the shared sink the loader reports to;
                            // subscribing here forwards that file's transfer progress into this
                            // batch.
                            if (context.Progress is Progress<DownloadProgressInfo> report)
                            {
                                report.ProgressChanged += OnCachedFileProgressChanged;
                            }
                        }

                        string localFilePath;
                        try
                        {
                            if (info.Exists)
                            {
                                // An existing target is reported as complete at once and the
                                // loader is not awaited.
                                context.Progress.Report(new DownloadProgressInfo(context.Size, context.Size, context.Size, TimeSpan.Zero));

                                Log.Info($"target file is already downloaded: {info.FullName}");

                                return info.FullName;
                            }

                            // A zero report lets observers see the file before any bytes arrive.
                            context.Progress.Report(new DownloadProgressInfo(context.Size, 0, 0, TimeSpan.Zero));
                            Log.Info($"Waiting cache download for file {context.Uri} for copy to {info.FullName}");
                            
                            token.ThrowIfCancellationRequested();

                            // The continuation runs only after the loader ends. GetResult rethrows
                            // the loader's exception, including cancellation, so it reaches the
                            // catch below, and Wait holds completion while notifications are
                            // suspended.
                            localFilePath = await task
                                .ContinueWith(loaderTask =>
                                {
                                    var cachedFilePath = loaderTask.GetAwaiter().GetResult();

                                    suspendNotificationsEvent.Wait(token);
                                    context.Progress.Report(new DownloadProgressInfo(context.Size, context.Size, context.Size, TimeSpan.Zero));
                                    return cachedFilePath;
                                }, token)
                                .ConfigureAwait(false);
                        }
                        catch (Exception reason)
                        {
                            Log.Info($"Canceling file {entry.Key.Uri} => {info.FullName}, Reason: {reason.Message}");

                            // Signal content cancellation because cache file is not going to be used
                            lock (context)
                            {
                                // Signal returns true when this was the last consumer. The count
                                // reaching zero sets the wait handle, which cancels the running
                                // transfer in RunPrimaryDownloadAsync, and clearing LoaderTask
                                // lets the next Run start fresh.
                                if (context.CancelationEvent.Signal())
                                {
                                    context.LoaderTask = null;
                                }
                            }

                            // Rethrowing faults or cancels this file's task, and with it the
                            // WhenAll result.
                            throw;
                        }
                        finally
                        {
                            // Unsubscribing on every path stops later transfers of the shared
                            // context from reporting into a finished batch.
                            if (context.Progress is Progress<DownloadProgressInfo> reportInstance)
                            {
                                reportInstance.ProgressChanged -= OnCachedFileProgressChanged;
                            }
                        }

                        // This check is repeated so a cancellation that arrives after the loader
                        // finished still stops before the file is moved or copied.
                        token.ThrowIfCancellationRequested();

                        lock (context)
                        {
                            Log.Info($"Finalizing download result: {info.FullName}");
                            // Creates the target folder and any missing parents before the move or
                            // copy.
                            Directory.CreateDirectory(info.DirectoryName);
                            // Trace: two batches waiting on one file bring the count to 2. The
                            // first to finish signals down to 1 and copies, leaving the cache file
                            // for the other. The second signals down to 0 and moves the cache
                            // file, and the loader is then replaced by a completed task pointing
                            // at the moved file, with the count reset to 1.
                            if (context.CancelationEvent.Signal())
                            {
                                FileEx.MoveWithProgress(localFilePath, info.FullName, null, token);
                                context.LoaderTask = Task.FromResult(info.FullName);
                                context.CancelationEvent.Reset(1);
                            }
                            else
                            {
                                FileEx.CopyWithProgress(localFilePath, info.FullName, null, token);
                            }

                            // Stamping the target with the server's modification time lets the
                            // size-and-time check on a later run accept it.
                            File.SetLastWriteTime(info.FullName, context.LastModified);
                        }

                        Log.Info($"Complete downloading file: {info.FullName}");

                        return info.FullName;
                    });
                });

                // The results come back in the same order as the entries of Files.
                return await Task.WhenAll(tasks);
            }

            /// <summary>
            /// Download remote file into its cache location.
            /// </summary>
            /// <param name="context">Downloaded file context.</param>
            /// <returns>Cached file path.</returns>
            private async Task<string> RunPrimaryDownloadAsync(FileDownloadContext context)
            {
                Log.Info($"Scheduling download to cache: {context.Uri} => {context.CachePath}");

                using (var cts = new CancellationTokenSource())
                {
                    // The callback fires once, when the consumer count falls to zero and the
                    // handle is set, and it cancels the token passed to the transfer;
                    // Timeout.Infinite means there is no time limit.
                    var registration = ThreadPool.RegisterWaitForSingleObject(
                        context.CancelationEvent.WaitHandle, 
                        (state, timedOut) => ((CancellationTokenSource) state).Cancel(), 
                        cts, 
                        Timeout.Infinite, 
                        true);
                    try
                    {
                        var info = new FileInfo(context.CachePath);
                        // A cache file already at least the expected size is reused without a
                        // request; a shorter one is appended to when the server accepts byte
                        // ranges, otherwise it is rewritten.
                        if (!info.Exists || info.Length < context.Size)
                        {
                            await GetFileDataAsync(context.Uri, context.CachePath, context.SupportsResume, context.Progress, cts.Token)
                                .ConfigureAwait(false);
                        }

                        Log.Info($"Cache download complete for url: {context.Uri} ");
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Info($"Caching stopped for request url: {context.Uri}");

                        throw;
                    }
                    finally
                    {
                        // Unregistering in finally stops the callback from running against the
                        // token source once the method has left.
                        registration.Unregister(null);
                    }
                }

                // Returns the cache path, not a target path; Run moves or copies the file from
                // here.
                return context.CachePath;
            }
        }

        /// <inheritdoc />
        public async Task<IDownloadFileBatch> CreateBatchAsync(IEnumerable<(Uri url, string filePath)> fileset)
        {
            if (fileset == null)
            {
                throw new ArgumentNullException(nameof(fileset));
            }

            // HEAD requests for all entries run concurrently, and any failure faults the whole
            // call. Entries that resolve to the same context produce duplicate keys, which makes
            // ToDictionary throw.
            return new InternalFileBatch((await Task.WhenAll(fileset.Select(async entry =>
            {
                // Targets must be absolute paths; a relative path is reported as
                // FileNotFoundException.
                if (!Path.IsPathRooted(entry.filePath))
                {
                    throw new FileNotFoundException("Full path required.", entry.filePath);
                }

                var context = await GetDownloadFileContextAsync(entry.url).ConfigureAwait(false);
                return new KeyValuePair<FileDownloadContext, string>(context, entry.filePath);
            })).ConfigureAwait(false)).ToDictionary(pair => pair.Key, pair => pair.Value));
        }
    }
}
