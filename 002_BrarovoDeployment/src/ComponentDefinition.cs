using System;

namespace Brarovo.Deployment
{
/// <summary>
/// A component that a deployment may have: its identity and the factory that builds it for an
/// installed product.
/// </summary>
public sealed class ComponentDefinition
{
	public ComponentDefinition(ProductComponentIdentity identity, Func<IProductDeployment, IProductComponent> factory)
	{
		Identity = identity;
		Factory = factory;
	}

	public ProductComponentIdentity Identity { get; private set; }

	/// <summary>
	/// Builds the component; null when it is absent.
	/// </summary>
	public Func<IProductDeployment, IProductComponent> Factory { get; private set; }

	/// <summary>
	/// What the deployment keeps for the component, such as its own upgrade code.
	/// </summary>
	public object Metadata { get; set; }
}

}
