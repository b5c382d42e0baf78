/*
 * Declares the source that is asked for releases, given the update context (current version,
 * server folder) and a download manager.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brarovo.Deployment.Update.Configuration;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// A source of releases.
    /// </summary>
    public interface IReleaseInfoProvider
    {
        Task<IEnumerable<ReleaseInfo>> GetReleasesAsync(DeploymentUpdateContext context, DownloadManager manager);
    }
}
