using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using ProductDeploymentMode = Brarovo.Framework.Common.Office.BackVisualizationMode;

namespace Brarovo.Deployment
{

/// <summary>
/// Реализует детектирование установленной версии полного пакета RmsApp обслуживания
/// устанавливаемого WiX Bundle'ом
/// </summary>
internal sealed class WixBundleDeployment : DeploymentBase
{
	/// <summary>
	/// Идентификаторы UpgradeCode продуктов установленных Bundle-ом
	/// </summary>
	private static class ProductUpgradeCodeGuid
	{
		/// <summary>
		/// UpgradeCode продукта полного пакета для установки системы braratro.rms
		/// </summary>
		public static readonly Guid Rms = new Guid("{0A03243D-AAA8-4CD2-B463-7DCB31627DB3}");
		/// <summary>
		/// UpgradeCode продукта полного пакета для установки системы braratro.restochain
		/// </summary>
		public static readonly Guid Chain = new Guid("{E43245BC-D23B-40C4-B2C5-B81236CD1CC3}");
		/// <summary>
		/// UpgradeCode самостоятельного продукта с агентом и клиентом braratro.rms
		/// </summary>
		public static readonly Guid StandaloneFront = new Guid("{E3969253-2000-4E33-9AFF-275764BBDEBD}");
		public static readonly Guid StandaloneRmsOffice = new Guid("{D2DC5F2A-7006-46EF-8DAE-4E511B1C391E}");
		public static readonly Guid StandaloneChainOffice = new Guid("{E4D74491-8BB1-4548-A890-3CDC80787E13}");
	}

	/// <summary>
	/// Идентификаторы UpgradeCode компонент установленных продуктом
	/// </summary>
	private static class ComponentUpgradeCodeGuid
	{
		public static readonly Guid RmsServer = new Guid("{97136C66-3BE9-4575-AE0D-79F4DBF507D0}");
		public static readonly Guid ChainServer = new Guid("{918A953A-25BA-4D57-9F46-B361E44537A8}");
		public static readonly Guid RmsOffice = new Guid("{5EA956E5-DCF9-4AD0-9B74-B3CD5BD55A94}");
		public static readonly Guid ChainOffice = new Guid("{86D929BF-89E1-4E56-9A2D-8ADBBA9EBAE3}");
		public static readonly Guid Front = new Guid("{68E06150-7C96-437B-88AF-8F3A1DE0392C}");
		public static readonly Guid Support = new Guid("{A011ABA8-B5BE-4026-AC45-146B2D24C9B2}");
	}

	/// <summary>
	/// Shared component definitions; the same instance may be attached to several providers below.
	/// </summary>
	private static class WellknownComponent
	{
		private static ComponentDefinition DefinePlainComponent(ProductComponentIdentity id, Guid componentUpgradeCode, string subkey)
		{
			if (id == null) {
				throw new ArgumentNullException("id");
			}
			var component = id.DefineWith(deployment =>
			{
				// If no product with this upgrade code is installed, FirstOrDefault yields
				// Guid.Empty, and a null component means absent. If several are installed, only
				// the first is used.
				var componentProductCode = MsiApi.GetRelatedProducts(componentUpgradeCode).FirstOrDefault();
				if (componentProductCode == Guid.Empty)
				{
					return null;
				}
				// The install path is read from the component's own Windows Installer product, not
				// from the bundle entry.
				var installLocation = MsiApi.GetInfo(componentProductCode,
					DeploymentRegistry.UninstallBundleInstallLocationValue);
				return new CommonProductComponent(deployment, installLocation, subkey);
			});
			// IsComponentInstalled requires Metadata to be this Guid; any other value makes the
			// component report as not installed.
			component.Metadata = componentUpgradeCode;
			return component;
		}

