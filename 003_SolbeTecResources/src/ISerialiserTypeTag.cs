/*
 * Exposes a resource type string, flagged for the serialiser as the type tag.
 */
namespace SolbeTec.Resources
{
	public interface ISerialiserTypeTag
	{
		[GMSCLibrary.GMSCTypeTagAttribute]
		string resourceType { get; }
	}
}
