/*
 * Declares a string-based serialise contract and a JSON variant that exposes the type name and
 * version for converters and records the version read from a file.
 */
using System.Runtime.Serialization.Formatters;
using GMSCLibrary;
using Newtonsoft.Json;

namespace SolbeTec.Resources
{
    public interface ISerialise
    {
        string                  Serialise();
        object                  Deserialise(string _object);
        bool                    Populate(string _object);
        string                  Upgrade(string _object);
        bool                    Verify(string _object);
    }

    public interface IJSONSerialise : ISerialise
    {
        /// <summary>
        /// Lower orders are written first, so the type then the version lead every property with
        /// default or higher order.
        /// </summary>
        [GMSCTypeTag]
        [JsonProperty(Order = -10540)]
        string                  resourceType        { get; }
        [JsonProperty(Order = -10539)]
        string                  resourceVersion     { get; }

        SerialiseVersion        loadedVersion       { get; set; }
    }

    public interface IJSONSerialiseGeneric : IJSONSerialise
    {
        string elementType { get; }
    }
}
