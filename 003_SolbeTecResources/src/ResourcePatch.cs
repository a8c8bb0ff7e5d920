/*
 * Stores the difference between two resources as a list of JSON patches, together with a SHA-512
 * checksum of the base resource. New serializes both resources, diffs them and records the
 * checksum. Apply replays the patches in list order on the serialized base and deserializes the
 * result. Valid reports whether the base still hashes to the recorded value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace SolbeTec.Resources
{
	[DataContract]
	public class ResourcePatch : ResourceBase
	{
		[DataMember] 
		private string checksum;
		
		[DataMember]
		private List<JsonPatch> patches;

		/// <summary>
		/// _lhs is kept by reference as parent rather than serialized once, so Apply and Valid read
		/// its state as it is when they run.
		/// </summary>
		public static ResourcePatch New(ResourceBase _lhs, ResourceBase _rhs)
		{
			var patch = new ResourcePatch();
			patch.parent = _lhs;
			patch.Create(_rhs);
			return patch;
		}
	
		/// <summary>
		/// With _setConfig true, the new resource takes this patch's config in place of the one
		/// produced by deserialization.
		/// </summary>
		public ResourceBase Apply(bool _setConfig = false)
		{
			var parentContent = JsonConvert.SerializeObject(parent);
			foreach (var patch in patches)
			{
				parentContent = JsonPatch.Apply(parentContent, patch);
			}

			// Re-records the checksum from the base as it is now, and Valid compares against that
			// state afterwards.
			UpdateChecksum();
			
			// Deserialized as the parent's own type, since the JSON carries no type information.
			var ret = (ResourceBase)JsonConvert.DeserializeObject(parentContent, parent.GetType(), JSONSerialiseInfo.DefaultSettings);
			if (_setConfig)
				ret.config = config;
			return ret;
		}
	
		private void Create(ResourceBase _rhs)
		{
			UpdateChecksum();

			var lhsContent = JsonConvert.SerializeObject(parent);
			var rhsContent = JsonConvert.SerializeObject(_rhs);
			
			var patchContent = JsonPatch.Create(lhsContent, rhsContent);
			
			patches = JsonConvert.DeserializeObject<List<JsonPatch>>(patchContent);
		}
		
		public bool Valid()
		{
			var _checksum = GetParentChecksum();
			return checksum == _checksum;
		}
		
		private void UpdateChecksum()
		{
			checksum = GetParentChecksum();
		}
		
		private string GetParentChecksum()
		{
			// The hash is SHA-512; it yields 128 uppercase hex
			// characters once the dashes are removed.
			using (var sha512 = SHA512.Create())
			{
				var content = JsonConvert.SerializeObject(parent);
				return BitConverter.ToString(sha512.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
			}
		}
	}
}
