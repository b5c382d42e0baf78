/*
 * Defines two installer-based deployment providers, Rms and Chain, each built from an upgrade
 * code, an edition, registry keys and a set of component definitions. A product counts as present
 * when MsiApi reports any related product for the provider's upgrade code. Its name, version and
 * install path are then read through MsiApi using the first related product code, which is fetched
 * once and cached. A component is judged installed from a per-component registry value. Components
 * that carry their own upgrade code fall back to an MSI lookup when that value is missing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Brarovo.Front.Common.Office;
using Brarovo.Framework.Common.Office;

namespace Brarovo.Deployment
{
    /// <summary>
    /// InstallAware 9/10 installers support
    /// </summary>
    internal sealed class InstallAwareDeployment : DeploymentBase
    {
        /// <summary>
        /// Product unique identifiers
        /// </summary>
        private static class UpgradeCodeGuid
        {
            public static readonly Guid Rms = new Guid("{4178D3CA-2A42-4115-8279-D88980552D99}");
            public static readonly Guid Chain = new Guid("{8ABE93EA-0B21-47A4-BA37-C8C4256C1319}");                
            public static readonly Guid FineReaderEngine = new Guid("{6EC3F5F1-21C4-4417-8190-3950684A857B}");
        }

        /// <summary>
        /// Known components
        /// </summary>
        private static class WellknownComponent
        {
            /// <summary>
            /// Plain components get only a subfolder, while executable ones also get the file name
            /// used to locate their program.
            /// </summary>
            public static readonly ComponentDefinition Server = DefinePlainComponent(RmsComponentId.Server, "Server");
            public static readonly ComponentDefinition Office = DefineExecutableComponent(RmsComponentId.BackOffice, "Office", Constants.BackOfficeExecutableFileName);
            public static readonly ComponentDefinition Front = DefineExecutableComponent(RmsComponentId.Front, "Front.Net", Constants.FrontExecutableFileName);
            /// <summary>
            /// Agent uses the same "Front.Net" subfolder as Front but is a plain component, so it
            /// has no executable path.
            /// </summary>
            public static readonly ComponentDefinition Agent = DefinePlainComponent(RmsComponentId.Agent, "Front.Net");
            /// <summary>
            /// The subfolder is empty, so Path.Combine yields the MSI InstallLocation itself.
            /// </summary>
            public static readonly ComponentDefinition FineReaderEngine = DefineExecutableComponent(
                CommonComponentId.FineReaderEngine, UpgradeCodeGuid.FineReaderEngine, 
                string.Empty, DeploymentRegistry.FineReaderEngineKey, "Engine80LicenseManager.exe");

            /// <summary>
            /// Every factory rejects a null id before calling DefineWith on it.
            /// </summary>
            private static ComponentDefinition DefinePlainComponent(ProductComponentIdentity id, string subfolder)
            {
                if (id == null) throw new ArgumentNullException("id");
                return id.DefineWith(deployment => new CommonProductComponent(deployment, subfolder, null));
            }

            private static ComponentDefinition DefineExecutableComponent(ProductComponentIdentity id, string subfolder, string executable, string processName = null)
            {
                if (id == null) throw new ArgumentNullException("id");
                return id.DefineWith(deployment => new ExecutableProductComponent(deployment, subfolder, null, executable, processName));
            }

            private static ComponentDefinition DefineExecutableComponent(ProductComponentIdentity id, Guid componentUpgradeCode,
                string subfolder, string subkey, string executable, string processName = null)
            {
                if (id == null) throw new ArgumentNullException("id");
                // The MSI lookup sits inside the factory lambda, so it runs whenever that factory
                // is invoked, not while the static field is being initialised.
                var definition = id.DefineWith(deployment =>
                {
                    // FirstOrDefault on an empty sequence of Guids yields Guid.Empty. When no
                    // related product exists, the factory therefore returns null instead of a
                    // component.
                    var productCode = MsiApi.GetRelatedProducts(componentUpgradeCode).FirstOrDefault();
                    if (productCode == Guid.Empty)
                        return null;

                    // The component folder is the MSI InstallLocation combined with the subfolder;
                    // for example, "C:\X" with subfolder "Bin" gives "C:\X\Bin".
                    var installLocation = MsiApi.GetInfo(productCode, "InstallLocation");
                    return new ExecutableProductComponent(deployment, System.IO.Path.Combine(installLocation, subfolder), subkey, executable, processName);
                });
                // Storing the upgrade code as Metadata is what lets IsComponentInstalled fall back
                // to an MSI query for this component.
                definition.Metadata = componentUpgradeCode;
                return definition;
            }
        }

        /// <summary>
        /// Product registry values
        /// </summary>
        private static class DeploymentRegistry
        {
            /// <summary>
            /// Directory subkey
            /// </summary>
            public const string RmsSubkey = "braratroRMS";

            /// <summary>
            /// Directory subkey
            /// </summary>
            public const string ChainSubkey = "braratroChain";

            /// <summary>
            /// Manufacturer registry key
            /// </summary>
            public const string ManufacturerRegistryRootKey = @"Software\Brarovo";

            /// <summary>
            /// Registry key contains FineReader Engine path
            /// </summary>
            public const string FineReaderEngineKey = @"Software\Brarovo\FineReaderEngine";

            /// <summary>
            /// Builds the registry value name checked per component; a component named Server would
            /// be looked up as "ServerInstalled".
            /// </summary>
            public const string InstalledValueNameFormat = "{0}Installed";
        }

        private static InstallAwareDeployment DefineInstance(Guid upgradeCode, BackVisualizationMode edition, string registryProductSubkey)
        {
            return new InstallAwareDeployment()
            {
                UpgradeCode = upgradeCode,
                Edition = edition,
                ManufacturerRegistryRootKey = DeploymentRegistry.ManufacturerRegistryRootKey,
                ProductRegistrySubkey = registryProductSubkey,
            };
        }

        /// <summary>
        /// The RMS provider receives five component definitions. Chain, below, receives only
        /// Server, Office and FineReaderEngine, so Front and Agent are not part of it.
        /// </summary>
        public static readonly IDeploymentProvider Rms = DefineInstance(UpgradeCodeGuid.Rms, BackVisualizationMode.RMS, DeploymentRegistry.RmsSubkey)
            .WithComponent(WellknownComponent.Server)
            .WithComponent(WellknownComponent.Office)
            .WithComponent(WellknownComponent.Front)
            .WithComponent(WellknownComponent.Agent)
            .WithComponent(WellknownComponent.FineReaderEngine);

        public static readonly IDeploymentProvider Chain = DefineInstance(UpgradeCodeGuid.Chain, BackVisualizationMode.Chain, DeploymentRegistry.ChainSubkey)
            .WithComponent(WellknownComponent.Server)
            .WithComponent(WellknownComponent.Office)
                .WithComponent(WellknownComponent.FineReaderEngine);

        public Guid UpgradeCode { get; private set; }

        protected override IProductDeployment InternalGetProduct()
        {
            // A single related product for the upgrade code is enough to return a deployment;
            // otherwise null is returned.
            return MsiApi.GetRelatedProducts(UpgradeCode).Any() ? new ProductDeployment(this) : null;
        }

        private sealed class ProductDeployment : DeploymentBase.ProductDeploymentBase<InstallAwareDeployment>
        {
            /// <summary>
            /// The value an installed component must have, compared ignoring case. It is also
            /// substituted when the MSI fallback finds a related product.
            /// </summary>
            private const string StringInstalledValue = "Yes";

            private Guid? productCode;

            private Guid ProductCode
            {
                get
                {
                    // On first access this stores the first related product code, and later
                    // accesses reuse it. First throws InvalidOperationException if MSI reports no
                    // related product at that moment; InternalGetProduct checked this only when
                    // the deployment was created.
                    return (productCode
                        ?? (productCode = MsiApi.GetRelatedProducts(Context.UpgradeCode).First())).Value;
                }
            }

            protected override string InternalGetProductProperty(ProductProperty property)
            {
                switch (property) {
                    case ProductProperty.Name:
                        return MsiApi.GetProductName(ProductCode);

                    case ProductProperty.Version:
                        return MsiApi.GetInfo(ProductCode, "VersionString");

                    case ProductProperty.InstallPath:
                        return MsiApi.GetInfo(ProductCode, "InstallLocation");

                    default:
                        // Any ProductProperty value not handled above is rejected here.
                        throw new InvalidEnumArgumentException("property", (int)property, property.GetType());
                }
            }

            protected override bool IsComponentInstalled(ProductComponentIdentity id)
            {
                if (id == null) throw new ArgumentNullException("id");
                var component = Context.GetComponentDefinition(id);
                var installationValue = GetProductRegistryValue(null, string.Format(DeploymentRegistry.InstalledValueNameFormat, id.Name));
                
                // MSI is queried only when the registry holds no value and the definition carries
                // a Guid in Metadata. An existing registry value, even one other than "Yes", is
                // never overridden.
                if (installationValue == null && component.Metadata is Guid) {
                    installationValue = MsiApi.GetRelatedProducts((Guid) component.Metadata).Any()
                        ? StringInstalledValue : null;   
                }

                var value = installationValue != null ? installationValue.ToString() : null;
                // Null, empty, or any text other than "Yes" means not installed, while "YES" and
                // "yes" both count as installed.
                return !string.IsNullOrEmpty(value) && StringInstalledValue.Equals(value, StringComparison.InvariantCultureIgnoreCase);
            }

            public ProductDeployment(InstallAwareDeployment context)
                : base(context)
            {
            }
        }
    }
}
