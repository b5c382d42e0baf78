using System;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// Download progress parameters.
    /// </summary>
    public sealed class DownloadProgressInfo
    {
        /// <summary>
        /// Create progress info record.
        /// </summary>
        /// <param name="bytesToDownload">All bytes to download in job.</param>
        /// <param name="bytesDownloaded">Bytes downloaded in job.</param>
        /// <param name="totalBytesDownloaded">All bytes downloaded in whole session.</param>
        /// <param name="timeElapsed">Elapsed time from job start.</param>
        public DownloadProgressInfo(long bytesToDownload, long bytesDownloaded, long totalBytesDownloaded, TimeSpan timeElapsed)
        {
            TotalBytesToDownload = bytesToDownload;
            BytesDownloaded = bytesDownloaded;
            TotalBytesDownloaded = totalBytesDownloaded;
            TimeElapsed = timeElapsed;
            // Percent is zero when either total is zero, avoiding division by zero; e.g. 250 of
            // 1000 bytes gives 25.
            PercentageCompleted = TotalBytesDownloaded == 0 || TotalBytesToDownload == 0 ? 0 : (int)(TotalBytesDownloaded * 100 / TotalBytesToDownload);
        }

        /// <summary>
        /// All bytes to download in job.
        /// </summary>
        public long TotalBytesToDownload { get; }

        /// <summary>
        /// All bytes downloaded in whole session.
        /// </summary>
        public long TotalBytesDownloaded { get; }

        /// <summary>
        /// Bytes downloaded in job.
        /// </summary>
        public long BytesDownloaded { get; }

        /// <summary>
        /// Elapsed time from job start.
        /// </summary>
        public TimeSpan TimeElapsed { get; }

        /// <summary>
        /// Totally downloaded file percent.
        /// </summary>
        public int PercentageCompleted { get; }
    }
}
