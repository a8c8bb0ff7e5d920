/*
 * Represents a proxy file entry held in an extension file's ProxyFiles list; its one setting, a
 * long TargetMask, goes through the config-aware accessors, and its path is empty.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Inspector;


using System;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMProxyFile : ResourceBase
    {
        private long mTargetMask;
        [DataMember]
        [InspectableIgnore]
        public long TargetMask { get { return GetConfigValue(mTargetMask); } set { SetConfigValueAndThrowChange(value, ref mTargetMask); } }

        public override string GetPath(string _name = null)
        {
            return String.Empty;
        }
    }
}
