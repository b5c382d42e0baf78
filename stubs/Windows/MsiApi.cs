// STAND-IN for Windows Installer (msi.dll), which this machine lacks. It reads the products from
// the registry in Windows' own uninstall layout:
// HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\{ProductCode} with the values
// UpgradeCode, DisplayName, DisplayVersion and InstallLocation.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Brarovo.Deployment
{
internal static class MsiApi
{
	private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

	/// <summary>
	/// Product properties and the uninstall values that hold them.
	/// </summary>
	private static readonly Dictionary<string, string> PropertyValues = new Dictionary<string, string>
	{
		{ "InstallLocation", "InstallLocation" },
		{ "VersionString", "DisplayVersion" }
	};

	/// <summary>
	/// The product codes of the installed products with this upgrade code.
	/// </summary>
	public static IEnumerable<Guid> GetRelatedProducts(Guid upgradeCode)
	{
		var products = new List<Guid>();
		using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
		{
			if (uninstall == null)
			{
				return products;
			}
			foreach (var name in uninstall.GetSubKeyNames())
			{
				Guid productCode, productUpgradeCode;
				using (var product = uninstall.OpenSubKey(name))
				{
					if (Guid.TryParse(name, out productCode) && product != null
						&& Guid.TryParse(product.GetValue("UpgradeCode") as string, out productUpgradeCode)
						&& productUpgradeCode == upgradeCode)
					{
						products.Add(productCode);
					}
				}
			}
		}
		return products;
	}

	/// <summary>
	/// A property of an installed product: empty when it has none, null when the product is not
	/// installed.
	/// </summary>
	public static string GetInfo(Guid productCode, string property)
	{
		string valueName;
		if (!PropertyValues.TryGetValue(property, out valueName))
		{
			throw new ArgumentException("Unknown product property: " + property, "property");
		}
		return GetValue(productCode, valueName);
	}

	public static string GetProductName(Guid productCode)
	{
		return GetValue(productCode, "DisplayName");
	}

	private static string GetValue(Guid productCode, string valueName)
	{
		using (var product = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\" + productCode.ToString("B")))
		{
			return product == null ? null : product.GetValue(valueName, string.Empty).ToString();
		}
	}
}

}
