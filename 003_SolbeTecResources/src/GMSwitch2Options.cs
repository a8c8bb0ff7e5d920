using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// The options resource of the Switch 2 platform module (listed in ResourceProvider); it has
	/// none of its own settings here, its file place comes from GMOptionsBase by type name.
	/// </summary>
	[DataContract]
	public class GMSwitch2Options : GMOptionsBase
	{
	}
}
