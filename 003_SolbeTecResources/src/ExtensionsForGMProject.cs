/*
 * Extension methods over GMProject answer prefab and resource questions by delegating to
 * ProjectGraphVisitors, and they also maintain the project's resources list and resource naming.
 * Prefab reporting runs from PrefabsDirectlyNeeded and AvailablePrefabCollectionsInLibrary into
 * GamePrefabReport.From. That method parses installed collection folder names as package
 * id/version pairs and groups the ones sharing an id through GroupToPackageAlternativeVersions.
 * PreferredPackages compares the packages of candidate resources against the directly needed
 * prefabs to surface version clashes. The resource bookkeeping compares the resources list with
 * what FindLocalResources reaches, and the ghost helpers build lookups from resources flagged as
 * ghosts.
 */
using GMSCLibrary;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.ExecutableCommandFramework;

namespace SolbeTec.Resources
{
    public static class ExtensionsForGMProject
    {
        /// <summary>
        /// Both prefab queries share one calculator, and the boolean chooses between them: false
        /// gives direct dependencies only, and true gives the full transitive set.
        /// </summary>
        public static System.Collections.Immutable.ImmutableArray<GMProject> PrefabsDirectlyNeeded(this GMProject rootProject)
        {
            return ProjectGraphVisitors.ProjectPrefabDependencyCalculator(rootProject, false);
        }

        public static System.Collections.Immutable.ImmutableArray<GMProject> PrefabsTransitivelyNeeded(this GMProject rootProject)
        {
            return ProjectGraphVisitors.ProjectPrefabDependencyCalculator(rootProject, true);
        }

        /// <summary>
        /// The Find*Resources overloads differ only in the whereRemote flag and the traversal
        /// order, which defaults to pre-order; the second argument is passed as null in every
        /// overload.
        /// </summary>
        public static System.Collections.Immutable.ImmutableArray<ResourceBase> FindLocalResources(this GMProject project)
        {
            return ProjectGraphVisitors.FindProjectResourceUsages(project, null, whereRemote: false, ProjectGraphVisitors.TreeOrder.PreOrder);
        }

        public static System.Collections.Immutable.ImmutableArray<ResourceBase> FindLocalResources(this GMProject project, ProjectGraphVisitors.TreeOrder treeOrder)
        {
            return ProjectGraphVisitors.FindProjectResourceUsages(project, null, whereRemote: false, treeOrder);
        }

        public static System.Collections.Immutable.ImmutableArray<ResourceBase> FindRemoteResources(this GMProject project)
        {
            return ProjectGraphVisitors.FindProjectResourceUsages(project, null, whereRemote: true, ProjectGraphVisitors.TreeOrder.PreOrder);
        }

        public static System.Collections.Immutable.ImmutableArray<ResourceBase> FindRemoteResources(this GMProject project, ProjectGraphVisitors.TreeOrder treeOrder)
        {
            return ProjectGraphVisitors.FindProjectResourceUsages(project, null, whereRemote: true, treeOrder);
        }

        ///<summary>
        /// For each resource used (directly or transitively) look up how many ResourceUsageContextLinear instances have include this resource in it's contexts.
        /// So make a table of resource->context-count
        /// Only transitive context instances are considered by default.
        ///</summary>
        public static Dictionary<ResourceBase, int> ResourceUsageFrequencyTable(this GMProject project, bool _directPrefabRefsOnly = false)
        {
            return ProjectGraphVisitors.GetResourceFrequencyTable(project, _directPrefabRefsOnly);
        }

        /// <summary>
        /// Collects candidate collection names from two folders. The first is the project's local
        /// prefabs folder, which is skipped for prefab projects or when the folder is absent. The
        /// second is the shared library folder, used when PrefabCentralPaths and its path are both
        /// set. Only folder base names are kept.
        /// </summary>
        public static IEnumerable<string> AvailablePrefabCollectionsInLibrary(this GMProject project)
        {
            var list = new List<string>();

            // From project folders 
            if (!project.IsPrefabProject())
            {
                var localCollFolder = project.pathToLocalPrefabsFolder;
                if (FileIO.CheckFolderExists(localCollFolder))
                {
                    var available = FileIO.GetFolderNamesFromFolder(localCollFolder)
                                          .Select(FileIO.GetFileName);

                    list.AddRange(available);
                }
            }

            // Or From Library
            var libFolder = ProjectInfo.PrefabCentralPaths?.EnvironmentPackagesFolderPath;
            if (libFolder != null)
            {
                var available = FileIO.GetFolderNamesFromFolder(libFolder)
                                      .Select(FileIO.GetFileName);

                list.AddRange(available);
            }

            // A name present in both folders appears once, and the result is sorted with the
            // default string comparer.
            return list.Distinct()
                .OrderBy(x => x).ToList();
        }

