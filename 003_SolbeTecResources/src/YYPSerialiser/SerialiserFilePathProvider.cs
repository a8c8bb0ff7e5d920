using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources.YYPSerialiser
{
    /// <summary>
    /// Maps a project-relative resource id to a real path, sending prefab links to the package
    /// folder found under the user or central search folders.
    /// </summary>
    public class SerialiserFilePathProvider
    {
        public readonly SerialiserFileIORedirect FileIORedirect;

        /// <summary>
        /// Path to the project folder and YYP
        /// </summary>
        public readonly PathToFolderAndYYP PathToFolderAndYYP;

        /// <summary>
        /// Where prefab project folders are stored on disk
        /// </summary>
        public readonly PrefabSearchPaths PrefabSearchPaths;

        /// <summary>
        /// Cache of resolved links; swapped atomically so concurrent lookups can add entries
        /// without a lock.
        /// </summary>
        private ImmutableDictionary<string, PathToFolderAndYYP> QuickLookup = ImmutableDictionary<string, PathToFolderAndYYP>.Empty;

        /// <param name="pathToProjectAndYYP">Path to where the project should be saved.</param>
        /// <param name="prefabSearchPaths">Prefab package search paths to use with prefab links.</param>
        /// <param name="fileIORedirect">Abstraction layer for file IO.</param>
        public SerialiserFilePathProvider(PathToFolderAndYYP pathToProjectAndYYP, PrefabSearchPaths prefabSearchPaths, SerialiserFileIORedirect fileIORedirect)
        {
            PathToFolderAndYYP = pathToProjectAndYYP;
            PrefabSearchPaths = prefabSearchPaths;
            FileIORedirect = fileIORedirect;
        }

        /// <summary>
        /// Both paths are null here, so only absolute ids can be resolved; a relative id would
        /// dereference a null PathToFolderAndYYP.
        /// </summary>
        public static SerialiserFilePathProvider ForAbsolutePathsOnly(SerialiserFileIORedirect fileIORedirect) => new(null, null, fileIORedirect);

        /// <summary>
        /// Virtual file path that may be redirected to somewhere else.
        /// For example a prefab will be resolved to a link.
        /// </summary>
        public string GetFileSystemPathFor(SerialiserFileId serialiserFileId)
        {
            // Fully quallified absolute path required
            if (serialiserFileId.IsAbsolutePath)
            {
                return serialiserFileId.AbsolutePath;
            }

            // The relative path is joined to whichever project folder the link selects, so the
            // same id can land in different folders.
            var path = serialiserFileId.ResourceRelPath;

            // Redirect to another folder if required (ie. a prefab link)
            var pathToOtherProjectAndYYP = GetPathToFolderAndYYPForLink(serialiserFileId.PackageIdAndVersionLink);

            // Full path so we can save the files    
            return FileIORedirect.PathCombine(pathToOtherProjectAndYYP.ProjectFolderPath, path);
        }

        /// <summary>
        /// Get the path to a project and prefab path inside that project
        /// </summary>
        public (string Dir, string RelPath) GetProjectFolderAndRelPathFor(SerialiserFileId serialiserFileId)
        {
            // Fully quallified absolute path required
            if (serialiserFileId.IsAbsolutePath)
            {
                // Absolute ids carry no project folder to split off, so they cannot be returned as
                // a folder and relative path pair.
                throw new Exception("Absolute path inputs not supported");
            }

            var path = serialiserFileId.ResourceRelPath;

            // Redirect to another folder if required (ie. a prefab link)
            var pathToOtherProjectAndYYP = GetPathToFolderAndYYPForLink(serialiserFileId.PackageIdAndVersionLink);

            // Full path so we can save the files    
            FileIORedirect.PathCombine(pathToOtherProjectAndYYP.ProjectFolderPath, path);

            return (pathToOtherProjectAndYYP.ProjectFolderPath, path);
        }

        /// <summary>
        /// A null link means the resource belongs to this project; otherwise the cache is checked
        /// first, then the user prefab folder, then the central packages folder.
        /// </summary>
        public PathToFolderAndYYP GetPathToFolderAndYYPForLink(string link)
        {
            if (link == null)
            {
                return PathToFolderAndYYP;
            }

            if (QuickLookup.TryGetValue(link, out var quickLookup))
            {
                return quickLookup;
            }

            // The user folder is searched before the central one, so a package in both resolves to
            // the user copy.
            if (TryFolder(PrefabSearchPaths.UserProjectPrefabPath, link, out var userProjectPath))
            {
                return userProjectPath;
            }

            PathToFolderAndYYP file = null;
            // PrefabCentralPaths may be null, so the central folder is skipped when it is not
            // configured.
            if (PrefabSearchPaths.PrefabCentralPaths != null && TryFolder(PrefabSearchPaths.PrefabCentralPaths.EnvironmentPackagesFolderPath, link, out file))
            {
                return file;
            }

            // User configured prefab project path did not have the package
            // AND the YYCC did not either (or it was not set)
            // Throw an exception
            throw new PrefabLocatorException(
                PrefabLocatorException.FailureReason.FolderNotFound,
                link,
                PrefabSearchPaths.UserProjectPrefabPath, PrefabSearchPaths.PrefabCentralPaths?.EnvironmentPackagesFolderPath
            );
        }

        /// <summary>
        /// Returns false when the folder is unset or the package folder is missing, which lets the
        /// next location be tried.
        /// </summary>
        bool TryFolder(string packagesFolderPath, string link, [NotNullWhen(true)] out PathToFolderAndYYP pathToFolderAndYYP)
        {
            if (string.IsNullOrEmpty(packagesFolderPath))
            {
                pathToFolderAndYYP = null;
                return false;
            }

            var packageFolderPath = FileIORedirect.PathCombine(packagesFolderPath, link);
            if (!FileIORedirect.CheckFolderExists(packageFolderPath))
            {
                pathToFolderAndYYP = null;
                return false;
            }

            // The project file must be named after the link, as in "pkg" giving "pkg/pkg.yyp".
            var yypPath = FileIORedirect.PathCombine(packageFolderPath, link + ".yyp");
            if (!FileIORedirect.CheckFileExists(yypPath))
            {
                // A package folder without its project file is an error rather than a miss, so no
                // later folder is tried.
                throw new PrefabLocatorException(
                    PrefabLocatorException.FailureReason.ProjectFileNotFound,
                    link,
                    yypPath
                );
            }

            var justFilename = FileIORedirect.GetFileName(yypPath);
            var result = new PathToFolderAndYYP(packageFolderPath, yypPath, justFilename);
            // GetOrAdd keeps the first entry for a link, so two threads resolving the same
            // uncached link at once both get the same cached object.
            pathToFolderAndYYP = ImmutableInterlocked.GetOrAdd(ref QuickLookup, link, result);
            return true;
        }
    }
}
