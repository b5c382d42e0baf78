namespace Brarovo.Deployment
{
/// <summary>
/// Properties that a deployment reads from its installed product.
/// </summary>
public enum ProductProperty
{
	Name,
	Version,
	InstallPath
}

}
