/*
 * Defines a data-contract resource with an integer mode, a string and a list of nested child
 * records, tagged with a serialisation version number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A test mock-up resource for Version Change handling.
	/// </summary>
	[DataContract]
	public class GMMockVersionChangeTestResource : ResourceBase
	{
		/// <summary>
		/// Version number of this type's serialised layout.
		/// </summary>
		public const int GMSCVersion = 1;

		[DataMember]
		public int Mode { get; set; }

		[DataMember]
		public string MagicCode { get; set; }

		[DataContract]
		public class ChildRecord
		{
			[DataMember]
			public String SameInBoth { get; set; }

			[DataMember]
			public String OneOnly { get; set; }
		}

		[DataMember]
		public List<ChildRecord> ChildRecords { get; set; }
	}
}
