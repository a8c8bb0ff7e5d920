/*
 * Loads a set of root resource files and every file they reach through their links, then connects
 * and registers the results. Files load concurrently; each parse records deferred outward link
 * actions and feeds an InwardLinker that all the loads share. After loading, outward links are
 * resolved against a linker that also knows existing content, and any failures are reported
 * together. Inward links are then applied, and new non-project resources are added to their
 * projects' storage. Each loaded project is adjusted and post-deserialised, and finally dirty
 * flags are reset. The steps must run in this order.
 */
using GMSCJsonLibrary;
using GMSCLibrary;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.Linker;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.YYPSerialiser.NoteTaking;

namespace SolbeTec.Resources.YYPSerialiser.Loader;

/// <summary>
/// A root with AddToStorageOnProject false is still loaded but is not added to its project's
/// storage.
/// </summary>
public readonly record struct LoadRoot(SerialiserFileId SerialiserFileId, bool AddToStorageOnProject);

public static class ResourceBaseLoader
{
    // The function assumes all added GMProjects are fully loaded and can, e.g., give the version-link.
    //
    // linkerThatKnowsAboutExistingThings can be null if all files presented to this function are kept closed
    // under references.
    internal static (SerialiserFileId Path, ResourceBase Resource)[] LoadFilesAndReferences(
        LoadRoot[] rootsToLoad,
        SerialiserFileSystemAccessor fileSystemAccessor, 
        int workerConcurrency,
        GenericTypeLoader.ParseFileDelegate<ResourceBase> parseResource, Func<SerialiserFileId, bool> loadAfreshDecisionFunc,
        LinkerBase linkerThatKnowsAboutExistingThings,
        bool isRefreshingResourceFromFileSystemChange, bool parsingDeveloperLeniencyMode,
        AccessCheckDelegate<SerialiserFileId> isAccessAllowed,
        PrefabLibrariesList prefabLibrariesList,
        SerialiserSettings serialiserSettings)
    {
        // With no roots, the method returns before any loader or linker is created.
        if (!rootsToLoad.Any()) return 
                [];

        SerialiserFilePathProvider pathProvider = 
                fileSystemAccessor.PathProvider;
        // This linker is shared by every file load and collects inward link actions. They are
        // applied only after all outward links have succeeded.
        InwardLinker inwardLinker = new ();
        
        // Load all the files
        SerialiserFileId[] rootFileIds = 
                rootsToLoad
                .Select(r => r.SerialiserFileId)
                .ToArray();

        // The visitor reports the further files each parsed file links to, so the loaded set grows
        // until it is closed under references (subject to loadAfreshDecisionFunc and
        // isAccessAllowed).
        LoadedFileSet<GMSCFileParseResult<ResourceBase>, SerialiserFileId> loadedFiles = 
                ConcurrentFileSetLoader.Load(
                        rootFileIds, workerConcurrency, loadAfreshDecisionFunc,
                        async fileId => 
                        {
                                // Before a .yy file is parsed, the package named by its folder's
                                // ghost-origin back link is resolved through the path provider.
                                TrySpliceGhostLinkFileOwner(fileId, fileSystemAccessor);
                                return await GenericTypeLoader.LoadFileAsync(fileId,
                                        inwardLinker, parseResource, fileSystemAccessor,
                                        parsingDeveloperLeniencyMode, serialiserSettings);
                        },
                        (fileParseResult, actionWithPath) => 
                                ResourceFileOutwardLinksVisitor(pathProvider, fileParseResult, actionWithPath),
                        isAccessAllowed,
                        fileId => pathProvider.GetFileSystemPathFor(fileId));

        if (loadedFiles.Exceptions.Any())
        {
                // The load continues only if ChooseExceptionOverNull is set and every exception is
                // tolerated: a LinkerMissingFileSkipException always, or a PrefabLocatorException
                // when TolerateMissingPrefabCollections is on. Otherwise all exceptions are thrown
                // together.
                if (serialiserSettings.ChooseExceptionOverNull == null
                    || !loadedFiles.Exceptions.All(ex =>
                            ex is LinkerMissingFileSkipException
                            || (serialiserSettings.TolerateMissingPrefabCollections && ex is PrefabLocatorException)))
                        throw new YYPSerialiserLoadingAggregateException(loadedFiles.Exceptions.ToImmutableArray());
        }

        // Only the first root decides the outcome: if it produced no result, nothing is returned,
        // even if other roots loaded.
        GMSCFileParseResult<ResourceBase>? rootParseResult = loadedFiles.GetObjectForFile(rootFileIds[0]);

        if (rootParseResult == null) return [];

        // The projects are captured here so that their adjustment and post-deserialise steps run
        // after linking and storage registration.
        GMProject[] gmprojectsThatLoaded =
                loadedFiles
                .Successes
                .Select(kv => kv.Value.Tree)
                .OfType<GMProject>()
                .ToArray();

        (SerialiserFileId Path, ResourceBase Resource)[] resourcesLoaded =
                [.. loadedFiles
                         .GetAllObjects(rootFileIds)
                         .Select(tuple => ((SerialiserFileId Path, ResourceBase Resource))(tuple.FileId, tuple.TParseResult.Tree))];


        // This linker resolves links against the newly loaded files and, through
        // linkerThatKnowsAboutExistingThings, against content that is already loaded.
        ResourceLinkerForNewAndExtending linker = 
                new ResourceLinkerForNewAndExtending(
                        loadedFiles, 
                        linkerThatKnowsAboutExistingThings, 
                        pathProvider, 
                        serialiserSettings.ChooseExceptionOverNull);


        IEnumerable<(SerialiserFileId FileId, 
                     GMSCFileParseResult<ResourceBase> TParseResult)> parseResultsOfNewFiles =
                loadedFiles.ParseResultsOfAllSuccesses;

        List<YYPSerialiserPositionedError> outwardLinkingErrors = [];

        // Every outward link action of every new file is attempted before any error is thrown, so
        // one exception can report all positioned failures at once.
        foreach (var (fileId, possibleParseResult) in parseResultsOfNewFiles)
        {
                string filePath = ((YYFile)possibleParseResult.Deserialiser).FilePath;

                // The file bytes are read lazily, at most once per file, and only when an action
                // fails. They are needed to turn the action's parse index into a column and line.
                byte[]? fileImage = null;

                foreach (DeferredLinkAction action in possibleParseResult.OutwardLinkingActions)
                {
                        try
                        {
                                action.LinkAction(linker);
                        }
                        catch (Exception ex)
                        {
                                fileImage ??= fileSystemAccessor.loadFileFunction(fileId);

                                (uint Column, uint Line) columnAndLine =
                                        fileImage.OffsetToColumnAndLine(action.ParseIndex);

                                outwardLinkingErrors.Add(
                                        new YYPSerialiserPositionedError(
                                                filePath, 
                                                columnAndLine.Column, columnAndLine.Line, ex));
                        }
                }
        }

        if (outwardLinkingErrors.Any()) throw new YYPSerialiserLinkingAggregateException(outwardLinkingErrors);

        ResourceBase rootResource = rootParseResult.Tree;

        // The root is passed to the inward linker only when refreshing it after a file system
        // change; a fresh load passes null.
        ResourceBase? possibleRootResource = 
                isRefreshingResourceFromFileSystemChange
                        ? rootResource
                        : null;

        inwardLinker.ApplyInwardLinkActions(possibleRootResource);

        // Storage registration runs after both link passes, so the resources added are fully
        // linked.
        AddNewFilesExceptTheRootToStorageOnRespectiveProjects(
                linker, parseResultsOfNewFiles, rootsToLoad);

        List<GMProject> projectsWithChangedCachedDict = [];
        List<ResourceBase> resourcesWithNulledLinks = [];

        // Only IDs that loaded successfully in this pass are collected. These resources are marked
        // dirty again once all flags have been cleared.
        foreach (SerialiserFileId fileIdWithNuledLink in linker.FilesWithNulledLinks)
        {
                if (loadedFiles.Successes.TryGetValue(fileIdWithNuledLink, out var value))
                {
                        resourcesWithNulledLinks.Add(value.Tree);
                }
        }

        // Loading state is forced on during these steps and restored in the finally block, even if
        // a step throws.
        foreach (GMProject gmproject in gmprojectsThatLoaded)
        {
                bool previousLoadingState = gmproject.isLoading;

                try
                {
                        gmproject.SerialiserAccess_SetLoadingState(true);

                        // A project whose adjustments report a change is remembered so that it can
                        // be marked dirty after the clearing step below.
                        if (gmproject.ApplySerialisationAdjustments())
                                projectsWithChangedCachedDict.Add(gmproject);

                        gmproject.LoadPrefabMetadataIfPresent(
                                serialiserSettings,
                                fileSystemAccessor.ReadOnlyFileSystem);

                        // Has to load before running PostDeserialise to ensure Maitenance adjustments.
                        gmproject.PostDeserialise(gmproject);

                        // The project is registered in the prefab libraries list only after its
                        // prefab metadata has loaded and PostDeserialise has run.
                        prefabLibrariesList.EnsureAdded(gmproject);
                }
                finally
                {
                        gmproject.SerialiserAccess_SetLoadingState(previousLoadingState);
                }
        }

        // Clearing runs after the project adjustments so that loading leaves every new tree clean.
        // The dirty marks set next must come after this step, or they would be erased.
        ClearDirtyFlagsOnDeltaFileSet(parseResultsOfNewFiles);

        foreach (GMProject projectWithChangedDict in projectsWithChangedCachedDict)
        {
                projectWithChangedDict.SetDirty();
        }

        foreach (ResourceBase resourceWithNulledLink in resourcesWithNulledLinks)
        {
                resourceWithNulledLink.SetDirty();
        }

        return resourcesLoaded;
    }

