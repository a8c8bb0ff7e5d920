using GMSCJsonLibrary;
using GMSCStandardLibrary;
using GMSCStandardLibrary.Grapher;
using System.Collections.Immutable;
using System.Diagnostics;
using SolbeTec.Helper;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Builds referrer-to-referee arcs between primary resources for a dependency graph.
    /// </summary>
    public static class ProjectGraphArcs
	{
        /// <summary>
        /// An arc in the dependency graph going from one node to another. For building a topology graph.
        /// </summary>
		[DebuggerDisplay($"{{{nameof(DebugBrowserSummary)},nq}}")]
		public class Arc
		{
			public Arc(ResourceBase from, ResourceBase to)
			{
				From = from;
				To = to;
			}
			public readonly ResourceBase From;
			public readonly ResourceBase To;

			/// <summary>
			/// Flattens the arc to its summary string in the debugger watch window.
			/// </summary>
			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]		// flattens it out when in debug watch
			public string DebugBrowserSummary => $"{From.DebugBrowserSummary} => {To.DebugBrowserSummary}";
		}

        /// <summary>
        /// Generates a list of arcs between primary resources, suitable for feeding into a dependency graph
        /// </summary>
        /// <param name="roots">Primary resources to start from</param>
        /// <returns>List of arcs from referring resource to referred resource</returns>
        /// <exception cref="Exception"></exception>
        public static List<Arc> GetArcsListForDependencyGraph(IEnumerable<ResourceBase> roots)
		{
			ResourceList<ResourceBase> lookIn = new();
			lookIn.AddRange(roots);

            // validate roots
            if (lookIn.Any(x => x is GMProject)) { throw new Exception("Cannot handle projects"); }
            // Roots must be primary resources because every arc endpoint is taken from the nearest
            // primary resource on the stack.
            if (lookIn.Any(x => !ProjectGraphVisitors.IsPrimaryResource(x))) { throw new Exception("Primary resources only"); }

            List<Arc> arcs = new();
			DataMemberGraphVisitor.ForEachDataMember(toVisit: lookIn, visitFunc: (object o, VisitationStack returnStack /* contains root objects */, bool firstTimeSeen) =>
			{
				// general optimisations - that these types will never contain object types such as YYP resources
				if(o is GMProject || o is GMFolder || o is GMTextureGroup || o is GMAudioGroup) { return false; }

                int count = returnStack.Count;  // includes root and current object

                // The count check skips the root itself; a root reached again from another root
                // still yields an arc.
                if (o is ResourceBase res && count > 1 && ProjectGraphVisitors.IsPrimaryResource(res))
                {
                    // Find nearest parent that is resource base that is main:
                    ResourceBase referrer = NearestPrimaryReferrer(returnStack);

                    // ensure not root referring to itself
                    if (referrer != res)                          
                    {
                        // Duplicate arcs are possible when one resource refers to another by
                        // several paths; callers that need uniqueness must dedupe.
                        Arc arc = new(from: referrer, to: res);
                        arcs.Add(arc);
                    }
                }

                // always keep going in this preorder visit
                return true;
			}
            , postOrderVisitFunc: null  
            , isCyclic: true
            , considerForCycleFunc: (System.Type t) => true
            , traceFunc: null);

            return arcs;
        }
        /// <summary>
        /// Scans from the top of the stack downwards, so the innermost primary resource wins;
        /// throws when only non-primary objects are on the stack.
        /// </summary>
        static ResourceBase NearestPrimaryReferrer(VisitationStack returnStack)
        {
            int count = returnStack.Count;  // includes root and current object
            for (int i = 0; i < count; i++)
            {
                if (returnStack.Top(i) is ResourceBase refr && ProjectGraphVisitors.IsPrimaryResource(refr))
                {
                    return refr;
                }
            }
			throw new Exception("Cannot find referrer");
        }
		

		/// <summary>
		///   To aid testing, collects all unique nodes from the nodes known to the arcs
		/// </summary>
		public static HashSet<ResourceBase> ToHashSetOfAllNodes(this IEnumerable<Arc> arcs)
		{
			HashSet<ResourceBase> nodesSet = new();
			foreach(Arc arc in arcs)
			{
				nodesSet.Add(arc.From);
				nodesSet.Add(arc.To);
			}
			return nodesSet;
        }

        /// <summary>
        /// To aid testing, confirm whether a directed arc is reported to exist in the list
        /// </summary>
        public static bool ArcExistsFromTo(this IEnumerable<Arc> arcs, ResourceBase from, ResourceBase to)
        {
            foreach (Arc arc in arcs)
            {
                if (arc.From == from && arc.To == to)
                {
                    return true;
                }
            }
			return false;
        }
    }
}