		/// <summary>
		/// Same lookup as DefinePlainComponent, but it builds an executable component. processName
		/// is optional and passed through unchanged.
		/// </summary>
		private static ComponentDefinition DefineExecutableComponent(ProductComponentIdentity id,
			Guid componentUpgradeCode, string subkey, string executable, string processName = null)
		{
			if (id == null) {
				throw new ArgumentNullException("id");
			}
			var component = id.DefineWith(
				deployment =>
				{
					var componentProductCode = MsiApi.GetRelatedProducts(componentUpgradeCode).FirstOrDefault();
					if (componentProductCode == Guid.Empty)
					{
						return null;
					}
					var installLocation = MsiApi.GetInfo(componentProductCode,
						DeploymentRegistry.UninstallBundleInstallLocationValue);
					return new ExecutableProductComponent(deployment, installLocation, subkey, executable, processName);
				});
			component.Metadata = componentUpgradeCode;
			return component;
		}

		public static readonly ComponentDefinition RmsServer = DefinePlainComponent(RmsComponentId.Server,
			ComponentUpgradeCodeGuid.RmsServer, DeploymentRegistry.ServerSubKey);

		/// <summary>
		/// ChainServer shares the Server identity with RmsServer; each provider attaches only one
		/// of them.
		/// </summary>
		public static readonly ComponentDefinition ChainServer = DefinePlainComponent(RmsComponentId.Server,
			ComponentUpgradeCodeGuid.ChainServer, DeploymentRegistry.ServerSubKey);

		public static readonly ComponentDefinition RmsOffice = DefineExecutableComponent(RmsComponentId.BackOffice,
			ComponentUpgradeCodeGuid.RmsOffice, DeploymentRegistry.BackOfficeSubKey,
			Constants.BackOfficeExecutableFileName);

		public static readonly ComponentDefinition ChainOffice = DefineExecutableComponent(RmsComponentId.BackOffice,
			ComponentUpgradeCodeGuid.ChainOffice, DeploymentRegistry.BackOfficeSubKey,
			Constants.BackOfficeExecutableFileName);

		public static readonly ComponentDefinition Front = DefineExecutableComponent(RmsComponentId.Front,
			ComponentUpgradeCodeGuid.Front, DeploymentRegistry.FrontSubKey, Constants.FrontExecutableFileName);

		/// <summary>
		/// Agent reuses the Front upgrade code and subkey, so it is reported installed exactly when
		/// the Front product is.
		/// </summary>
		public static readonly ComponentDefinition Agent = DefinePlainComponent(RmsComponentId.Agent,
			ComponentUpgradeCodeGuid.Front, DeploymentRegistry.FrontSubKey);
	}

	/// <summary>
	/// Получить версию полного пакета Rms из Bundle'ом установленного продукта,
	/// если полный пакет устанавливался через Bundle.
	/// Если полный пакет обслуживания не устанавливался через WiX Bundle, возвращает null
	/// </summary>
	/// <returns>Версия полного пакета RmsApp или null</returns>
	protected override IProductDeployment InternalGetProduct()
	{
		// Null means no uninstall entry lists this bundle's upgrade code, so this provider reports
		// no product.
		var productCode = GetBundleCode(UpgradeCode);
		if (productCode == null)
		{
			return null;
		}

		return new ProductDeployment(productCode, this);
	}

	/// <summary>
	/// Инициализирует новый экземпляр <see cref="WixBundleDeployment"/>
	/// </summary>
	public WixBundleDeployment() { }

	/// <summary>
	/// Поставщик режима установки полного пакета системы braratroRMS для WiX Bundle установки
	/// </summary>
	public static readonly IDeploymentProvider Rms = DefineInstance(ProductUpgradeCodeGuid.Rms, ProductDeploymentMode.BackOffice, DeploymentRegistry.RmsSubkey)
		.WithComponent(WellknownComponent.RmsServer)
		.WithComponent(WellknownComponent.RmsOffice)
		.WithComponent(WellknownComponent.Front)
		.WithComponent(WellknownComponent.Agent);

