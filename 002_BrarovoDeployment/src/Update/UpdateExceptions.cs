using System;

namespace Brarovo.Deployment.Update
{
    /// <summary>
    /// The installer of an update could not be started.
    /// </summary>
    public class UpdateLaunchingFailedException : Exception
    {
        public UpdateLaunchingFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Downloaded files of an update are missing or fail their checksum.
    /// </summary>
    public class UpdateBinariesCorruptedException : Exception
    {
        public UpdateBinariesCorruptedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The update manifest lacks its [UpdateInfo] section, FileName or Version.
    /// </summary>
    public class InvalidUpdateManifestException : Exception
    {
        public InvalidUpdateManifestException()
            : base("The update manifest has no [UpdateInfo] section with FileName and Version.")
        {
        }
    }
}
