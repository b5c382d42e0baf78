using System.Configuration;

namespace Brarovo.Framework.Common.Office.Config
{
    /// <summary>
    /// Settings from the program's configuration file (appSettings).
    /// </summary>
    public sealed class CommonConfig
    {
        public static readonly CommonConfig Instance = new CommonConfig();

        private CommonConfig()
        {
        }

        /// <summary>
        /// Whether HTTP requests keep their connection alive; true unless the setting says false.
        /// </summary>
        public bool KeepAliveHttpWebRequestFlag
        {
            get
            {
                bool flag;
                return !bool.TryParse(ConfigurationManager.AppSettings[nameof(KeepAliveHttpWebRequestFlag)], out flag) || flag;
            }
        }
    }
}