    /// <summary>
    /// For a .yy file, reads the yy.ghost.origin file in the same folder and package, if it exists.
    /// Its back-link package is then resolved through the path provider.
    /// </summary>
    static void TrySpliceGhostLinkFileOwner(
            SerialiserFileId fileId,
            SerialiserFileSystemAccessor fileSystemAccessor)
    {
        string filePath = fileId.ResourceRelPath;

        // Only .yy resource files have a ghost-origin file beside them; other files return at
        // once.
        if (!filePath.EndsWith(".yy"))
                return;

        string origin = 
                FileIO.ResourceReferencePath(
                        FileIO.PathCombine(FileIO.FolderName(filePath), "yy.ghost.origin"));

        SerialiserFileId fileIdGhostOrigin =
                SerialiserFileId.PackageAndRelPath(fileId.PackageIdAndVersionLink, origin);

        byte[]? ghostOriginFileLoadResult = fileSystemAccessor.loadFileFunction(fileIdGhostOrigin);

        if (ghostOriginFileLoadResult != null)
        {
                GhostLinkFile ghostLinkFile = 
                        GhostLinkFile
                        .TryLoadFromFileImage(
                                ghostOriginFileLoadResult, 
                                fileId.PackageIdAndVersionLinkMessage);

                fileSystemAccessor.PathProvider.GetPathToFolderAndYYPForLink(
                        ghostLinkFile.BackLinkSerialiserFileId.PackageIdAndVersionLink);
        }
    }

