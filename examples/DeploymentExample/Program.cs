using System;
using Brarovo.Deployment;
using Brarovo.Framework.Common.Office;

namespace DeploymentExample
{
    /// <summary>
    /// Usage: DeploymentExample.exe detect
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : null)
            {
                case "detect":
                    Detect();
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: DeploymentExample.exe detect");
                    return 2;
            }
        }

        private static void Detect()
        {
            var found = new (string, object)[]
            {
                ("RMS product", InstallerHelper.GetProductName(BackVisualizationMode.RMS)),
                ("RMS registry key", InstallerHelper.RmsMainRegistryKey),
                ("RMS server installed", InstallerHelper.IsServerInstalled),
                ("RMS server folder", InstallerHelper.RmsServerInstallationFolder),
                ("RMS office installed", InstallerHelper.IsOfficeInstalled),
                ("RMS office executable", InstallerHelper.RmsOfficeExecutablePath),
                ("RMS front installed", InstallerHelper.IsFrontInstalled),
                ("RMS front folder", InstallerHelper.RmsFrontInstallationFolder),
                ("RMS agent installed", InstallerHelper.IsAgentInstalled),
                ("Chain product", InstallerHelper.GetProductName(BackVisualizationMode.Chain)),
                ("Chain registry key", InstallerHelper.ChainMainRegistryKey),
                ("Chain server installed", InstallerHelper.IsChainServerInstalled),
                ("Chain server folder", InstallerHelper.ChainServerInstallationFolder),
                ("Chain office installed", InstallerHelper.IsChainOfficeInstalled),
                ("FineReader Engine installed", InstallerHelper.IsFineReaderEngineInstalled),
                ("FineReader Engine folder", InstallerHelper.FineReaderEngineInstallationFolder),
                ("FineReader Engine license manager", InstallerHelper.FineReaderEngineLicenseManagerExecutable),
                ("System reboot pending", InstallerHelper.IsSystemRebootPending),
                ("RMS temp folder", InstallerHelper.RmsTempFolder),
                ("Chain temp folder", InstallerHelper.ChainTempFolder)
            };
            foreach (var (name, value) in found)
                Console.WriteLine(name + ": " + value);
        }
    }
}
