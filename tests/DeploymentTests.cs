/*
 * Tests what InstallerHelper reports about installed products, using a scratch registry that the
 * constructor empties before each fact along with a fresh temp folder. Product writes an uninstall
 * entry the way an MSI product registers, and Bundle writes one the way a WiX bundle does.
 * InstallAwareRms adds the RMS product and its per-component "Installed" flags, and WixChain
 * registers a chain bundle plus its server product. Each fact seeds some of these entries and
 * folders, then asserts the installation state, folders, product names, registry keys and temp
 * folders that InstallerHelper derives from them.
 */
using System;
using System.IO;
using Brarovo.Deployment;
using Brarovo.Framework.Common.Office;
using Brarovo.Front.Common.Office;
using Microsoft.Win32;
using Xunit;

namespace Brarovo.Tests
{
    public class DeploymentTests
    {
        /// <summary>
        /// Prefix of the machine uninstall key; each registration appends its product or bundle
        /// code as a subkey name.
        /// </summary>
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string RmsUpgradeCode = "{4178D3CA-2A42-4115-8279-D88980552D99}";
        private const string FineReaderUpgradeCode = "{6EC3F5F1-21C4-4417-8190-3950684A857B}";
        private const string ChainBundleUpgradeCode = "{E43245BC-D23B-40C4-B2C5-B81236CD1CC3}";
        private const string ChainServerUpgradeCode = "{918A953A-25BA-4D57-9F46-B361E44537A8}";

        /// <summary>
        /// Every fact uses this same folder, and xUnit runs the facts of one class one after
        /// another, so the constructor can delete it without disturbing a running fact.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "brarovo-deployment-tests");

        public DeploymentTests()
        {
            // Touching ScratchRegistry first runs its static constructor, so the registry path
            // variable is set before this class makes any Registry call.
            ScratchRegistry.Clear();
            // Leftover files from an earlier fact would make existence-based properties such as
            // RmsOfficeExecutablePath non-empty, so the folder is rebuilt from nothing.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            Directory.CreateDirectory(root);
        }

        /// <summary>
        /// CreateDirectory also succeeds when the folder exists and returns its full path, so
        /// calling this twice for the same folder is harmless.
        /// </summary>
        private string Folder(string relative)
        {
            return Directory.CreateDirectory(Path.Combine(root, relative)).FullName;
        }