    /// <summary>
    /// Turns each OutwardFileLinkNote of a parsed file into file IDs that the concurrent loader
    /// should also load.
    /// </summary>
    static void ResourceFileOutwardLinksVisitor(SerialiserFilePathProvider pathProvider, GMSCFileParseResult<ResourceBase> fileParseResult, Action<SerialiserFileId> actionWithPath)
    {
        SerialiserFileId thisFileId = ((YYFile)fileParseResult.Deserialiser).FileId;

        foreach (object note in fileParseResult.UserNotes)
        {
                if (note is OutwardFileLinkNote fileLink)
                {
                        var symbolicLink = fileLink.resourceSymbolicLink;

                        // An empty path cannot be resolved to a file, so it throws and fails the
                        // load of this file.
                        if (String.IsNullOrEmpty(symbolicLink.path))
                                throw new YYPLinkerException("Resource path is empty.");

                        // An empty link means the target is in the same package as the file that
                        // holds the note.
                        if (String.IsNullOrEmpty(symbolicLink.link))
                        {
                                SerialiserFileId intrafileId = SerialiserFileId.PackageAndRelPath(thisFileId.PackageIdAndVersionLink, symbolicLink.path);

                                actionWithPath(intrafileId);
                        }
                        else
                        {
                                // For a link "L" with path "objects/a/a.yy", this reports (L,
                                // objects/a/a.yy) and then (L, the .yyp file name of L), so the
                                // owning project of the dependency is loaded as well.
                                SerialiserFileId depResourceId = SerialiserFileId.PackageAndRelPath(symbolicLink.link, symbolicLink.path);

                                actionWithPath(depResourceId);

                                // If the .yyp for the link cannot be resolved, the exception is
                                // swallowed and only the resource itself is reported.
                                try
                                {
                                        PathToFolderAndYYP folderAndOwner = 
                                                pathProvider.GetPathToFolderAndYYPForLink(symbolicLink.link);
                                        
                                        SerialiserFileId depYypId = SerialiserFileId.PackageAndRelPath(symbolicLink.link, folderAndOwner.YYPFileName);

                                        actionWithPath(depYypId);
                                }
                                catch(Exception)
                                {
                                }
                        }
                }
        }
    }

