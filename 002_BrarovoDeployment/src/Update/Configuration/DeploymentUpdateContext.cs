using System;
using System.Net;

namespace Brarovo.Deployment.Update.Configuration
{
    /// <summary>
    /// What an update is checked, downloaded and started with.
    /// </summary>
    public class DeploymentUpdateContext
    {
        public DeploymentUpdateContext(Version currentVersion, Uri updateUri)
        {
            CurrentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
            UpdateUri = updateUri ?? throw new ArgumentNullException(nameof(updateUri));
        }

        /// <summary>
        /// The installed version; only newer releases apply.
        /// </summary>
        public Version CurrentVersion { get; }

        /// <summary>
        /// The update server's folder, which relative file locations are resolved against.
        /// </summary>
        public Uri UpdateUri { get; }

        /// <summary>
        /// Handed to the installer, so that it can restart the client as it was; null for none.
        /// </summary>
        public string ClientRestartContext { get; set; }

        /// <summary>
        /// The account the installer runs as; null for the current one.
        /// </summary>
        public NetworkCredential Credential { get; set; }

        /// <summary>
        /// A relative location resolved against UpdateUri; an absolute one as it is.
        /// </summary>
        public Uri GetFileLocationUri(Uri location)
        {
            if (location == null)
                throw new ArgumentNullException(nameof(location));
            return location.IsAbsoluteUri ? location : new Uri(UpdateUri, location);
        }

        public Uri GetFileLocationUri(string location)
        {
            return GetFileLocationUri(new Uri(location, UriKind.RelativeOrAbsolute));
        }
    }
}
