/*
 * Resolves symbolic links between resources while a user project graph is extended, optionally
 * with one new resource. Projects are found by package-id-and-version link: a null link means the
 * user project, and any other link means the loaded prefab whose serialised id equals it.
 * TryLookupResourceBase first handles links that point at the new resource, answering them from
 * the newResource field; all other links go to the matching project and its FindResource. Every
 * unresolved link throws rather than returning null.
 */
using System;
using System.Linq;
using GMSCJsonLibrary.Versioning;

namespace SolbeTec.Resources.YYPSerialiser.Linker
{
    internal class LinkerForGraphExtending : LinkerBase
    {
        /// <summary>
        /// Stays null when the first constructor is used, which turns off the new-resource case in
        /// TryLookupResourceBase.
        /// </summary>
        private ResourceBase? newResource;
        private string? newResourceRelPath;
        private string userYYPPath;
        /// <summary>
        /// A snapshot taken at construction, so prefabs that the user project needs later are not
        /// seen by this linker.
        /// </summary>
        private GMProject[] loadedPrefabs;
        private readonly GMProject userProject;
        private SerialiserFilePathProvider prefabLookup;

        public LinkerForGraphExtending(GMProject userProject, SerialiserFilePathProvider prefabLookup) : base(null, prefabLookup)
        {
            this.newResource = null;
            this.newResourceRelPath = null;
            this.userYYPPath = userProject.pathToYYP;
            this.userProject = userProject;
            // ToArray enumerates the transitive prefab sequence once, so every lookup scans the
            // same fixed list.
            this.loadedPrefabs = userProject.PrefabsTransitivelyNeeded().ToArray();
            this.prefabLookup = prefabLookup;
        }

        public LinkerForGraphExtending(ResourceBase newResource, String newResourceRelPath, GMProject userProject, SerialiserFilePathProvider prefabLookup) : base(null, prefabLookup)
        {
            this.newResource = newResource;
            this.newResourceRelPath = newResourceRelPath;
            this.userYYPPath = userProject.pathToYYP;
            this.userProject = userProject;
            this.loadedPrefabs = userProject.PrefabsTransitivelyNeeded().ToArray();
            this.prefabLookup = prefabLookup;
        }

        /// <summary>
        /// Only null selects the user project; an empty string is searched among the prefabs like
        /// any other link and throws when none matches.
        /// </summary>
        public override GMProject GetGMProjectByPackageIdAndVersionLink(string link)
        {
            if (link == null)
            {
                return userProject;
            }
            else
            {
                // Prefabs whose PackageIdAndVersion is null are skipped, and the first prefab
                // whose serialisation equals the link wins.
                foreach (var prefab in loadedPrefabs)
                {
                    if (prefab.PackageIdAndVersion != null && prefab.PackageIdAndVersion.Serialisation == link)
                    {
                        return prefab;
                    }
                }
            }

            // The suffix appears only when the linker was built for a new resource, giving a
            // message of the form "Failed to find prefab library 'L' from resource 'P'."
            var xtra = this.newResourceRelPath == null ? "" : " from resource '" + this.newResourceRelPath + "'";
            throw new Exception($"Failed to find prefab library '{link}'{xtra}.");
        }

        public override ResourceBase TryLookupResourceBase(SerialiserFileId referrerFileId, FastSerialisation.ResourceSymbolicLink resourceSymbolicLink)
        {
            string? thisLink;
            GMProject? tryProject;
            // An empty or null link means the target lives in the same library as the referrer, so
            // the referrer's own link is used instead.
            if (string.IsNullOrEmpty(resourceSymbolicLink.link))
            {
                thisLink = referrerFileId.PackageIdAndVersionLink;

                // All three must hold: the linker was built with a new resource, the referrer is
                // in the user project (null link), and the link's path equals the new resource's
                // relative path.
                if (this.newResourceRelPath != null && referrerFileId.PackageIdAndVersionLink == null && resourceSymbolicLink.path == this.newResourceRelPath)
                {
                    // we want THIS resource
                    if (resourceSymbolicLink.name == this.newResource!.name)
                    {
                        // we want THIS tree root
                        return this.newResource;
                    }

                    // it's one of our subnodes, hopefully
                    if (this.newResource is IResourceContainer resourceContainer &&
                        resourceContainer.GetResource(resourceSymbolicLink.name, resourceSymbolicLink.path, false, out ResourceBase concreteInstance))
                    {
                        return concreteInstance;
                    }

                    // The path named the new resource, but neither its root nor a child matched
                    // the name.
                    throw new Exception($"Failed to link to resource '{resourceSymbolicLink.UIString}' from {referrerFileId.PackageIdAndVersionLinkMessage}.");
                }
            }
            else
            {
                thisLink = resourceSymbolicLink.link;
            }

            // This either returns a project or throws, so an unknown link fails here with the
            // prefab-library message.
            tryProject = GetGMProjectByPackageIdAndVersionLink(thisLink);
            if(tryProject != null)
            {
                // Lookup is by both name and path, and a miss throws with the link's UIString and
                // the referrer's description.
                var rr = tryProject.FindResource(resourceSymbolicLink.name, resourceSymbolicLink.path);
                if (rr != null)
                {
                    return rr;
                }
                else
                {
                    throw new Exception($"Failed to link to resource '{resourceSymbolicLink.UIString}' from {referrerFileId.PackageIdAndVersionLinkMessage}.");
                }
            }
            throw new Exception($"Failed to link to resource '{resourceSymbolicLink.UIString}' from {referrerFileId.PackageIdAndVersionLinkMessage}.");
        }

        public override GMProject GetUserProject()
        {
            return this.userProject;
        }
    }
}
