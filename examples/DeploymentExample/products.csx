// Writes an InstallAware RMS product (server and office), the FineReader Engine and a WiX chain
// bundle (server) into the registry that MONO_REGISTRY_PATH names, with their folders under
// /tmp/brarovo. Run: MONO_REGISTRY_PATH=/tmp/brarovo-registry csharp products.csx
using System.IO;
using Microsoft.Win32;

string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
System.Action<string, string, object, string, string> entry = (code, valueName, upgradeCode, name, location) => {
    Directory.CreateDirectory(location);
    using (var key = Registry.LocalMachine.CreateSubKey(Uninstall + code)) {
        key.SetValue(valueName, upgradeCode);
        key.SetValue("DisplayName", name);
        key.SetValue("DisplayVersion", "8.2.0.1");
        key.SetValue("InstallLocation", location);
    }
};
entry("{11111111-1111-1111-1111-111111111111}", "UpgradeCode", "{4178D3CA-2A42-4115-8279-D88980552D99}", "braratroRMS 8.2", "/tmp/brarovo/rms");
entry("{22222222-2222-2222-2222-222222222222}", "UpgradeCode", "{6EC3F5F1-21C4-4417-8190-3950684A857B}", "FineReader Engine", "/tmp/brarovo/finereader");
entry("{33333333-3333-3333-3333-333333333333}", "BundleUpgradeCode", new[] { "{E43245BC-D23B-40C4-B2C5-B81236CD1CC3}" }, "braratroChain 8.2", "/tmp/brarovo/chain");
entry("{44444444-4444-4444-4444-444444444444}", "UpgradeCode", "{918A953A-25BA-4D57-9F46-B361E44537A8}", "Chain server", "/tmp/brarovo/chain/Server");
using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Brarovo\braratroRMS")) {
    key.SetValue("ServerInstalled", "Yes");
    key.SetValue("OfficeInstalled", "Yes");
}
new DirectoryInfo("/tmp/brarovo/rms/Server").Create();
new DirectoryInfo("/tmp/brarovo/rms/Office").Create();
File.WriteAllText("/tmp/brarovo/rms/Office/BackOffice.exe", string.Empty);
