using System.Collections.Immutable;
using SolbeTec.Helper;
using GMSCStandardLibrary.Grapher;
using GMSCStandardLibrary;
using GMSCStandardLibrary.Helper;
using GMSCJsonTree;
using static SolbeTec.Resources.ProjectGraphVisitors;
using GMSCLibrary.Grapher;


namespace SolbeTec.Resources
{
	public static class ProjectGraphVisitors
	{
		// static creation is fine because immutable
		static Type sm_typeOf_resourceBase = typeof(ResourceBase);

		/// <summary>
		///   Simple querying method that returns true for <see cref="ResourceBase"/>s
		///   that are direct descendents of a <see cref="GMProject"/> or
		///   <see cref="GMFolder"/> of a YYP. 
		/// </summary>
		public static bool IsPrimaryResource(ResourceBase resource)
		{
			// A resource nested inside another resource is not primary, even if it derives from
			// ResourceBase.
			return (resource.parent is GMProject) || (resource.parent is GMFolder);
		}

		/// <summary>
		///   Given a <see cref="ResourceBase"/>, returns all the resources that it is referring
		///   to, without walking into projects or folders.
		/// </summary>
		/// <param name="startResource">Root resource to scan</param>
		/// <param name="traceFunc">Optional trace function for debugging purposes, or null</param>
		/// <returns>List of resources</returns>
		public static ImmutableArray<ResourceBase> ResourceDependencyCalculator(ResourceBase startResource, DataMemberGraphVisitor.TraceFunc? traceFunc)
		{
			HashSet<ResourceBase> found = new();
			DataMemberGraphVisitor.ForEachDataMember(startResource, (object o, bool firstTimeSeen) =>
			{
				// The start object may itself be a project or folder, so it is exempted to let the
				// walk begin at all.
				if(o != startResource)				// which might be a project or a folder...
				{
					// Projects and folders reached from the start are not walked any further.
					if(o is GMProject || o is GMFolder)
					{
						return false;
					}
				}

				// Each resource is reported once; the start resource itself is included in the
				// result.
				if(firstTimeSeen)
				{
					if(o is ResourceBase res)
					{
						found.Add(res);
					}
				}
                return true;
			}
			, postOrderVisitNode: null
			, includeMultiReferencePoints: false
			, considerForCyclesFunc: (Type t) =>
			{
				return t.IsAssignableTo(sm_typeOf_resourceBase);
			}
			, trace: traceFunc);

			return found.ToImmutableArray();
		}

		/// <summary>
		///   Given a <see cref="ResourceBase"/>, returns all the resources that it is referring
		///   to, without walking into projects or folders.
		///   
		///   An optional <see cref="HashSet{ResourceBase}"/> containing a set of excluded
		///   resources may be set, which will cause all resources and their transitive dependencies
		///   to be dropped, i.e. not be included in the result.
		/// </summary>
		/// <param name="startResource">Root resource to scan</param>
		/// <param name="_excludedResources">Optional set of excluded resources, or null</param>
		/// <param name="traceFunc">Optional trace function for debugging purposes, or null</param>
		/// <returns>List of resources</returns>
		public static ImmutableArray<ResourceBase> ResourceDependencyCalculatorEx(ResourceBase startResource, HashSet<ResourceBase>? _excludedResources, DataMemberGraphVisitor.TraceFunc? traceFunc)
		{
			HashSet<ResourceBase> found = new();
			DataMemberGraphVisitor.ForEachDataMember(startResource, (object o, bool firstTimeSeen) =>
			{
				if(o != startResource)				// which might be a project or a folder...
				{
					// Projects and folders reached from the start are not walked any further.
					if(o is GMProject || o is GMFolder)
					{
						return false;
					}
				}

				if(firstTimeSeen)
				{
					if(o is ResourceBase res)
					{
						// Returning false prunes the excluded resource, so anything reachable only
						// through it is dropped too.
						if((_excludedResources != null) && _excludedResources.Contains(res))
						{
							return false;
						}
						found.Add(res);
					}
				}
                return true;
			}
			, postOrderVisitNode: null
			, includeMultiReferencePoints: false
			, considerForCyclesFunc: (Type t) =>
			{
				return t.IsAssignableTo(sm_typeOf_resourceBase);
			}
			, trace: traceFunc);

			return found.ToImmutableArray();
		}

