using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Deployment.Update {
    public sealed partial class Updater {
        /// <summary>
        /// Runs an operation with a new cancellation source, which Cancel() cancels. A
        /// cancellation ends in Abort and a failure in Error with InternalError; neither is
        /// rethrown, and the result is then the default.
        /// </summary>
        private async Task<T> ExceptionGuardAsync<T>(Func<Task<T>> operation) {
            _cancelationSource = new CancellationTokenSource();
            try {
                return await operation().ConfigureAwait(false);
            } catch (OperationCanceledException) {
                Log.Info("Update procedure canceled");
                Status = UpdaterStatusType.Abort;
            } catch (Exception ex) {
                Log.Error(ex);
                InternalError = ex;
                Status = UpdaterStatusType.Error;
            }
            return default(T);
        }
    }
}