        public static GamePrefabReport GetGamePrefabReport(this GMProject project)
        {
            return GamePrefabReport.From(project);
        }

        public class PackageAlternativeVersions
        {
            public readonly string PackageID;
            public readonly System.Collections.Immutable.ImmutableArray<Alternative> CollectionAlternatives;

            public PackageAlternativeVersions(string packageID, System.Collections.Immutable.ImmutableArray<Alternative> alternatives)
            {
                PackageID = packageID;
                CollectionAlternatives = alternatives;
            }

            public record struct Alternative(string Version, bool InUse);
        }

        /// <summary>
        /// An immutable snapshot that can only be built through From. It holds the project, its
        /// directly needed prefabs and, for each needed package id with several installed versions,
        /// the list of those versions.
        /// </summary>
        public class GamePrefabReport
        {
            public readonly GMProject Project;
            public readonly System.Collections.Immutable.ImmutableArray<GMProject> PrefabsDirectlyNeeded;
            public readonly System.Collections.Immutable.ImmutableArray<PackageAlternativeVersions> Alternatives;

            public static GamePrefabReport From(GMProject project)
            {
                var needed = project.PrefabsDirectlyNeeded();

                // Package ids of the prefabs in use, used to discard installed collections that
                // belong to packages the project does not need.
                List<string> neededPackageIds = needed.Select(prj=>prj.PackageIdAndVersionLink)
                                                      .Select(PackageIdAndVersion.Parse)
                                                      .Select(pav=>pav.PackageID)
                                                      .ToList();

                // Each installed folder name must parse as a PackageIdAndVersion. The parsed
                // values are filtered by package id and turned back into their serialised form,
                // because the grouping helper takes strings.
                var alternatives = GroupToPackageAlternativeVersions(project.AvailablePrefabCollectionsInLibrary()
                                          .Select(PackageIdAndVersion.Parse)
                                          .ToList()
                                          .Where(av => neededPackageIds.Contains(av.PackageID))              // grouping is only needed for alternative versions matching the same package id
                                          .Select(av => av.Serialisation)
                                          .ToList(),
                                          needed);                                                            // but some ids will have more than one collection installed

                return new GamePrefabReport(project, needed, alternatives);
            }

            GamePrefabReport(GMProject project,
                             System.Collections.Immutable.ImmutableArray<GMProject> prefabsDirectlyNeeded,
                             System.Collections.Immutable.ImmutableArray<PackageAlternativeVersions> alternatives)
            {
                this.Project = project;
                this.PrefabsDirectlyNeeded = prefabsDirectlyNeeded;
                this.Alternatives = alternatives;
            }
        }

        /// <summary>
        /// Re-parses the strings, groups them by package id and keeps only ids with more than one
        /// installed version, so a package installed once yields no entry. For example, with foo
        /// 1.0 and foo 1.2 installed and the project using foo 1.2, the result is one entry for foo
        /// holding [1.0 not in use, 1.2 in use], ordered by VersionComparer.
        /// </summary>
        private static System.Collections.Immutable.ImmutableArray<PackageAlternativeVersions> GroupToPackageAlternativeVersions(IEnumerable<string> listOfPackages, System.Collections.Immutable.ImmutableArray<GMProject> prefabsDirectlyNeeded)
        {
            return listOfPackages.Distinct()                                        // I mean, how can there be duplicates?  We computed this list already!
                .Select(PackageIdAndVersion.Parse)
                .ToList()
                .GroupBy(p => p.PackageID)                                              // but a game might have a project dependency X,and an extension that relies on X, and a package that relies on incompatible X
                .Where(g=>g.Count() > 1)                                                // We don't need to worry about compatibility too much though.
                .Select(g =>
                {
                    // A version counts as in use when some directly needed prefab has this package
                    // id in its metadata and this exact version string.
                    bool TestItemIsInUse(string packageId, string versionNumber)
                    {
                        return prefabsDirectlyNeeded.Any(pdn => pdn.mPrefabMetadata.PackageId == packageId 
                                                                   && pdn.PackageIdAndVersion.Version == versionNumber);
                    }

                    var items = g.Select(p=>new PackageAlternativeVersions.Alternative(p.Version, TestItemIsInUse(g.Key, p.Version)))
                                 .OrderBy(x=>x.Version, Prefabs.VersionComparer.Instance)
                                 .ToImmutableArray();

                    return new PackageAlternativeVersions(g.Key, items);
                })
                .ToImmutableArray();
        }