	/// <summary>
	/// Поставщик режима установки полного пакета системы braratroRMS.restochain для WiX Bundle установки
	/// </summary>
	public static readonly IDeploymentProvider Chain = DefineInstance(ProductUpgradeCodeGuid.Chain, ProductDeploymentMode.Server, DeploymentRegistry.ChainSubkey)
		.WithComponent(WellknownComponent.ChainServer)
		.WithComponent(WellknownComponent.ChainOffice)
		.WithComponent(WellknownComponent.Front)
		.WithComponent(WellknownComponent.Agent);

	/// <summary>
	/// Поставщик установки автономного кабинета администратора системы braratro.rms
	/// </summary>
	public static readonly IDeploymentProvider StandaloneRmsBackOffice = DefineInstance(ProductUpgradeCodeGuid.StandaloneRmsOffice, ProductDeploymentMode.BackOffice, DeploymentRegistry.RmsSubkey)
		.WithComponent(WellknownComponent.RmsOffice);

	/// <summary>
	/// Поставщик установки автономного кабинета администратора системы braratro.restochain
	/// </summary>
	public static readonly IDeploymentProvider StandaloneChainBackOffice = DefineInstance(ProductUpgradeCodeGuid.StandaloneChainOffice, ProductDeploymentMode.Server, DeploymentRegistry.ChainSubkey)
		.WithComponent(WellknownComponent.ChainOffice);

	/// <summary>
	/// Поставщик установки автономного кабинета кассира
	/// </summary>
	public static readonly IDeploymentProvider StandaloneFront = DefineInstance(ProductUpgradeCodeGuid.StandaloneFront, ProductDeploymentMode.BackOffice, DeploymentRegistry.RmsSubkey)
		.WithComponent(WellknownComponent.Front).WithComponent(WellknownComponent.Agent);

	/// <summary>
	/// Each provider is a separate instance fixed by its bundle upgrade code, edition and product
	/// subkey. Both restochain providers use the Server mode; the others use BackOffice.
	/// </summary>
	private static DeploymentBase DefineInstance(Guid upgradeCode, ProductDeploymentMode edition,
		string registryProductSubkey)
	{
		return new WixBundleDeployment
		{
			UpgradeCode = upgradeCode,
			Edition = edition,
			ManufacturerRegistryRootKey = DeploymentRegistry.ManufacturerRegistryRootKey,
			ProductRegistrySubkey = registryProductSubkey
		};
	}

	/// <summary>
	/// Получить идентификатор UpgradeCode WiX Bundle установщика продукта
	/// </summary>
	public Guid UpgradeCode { get; private set; }

