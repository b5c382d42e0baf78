/*
 * Exposes a static facade over one DeploymentManager, built in the static constructor with every
 * known deployment provider registered. Properties ask the manager whether an RMS or Chain
 * component is installed and where it lives. They also expose each product's registry root key and
 * per-product temp folders. Lookups that find nothing yield false or an empty string rather than
 * null. A separate property reads two machine-wide registry keys to detect a pending reboot.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Brarovo.Front.Common.Office;
using Brarovo.Framework.Common.Office;

namespace Brarovo.Deployment
{
    /// <summary>
    /// Helper for detecting components of client installations
    /// </summary>
    public static class InstallerHelper
    {      
        /// <summary>
        /// RmsName and ChainName are the fallback names GetProductName returns when no product of
        /// that edition is found.
        /// </summary>
        public const string RmsName = "braratroRMS";
        public const string ChainName = "braratroChain";
        public const string OfficeName = "braratroOffice";
        public const string FrontName = "braratroFront";

        private const string RmsTempFolderName = "braratroRMS";
        private const string ChainTempFolderName = "braratroChain";

        /// <summary>
        /// Shared by every member and assigned once in the static constructor, which runs before
        /// any member of this class is first used.
        /// </summary>
        private static readonly DeploymentManager Manager;

        static InstallerHelper()
        {
            // Registers seven providers: the two from InstallAwareDeployment and five from
            // WixBundleDeployment. Queries can therefore match products from either deployment
            // class.
            Manager = new DeploymentManager();
            
            Manager.RegisterDeployment(InstallAwareDeployment.Rms);
            Manager.RegisterDeployment(InstallAwareDeployment.Chain);
            
            Manager.RegisterDeployment(WixBundleDeployment.Rms);
            Manager.RegisterDeployment(WixBundleDeployment.Chain);
            Manager.RegisterDeployment(WixBundleDeployment.StandaloneRmsBackOffice);
            Manager.RegisterDeployment(WixBundleDeployment.StandaloneChainBackOffice);
            Manager.RegisterDeployment(WixBundleDeployment.StandaloneFront);
        }

        #region RMS Server helper

        /// <summary>
        /// Is RMS Server installed?
        /// </summary>
        public static bool IsServerInstalled
        {
            // Each installed flag asks the manager about one edition and component identity. The
            // RMS and Chain variants differ only in the edition passed.
            get { return Manager.IsComponentInstalled(BackVisualizationMode.RMS, RmsComponentId.Server); }
        }

        /// <summary>
        /// Is RMS office installed?
        /// </summary>
        public static bool IsOfficeInstalled
        {
            get { return Manager.IsComponentInstalled(BackVisualizationMode.RMS, RmsComponentId.BackOffice); }
        }

        /// <summary>
        /// Is RMS front installed?
        /// </summary>
        public static bool IsFrontInstalled
        {
            get { return Manager.IsComponentInstalled(BackVisualizationMode.RMS, RmsComponentId.Front); }
        }

        /// <summary>
        /// Is RMS agent installed?
        /// </summary>
        public static bool IsAgentInstalled
        {
            get { return Manager.IsComponentInstalled(BackVisualizationMode.RMS, RmsComponentId.Agent); }
        }

        /// <summary>
        /// Folder with RMS Server installer
        /// </summary>
        public static string RmsServerInstallationFolder
        {
            // Returns an empty string, never null, when the component is not found or its folder
            // does not exist on disk.
            get { return GetProductComponentPath(BackVisualizationMode.RMS, RmsComponentId.Server); }
        }

        /// <summary>
        /// Folder with RMS front installer
        /// </summary>
        public static string RmsFrontInstallationFolder
        {
            get { return GetProductComponentPath(BackVisualizationMode.RMS, RmsComponentId.Front); }
        }

        /// <summary>
        /// Path to RMS Office executable
        /// </summary>
        public static string RmsOfficeExecutablePath
        {
            get
            {
                // The cast is not guarded, so a found component must implement
                // IExecutableProductComponent; only a null result skips it.
                var rmsOfficeComponent = (IExecutableProductComponent)GetRmsComponent(RmsComponentId.BackOffice);
                // Returns the executable path only if the file exists at that moment; otherwise it
                // returns an empty string.
                return (rmsOfficeComponent != null && File.Exists(rmsOfficeComponent.ExecutableFilePath))
                    ? rmsOfficeComponent.ExecutableFilePath 
                    : string.Empty;
            }
        }

        /// <summary>
        /// Folder contains temp files
        /// </summary>
        public static string RmsTempFolder
        {
            // Each read calls Directory.CreateDirectory, which does nothing when the folder
            // already exists, so callers always receive an existing folder.
            get { return GetTempFolder(RmsTempFolderName); }
        }

        /// <summary>
        /// Registry key contains RMS settings
        /// </summary>
        public static string RmsMainRegistryKey
        {
            get
            {
                var product = GetProduct(BackVisualizationMode.RMS);
                // Returns an empty string when no RMS product is deployed.
                return product != null ? product.RegistryRootKey : string.Empty;
            }
        }

        #endregion

        #region Chain Server helper

        /// <summary>
        /// Is chain server installed
        /// </summary>
        public static bool IsChainServerInstalled
        {
            get { return Manager.IsComponentInstalled(BackVisualizationMode.Chain, RmsComponentId.Server); }
        }

        /// <summary>
        /// Is Chain office installed?
        /// </summary>
        public static bool IsChainOfficeInstalled
        {
            get { return Manager.IsComponentInstalled(BackVisualizationMode.Chain, RmsComponentId.BackOffice); }
        }
        
        /// <summary>
        /// Folder with Chain Server installer
        /// </summary>
        public static string ChainServerInstallationFolder
        {
            get { return GetProductComponentPath(BackVisualizationMode.Chain, RmsComponentId.Server); }
        }

        /// <summary>
        /// Folder contains temp files
        /// </summary>
        public static string ChainTempFolder
        {
            get { return GetTempFolder(ChainTempFolderName); }
        }
        
        /// <summary>
        /// Registry key contains chain settings
        /// </summary>
        public static string ChainMainRegistryKey
        {
            get
            {
                var product = GetProduct(BackVisualizationMode.Chain);
                return product != null ? product.RegistryRootKey : string.Empty;
            }
        }

        #endregion

        #region Common components helper

        /// <summary>
        /// True if FineReader Engine installed
        /// </summary>
        public static bool IsFineReaderEngineInstalled
        {
            // Installed here means only that the manager returned a component; no file or folder
            // is checked.
            get { return GetCommonComponent(CommonComponentId.FineReaderEngine) != null; }
        }

        /// <summary>
        /// FineReader Engine installation folder path
        /// </summary>
        public static string FineReaderEngineInstallationFolder
        {
            get
            {
                var component = GetCommonComponent(CommonComponentId.FineReaderEngine);
                return component != null ? component.InstallPath : string.Empty;
            }
        }

        /// <summary>
        /// Path to FineReader Engine executable
        /// </summary>
        public static string FineReaderEngineLicenseManagerExecutable
        {
            get
            {
                // Uses the same unguarded cast and file-existence rule as RmsOfficeExecutablePath.
                var fineReaderEngineComponent = (IExecutableProductComponent) GetCommonComponent(CommonComponentId.FineReaderEngine);
                return (fineReaderEngineComponent != null && File.Exists(fineReaderEngineComponent.ExecutableFilePath)) 
                    ? fineReaderEngineComponent.ExecutableFilePath
                    : string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Check the system for pending reboots.
        /// </summary>
        public static bool IsSystemRebootPending
        {
            get
            {
                // The presence of the opened key alone signals a pending reboot.
                bool SubKeyExists(RegistryKey key, string name) => (key != null);

                // Each entry is a key path, a value name and the check applied to the opened key;
                // both entries pass a null value name.
                var rebootPendingRegistryPaths = new[]
                {
                    (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                        (string) null, (Func<RegistryKey, string, bool>) SubKeyExists),
                    (@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                        (string) null, (Func<RegistryKey, string, bool>) SubKeyExists)
                };

                // Picks the 64-bit view on a 64-bit OS so that a 32-bit process reads the native
                // hive instead of the redirected one.
                var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                {
                    // Returns true as soon as any listed key passes its check.
                    foreach ((var subkey, string varName, var check) in rebootPendingRegistryPaths)
                    {
                        // Failures such as denied access (SecurityException,
                        // UnauthorizedAccessException) are caught and treated as the key being
                        // absent, and the loop moves on.
                        try
                        {
                            // OpenSubKey returns null for a missing key, so the check then yields
                            // false.
                            using (var registryKey = baseKey.OpenSubKey(subkey))
                            {
                                if (check(registryKey, varName))
                                    return true;
                            }
                        }
                        catch (SystemException)
                        {
                            // ignore errors
                        }
                    }
                }
                
                // Reached only when no listed key was found.
                return false;
            }
        }
     
        #region Working with deployments

        public static IProductComponent GetProductComponent(BackVisualizationMode edition, ProductComponentIdentity componentId)
        {
            return Manager.GetComponent(edition, componentId);
        }

        public static IProductComponent GetRmsComponent(ProductComponentIdentity componentId)
        {
            return Manager.GetComponent(BackVisualizationMode.RMS, componentId);
        }

        public static IProductComponent GetChainComponent(ProductComponentIdentity componentId)
        {
            return Manager.GetComponent(BackVisualizationMode.Chain, componentId);
        }

        public static IProductComponent GetCommonComponent(CommonComponentId componentId)
        {
            // Several providers may define the same common component; the first match is used, or
            // null when there is none.
            return Manager.GetComponent(componentId).FirstOrDefault();
        }

        public static string GetProductName(BackVisualizationMode edition)
        {
            var product = GetProduct(edition);
            // Without a deployed product, RMS and Chain fall back to the constant names, and any
            // other edition throws.
            if (product == null) {
                switch (edition) {
                    case BackVisualizationMode.RMS:
                        return RmsName;

                    case BackVisualizationMode.Chain:
                        return ChainName;

                    default:
                        throw new ArgumentOutOfRangeException("edition");
                }
            }
            return product.Name;
        }

        private static IProductDeployment GetProduct(BackVisualizationMode edition)
        {
            // Takes the first product GetProducts returns for that edition, or null when none
            // matches.
            return Manager.GetProducts().FirstOrDefault(deployment => deployment.Edition == edition);
        }

        private static string GetProductComponentPath(BackVisualizationMode edition, ProductComponentIdentity componentId)
        {
            var component = Manager.GetComponent(edition, componentId);
            return (component != null && Directory.Exists(component.InstallPath))
                       ? component.InstallPath
                       : string.Empty;
        }

        #endregion

        #region Non-public helpers

        private static string GetTempFolder(string subFolder)
        {
            // For example, subfolder "braratroRMS" becomes the user's temp path followed by
            // "braratroRMS".
            var path = Path.Combine(Path.GetTempPath(), subFolder);
            Directory.CreateDirectory(path);
            return path;
        }

        #endregion
    }
}
