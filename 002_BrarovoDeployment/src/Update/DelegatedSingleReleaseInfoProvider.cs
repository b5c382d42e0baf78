/*
 * Adapts a single delegate into a release provider: the delegate builds at most one ReleaseInfo
 * from the update context and the download manager, and it runs on the thread pool.
 */
using Brarovo.Deployment.Update.Configuration;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// Delegate based single release updater.
    /// </summary>
    public class DelegatedSingleReleaseInfoProvider : IReleaseInfoProvider
    {
        /// <summary>
        /// Release information factory.
        /// </summary>
        private readonly Func<DeploymentUpdateContext, DownloadManager, ReleaseInfo> factory;

        /// <summary>
        /// Construct single release updater.
        /// </summary>
        /// <param name="factory">Release information factory.</param>
        /// <exception cref="ArgumentNullException">factory</exception>
        public DelegatedSingleReleaseInfoProvider(Func<DeploymentUpdateContext, DownloadManager, ReleaseInfo> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <inheritdoc />
        public async Task<IEnumerable<ReleaseInfo>> GetReleasesAsync(DeploymentUpdateContext context, DownloadManager manager)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }

            // Task.Run keeps a blocking factory off the caller's thread.
            var release = await Task.Run(() => factory(context, manager));

            // A null release yields an empty sequence rather than null.
            return release != null ? new[] { release } : new ReleaseInfo[0];
        }
    }
}