	/// <summary>
	/// Получает кодовый идентификатор установленного пакета по его UpgradeCode.
	/// Если пакет с таким UpgradeCode'ом не был найден, возвращает null
	/// </summary>
	/// <param name="bundleUpgradeCode">Идентификатор WiX Bundle установщика</param>
	/// <returns>Кодовый идентификатор установленного пакета или null</returns>
	private static string GetBundleCode(Guid bundleUpgradeCode)
	{
		// The 32-bit registry view is used, so on 64-bit Windows this reads the WOW6432Node
		// uninstall entries. Entries only in the 64-bit view are not found.
		using (var manufacturer = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
		{
			using (var software = manufacturer.OpenSubKey(DeploymentRegistry.SoftwareUninstallRootKey))
			{
				if (software == null)
				{
					return null;
				}

				// "B" gives the braced lowercase form, e.g. {0a03243d-aaa8-...}. The comparison
				// ignores case, so uppercase registry values still match.
				var bundleUpgradeCodeText = bundleUpgradeCode.ToString("B");
				foreach (var subKeyName in software.GetSubKeyNames())
				{
					using (var product = software.OpenSubKey(subKeyName))
					{
						if (product == null)
						{
							continue;
						}

						// The value is expected as a multi-string. A single-string value makes the
						// cast null, and that entry is skipped.
						var keyUpgradeCodes = product.GetValue(DeploymentRegistry.UninstallBundleUpgradeCodeValue) as string[];
						if (keyUpgradeCodes != null && keyUpgradeCodes.Contains(bundleUpgradeCodeText, StringComparer.InvariantCultureIgnoreCase))
						{
							// The subkey name serves as the bundle's product code. The first
							// matching entry in enumeration order wins.
							return subKeyName;
						}
					}
				}
			}
		}

		return null;
	}

	private sealed class ProductDeployment : ProductDeploymentBase<WixBundleDeployment>
	{
		public ProductDeployment(string productCode, WixBundleDeployment context)
			: base(context)
		{
			// The code is later combined into a registry path, so an empty value is rejected.
			if (string.IsNullOrEmpty(productCode))
			{
				throw new ArgumentException("productCode");
			}

			ProductCode = productCode;
		}

		/// <summary>
		/// Кодовый идентификатор полного пакета системы braratroRMS
		/// </summary>
		private string ProductCode { get; set; }

		/// <summary>
		/// Реализует получение свойств полного пакета
		/// </summary>
		/// <param name="property">Запрашиваемое свойство полного пакета</param>
		/// <returns>Значение требуемого свойства</returns>
		protected override string InternalGetProductProperty(ProductProperty property)
		{
			using (var manufacturer = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			{
				// Path.Combine joins with a backslash, which is also the registry path separator.
				using (var product = manufacturer.OpenSubKey(Path.Combine(DeploymentRegistry.SoftwareUninstallRootKey, ProductCode)))
				{
					// Null is returned only when the whole uninstall entry is gone.
					if (product == null)
					{
						return null;
					}

					switch (property)
					{
						case ProductProperty.Name:
							return product.GetValue(DeploymentRegistry.UninstallBundleDisplayNameValue, string.Empty).ToString();
						case ProductProperty.Version:
							return product.GetValue(DeploymentRegistry.UninstallBundleVersionValue, "0.0.0.0").ToString();
						case ProductProperty.InstallPath:
							return product.GetValue(DeploymentRegistry.UninstallBundleInstallLocationValue, string.Empty).ToString();
						default:
							throw new InvalidEnumArgumentException("property", (int) property, property.GetType());
					}
				}
			}
		}

		protected override bool IsComponentInstalled(ProductComponentIdentity identity)
		{
			var component = Context.GetComponentDefinition(identity);
			// An identity with no definition on this provider counts as not installed.
			if (component == null || !(component.Metadata is Guid))
			{
				return false;
			}
			// This checks Windows Installer directly rather than the bundle entry, so a component
			// can report installed even if the bundle was removed.
			return MsiApi.GetRelatedProducts((Guid) component.Metadata).Any(guid => guid != Guid.Empty);
		}
	}

	/// <summary>
	/// Constants for reg entries
	/// </summary>
	private static class DeploymentRegistry
	{
		// Root
		public const string ManufacturerRegistryRootKey = @"Software\braratro";

		// Root for Windows Uninstall
		public const string SoftwareUninstallRootKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

		// Values setting by WiX Bundle engine
		public const string UninstallBundleUpgradeCodeValue = "BundleUpgradeCode";
		public const string UninstallBundleDisplayNameValue = "DisplayName";
		public const string UninstallBundleVersionValue = "BundleVersion";
		public const string UninstallBundleInstallLocationValue = "InstallLocation";
		public const string ClassesInstallerDependentsKeyFormat = @"Installer\Dependencies\{0}\Dependents";

		//subkeys under root for braratroRMS suite
		public const string RmsSubkey = "RMS";
		public const string ChainSubkey = "Chain";
		public const string ServerSubKey = "Server";
		public const string FrontSubKey = "Front";
		public const string BackOfficeSubKey = "BackOffice";
		public const string SupportComponentRootKey = @"Software\braratro\Support";
	}
}

static class Constants
{
	public const string BackOfficeExecutableFileName = "BackOffice.exe";
	public const string FrontExecutableFileName = "braratroFront.Net.exe";
}

}
