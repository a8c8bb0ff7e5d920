/*
 * Redirects sprite references whose owning project is listed as an original prefab, pointing them
 * at the resource with the same path in that prefab's replacement project.
 * RedirectProjectResources hands ResourceRedirect.RedirectResources a callback, and the callback
 * decides per instance: it skips anything without a path, projects and non-sprites, and finds the
 * target project with FindNewTargetProjectForInstance. It looks the path up in the target's
 * resources and returns SetTo when the runtime types match, or a Note with a message when they
 * differ or the path is absent. The sequence RedirectResources returns is cast to string,
 * de-duplicated and returned as a list.
 */
using GMSCLibrary;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources.Redirect;
using Trace = System.Diagnostics.Trace;

namespace SolbeTec.Resources.Prefabs;

public static class PrefabInstanceVersionUp
{
    /// <summary>
    /// One permitted remapping, from an original prefab project to the project that replaces it.
    /// FindNewTargetProjectForInstance scans the array in order, compares OriginalPrefab with ==
    /// and takes the first match, so if two entries share an original, the later one is never used.
    /// </summary>
    public class PermittedPrefabProjectRemapping
    {
        public readonly GMProject OriginalPrefab;
        public readonly GMProject RemapToPrefab;

        public PermittedPrefabProjectRemapping(GMProject originalPrefab, GMProject remapToPrefab)
        {
            OriginalPrefab = originalPrefab;
            RemapToPrefab = remapToPrefab;
        }
    }

    /// <summary>
    /// Redirects sprite references that point into an original prefab project to the resource with the same path in its remapped prefab project.
    /// </summary>
    /// <returns>returns a list of strings to be shown as user notes about possibly broken resources.</returns>
    public static List<string> RedirectProjectResources(GMProject rootProject, PermittedPrefabProjectRemapping[] remappings)
    {
        return
            ResourceRedirect.RedirectResources(rootProject, (currentInstance, firstTimeSeen) =>
            {
                // The lookup in the target project goes by path, so an instance without a path
                // cannot be matched and is left as it is.
                if (string.IsNullOrEmpty(currentInstance.path))
                {
                    return ResourceRedirectResult.Skip();
                }

                if (currentInstance is GMProject)
                {
                    return ResourceRedirectResult.Skip();
                }

                if (!(currentInstance is GMSprite))
                {
                    Trace.WriteLine("currentInstance is not a sprite:  " + currentInstance.GetType().Name);
                    return ResourceRedirectResult.Skip();
                }

                // This throws if the instance has no project. It returns null when the instance's
                // project is not an original in any remapping, for example a resource owned by the
                // root project itself; such instances end at the final Skip.
                GMProject newTargetProject = remappings.FindNewTargetProjectForInstance(currentInstance);

				if (newTargetProject == null)
                {
                    Trace.WriteLine("newTargetProject is null for " + currentInstance.path);
				}

                if (newTargetProject != null)
                {
                    string pathToFind = currentInstance.path;
                    // Matches on the exact path string of each resource entry's id, and the first
                    // entry with that path wins.
                    var foundWeight = newTargetProject.resources.FirstOrDefault(weight => weight.id.path == pathToFind);
                    if(foundWeight == null)
                    {
					    Trace.WriteLine("foundWeight is null for " + currentInstance.path);
				    }
				    if (foundWeight != null)
                    {
                        var foundResource = foundWeight.id;
                        if(foundResource != null)
                        {
                            Trace.WriteLine("foundResource type is " + foundResource.GetType().Name);
					    }
                    
                        // The runtime types must be exactly equal, so a subclass of the instance's
                        // type counts as a mismatch and produces a note.
                        if (foundResource.GetType() == currentInstance.GetType())
                        {
                            return ResourceRedirectResult.SetTo(foundResource);
                        }

                        // The message names both package ids and both type names, so the user can
                        // see which prefab pair and which resource failed.
                        string oldPrefabId = currentInstance.project.PackageIdAndVersion.Serialisation;
                        string newPrefabId = newTargetProject.PackageIdAndVersion.Serialisation;
                        string typeOfInstance = currentInstance.GetType().Name;
                        string typeOfFound = foundResource.GetType().Name;

                        string message = $"Could not redirect resource with path {pathToFind} from {oldPrefabId} to {newPrefabId} because the types differ: {typeOfInstance} vs {typeOfFound}";
                        Trace.WriteLine(message);
                        return ResourceRedirectResult.Note(message);
				    }
                    else
                    {
                        // The path has no entry in the replacement prefab, so a note is returned
                        // instead of SetTo.
                        string oldPrefabId = currentInstance.project.PackageIdAndVersion.Serialisation;
                        string newPrefabId = newTargetProject.PackageIdAndVersion.Serialisation;
                        string message = $"Could not redirect resource with path {pathToFind} from {oldPrefabId} to {newPrefabId} because the path is not found in {newPrefabId}.";
                        Trace.WriteLine(message);
                        return ResourceRedirectResult.Note(message);
                    }
                }
                
                return ResourceRedirectResult.Skip();
            }).Cast<string>().Distinct().ToList();
    }
}