    /// <summary>
    /// Despite its name, a root is skipped only when its LoadRoot has AddToStorageOnProject set to
    /// false. Any other root, and every non-root file, is added.
    /// </summary>
    static void AddNewFilesExceptTheRootToStorageOnRespectiveProjects(
            LinkerBase linker,
            IEnumerable<(SerialiserFileId FileId, GMSCFileParseResult<ResourceBase> TParseResult)> parseResultsOfNewFiles, 
            LoadRoot[] loadRoots)
    {
        bool shouldAddToStorage(SerialiserFileId fileId)
        {
                for (int ilr = 0; ilr < loadRoots.Length; ++ilr)
                {
                        if (loadRoots[ilr].AddToStorageOnProject == false
                            && loadRoots[ilr].SerialiserFileId == fileId)
                        {
                                return false;
                        }
                }
                return true;
        }

        foreach (var idAndparseResult in parseResultsOfNewFiles)
        {
                SerialiserFileId fileId = idAndparseResult.FileId;
                ResourceBase resource = idAndparseResult.TParseResult.Tree;

                // Projects are never stored as resources of another project.
                if (resource is GMProject) continue; // Special case.

                if (shouldAddToStorage(fileId))
                {
                        // The owning project is found from the file's package and version link, so
                        // each resource goes into the project of its own package.
                        GMProject projectContext =

                                linker.GetGMProjectByPackageIdAndVersionLink(fileId.PackageIdAndVersionLink);

                        bool previousLoadingState = projectContext.isLoading;

                        try
                        {
                                projectContext.SerialiserAccess_SetLoadingState(true);

                                // A refused add throws with the file's path and package, and stops
                                // the remaining registrations.
                                if (!projectContext.AddResourceToStorage(
                                        resource, _isRandom: false, _throwResourceAdded: true))
                                        throw new ShouldNeverHappenException(
                                                $"Failed to add resource '{fileId.ResourceRelPath}' to storage on {fileId.PackageIdAndVersionLinkMessage}.");
                        }
                        finally
                        {
                                // The previous loading state is restored even when the add throws.
                                projectContext.SerialiserAccess_SetLoadingState(previousLoadingState);
                        }
                }
        }
    }

    /// <summary>
    /// Clears the dirty flag on every newly loaded tree, projects included.
    /// </summary>
    static void ClearDirtyFlagsOnDeltaFileSet(IEnumerable<(SerialiserFileId FileId, GMSCFileParseResult<ResourceBase> TParseResult)> parseResultsOfNewFiles)
    {
        foreach (var idAndparseResult in parseResultsOfNewFiles)
        {
                idAndparseResult.TParseResult.Tree.ClearDirty();
        }
    }
}
