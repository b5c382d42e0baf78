using Brarovo.Framework.Common.Office;

namespace Brarovo.Deployment
{
/// <summary>
/// A kind of installation of the product that may be found on the machine.
/// </summary>
public interface IDeploymentProvider
{
	/// <summary>
	/// The installed product, asked anew at each call; null when it is not installed.
	/// </summary>
	IProductDeployment GetProduct();
}

/// <summary>
/// An installed product.
/// </summary>
public interface IProductDeployment
{
	BackVisualizationMode Edition { get; }

	string Name { get; }

	string Version { get; }

	string InstallPath { get; }

	/// <summary>
	/// The registry key, under HKEY_LOCAL_MACHINE, that holds the product's settings.
	/// </summary>
	string RegistryRootKey { get; }

	bool IsComponentInstalled(ProductComponentIdentity identity);

	/// <summary>
	/// The component, or null when it is absent.
	/// </summary>
	IProductComponent GetComponent(ProductComponentIdentity identity);
}

}
