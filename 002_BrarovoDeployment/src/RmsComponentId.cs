/*
 * Defines four fixed component identities as shared static instances, and the private constructor
 * stops code outside this class from creating further ones.
 */
using Microsoft.Win32;

namespace Brarovo.Deployment
{
public class RmsComponentId : ProductComponentIdentity
{
	public static readonly RmsComponentId Server = new RmsComponentId("Server");
	public static readonly RmsComponentId BackOffice = new RmsComponentId("Office");
	public static readonly RmsComponentId Front = new RmsComponentId("Front");
	public static readonly RmsComponentId Agent = new RmsComponentId("Agent");

	private RmsComponentId(string name)
		: base(name)
	{
	}
}

}
