/*
 * Writes a reduced copy of a project and of every prefab project it transitively needs into an
 * output folder, leaving out resources not listed as needed. For each project, the files are
 * copied with the unneeded resource folders excluded. Then the copied .yyp file's resource and
 * room-order lists and, for prefab projects, the exports in prefab.json are rewritten to drop the
 * excluded entries. The root project goes to the output folder itself; each prefab project goes
 * under "prefabs" in a folder named by its package id and version.
 */
using System.Collections.Concurrent;
using GMSCJsonLibrary;
using GMSCJsonTree;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser.Dynamic;

namespace SolbeTec.Resources
{
    public static class ProjectSlimmer
    {
        /// <summary>
        /// "Slims" the project: projects which are linked to that we transitively minimise removing unneeded resources.
        /// </summary>
        public static void Slim(
            this GMProject project,
            List<(GMProject, List<ResourceBase>)> resourcesActuallyNeeded,
            string outputFolderPath
        ) {
            var __pathHack = resourcesActuallyNeeded.ToHashSet();

            // Create folder
            FileIO.CreateFolder(outputFolderPath);

            var pathToTargetPrefabsLocalFolder = FileIO.PathCombine(outputFolderPath, "prefabs");

            // The root project is first in this array, so the copy loop handles it before any
            // prefab project.
            var projects = new[] { project }.Concat(project.PrefabsTransitivelyNeeded()).ToArray();
            // Maps each project to the resources it has that are not in its needed list.
            var resourcesNotNeededByProject = projects.Select(ResourcesNotNeededBy).ToDictionary();

            // Copy project specific resources for each project
            foreach (var proj in projects)
            {
                var projOutputFolderPath = GetRelFolderPathForProjInOutputRoot(proj);
                // Folder copying excludes by each resource's path relative to the resource folder,
                // while the .yyp rewrite below matches on res.path.
                IEnumerable<string> resourcePathsToExclude = new string[0];
                if (resourcesNotNeededByProject.ContainsKey(proj))
                    resourcePathsToExclude = resourcesNotNeededByProject[proj]
                        .Select(res => res.relativePathToResourceFolder);
                PartialFolderTreeCopier.CopyPartialTree(
                    proj.pathToProjectFolder,
                    projOutputFolderPath,
                    resourcePathsToExclude
                );

                // This stuff is no longer needed
                if (proj == project)
                    FileIO.DeleteFolder(pathToTargetPrefabsLocalFolder);
            }

            // Basically, remove the resources from .yyp files which aren't needed
            foreach (var proj in projects)
            {
                var projOutputFolderPath = GetRelFolderPathForProjInOutputRoot(proj);

                IEnumerable<string> resourcePathsToExclude = new string[0];
                if (resourcesNotNeededByProject.ContainsKey(proj))
                    resourcePathsToExclude = resourcesNotNeededByProject[proj]
                        .Select(res => res.path);

                // Rewrite .yyp file to exclude lists
                var yypFileRelName = FileIO.GetFileName(proj.pathToYYP);
                RewriteYYPFileResourcesListWithResourcesExcluded(
                    FileIO.PathCombine(projOutputFolderPath, yypFileRelName),
                    resourcePathsToExclude
                );

                // Also only some sprites from prefab files are needed
                if (proj.IsPrefabProject())
                {
                    // Load every prefab project's prefab file(prefab.json), and delete the exports that aren't needed.
                    RewritePrefabJsonFileWithResourceExportsExcluded(
                        FileIO.PathCombine(projOutputFolderPath, "prefab.json"),
                        resourcePathsToExclude
                    );
                }
            }

            // Returns the list from the first pair naming this project; a project with no pair
            // needs nothing, so all of its resources are excluded.
            IEnumerable<ResourceBase> ResourcesNeededBy(GMProject proj)
            {
                foreach (var (neededProj, neededResources) in resourcesActuallyNeeded)
                {
                    if (neededProj == proj)
                        return neededResources;
                }
                return Enumerable.Empty<ResourceBase>();
            }

            (GMProject, ResourceBase[]) ResourcesNotNeededBy(GMProject proj)
            {
                // Ids come from the project's resource list, and Except removes the needed ones
                // and any duplicates.
                return (proj, proj.resources.Select(rw => rw.id).Except(ResourcesNeededBy(proj)).ToArray());
            }

            // Example: the root maps to outputFolderPath, and a prefab project maps to
            // outputFolderPath/prefabs/<its PackageIdAndVersion.Serialisation>.
            string GetRelFolderPathForProjInOutputRoot(GMProject prefabProj)
            {
                if (prefabProj == project)
                    return outputFolderPath;
                return FileIO.PathCombine(pathToTargetPrefabsLocalFolder, prefabProj.PackageIdAndVersion.Serialisation);
            }
        }

