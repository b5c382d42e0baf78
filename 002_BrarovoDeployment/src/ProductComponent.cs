using System;
using System.IO;

namespace Brarovo.Deployment
{
public interface IProductComponent
{
	string InstallPath { get; }
}

public interface IExecutableProductComponent : IProductComponent
{
	string ExecutableFilePath { get; }
}

/// <summary>
/// A component in a folder of an installed product.
/// </summary>
internal class CommonProductComponent : IProductComponent
{
	/// <param name="deployment">The product the component belongs to.</param>
	/// <param name="subfolder">The component's folder: relative to the product's install path, or absolute.</param>
	/// <param name="subkey">The component's registry subkey.</param>
	public CommonProductComponent(IProductDeployment deployment, string subfolder, string subkey)
	{
		if (deployment == null)
		{
			throw new ArgumentNullException("deployment");
		}
		InstallPath = Path.Combine(deployment.InstallPath, subfolder);
	}

	public string InstallPath { get; private set; }
}

/// <summary>
/// A component whose program lies in its folder.
/// </summary>
internal class ExecutableProductComponent : CommonProductComponent, IExecutableProductComponent
{
	public ExecutableProductComponent(IProductDeployment deployment, string subfolder, string subkey, string executable, string processName)
		: base(deployment, subfolder, subkey)
	{
		ExecutableFilePath = Path.Combine(InstallPath, executable);
	}

	public string ExecutableFilePath { get; private set; }
}

}
