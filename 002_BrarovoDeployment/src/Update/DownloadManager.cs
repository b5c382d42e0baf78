using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Brarovo.Framework.Common;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// Provides all file-downloads and optimization issues.
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// Common download engine.
        /// </summary>
        private readonly IDownloadEngine engine;

        /// <summary>
        /// Create download manager.
        /// </summary>
        /// <param name="engine">Download engine.</param>
        /// <param name="destination">Download folder destination.</param>
        public DownloadManager(IDownloadEngine engine, string destination)
        {
            Destination = destination ?? throw new ArgumentNullException(nameof(destination));
            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));

            // Only rooted destinations are accepted, since every batch path is combined under this
            // root.
            if (!Path.IsPathRooted(destination))
            {
                throw new DirectoryNotFoundException();
            }

            Directory.CreateDirectory(Destination);
        }

        /// <summary>
        /// Downloader root path.
        /// </summary>
        public string Destination { get; }

        /// <summary>
        /// Create file batch for downloading.
        /// </summary>
        /// <param name="batchTag">Batch tag. It is a folder name for all items of this batch.</param>
        /// <param name="content">Batched files enumeration and relative paths (without root).</param>
        /// <returns>Created batch.</returns>
        public Task<IDownloadFileBatch> QueueBatchAsync(string batchTag, (Uri, string)[] content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            // An empty tag places files directly under the destination; otherwise the tag is
            // normalized into a folder name.
            var batchRoot = string.IsNullOrEmpty(batchTag) ? Destination : Path.Combine(Destination, FileHelper.NormalizeFileName(batchTag, ' '));

            // Item paths are combined as relative paths, so a rooted item path replaces the batch
            // root entirely.
            return engine.CreateBatchAsync(content.Select(tuple => (tuple.Item1, Path.Combine(batchRoot, tuple.Item2))));
        }

        /// <summary>
        /// Create file batch for downloading.
        /// </summary>
        /// <param name="batchTag">Batch tag. It is a folder name for all items of this batch.</param>
        /// <param name="content">Batched files enumeration and relative paths (without root).</param>
        /// <returns>Created batch.</returns>
        public Task<IDownloadFileBatch> QueueBatchAsync(string batchTag, IDictionary<Uri, string> content) =>
            content == null
                ? throw new ArgumentNullException(nameof(content))
                : QueueBatchAsync(batchTag, content.Select(pair => (pair.Key, pair.Value)).ToArray());
    }
}
