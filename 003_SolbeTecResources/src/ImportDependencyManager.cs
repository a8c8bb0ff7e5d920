using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Works out which extra resources must be imported with a user's selection.
    /// </summary>
    public static class ImportDependencyManager
    {
        /// <summary>
        /// Gets a full list of resources that need to be imported, including all the requirements of the selected items.
        /// </summary>
        /// <param name="selectedResourcesList"> The resources that the user has explicitly selected.</param>
        public static HashSet<ResourceBase> GetFullImportDependenciesList(IEnumerable<ResourceBase> selectedResourcesList)
        {
            return GetList(selectedResourcesList, false);
        }

        /// <summary>
        /// Gets a list of just the additional resources that need to be imported to accompany the selected resources.
        /// </summary>
        /// <param name="selectedResourcesList"> The resources that the user has explicitly selected.</param>
        public static HashSet<ResourceBase> GetAdditionalDependenciesOnly(IEnumerable<ResourceBase> selectedResourcesList)
        {
            return GetList(selectedResourcesList, true);
        }

        private static HashSet<ResourceBase> GetList(IEnumerable<ResourceBase> selectedResourcesList, bool returnExtrasOnly)
        {
            // Set of the selection, so extras-only mode can skip anything the user already chose.
            HashSet<ResourceBase> alreadySelected = selectedResourcesList.ToHashSet();
            HashSet<ResourceBase> result = new HashSet<ResourceBase>();
            
            void add(ResourceBase resource)
            {
                if (returnExtrasOnly && alreadySelected.Contains(resource)) return;

                result.Add(resource);
            }

            foreach (var primaryResource in selectedResourcesList)
            {
                HashSet<ResourceBase> ignorableNestedResources = null;

                switch (primaryResource)
                {
                    case GMRoom room:
                        {
                            // Instances owned by a room UI are stripped from the room itself, so
                            // this changes the selected room, not just the result.
                            if (room.instanceCreationOrder.Any((x) => x.OwnerRoomUI != null))
                            {
                                var filteredInstances = room.instanceCreationOrder.Where((x) => x.OwnerRoomUI == null);
                                room.instanceCreationOrder = new ResourceList<GMRInstance>(filteredInstances);
                            }

                            break;
                        }
                    case GMRUILayer uiLayer:
                        // A UI layer's parent is not pulled in as a dependency of the layer.
                        ignorableNestedResources = new HashSet<ResourceBase> { uiLayer.parent };
                        break;
                }

                // Added directly, because add would drop it in extras-only mode anyway.
                if (returnExtrasOnly == false) result.Add(primaryResource);

                var requirements = primaryResource.GetOrderedDependentResources(ignorableNestedResources).ToList();

                foreach (var r in requirements)
                {
                    // Ignore static group instances - they should never be included in an export
                    if (r is GMBaseGroup) continue;

                    // Only primary resources and included files are collected; nested pieces
                    // travel with their owner.
                    if (r.IsPrimary || r is GMIncludedFile)
                        add(r);
                }
            }

            return result;
        }
    }
}