        /// <summary>
        ///   Given a <see cref="ResourceBase"/>, returns all the resources that it is referring
        ///   to, without walking into projects or folders.
        ///   
        ///   The resources are returned in post-order, i.e. dependencies come before the resources referring to them.
        /// </summary>
        /// <param name="startResource">Root resource to scan</param>
        /// <param name="_excludedResources">
        ///   Optional <see cref="HashSet{ResourceBase}"/> containing a set of excluded
        ///   resources, which will cause all resources and their transitive dependencies
        ///   to be dropped, i.e. not be included in the result
        /// </param>
        /// <param name="traceFunc">Optional trace function for debugging purposes, or null</param>
        /// <returns>List of resources</returns>
        public static ImmutableArray<ResourceBase> OrderedResourceDependencyCalculator(ResourceBase startResource, HashSet<ResourceBase>? _excludedResources = null, DataMemberGraphVisitor.TraceFunc? traceFunc = null)
		{
			// a list, to keep the order of discovery
			List<ResourceBase> found = new();
			DataMemberGraphVisitor.ForEachDataMember(startResource
			, (object o, bool firstTimeSeen) =>
			{
				if(o != startResource)              // which might be a project or a folder...
				{
					// Projects and folders reached from the start are not walked any further.
					if(o is GMProject || o is GMFolder)
					{
						return false;
					}
				}
                // Exclusion is tested on every visit, not just the first, so an excluded resource
                // is never entered by any path.
                if ((_excludedResources != null) && o is ResourceBase res && _excludedResources.Contains(res))
                {
                    return false;
                }

                return true;
            },
			(object o, bool firstTimeSeen) =>       // PostOrderVisitFunc
			{
                // Adding in post-order puts dependencies before their referrers; the start
                // resource is left out, and the Contains check keeps the first position on repeat
                // visits.
                if (o is ResourceBase res && o != startResource && !found.Contains(res))
                {
                    found.Add(res);
                }
            },
			includeMultiReferencePoints: false,
			considerForCyclesFunc: (Type t) =>
			{
				return t.IsAssignableTo(sm_typeOf_resourceBase);
			}
			, trace: traceFunc);

			return found.ToImmutableArray();
		}


		/// <summary>
		///   Counts how often each declared primary resource is reached from the given resource
		/// </summary>
		public static Dictionary<ResourceBase, int> GetResourceFrequencyTable(ResourceBase startResource, bool _directPrefabRefsOnly = false)		// default does deep scan
		{
			// hash sets
			var gmProjectsSeen = new HashSet<GMProject>();
			var frequencyTable = new Dictionary<ResourceBase, int>();
			GMProject startProject = startResource.project;
			DataMemberGraphVisitor.ForEachDataMember(startResource, (object o, VisitationStack returnStack, bool firstTimeSeen) =>
			{
				// avoid walking round a cycle again
				if(returnStack.Contains(o))
				{
					return false;
				}

				if(o != startResource)				// which might be a project or a folder...
				{
					// Projects and folders reached from the start are not walked any further.
					if(o is GMProject || o is GMFolder)
					{
						return false;
					}
				}

				// Every path to a primary resource is counted, not just the first, so the count is
				// the number of references found.
				if(o is ResourceBase res && IsPrimaryResource(res))
				{
					GMProject? resProject = res.project;
					if (resProject != null)
					{
						gmProjectsSeen.Add(resProject);

						if(!frequencyTable.ContainsKey(res))
						{
							frequencyTable.Add(res, 1);
						}
						else
						{
							frequencyTable[res]++;
						}

						// only the direct references into other projects are counted; their contents are not walked
						if(_directPrefabRefsOnly)                          
						{
							// Stops at the first resource in another project, so that project's
							// internals add nothing to the counts.
							if(resProject != startProject)
							{
								return false;
							}
						}
					}
				}
				return true;
			}
			, postOrderVisitNode: null
			, includeMultiReferencePoints: true
			, considerForCyclesFunc: (Type t) =>
			{
				return true;
			}
			, trace: null);

			// Only resources listed in the resources of a project seen during the walk count as
			// declared; anything else is dropped from the result.
			HashSet<ResourceBase> overallDeclaredResources = gmProjectsSeen.SelectMany((GMProject proj) => proj.resources.Select(rw => (ResourceBase)rw.id)).ToHashSet();		// "import and export"

			// construct the dependencies dictionary, having ascertained what is and isn't actually declared.
			static int calculateOwnFields(ResourceBase resourceBase, GMProject usersGame)
			{
				// When the start is not a project nothing is subtracted.
				if(usersGame == null) { return 0; }
                if (usersGame != resourceBase && usersGame == resourceBase.project)
                {
                    return 1;       // a resource declared in the user's own project is not counted once for its own declaration
                }
                return 0;
            }

			// With a project as start, each of its own resources reached three times reports 2,
			// removing the reference from its declaration.
			var dependenciesDictionary = frequencyTable.Where(kvp => overallDeclaredResources.Contains(kvp.Key)).Select(kvp => KeyValuePair.Create(kvp.Key, kvp.Value - calculateOwnFields(kvp.Key, startResource as GMProject))).ToDictionary();

			return dependenciesDictionary;
		}

