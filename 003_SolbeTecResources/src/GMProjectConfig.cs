/*
 * Describes a named configuration that holds a list of child configurations of the same type,
 * forming a serialisable tree; the debugger summary shows the name followed by the children's
 * summary.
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
	[DebuggerDisplay("{DebugBrowserSummary,nq}")]
	public class GMProjectConfig
	{
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.RootHidden)]
		internal String DebugBrowserSummary
		{
			get { return name + ": " + children.DebugBrowserSummary; }
		}

		[DataMember]
		public String name = "Default";

		[DataMember]
		public ResourceList<GMProjectConfig> children = new ResourceList<GMProjectConfig>();
	}
}
