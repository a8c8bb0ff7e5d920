/*
 * Walks the data members reachable from a set of primary resources and records an Arc from each
 * primary resource to every other primary resource it reaches. Projects, folders, texture groups
 * and audio groups are not descended into. Each arc's source is the nearest primary ancestor on
 * the visitor's return stack. The extension methods then query the resulting arc list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SolbeTec.Resources
{
	public static class ProjectGraphArcs
	{
		[DebuggerDisplay("{DebugBrowserSummary,nq}")]
		public class Arc
		{
			public readonly ResourceBase From;
			public readonly ResourceBase To;
			public Arc(ResourceBase from, ResourceBase to)
			{
				From = from;
				To = to;
			}

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public string DebugBrowserSummary { get => From.DebugBrowserSummary + " => " + To.DebugBrowserSummary; }
		}

		/// <summary>
		/// For the graph of only primary resources, create a list of direct links between nodes.
		/// </summary>
		public static List<Arc> GetArcsListForDependencyGraph(IEnumerable<ResourceBase> roots)
		{
			ResourceList<ResourceBase> rootList = new ResourceList<ResourceBase>();
			rootList.AddRange(roots);

			// Roots must be non-project primary resources, otherwise the method throws before any
			// walking is done.
			if (rootList.Any(x => x is GMProject))
				throw new Exception("Cannot handle projects");

			if (rootList.Any(x => ProjectGraphVisitors.IsPrimaryResource(x) == false))
				throw new Exception("Primary resources only");

			List<Arc> arcs = new List<Arc>();

			DataMemberGraphVisitor.ForEachDataMember(
				rootList,
				(object o, VisitationStack returnStack, bool firstTimeSeen) =>
				{
					// We visited a folder, skip the children.
					if (o is GMProject ||
						o is GMFolder ||
						o is GMTextureGroup ||
						o is GMAudioGroup)
					{
						return false;
					}

					int returnCount = returnStack.Count;

					// Only objects with more than one entry on the return stack can become arc
					// targets.
					if (o is ResourceBase obj && returnCount > 1 && ProjectGraphVisitors.IsPrimaryResource(obj))
					{
						ResourceBase referrer = NearestPrimaryReferrer(returnStack);

						// Ensure the source isn't itself
						if (referrer != obj)
						{
							Arc arc = new Arc(
								from: referrer,
								to: obj);

							arcs.Add(arc);
						}
					}

					// This version of the visitor caries on all the way
					return true;
				},
				null,
				true,
				(System.Type t) => true,
				null);

			return arcs;
		}

		// Traverse until we find the ancestor that was primary.
		private static ResourceBase NearestPrimaryReferrer(VisitationStack returnStack)
		{
			int returnCount = returnStack.Count;

			// Searches from the top of the stack down, so the closest primary ancestor wins. It
			// throws if the stack holds no primary resource at all.
			for (int i = 0; i < returnCount; ++i)
			{
				ResourceBase ancestor = returnStack.Top(i) as ResourceBase;

				if (ancestor != null && ProjectGraphVisitors.IsPrimaryResource(ancestor))
				{
					// Found primary resource
					return ancestor;
				}
			}

			throw new Exception("Cannot find referrer");
		}

		public static HashSet<ResourceBase> ToHashSetOfAllNodes(this IEnumerable<Arc> arcs)
		{
			// The set removes duplicates, so a node shared by several arcs appears once.
			HashSet<ResourceBase> allNodes = new HashSet<ResourceBase>();

			foreach (Arc arc in arcs)
			{
				allNodes.Add(arc.From);
				allNodes.Add(arc.To);
			}

			return allNodes;
		}

		public static bool ArcExistsFromTo(this IEnumerable<Arc> arcs, ResourceBase from, ResourceBase to)
		{
			foreach (Arc arc in arcs)
			{
				// Compares by reference and respects direction, so an arc from B to A does not
				// count as one from A to B.
				if (arc.From == from && arc.To == to)
					return true;
			}

			return false;
		}
	}
}
