using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Brarovo.Framework.Common.Office;

namespace Brarovo.Deployment
{
/// <summary>
/// A kind of installation of one edition, with the components it may have.
/// </summary>
internal abstract class DeploymentBase : IDeploymentProvider
{
	private readonly Dictionary<ProductComponentIdentity, ComponentDefinition> components = new Dictionary<ProductComponentIdentity, ComponentDefinition>();

	public BackVisualizationMode Edition { get; protected set; }

	/// <summary>
	/// Manufacturer's key under HKEY_LOCAL_MACHINE, such as "Software\Brarovo".
	/// </summary>
	public string ManufacturerRegistryRootKey { get; protected set; }

	/// <summary>
	/// Product's key under the manufacturer's key.
	/// </summary>
	public string ProductRegistrySubkey { get; protected set; }

	/// <summary>
	/// Adds a component, replacing any of the same identity, and returns this deployment.
	/// </summary>
	public DeploymentBase WithComponent(ComponentDefinition definition)
	{
		if (definition == null)
		{
			throw new ArgumentNullException("definition");
		}
		components[definition.Identity] = definition;
		return this;
	}

	/// <summary>
	/// The component's definition, or null when this deployment has no such component.
	/// </summary>
	public ComponentDefinition GetComponentDefinition(ProductComponentIdentity identity)
	{
		ComponentDefinition definition;
		return components.TryGetValue(identity, out definition) ? definition : null;
	}

	public IProductDeployment GetProduct()
	{
		return InternalGetProduct();
	}

	protected abstract IProductDeployment InternalGetProduct();

	/// <summary>
	/// An installed product of the deployment T.
	/// </summary>
	protected abstract class ProductDeploymentBase<T> : IProductDeployment where T : DeploymentBase
	{
		protected ProductDeploymentBase(T context)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			Context = context;
		}

		protected T Context { get; private set; }

		public BackVisualizationMode Edition
		{
			get { return Context.Edition; }
		}

		public string Name
		{
			get { return InternalGetProductProperty(ProductProperty.Name); }
		}

		public string Version
		{
			get { return InternalGetProductProperty(ProductProperty.Version); }
		}

		public string InstallPath
		{
			get { return InternalGetProductProperty(ProductProperty.InstallPath); }
		}

		public string RegistryRootKey
		{
			get { return Context.ManufacturerRegistryRootKey + @"\" + Context.ProductRegistrySubkey; }
		}

		/// <summary>
		/// A component this deployment has no definition for is not installed.
		/// </summary>
		bool IProductDeployment.IsComponentInstalled(ProductComponentIdentity identity)
		{
			return Context.GetComponentDefinition(identity) != null && IsComponentInstalled(identity);
		}

		public IProductComponent GetComponent(ProductComponentIdentity identity)
		{
			var definition = Context.GetComponentDefinition(identity);
			return definition == null ? null : definition.Factory(this);
		}

		protected abstract string InternalGetProductProperty(ProductProperty property);

		protected abstract bool IsComponentInstalled(ProductComponentIdentity identity);

		/// <summary>
		/// A value under the product's registry key, or under its subkey when one is given; null
		/// when absent.
		/// </summary>
		protected object GetProductRegistryValue(string subkey, string valueName)
		{
			var keyName = string.IsNullOrEmpty(subkey) ? RegistryRootKey : RegistryRootKey + @"\" + subkey;
			using (var key = Registry.LocalMachine.OpenSubKey(keyName))
			{
				return key == null ? null : key.GetValue(valueName);
			}
		}
	}
}

}