        /// <summary>
        /// For each candidate package that clashes with one already in use, returns the version the
        /// project already uses. Candidates come from the owning project of each resource.
        /// Candidates without a package id/version are dropped, and duplicates are merged by their
        /// serialised form. A clash means the same package id with a different version: with foo
        /// 1.2 in use, a candidate from foo 1.0 yields foo 1.2, while a candidate from foo 1.2
        /// yields nothing. Two clashing candidate versions of one package each map to the same
        /// in-use entry.
        /// </summary>
        public static List<PackageIdAndVersion> PreferredPackages(this GMProject project, IEnumerable<ResourceBase> candidatesToAdd)
        {
            Trace.WriteLine($"ResourcesWouldGiveInconsistentPrefabVersions {count++}");

            var candidateAvs = candidatesToAdd
                                .Select(res => res.project)
                                .Select(prj => prj.PackageIdAndVersion)
                                .Where(pav => pav != null)
                                .DistinctBy(pav=>pav.Serialisation)                                    // but a candidate project might have a dependency X,and an extension that relies on X, and a prefab that relies on incompatible X
                                .ToList();

            var prefabsNeeded = project.PrefabsDirectlyNeeded();

            var inUse = prefabsNeeded.Select(prj => prj.PackageIdAndVersion)
                                     .Where(pav => pav != null)
                                     .ToList();

            var preferredOfCandidates = candidateAvs.Where(cav => inUse.Any(existing=>existing.PackageID == cav.PackageID  // in case I've prematurely optimised and I don't have to worry about precedence
                                                                                    && existing.Version   != cav.Version))
                                                    .ToList()
                                                    .Select(pv=> prefabsNeeded.First(prj => prj.PackageIdAndVersion?.PackageID == pv.PackageID)?.PackageIdAndVersion)
                                                    .ToList();

            return preferredOfCandidates;
        }


        /// <summary>
        /// Returns false without making changes when storage already holds the resource or when a
        /// non-null parent rejects it. Otherwise the result is whatever AddResourceToStorage
        /// reports. The parent container is updated before storage registration happens.
        /// </summary>
        public static bool AddResourceToProject(this GMProject _project, ResourceBase _res, IResourceContainer _parent, bool _isNewResource = true, bool _throwResourceAdded = true)
        {
            bool result = false;

            // If is already existing, stops here .. it would have been better to handle it outside this method
            if(_project.StorageContains(_res))
                return false;

            if(_parent != null)
            {
                if(!_parent.AddResource(_res))
                    return false; // FAILED
            }


            // by default raising the Resource added event
            result = _project.AddResourceToStorage(_res, _isNewResource, _throwResourceAdded);

            return _res != null && result;
        }


        /// <summary>
        /// The numeric suffix starts at one more than the count of resources of that type, so base
        /// "sprite" with 3 sprites tries "sprite4" first. Higher suffixes are tried while
        /// FindResourceByName finds a match of that type. With a null project, no lookup is made
        /// and the result is baseName + "1".
        /// </summary>
        public static string MakeUniqueResourceName(this GMProject _project, string baseName, System.Type _resType)
        {
            int idx = 1;

            // First test with number 1, then see what other numbers might have been used
            if (_resType != null && _project != null)
            {
                var resources = _project.GetResourcesByType(_resType);

                    if (resources != null)
                        idx = resources.Count() + 1;
            }

            string resName = baseName + idx;


            // Now search if this resource name is not already in use
            while (_project?.FindResourceByName(resName, _resType) != null)
            {
                resName = baseName + idx++;
            }
     
            return resName;
        }



        /// <summary>
        /// Continues an existing trailing _number rather than stacking suffixes. "enemy_3" becomes
        /// "enemy_4", while "enemy_boss" (a non-numeric tail) becomes "enemy_boss_1" and "enemy"
        /// becomes "enemy_1". Each loop pass increments before building the name, so collisions try
        /// the following numbers in turn.
        /// </summary>
        public static string MakeUniqueDuplicateResourceName(this GMProject _project, string originalName, System.Type _resType)
        {
            int idx = 1;

            string copyName = originalName + "_";
            int i = originalName.LastIndexOf("_");
            if (i >= 0)
            {
                i++;
                // Parses everything after the last underscore. An empty tail, as in "enemy_",
                // fails to parse and keeps the default "enemy__" prefix.
                if (int.TryParse(originalName.Substring(i, originalName.Length - i), out int n))
                {
                    copyName = originalName.Substring(0, i);
                    idx = ++n;
                }
            }

            string resName = copyName + idx;


            // Now search if this resource name is not already in use
            while (_project?.FindResourceByName(resName, _resType) != null)
            {
                resName = copyName + ++idx;
            }

            return resName;
        }

