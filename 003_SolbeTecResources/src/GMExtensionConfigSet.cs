/*
 * Stores external configuration under GUID keys, each mapping to nested string dictionaries, and
 * is serialised through DataContract. The get and set methods create the top dictionary when it is
 * null, so an instance deserialised without configurables still works. Remove does nothing when it
 * is null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources {
	[DataContract]
	public class GMExtensionConfigSet {

		[DataMember]
		public string resourceType {
			// Always serialises the runtime class name; the empty setter lets deserialisation
			// accept a value and discard it.
			get => GetType().Name;
			set { }
		}

		[DataMember]
		public Dictionary<Guid, Dictionary<string, Dictionary<string, string>>> configurables {
			get;
			set;
		}

		public bool TryGetExternalConfig(Guid _guid, out Dictionary<string, Dictionary<string, string>> _externalConfig) {
			if (configurables == null) {
				configurables = new Dictionary<Guid, Dictionary<string, Dictionary<string, string>>>();
			}
			return configurables.TryGetValue(_guid, out _externalConfig);
		}

		public void SetExternalConfig(Guid _guid, Dictionary<string, Dictionary<string, string>> _externalConfig) {
			if (configurables == null) {
				configurables = new Dictionary<Guid, Dictionary<string, Dictionary<string, string>>>();
			}
			configurables[_guid] = _externalConfig;
		}

		public void RemoveExternalConfig(Guid _guid) {
			if (configurables != null) {
				configurables.Remove(_guid);
			}
		}
	}
}