		/// <summary>
		/// Finds the primary resources reachable from the given project that belong to other projects
		/// (or, when <paramref name="whereRemote"/> is false, to the project itself).
		/// </summary>
        /// <param name="treeOrder">Whether resources are collected in pre-order or post-order</param>
        /// <returns>List of resources</returns>
        public static ImmutableArray<ResourceBase> FindProjectResourceUsages(GMProject project, DataMemberGraphVisitor.TraceFunc? traceFunc, bool whereRemote, TreeOrder treeOrder)
		{
			List<ResourceBase> list = new();
			bool forwardOrReverse(ResourceBase resource)
			{
                if (!resource.IsPrimary) { return false; }

                // All searched-for resources must not be local:
                if (whereRemote == (resource.project == project)) { return false; }
                if (!(resource.parent is GMFolder) && !(resource.parent is GMProject)) { return false ; }

                return true;
			}
			bool preOrderVisit(object o, bool firstTimeSeen)
			{
				if(o != project)              // which might be a project or a folder...
				{
					// Projects and folders reached from the start are not walked any further.
					if(o is GMProject || o is GMFolder)
					{
						return false;
					}
				}

                if ((treeOrder == TreeOrder.PreOrder) && firstTimeSeen)
				{
                    if (o is ResourceBase resource && forwardOrReverse(resource))
                    {
                        list.Add(resource);
                    }
				}
				return true;
            }
			static void postOrderVisitNodeNull(object o, bool firstTimeSeen)
			{
				return;
			}
			DataMemberGraphVisitor.ForEachDataMemberPostOrderVisitFunc nullOrForward(TreeOrder treeOrder)
			{
				// In pre-order resources are collected on the way in, and in post-order on the way
				// out, so dependencies come before referrers.
				return (treeOrder == TreeOrder.PostOrder) ?
                            postOrderVisitNodeForward : postOrderVisitNodeNull;
            }
            void postOrderVisitNodeForward(object o, bool firstTimeSeen)
			{
                if (firstTimeSeen && o is ResourceBase resource && forwardOrReverse(resource))
                {
                    list.Add(resource);
                }
            }


            DataMemberGraphVisitor.ForEachDataMember(project, preOrderVisit, postOrderVisitNode : nullOrForward(treeOrder), includeMultiReferencePoints : false
			, considerForCyclesFunc : (Type t) => 
			{
                return t.IsAssignableTo(sm_typeOf_resourceBase);
			} 
			, trace : traceFunc);

			return list.ToImmutableArray();
		}
		public enum TreeOrder
		{
			PreOrder,
			PostOrder
		}


        /// <summary>
		///   Works out which prefab projects the given project depends on
		/// </summary>
        /// <param name="transitive">
		///   True to scan all prefabs transitively, or False to stop at the first primary resource
		///   found in each other project.
		/// </param>
        /// <returns>List of prefab libraries</returns>
		public static ImmutableArray<GMProject> ProjectPrefabDependencyCalculator(GMProject rootProject, bool transitive)
		{
			// Unique set of GMProject that are prefabs:
			List<GMProject> found = new();
			DataMemberGraphVisitor.ForEachDataMember(rootProject, (object o, bool firstTimeSeen) =>
			{
				if(firstTimeSeen)
				{
					if(o is ResourceBase res)
					{
						GMProject? resProject = res.project;
						// Only primary resources of other projects mark a project as depended on.
						if(resProject != null && resProject != rootProject && IsPrimaryResource(res))
						{
							// Projects without a package id and version are not prefab packages
							// and are left out; the list keeps discovery order without duplicates.
							if(!found.Contains(resProject) && (resProject.PackageIdAndVersion != null))
							{
								found.Add(resProject);
							}

							// When not transitive, the walk stops at the first primary resource of
							// that other project instead of entering it.
							return transitive;
						}
					}
				}

				return true;
			}
			, postOrderVisitNode: null
			, includeMultiReferencePoints: false
			, considerForCyclesFunc: (Type t) =>
			{
				return t.IsAssignableTo(sm_typeOf_resourceBase);
			}
			, trace: null);

			return found.ToImmutableArray();
		}
	}
}
