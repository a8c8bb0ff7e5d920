/*
 * Contract exposing a resource type string, marked with the GMSC type tag attribute.
 */
using GMSCLibrary; // for GMSCTypeTagAttribute

namespace SolbeTec.Resources.YYPSerialiser
{
    public interface ISerialiserTypeTag
    {
        [GMSCTypeTag]
        string resourceType { get; }
    }
}
