/*
 * Carries the Updater's status and progress events; each object holds the values it was built
 * with, read-only from then on.
 */
using System;

namespace Brarovo.Deployment.Update
{
    public class UpdaterStatusChangedEventArgs : EventArgs
    {
        public UpdaterStatusChangedEventArgs(UpdaterStatusType status)
        {
            Status = status;
        }

        public UpdaterStatusType Status { get; }
    }

    public class UpdaterProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The three values are stored as given, with no checks; listeners read ProgressInfo's byte
        /// totals to show progress.
        /// </summary>
        public UpdaterProgressChangedEventArgs(UpdaterOperationType operationType, bool isIndeterminate, DownloadProgressInfo progressInfo)
        {
            OperationType = operationType;
            IsIndeterminate = isIndeterminate;
            ProgressInfo = progressInfo;
        }

        public UpdaterOperationType OperationType { get; }

        public bool IsIndeterminate { get; }

        public DownloadProgressInfo ProgressInfo { get; }
    }
}