        /// <summary>
        /// Compares the resources list, which defines UI order, against everything
        /// FindLocalResources reaches. It returns the reachable resources that are not listed, in
        /// the traversal's pre-order. Membership uses ResourceBase equality in the hash set built
        /// from the list entries' ids.
        /// </summary>
        public static System.Collections.Immutable.ImmutableList<ResourceBase> GetResourcesMissingFromProjectOfficialList(this GMProject project)
        {
            /* GMProject defines a ResourcesOrderedFile, defining the order that resources are displayed in the ui
             * so see if FindProjectResourceUsages() came up with anything that is not in the ResourcesOrderedFile
             */
            var inOrderFile = System.Collections.Immutable.ImmutableHashSet.ToImmutableHashSet(project.resources
                                                                        .Select(x=>x.id));
            var inProject = project.FindLocalResources();             // uses a Visitor Pattern under the hood

     
            List<ResourceBase> missingResources = new();

            foreach (var res in inProject)
            {
                if(!inOrderFile.Contains(res))
                    missingResources.Add(res);
            }

            return System.Collections.Immutable.ImmutableList.ToImmutableList(missingResources);
        }


        /// <summary>
        /// Appends each unlisted resource with weight 0 and marks the project dirty only when
        /// something was added. It returns how many resources were added, so an immediate second
        /// call returns 0.
        /// </summary>
        public static int FixMissingResources(this GMProject project)
        {
            var missing = project.GetResourcesMissingFromProjectOfficialList();

            foreach (var resource in missing)
            {
                project.resources.Add(new GMProject.ResourceWeight(resource, 0));
            }

            if(missing.Any())
            {
                project.SetDirty();
            }

            return missing.Count;
        }


        /// <summary>
        /// Builds the command list for copying resource files from the given project path and runs
        /// it as one sequence through Runner.
        /// </summary>
        public static void CopyResourceFilesFrom(this GMProject project, string sourceProjectPath)
        {
            var resourceOperations = project.CopyResourceFilesCommandList(sourceProjectPath);
            Runner.RunSequence(resourceOperations, null, null, false);  
        }


        /// <summary>
        /// Runs action while the project's watcher ignores res. If there is no enabled watcher, or
        /// res is already ignored (for example by an enclosing WhileNotWatching call), the action
        /// runs directly. In that case this call never unignores a resource that an outer call is
        /// still ignoring.
        /// </summary>
        public static void WhileNotWatching(this GMProject project, ResourceBase res, Action action)
        {
            if (project?.Watcher?.Enabled != true || project.Watcher.GetIgnoredResources().Contains(res))
            {
                action.Invoke();
                return;
            }

            project.Watcher.IgnoreResource(res);
            try
            {
                action.Invoke();
            }
            finally
            {
                // Restores watching even when action throws, and the exception still propagates.
                project.Watcher.UnignoreResource(res);
            }
        }

        /// <summary>
        /// Filters the resources list by IsGhost lazily, so the result reflects the list at
        /// enumeration time rather than at call time.
        /// </summary>
        public static IEnumerable<ResourceBase> GetGhostsInGame(this GMProject hostProject)
        {
            var ghosts = hostProject.resources.Where(rw => rw.id.IsGhost())
                                              .Select(rw => rw.id);

            return ghosts;
        }

        /// <summary>
        /// Maps each ghost in the game to the BackLinkSerialiserFileId in its ResourceGhostInfo.
        /// </summary>
        public static IEnumerable<SerialiserFileId> GetGameGhostOrigins(this GMProject hostProject)
        {
            var ghostOrigins = hostProject.GetGhostsInGame()
                                          .Select(res=>res.ResourceGhostInfo.BackLinkSerialiserFileId);

            return ghostOrigins;
        }


        /// <summary>
        /// Snapshots the ghost back-links into a HashSet once, then returns a predicate that checks
        /// a resource's ghost-styled id against that set in constant time. Ghosts added after this
        /// call are not seen; request a new function to refresh it.
        /// </summary>
        public static Func<ResourceBase, bool> GetFastIsGhostedByFunctionForGame(this GMProject hostProject)
        {
            var index = hostProject.GetGameGhostOrigins().ToHashSet();

            return resFromPrefabCollection => 
            {
                var ghostTypedSerialiserFileId = resFromPrefabCollection.GetGhostStyledSerialiserFileId();

                return index.Contains(ghostTypedSerialiserFileId);
            };
        }


        /// <summary>
        /// A process-wide counter used only to number the PreferredPackages trace output; it rises
        /// on every call.
        /// </summary>
        private static int count = 0;
    }
}
