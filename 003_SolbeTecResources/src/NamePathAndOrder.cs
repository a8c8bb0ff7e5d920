/*
 * One serialised entry in the order file: a resource or folder name and path, which together form
 * the lookup key, and its sort order.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Json;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
	[DataContract]
	[DebuggerDisplay("{DebugHoverSummary,nq}")]
	public class NamePathAndOrder
	{
		[DataMember]
		public string name;
		[DataMember]
		public string path;
		[DataMember]
		public int order;

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.RootHidden)]
		internal String DebugHoverSummary
		{
			get { 
				return $"Order={order} <== {name} @ {path}"; 
			}
		}
	}
}