        private static void Product(string code, string upgradeCode, string name, string location)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + code))
            {
                key.SetValue("UpgradeCode", upgradeCode);
                key.SetValue("DisplayName", name);
                key.SetValue("InstallLocation", location);
            }
        }

        /// <summary>
        /// The upgrade code is an object so that tests can write either a string array, which
        /// SetValue stores as a multi-string value, or a single string, which it stores as a plain
        /// string; the two kinds are treated differently.
        /// </summary>
        private static void Bundle(string code, object bundleUpgradeCode, string name, string location)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + code))
            {
                key.SetValue("BundleUpgradeCode", bundleUpgradeCode);
                key.SetValue("DisplayName", name);
                key.SetValue("InstallLocation", location);
            }
        }

        /// <summary>
        /// The product's InstallLocation is root/rms, which is not created here; each name passed
        /// gets a "&lt;name&gt;Installed" flag set to "yES".
        /// </summary>
        private void InstallAwareRms(params string[] installedComponents)
        {
            Product("{11111111-1111-1111-1111-111111111111}", RmsUpgradeCode, "braratroRMS 8.2", Path.Combine(root, "rms"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Brarovo\braratroRMS"))
            {
                foreach (var component in installedComponents)
                    key.SetValue(component + "Installed", "yES");
                // FrontInstalled is written after the loop, so it reads "No" even if "Front" was
                // passed in.
                key.SetValue("FrontInstalled", "No");
            }
        }

        private void WixChain()
        {
            // The bundle lists an unrelated code before the chain code, and the chain code is
            // lower-cased, so a match has to look past the first entry and ignore case.
            Bundle("{33333333-3333-3333-3333-333333333333}", new[] { "{aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa}", ChainBundleUpgradeCode.ToLowerInvariant() }, "braratroChain 8.2", Folder("chain"));
            Product("{44444444-4444-4444-4444-444444444444}", ChainServerUpgradeCode, "Chain server", Folder("chain/Server"));
        }

        [Fact]
        public void IsInstalled_ForInstallAwareProductAndWixBundle()
        {
            // The registry starts empty, so none of these products is detected yet.
            Assert.False(InstallerHelper.IsServerInstalled || InstallerHelper.IsChainServerInstalled || InstallerHelper.IsFineReaderEngineInstalled);

            InstallAwareRms("Server", "Office");
            WixChain();

            Assert.True(InstallerHelper.IsServerInstalled);
            // Office counts as installed through its "yES" flag, which does not match "Yes" by
            // case, while Agent has no flag at all and Front has "No".
            Assert.True(InstallerHelper.IsOfficeInstalled);
            Assert.False(InstallerHelper.IsFrontInstalled);
            Assert.False(InstallerHelper.IsAgentInstalled);
            Assert.True(InstallerHelper.IsChainServerInstalled);
            Assert.False(InstallerHelper.IsChainOfficeInstalled);
        }

        [Fact]
        public void InstallationFolders_AreGivenWhileTheyExist()
        {
            InstallAwareRms("Server", "Office", "Agent");
            WixChain();
            // The RMS server folder is created only after registration, under the product's
            // InstallLocation.
            var server = Folder("rms/Server");
            var office = Path.Combine(Folder("rms/Office"), "BackOffice.exe");

            Assert.Equal(server, InstallerHelper.RmsServerInstallationFolder);
            Assert.Equal(Path.Combine(root, "chain", "Server"), InstallerHelper.ChainServerInstallationFolder);
            // The Office folder exists but BackOffice.exe does not yet, so the path is expected to
            // be empty until the file is written.
            Assert.Equal(string.Empty, InstallerHelper.RmsOfficeExecutablePath);
            File.WriteAllText(office, string.Empty);
            Assert.Equal(office, InstallerHelper.RmsOfficeExecutablePath);
            // The Agent component path is expected under the RMS location in Front.Net, even
            // though that folder was never created.
            Assert.Equal(Path.Combine(root, "rms", "Front.Net"), InstallerHelper.GetRmsComponent(RmsComponentId.Agent).InstallPath);
            Assert.Equal(InstallerHelper.GetChainComponent(RmsComponentId.Server).InstallPath, InstallerHelper.GetProductComponent(BackVisualizationMode.Chain, RmsComponentId.Server).InstallPath);
            // Deleting the folder must empty the property, so the folder's existence is checked on
            // every read.
            Directory.Delete(server);
            Assert.Equal(string.Empty, InstallerHelper.RmsServerInstallationFolder);
        }

        [Fact]
        public void ProductNameAndRegistryKey_OfTheFirstRegisteredDeploymentOfTheEdition()
        {
            // With nothing registered, the name is expected to be the bare edition name and the
            // registry key to be empty.
            Assert.Equal("braratroRMS", InstallerHelper.GetProductName(BackVisualizationMode.RMS));
            Assert.Equal(string.Empty, InstallerHelper.RmsMainRegistryKey);

            WixChain();
            // A second bundle with a different upgrade code is registered, and the assertions
            // below expect it to count as the RMS edition.
            Bundle("{55555555-5555-5555-5555-555555555555}", new[] { "{0A03243D-AAA8-4CD2-B463-7DCB31627DB3}" }, "braratroRMS bundle", Folder("bundle"));
            Assert.Equal("braratroRMS bundle", InstallerHelper.GetProductName(BackVisualizationMode.RMS));
            // For a WiX bundle, the main registry key is expected under Software\braratro, named
            // after the edition.
            Assert.Equal(@"Software\braratro\RMS", InstallerHelper.RmsMainRegistryKey);
            Assert.Equal("braratroChain 8.2", InstallerHelper.GetProductName(BackVisualizationMode.Chain));
            Assert.Equal(@"Software\braratro\Chain", InstallerHelper.ChainMainRegistryKey);

            // InstallAware products are registered before WiX bundles.
            InstallAwareRms();
            // Once the InstallAware product exists, it takes the place of the bundle for the name
            // and for the registry key.
            Assert.Equal("braratroRMS 8.2", InstallerHelper.GetProductName(BackVisualizationMode.RMS));
            Assert.Equal(@"Software\Brarovo\braratroRMS", InstallerHelper.RmsMainRegistryKey);
        }

        [Fact]
        public void WixBundle_WithSingleStringUpgradeCodeIsSkipped()
        {
            // Here the bundle upgrade code is stored as a single string, not an array, and the
            // assertions expect the bundle not to be recognised.
            Bundle("{66666666-6666-6666-6666-666666666666}", ChainBundleUpgradeCode, "braratroChain 8.2", Folder("chain"));
            Product("{44444444-4444-4444-4444-444444444444}", ChainServerUpgradeCode, "Chain server", Folder("chain/Server"));

            // The chain server product is registered, yet it is not reported without a recognised
            // bundle, and the chain name falls back to the bare edition name.
            Assert.False(InstallerHelper.IsChainServerInstalled);
            Assert.Equal("braratroChain", InstallerHelper.GetProductName(BackVisualizationMode.Chain));
        }

        [Fact]
        public void FineReaderEngine_IsFoundThroughItsOwnMsiProduct()
        {
            InstallAwareRms();
            var engine = Folder("finereader");
            // The engine is found through its own upgrade code, and the folder reported is this
            // product's InstallLocation.
            Product("{22222222-2222-2222-2222-222222222222}", FineReaderUpgradeCode, "FineReader Engine", engine);

            Assert.True(InstallerHelper.IsFineReaderEngineInstalled);
            Assert.Equal(engine, InstallerHelper.FineReaderEngineInstallationFolder);
            // The license manager path stays empty until the executable exists in the engine
            // folder.
            Assert.Equal(string.Empty, InstallerHelper.FineReaderEngineLicenseManagerExecutable);
            File.WriteAllText(Path.Combine(engine, "Engine80LicenseManager.exe"), string.Empty);
            Assert.Equal(Path.Combine(engine, "Engine80LicenseManager.exe"), InstallerHelper.FineReaderEngineLicenseManagerExecutable);
            Assert.Equal(engine, InstallerHelper.GetCommonComponent(CommonComponentId.FineReaderEngine).InstallPath);
        }

        [Fact]
        public void RebootPendingAndTempFolders()
        {
            Assert.False(InstallerHelper.IsSystemRebootPending);
            // Creating the RebootRequired key with no values in it is enough to report a pending
            // reboot.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired").Dispose();
            Assert.True(InstallerHelper.IsSystemRebootPending);

            // Reading ChainTempFolder again after the folder was deleted is expected to recreate
            // it.
            Directory.Delete(InstallerHelper.ChainTempFolder);
            Assert.True(Directory.Exists(InstallerHelper.ChainTempFolder));
            Assert.Equal(Path.Combine(Path.GetTempPath(), "braratroRMS"), InstallerHelper.RmsTempFolder);
        }
    }

    /// <summary>
    /// Points Mono's registry at a scratch folder before anything reads it.
    /// </summary>
    internal static class ScratchRegistry
    {
        /// <summary>
        /// The variable belongs to the whole process, so once this static constructor has run it
        /// also applies to every other test class in the same process.
        /// </summary>
        static ScratchRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "brarovo-tests-registry"));
        }

        public static void Clear()
        {
            // Passing false lets the call succeed when the Software subkey does not exist yet, as
            // on a first run.
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
        }
    }
}
