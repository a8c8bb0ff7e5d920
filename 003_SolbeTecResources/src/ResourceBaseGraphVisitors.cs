/*
 * Collects the resources reachable from a starting resource through its data members. The walk
 * does not pass through projects or folders.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace SolbeTec.Resources
{
    public static class ResourceBaseGraphVisitors
    {
        public static ImmutableArray<ResourceBase> ResourcesTransitivelyNeeded(this ResourceBase startResource)
            => ResourceDependencyCalculator(startResource, true);

        private static ImmutableArray<ResourceBase> ResourceDependencyCalculator(ResourceBase startResource, bool transitive)
        {
            HashSet<ResourceBase> found = new();
            DataMemberGraphVisitor.ForEachDataMember(
                startResource,
                o =>
                {
                    // Projects and folders are not descended into, so the walk follows only links
                    // between resources.
                    if (o is GMProject || o is GMFolder)
                        return false;
                    if (o is ResourceBase rb)
                    {
                        found.Add(rb);
                        // Returns true, so this calculator always keeps walking into each resource
                        // it finds.
                        return transitive;
                    }
                    return true;
                },
                x => x.GetType().IsAssignableTo(typeof(ResourceBase)),
                null);

            // The result comes from a HashSet, so duplicates are removed and the order is not
            // defined.
            return found.ToImmutableArray();
        }
    }
}
