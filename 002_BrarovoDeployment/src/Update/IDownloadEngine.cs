using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// Downloads files.
    /// </summary>
    public interface IDownloadEngine
    {
        /// <summary>
        /// Prepares the download of every url to its full file path.
        /// </summary>
        Task<IDownloadFileBatch> CreateBatchAsync(IEnumerable<(Uri url, string filePath)> fileset);
    }

    /// <summary>
    /// Files downloaded together.
    /// </summary>
    public interface IDownloadFileBatch
    {
        /// <summary>
        /// Bytes of the batch already on disk.
        /// </summary>
        long CachedSize { get; }

        /// <summary>
        /// Downloads every file; gives their paths.
        /// </summary>
        Task<string[]> Run(IProgress<DownloadProgressInfo> progress, CancellationToken token);

        /// <summary>
        /// Holds progress reports and the completion back until Resume.
        /// </summary>
        void Suspend();

        void Resume();
    }

    /// <summary>
    /// Where downloaded files wait before they reach their target.
    /// </summary>
    public interface IDownloadCache
    {
        /// <summary>
        /// The cache file path for a remote file with these headers.
        /// </summary>
        string Get(Uri uri, WebHeaderCollection headers);

        /// <summary>
        /// Throws away what is cached for the url.
        /// </summary>
        void Invalidate(Uri uri);
    }
}
