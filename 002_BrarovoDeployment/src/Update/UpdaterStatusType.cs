/*
 * Updater states and the one operation reported with progress; ExceptionGuardAsync sets Abort on
 * cancellation and Error on failure.
 */
namespace Brarovo.Deployment.Update
{
    public enum UpdaterStatusType
    {
        NotExecuted,
        LoadingUpdateInfo,
        UpdateVersionResolved,
        Downloading,
        Pause,
        Abort,
        Error,
        Complete
    }

    public enum UpdaterOperationType
    {
        DownloadingInstallerExecutable
    }
}
