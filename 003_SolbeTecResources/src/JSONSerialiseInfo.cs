/*
 * Shared Json.NET settings for resource files: indented output, collections replaced on
 * deserialisation, non-public default constructors allowed, and property order set by
 * OrderedContractResolver.
 */
using Newtonsoft.Json;

namespace SolbeTec.Resources
{
    public static class JSONSerialiseInfo
    {
        public const string VERSION_STAMP = "resourceVersion";

        public static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ContractResolver = new OrderedContractResolver()
        };
    };
}
