using Brarovo.Deployment;

namespace Brarovo.Front.Common.Office
{
/// <summary>
/// Components shared by the product's editions, found in whichever deployment has them.
/// </summary>
public class CommonComponentId : ProductComponentIdentity
{
	public static readonly CommonComponentId FineReaderEngine = new CommonComponentId("FineReaderEngine");

	private CommonComponentId(string name)
		: base(name)
	{
	}
}

}