        /// <summary>
        /// Reads the .yyp file at the path, filters it and writes it back over the same file.
        /// </summary>
        private static void RewriteYYPFileResourcesListWithResourcesExcluded(
            string yypPath,
            IEnumerable<string> relpathsToExclude)
        {
            var resultYypFileData = GetYYPFileWithUpdatedResourcesList(
                GMSCJsonReader.ParseToDynamicTree(yypPath),
                relpathsToExclude
            ).ToUtf8JsonFileImage();
            FileIO.WriteDataFile(yypPath, resultYypFileData);
        }

        /// <summary>
        /// Removes references to the given resource paths in the tree, returning a modified tree.
        /// 
        /// This could be generalised beyond the removing of particular references
        /// </summary>
        public static GMNode GetYYPFileWithUpdatedResourcesList(GMNode tree, IEnumerable<string> relpathsToExclude)
        {
            // Entries are matched on their exact "path" string.
            var resourcesToExclude = relpathsToExclude.ToHashSet();

            var matcher = new YYPSerialiser.Dynamic.GMNodePatternMatching(false);
            var resourcesArray = tree.Record.ValueOf("resources").Array;
            var newResourcesArrayInner = new List<GMNode>();
            foreach (var item in resourcesArray)
            {
                var resourceRecord = item.Record;
                var idRecord = resourceRecord.ValueOf("id").Record;
                // An entry whose id the matcher does not accept as a project link is not added, so
                // it is dropped from the rewritten list as well.
                if (!matcher.IsProjectLink(idRecord)) continue;
                var targetResourceName = idRecord.ValueOf("name").String.Value;
                var targetResourcePath = idRecord.ValueOf("path").String.Value;

                // Skip this if the record is in the list of resources to exclude
                if (!resourcesToExclude.Contains(targetResourcePath))
                    newResourcesArrayInner.Add(resourceRecord);
            }
            // The input tree is changed in place; the returned tree is the same object.
            tree.Record.Replace(
                "resources",
                GMArray.From(newResourcesArrayInner)
            );

            // Also remove from RoomOrderNodes
            var roomOrdersArray = tree.Record.ValueOf("RoomOrderNodes").Array;
            var newRoomOrdersArrayInner = new List<GMNode>();
            foreach (var orderNode in roomOrdersArray)
            {
                var roomId = orderNode.Record.ValueOf("roomId").Record;
                // Room order entries follow the same rule: anything not recognised as a project
                // link, or pointing at an excluded path, is removed.
                if (!matcher.IsProjectLink(roomId)) continue;
                var targetResourceName = roomId.ValueOf("name").String.Value;
                var targetResourcePath = roomId.ValueOf("path").String.Value;

                // Skip this if the record is in the list of resources to exclude
                if (!resourcesToExclude.Contains(targetResourcePath))
                    newRoomOrdersArrayInner.Add(orderNode);
            }
            tree.Record.Replace(
                "RoomOrderNodes",
                GMArray.From(newRoomOrdersArrayInner)
            );

            return tree;
        }

        /// <summary>
        /// Reads prefab.json, filters its exports and writes the result back to the same file.
        /// </summary>
        private static void RewritePrefabJsonFileWithResourceExportsExcluded(
            string prefabJsonPath,
            IEnumerable<string> relpathsToExclude)
        {
            var resultData = GetPrefabJsonFileWithResourceExportsExcluded(
                GMSCJsonReader.ParseToDynamicTree(prefabJsonPath),
                relpathsToExclude
            ).ToUtf8JsonFileImage();
            FileIO.WriteDataFile(prefabJsonPath, resultData);
        }

        public static GMNode GetPrefabJsonFileWithResourceExportsExcluded(
            GMNode tree,
            IEnumerable<string> relpathsToExclude)
        {
            // Exports are matched by asset name, so each excluded path is cut to its file name
            // without extension, e.g. "sprites/spr_a/spr_a.yy" becomes "spr_a".
            var resourcesToExclude = relpathsToExclude.Select(Path.GetFileNameWithoutExtension).ToHashSet();

            var exportsArray = tree.Record.ValueOf("Exports").Array;
            var newExportsArrayInner = new List<GMNode>();
            foreach (var exportEntry in exportsArray)
            {
                var exportRecord = exportEntry.Record;
                var targetResourceName = exportRecord.ValueOf("AssetName").String.Value;

                // Skip this if the record is in the list of resources to exclude
                if (!resourcesToExclude.Contains(targetResourceName))
                    newExportsArrayInner.Add(exportRecord);
            }
            tree.Record.Replace(
                "Exports",
                GMArray.From(newExportsArrayInner)
            );

            return tree;
        }

        /// <summary>
        /// This function is used for optimised bundling.
        /// </summary>
        public static List<(GMProject, List<ResourceBase>)>
            AllResourcesByProjectAndPrefabsOf(GMProject proj)
        {
            // Lists every resource of the project and of each prefab project it transitively
            // needs, in the shape Slim takes, so passing this to Slim excludes no resources.
            return new[] { proj }
                .Concat(proj.PrefabsTransitivelyNeeded())
                .ToArray()
                .Select(a => (a, a.resources.Select(rw => rw.id).ToList()))
                .ToList();
        }
    }
}
