/*
 * Gives a component identity a required, non-null name, and lets an identity be paired with a
 * factory into a ComponentDefinition.
 */
using System;

namespace Brarovo.Deployment
{

public class ProductComponentIdentity
{
	public ProductComponentIdentity(string name)
	{
		if (name == null)
		{
			throw new ArgumentNullException("name");
		}
		Name = name;
	}

	public string Name { get; private set; }
}

internal static class ProductComponentIdentityExtension
{
	public static ComponentDefinition DefineWith(this ProductComponentIdentity identity,
		Func<IProductDeployment, IProductComponent> factory)
	{
		if (identity == null)
		{
			throw new ArgumentNullException("identity");
		}
		if (factory == null)
		{
			throw new ArgumentNullException("factory");
		}
		// The checks above ensure a definition never gets a null identity or factory.
		return new ComponentDefinition(identity, factory);
	}
}

}
