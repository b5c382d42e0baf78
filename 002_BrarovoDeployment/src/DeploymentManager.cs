using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Framework.Common.Office;
using Brarovo.Front.Common.Office;

namespace Brarovo.Deployment
{
/// <summary>
/// Finds the installed products among the registered deployments, in registration order, and
/// their components. Each call asks the machine anew.
/// </summary>
internal sealed class DeploymentManager
{
	private readonly List<IDeploymentProvider> deployments = new List<IDeploymentProvider>();

	public void RegisterDeployment(IDeploymentProvider deployment)
	{
		if (deployment == null)
		{
			throw new ArgumentNullException("deployment");
		}
		deployments.Add(deployment);
	}

	public IEnumerable<IProductDeployment> GetProducts()
	{
		return deployments.Select(deployment => deployment.GetProduct()).Where(product => product != null);
	}

	public bool IsComponentInstalled(BackVisualizationMode edition, ProductComponentIdentity identity)
	{
		return GetProducts().Any(product => product.Edition == edition && product.IsComponentInstalled(identity));
	}

	/// <summary>
	/// The component from the first product of the edition that has it installed, or null.
	/// </summary>
	public IProductComponent GetComponent(BackVisualizationMode edition, ProductComponentIdentity identity)
	{
		return GetInstalledComponents(GetProducts().Where(product => product.Edition == edition), identity).FirstOrDefault();
	}

	/// <summary>
	/// The component from every product, of any edition, that has it installed.
	/// </summary>
	public IEnumerable<IProductComponent> GetComponent(CommonComponentId identity)
	{
		return GetInstalledComponents(GetProducts(), identity);
	}

	private static IEnumerable<IProductComponent> GetInstalledComponents(IEnumerable<IProductDeployment> products, ProductComponentIdentity identity)
	{
		return products.Where(product => product.IsComponentInstalled(identity))
			.Select(product => product.GetComponent(identity))
			.Where(component => component != null);
	}
}

}
