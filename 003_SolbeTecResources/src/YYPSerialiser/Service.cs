/*
 * Loads GameMaker projects, prefab libraries, extra resource files and lone files from disk into
 * object trees. Each entry point builds a path provider and a file-system accessor around a
 * file-IO redirect, which is the standard one unless the caller passes one in. Whole-project and
 * multi-file loads then go to ResourceBaseLoader.LoadFilesAndReferences, together with a decision
 * function that says which referenced files to load afresh. When adding to an existing project, a
 * linker to that project's objects is passed as well. LoadNewProject and AddPrefabProject report
 * through success and failure callbacks, while the other loaders return a result or throw.
 * Lone-file loads run one at a time under a shared static lock, and prefab additions lock on the
 * host project.
 */
using System.Collections.Immutable;
using GMSCJsonLibrary;
using GMSCLibrary;
using SolbeTec.Resources;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.YYPSerialiser.Loader;
using SolbeTec.Resources.YYPSerialiser.Linker;
using static SolbeTec.Resources.YYPSerialiser.Loader.GenericTypeLoader;
using SolbeTec.Resources.YYPSerialiser.NoteTaking;
using SerialisationCompiledCode;

namespace SolbeTec.Resources.YYPSerialiser;

public static class Service
{
    /// <summary>
    /// Passed as the worker count to both LoadFilesAndReferences calls in this class.
    /// </summary>
    public const int WorkerConcurrency = 8;
    
    /// <summary>
    /// Every LoadSingleFile call waits on this lock, so only one lone-file load runs at a time
    /// across all threads.
    /// </summary>
    private static readonly object sm_singleFileLoadLock = new();
    
    /// <summary>
    /// Performs a serialisation pass, loading the project from disk.
    /// </summary>
    public static void LoadNewProject(string yypPath, PrefabCentralPaths prefabCentralPaths, SerialiserSettings serialiserSettings, bool readOnlyFileSystem, SerialisationLoadSuccessDelegate<GMProject> onSuccess, SerialisationLoadFailureDelegate onFailure)
    {
        // Every file reached from a new project is loaded afresh, because there is no existing
        // project to link to.
        bool LoadAfreshDecisionFunc(SerialiserFileId toConsider)
        {
            // A new project.
            return true;
        }

        // Local prefabs are searched in a location derived from the YYP path, alongside the
        // central prefab paths.
        PrefabSearchPaths prefabSearchPaths = new PrefabSearchPaths(prefabCentralPaths, GMProject.PathToLocalPrefabs(yypPath));

        SerialiserFileIORedirect fileIOIoRedirect = GetFileIOFunctions();
        SerialiserFilePathProvider pathProvider = new SerialiserFilePathProvider(PathToFolderAndYYP.From(yypPath), prefabSearchPaths, fileIOIoRedirect);

        try
        {
            SerialiserFileId toLoadFileId = SerialiserFileId.ForUserProjectYYP(yypPath);
            // Options files found beside the YYP become extra load roots, which Part2 flags as
            // options files.
            SerialiserFileId[] optionsSerialiserFileIds = GMProject.GetVerifiedOptionsRelPaths(Path.GetDirectoryName(yypPath)!)
                .Select(optionRelPath => SerialiserFileId.RelPathInUsersGame(optionRelPath)).ToArray();
            
            // Starts empty; Part2 attaches it to the loaded user project as m_prefabLibrariesList.
            PrefabLibrariesList prefabsList = new PrefabLibrariesList();

            // A null linker is passed because there are no already-loaded objects to resolve
            // against.
            var (gmProject, wasVersionChanged) = Part2_LoadNewProject_Or_AddPrefab(yypPath, pathProvider, serialiserSettings,
                readOnlyFileSystem, prefabsList, toLoadFileId, optionsSerialiserFileIds, LoadAfreshDecisionFunc, null);

            onSuccess(new SerialisationLoadSuccess<GMProject>(gmProject, wasVersionChanged));
        }
        catch (Exception ex)
        {
            // Any exception thrown inside the try, including one thrown by onSuccess itself, is
            // passed to onFailure instead of propagating.
            onFailure(new SerialisationLoadFailure(yypPath, ex));
        }
    }

    public static void AddPrefabProject(GMProject hostProject, string prefabPackageIdAndVersion, PrefabCentralPaths prefabCentralPaths, SerialiserSettings serialiserSettings, bool readOnlyFileSystem, SerialisationLoadSuccessDelegate<GMProject> onSuccess, SerialisationLoadFailureDelegate onFailure)
    {
        // This check runs before the lock and throws directly to the caller; onFailure is not
        // called.
        if (hostProject.IsPrefabProject())
        {
            throw new Exception("Cannot add a prefab library into project '" + hostProject.name + "' because it is not a user game project.");
        }
        
        SerialisationLoadSuccess<GMProject>? loadSuccess = null;
        SerialisationLoadFailure? loadFailure = null;
        // Serialises prefab additions to one host, so that the duplicate check and the load see
        // the same prefab list. Results are stored in locals and reported after the lock is
        // released, except on the already-loaded path.
        lock (hostProject.AddPrefabLockObject)
        {
            GMProject[] existingPrefabProjects = hostProject.PrefabProjects().ToArray();
            GMProject[] alreadyExisting = existingPrefabProjects.Where(pp => pp.PackageIdAndVersionLink == prefabPackageIdAndVersion).ToArray();
            // Exactly one match returns the existing prefab with WasVersionChanged false, and
            // nothing is loaded. Two or more matches throw outside the try, so the exception
            // reaches the caller, not onFailure.
            if (alreadyExisting.Length == 1)
            {
                onSuccess(new SerialisationLoadSuccess<GMProject>(alreadyExisting[0], false));
                return;
            }
            else
            {
                if (alreadyExisting.Length != 0)
                {
                    throw new Exception($"Unexpected repeat of {prefabPackageIdAndVersion} in prefabs list ({nameof(AddPrefabProject)})");
                }
            }

            // A snapshot of the package ids that are already present, taken before the load
            // starts; the decision function below reads it.
            string[] prefabsAlreadyLoaded = existingPrefabProjects.Select(pp => pp.PackageIdAndVersionLink).ToArray();

            PrefabSearchPaths prefabSearchPaths = new PrefabSearchPaths(prefabCentralPaths, hostProject.LocalPrefabsPath);

            SerialiserFileIORedirect fileIOIoRedirect = GetFileIOFunctions();
            SerialiserFilePathProvider pathProvider = new SerialiserFilePathProvider(PathToFolderAndYYP.From(hostProject.pathToYYP), prefabSearchPaths, fileIOIoRedirect);

            // Lets references in the new prefab resolve to objects that already exist in the host
            // project.
            LinkerToExistingObjects linkerToExistingObjects = new LinkerToExistingObjects(hostProject, pathProvider, serialiserSettings.ChooseExceptionOverNull);
            
            try
            {
                SerialiserFileId toLoadFileId = SerialiserFileId.ForPrefabProjectYYP(prefabPackageIdAndVersion);
                SerialiserFileId[] optionsSerialiserFileIds = [];
                
                // The host's own list object is passed rather than a fresh one, so the loader
                // works against the host's prefab list.
                PrefabLibrariesList newPrefabsList = hostProject.m_prefabLibrariesList;

                // The prefab YYP's file-system path doubles as the identity used in Part2's error
                // message.
                var (gmProject, wasVersionChanged) = Part2_LoadNewProject_Or_AddPrefab(pathProvider.GetFileSystemPathFor(toLoadFileId), pathProvider, serialiserSettings,
                    readOnlyFileSystem, newPrefabsList, toLoadFileId,
                    optionsSerialiserFileIds, pair =>
                    {
                        // A file with no package id belongs to the host and is not reloaded. A
                        // file from a prefab in the snapshot is also skipped. Anything else is
                        // loaded, such as the new prefab's own files: for "lib@2" with only
                        // "lib@1" loaded, the result is true.
                        string? idAndVersion = pair.PackageIdAndVersionLink;
                        if (idAndVersion == null)
                        {
                            return false;
                        }
                        if (prefabsAlreadyLoaded.Contains(idAndVersion))
                        {
                            return false;
                        }
                        return true;
                    }, linkerToExistingObjects);

                loadSuccess = new SerialisationLoadSuccess<GMProject>(gmProject, wasVersionChanged);
            }
            catch (Exception ex)
            {
                // The failure is labelled with the package id and version, not with a path.
                loadFailure = new SerialisationLoadFailure(prefabPackageIdAndVersion, ex);
            }
        }
            
        // Exactly one of the two locals is set here, because the try either completes or lands in
        // the catch.
        if (loadSuccess != null)
        {
            onSuccess(loadSuccess);
        }
        else if (loadFailure != null)
        {
            onFailure(loadFailure);
        }
    }

    /// <summary>
    /// Shared second stage for new projects and prefab additions. The main YYP is placed first
    /// among the roots, so loadRoots[0] is always its result. A prefab project is returned as soon
    /// as it loads. A user project first has duplicates removed, gets the prefab list attached, and
    /// is registered with ProjectInfo.
    /// </summary>
    private static (GMProject ResultingProject, bool WasVersionChanged) Part2_LoadNewProject_Or_AddPrefab(string identityForErrorMessages, SerialiserFilePathProvider pathProvider, SerialiserSettings serialiserSettings, bool readOnlyFileSystem,
        PrefabLibrariesList prefabLibrariesList, SerialiserFileId toLoadFileId, SerialiserFileId[] optionsSerialiserFileIds,
        Func<SerialiserFileId, bool> loadAfreshDecisionFunc, LinkerBase? linkerThatKnowsAboutExistingThings)
    {
        // Leniency comes from the global ProjectInfo setting here; InternalLoadAdditionalResources
        // always uses false.
        bool parsingDeveloperLeniencyMode = ProjectInfo.SerialiserDeveloperLeniencyMode;

        // No in-memory file contents are supplied, so every file is read through the path
        // provider.
        SerialiserFileSystemAccessor fileSystemAccessorPart2 = new SerialiserFileSystemAccessor(pathProvider, readOnlyFileSystem, []);
        PrefabAccessRightsCache prefabAccessRightsCachePartTwo = new PrefabAccessRightsCache(pathProvider, serialiserSettings, fileSystemAccessorPart2.ReadOnlyFileSystem);
        
        // The trailing false is the refresh flag, since this is an initial load. Options roots are
        // marked true so the loader treats them as options files.
        var loadRoots = ResourceBaseLoader.LoadFilesAndReferences([new LoadRoot(toLoadFileId, false), ..optionsSerialiserFileIds.Select(optionFileId => new LoadRoot(optionFileId, true))], 
            fileSystemAccessorPart2, WorkerConcurrency, SerialisationCompiledCode.Code.Parse, loadAfreshDecisionFunc, linkerThatKnowsAboutExistingThings, false,
            parsingDeveloperLeniencyMode, prefabAccessRightsCachePartTwo.AccessCheck, prefabLibrariesList, serialiserSettings).ToArray();
            
        // If the root did not parse as a GMProject, the cast yields null and the method throws
        // below.
        var loadedProject = loadRoots[0].Item2 as GMProject;
        if (loadedProject != null)
        {
            if (loadedProject.IsPrefabProject())
            {
                return (loadedProject, fileSystemAccessorPart2.WasVersionChanged);
            }
            loadedProject.RemoveDuplicatesInResourcesList();

            loadedProject.m_prefabLibrariesList = prefabLibrariesList;

            ProjectInfo.AddProject(loadedProject);
            return (loadedProject, fileSystemAccessorPart2.WasVersionChanged);
        }

        throw new YYPSerialiserException("File is not a GameMaker project file: " + identityForErrorMessages);
    }

    /// <summary>
    /// Forwards each file operation directly to the static FileIO methods.
    /// </summary>
    public class StandardFileIOFunctions : SerialiserFileIORedirect
    {
        public override byte[] ReadDataFile(string path)
        {
            return FileIO.ReadDataFile(path);
        }
            
        public override bool WriteDataFile(string path, byte[] fileImage)
        {
            return FileIO.WriteDataFile(path, fileImage);
        }

        public override bool CheckFileExists(string path)
        {
            return FileIO.CheckFileExists(path);
        }

        public override bool CheckFolderExists(string path)
        {
            return FileIO.CheckFolderExists(path);
        }

        public override string PathCombine(params string[] paths)
        {
            return FileIO.PathCombine(paths);
        }

        public override string GetFileName(string path)
        {
            return FileIO.GetFileName(path);
        }
    }

    /// <summary>
    /// Returns a new instance on every call.
    /// </summary>
    public static SerialiserFileIORedirect GetFileIOFunctions()
    {
        return new StandardFileIOFunctions();
    }

    /// <summary>
    /// Uses the standard disk IO; the overload below lets the caller supply its own redirect.
    /// </summary>
    public static (SerialiserFileId ResourceFileId, ResourceBase Loaded)[] LoadAdditionalResources(GMProject hostProject, IEnumerable<SerialiserFileIdAndContent> newResourceFiles,
        PrefabCentralPaths prefabCentralPaths, SerialiserSettings serialiserSettings)
    {
        SerialiserFileIORedirect fileIOIoRedirect = GetFileIOFunctions();
        return InternalLoadAdditionalResources(hostProject, newResourceFiles.ToArray(), prefabCentralPaths, false, serialiserSettings, fileIOIoRedirect);
    }

    public static (SerialiserFileId ResourceFileId, ResourceBase Loaded)[] LoadAdditionalResources(GMProject hostProject, IEnumerable<SerialiserFileIdAndContent> newResourceFiles,
        PrefabCentralPaths prefabCentralPaths, SerialiserSettings serialiserSettings, SerialiserFileIORedirect serialiserFileSystemAccessFunctions)
    {
        return InternalLoadAdditionalResources(hostProject, newResourceFiles.ToArray(), prefabCentralPaths, false, serialiserSettings, serialiserFileSystemAccessFunctions);
    }

    /// <summary>
    /// Single() throws unless the loader returns exactly one result for the one refreshed file.
    /// </summary>
    public static ResourceBase LoadRefreshedResource(GMProject hostProject, SerialiserFileIdAndContent refreshedFile,
        PrefabCentralPaths prefabCentralPaths, SerialiserSettings serialiserSettings)
    {
        SerialiserFileIORedirect fileIOIoRedirect = GetFileIOFunctions();
        // Must always be one reloaded here.
        return InternalLoadAdditionalResources(hostProject, [refreshedFile],
                prefabCentralPaths, true,
                serialiserSettings, fileIOIoRedirect).Single().Loaded;
    }
        
    /// <summary>
    /// Loads caller-supplied file contents into an existing host project, linking their references
    /// to the host's objects. The proposed contents are handed to the file accessor, and only the
    /// proposed files are used as load roots.
    /// </summary>
    private static (SerialiserFileId ResourceFileId, ResourceBase Loaded)[] InternalLoadAdditionalResources(GMProject hostProject, SerialiserFileIdAndContent[] proposedFiles,
        PrefabCentralPaths prefabCentralPaths, bool isRefreshingResourceFromFileSystemChange, SerialiserSettings serialiserSettings, SerialiserFileIORedirect fileIORedirect)
    {
        // This is a load of a file that was added to the project, which therefore is not an options file.
        const bool loadIsOptionsFile = false;
            
        // Always strict here, regardless of ProjectInfo.SerialiserDeveloperLeniencyMode.
        bool parsingDeveloperLeniencyMode = false;
            
        PrefabSearchPaths prefabSearchPaths = new PrefabSearchPaths(prefabCentralPaths, hostProject.LocalPrefabsPath);

        SerialiserFilePathProvider pathProvider = new SerialiserFilePathProvider(PathToFolderAndYYP.From(hostProject.pathToYYP), prefabSearchPaths, fileIORedirect);

        LinkerToExistingObjects linkerToExistingObjects = new LinkerToExistingObjects(hostProject, pathProvider, serialiserSettings.ChooseExceptionOverNull);

        // Package ids of the prefabs already attached to the host; the decision function uses them
        // to avoid reloading those prefabs.
        string[] prefabsAlreadyLoaded = hostProject.PrefabProjects().Select(pp => pp.PackageIdAndVersionLink).ToArray();

        SerialiserFileId[] proposedFileIds = proposedFiles.Select(x => x.SerialiserFileId).ToArray();
            
        // We're loading a file by path, so there's actually no options files influencing the loader.
        SerialiserFileSystemAccessor fileSystemAccessorPartTwo = new SerialiserFileSystemAccessor(pathProvider, false, proposedFiles);
            
        // Access checks follow the accessor's read-only state, which is false for these loads.
        PrefabAccessRightsCache prefabAccessRightsCachePartTwo = new PrefabAccessRightsCache(pathProvider, serialiserSettings, fileSystemAccessorPartTwo.ReadOnlyFileSystem);

        return ResourceBaseLoader.LoadFilesAndReferences(proposedFiles.Select(x => new LoadRoot(x.SerialiserFileId, loadIsOptionsFile)).ToArray(), 
            fileSystemAccessorPartTwo, WorkerConcurrency, SerialisationCompiledCode.Code.Parse, (fileId) =>
        {
            // Proposed files are always loaded afresh, even if they belong to the host or to a
            // loaded prefab. For other files the rule matches AddPrefabProject's. For example,
            // when refreshing a host sprite, the sprite itself returns true, but a host object it
            // references has no package id and returns false.
            if (proposedFileIds.Contains(fileId))
            {
                return true;
            }
            string? idAndVersion = fileId.PackageIdAndVersionLink;
            if (idAndVersion == null)
            {
                return false;
            }
            if (prefabsAlreadyLoaded.Contains(idAndVersion))
            {
                return false;
            }
            return true;
        }, linkerToExistingObjects, isRefreshingResourceFromFileSystemChange, 
            parsingDeveloperLeniencyMode, prefabAccessRightsCachePartTwo.AccessCheck, hostProject.m_prefabLibrariesList, serialiserSettings).ToArray();
    }

    /// <summary>
    /// Typed lone-file load; a null result becomes a YYPSerialiserException naming the path.
    /// </summary>
    public static GMResourceOrderFile LoadResourceOrderFile(string path, bool readOnlyFileSystem, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIORedirect = null)
    {
        GMResourceOrderFile? loaded = LoadSingleFile<GMResourceOrderFile>(
            path, 
            readOnlyFileSystem,
            SerialisationCompiledCode.Code.Parse, 
            false, serialiserSettings, fileIORedirect
        );
        if (loaded != null)
        {
            return loaded;
        }
        throw new YYPSerialiserException($"{path}: File is not a resource order file.");
    }

    public static GMOptionsBase LoadOptionsFile(string path, bool readOnlyFileSystem, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIORedirect = null)
    {
        // Loaded as ResourceBase and then pattern-matched, so any result that is not a
        // GMOptionsBase, or a null result, falls through to the throw.
        if (LoadSingleFile<ResourceBase>(
            path,
            readOnlyFileSystem,
            SerialisationCompiledCode.Code.Parse,
            false, serialiserSettings, fileIORedirect) is GMOptionsBase loaded)
        {
            return loaded;
        }
        throw new YYPSerialiserException($"{path}: File is not an options file.");
    }

    public static GMAIChat LoadAIChatFile(string path, bool readOnlyFileSystem, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIORedirect = null)
    {
        // Same shape as LoadResourceOrderFile, but typed to GMAIChat.
        GMAIChat? loaded = LoadSingleFile<GMAIChat>(path, readOnlyFileSystem,
            SerialisationCompiledCode.Code.Parse,
            false, serialiserSettings, fileIORedirect);

        if (loaded != null)
        {
            return loaded;
        }
        throw new YYPSerialiserException($"{path}: File is not an AI chat file.");
    }
        
    public static GMAIChatContent LoadAIChatContentFile(string path, bool readOnlyFileSystem, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIORedirect = null)
    {
        // Same shape again, typed to GMAIChatContent.
        GMAIChatContent? loaded = LoadSingleFile<GMAIChatContent>(path, readOnlyFileSystem,
            SerialisationCompiledCode.Code.Parse,
            false, serialiserSettings, fileIORedirect);
            
        if (loaded != null)
        {
            return loaded;
        }
        throw new YYPSerialiserException($"{path}: File is not an AI chat content file.");
    }

    public static GMShape LoadGMShapeFile(string path, bool readOnlyFileSystem, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIORedirect = null)
    {
        // Same pattern as LoadOptionsFile: any result that is not a GMShape, or a null result, is
        // rejected.
        if (LoadSingleFile<ResourceBase>(
            path,
            readOnlyFileSystem,
            SerialisationCompiledCode.Code.Parse,
            false, serialiserSettings, fileIORedirect) is GMShape loaded)
        {
            return loaded;
        }
        throw new YYPSerialiserException($"{path}: File is not a vector shape file.");
    }

    public static PrefabMetadata LoadPrefabMetadataFile(string prefabJsonPath, bool readOnlyFileSystem, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIORedirect = null)
    {
        // Same shape again, typed to PrefabMetadata.
        PrefabMetadata? loaded = LoadSingleFile<PrefabMetadata>(prefabJsonPath, readOnlyFileSystem,
            SerialisationCompiledCode.Code.Parse,
            false, serialiserSettings, fileIORedirect);
        if (loaded != null)
        {
            return loaded;
        }
        throw new YYPSerialiserException($"{prefabJsonPath}: File is not a Prefab Metadata file.");
    }

    /// <summary>
    /// Loads a single file and returns the object tree from it.
    /// </summary>
    public static TResult LoadSingleFile<TResult>(string filePath, bool readOnlyFileSystem, ParseFileDelegate<TResult> parse, bool parsingDeveloperLeniencyMode, SerialiserSettings serialiserSettings, SerialiserFileIORedirect? fileIOLoadAndSaveFuncs) where TResult : class
    {
        // Start with the standard filesystem read/write functions.
        fileIOLoadAndSaveFuncs ??= GetFileIOFunctions();
        
        // The path provider resolves absolute paths only, so no project folder or prefab search
        // paths are involved.
        SerialiserFileSystemAccessor fileSystemAccessorPartTwo = new SerialiserFileSystemAccessor(SerialiserFilePathProvider.ForAbsolutePathsOnly(fileIOLoadAndSaveFuncs), readOnlyFileSystem, []);
        // The file is identified by its absolute path rather than by a project-relative id.
        var toLoadFileId = SerialiserFileId.OfAbsolutePath(filePath);

        // A fresh InwardLinker is created for each call, so nothing linked is shared between
        // lone-file loads.
        InwardLinker inwardLinker = new InwardLinker();

        lock (sm_singleFileLoadLock)
        {
            // The async load is started and then waited on inside the lock, so the call blocks and
            // lone-file loads never overlap.
            var loadTask = LoadFileAsync(
                toLoadFileId, inwardLinker, parse,
                fileSystemAccessorPartTwo, parsingDeveloperLeniencyMode, serialiserSettings);
            try
            {
                loadTask.Wait();
            }
            catch (AggregateException ae)
            {
                // Task failures arrive wrapped in an AggregateException. They are rethrown as one
                // YYPSerialiserLoadingAggregateException that carries all the inner exceptions.
                throw new YYPSerialiserLoadingAggregateException(ae.InnerExceptions.ToImmutableArray());
            }

            var loadResult = loadTask.Result;
            // A tree that needs no fixes is returned as it is. Otherwise, any outstanding linking
            // actions mean the file refers to other resources, which a lone-file load cannot
            // resolve.
            if (!loadResult.RequiresFixes)
            {
                return loadResult.Tree;
            }
            if (loadResult.LinkingActionsCount > 0)
            {
                throw new YYPSerialiserException($"{filePath}: File unexpectedly contains outward links.");
            }
            throw new YYPSerialiserException($"{filePath}: File has content that cannot be loaded.");
        }
    }

    /// <summary>
    /// Returns whether the tool exited normally, its exit code and its messages, for a single
    /// argument string.
    /// </summary>
    public delegate (bool ExitedNormally, int ExitCode, ImmutableArray<string> Messages) RunProjectToolDelegate(string projectToolArgs);
}

public static class StringJoinExtensions
{
    /// <summary>
    /// Extension form of string.Join so that it can be chained after LINQ calls.
    /// </summary>
    public static string StringJoin(this IEnumerable<string> strings, string separator)
    {
        return string.Join(separator, strings);
    }
}

public static class ImmutableArrayExceptionsExtensions
{
    /// <summary>
    /// Puts one message per line; for example, exceptions with messages "A" and "B" give "A", a
    /// newline, then "B".
    /// </summary>
    public static string ConcatExceptionMessages(this ImmutableArray<Exception> exceptions)
    {
        return exceptions.Select(ex => ex.Message).StringJoin(Environment.NewLine);
    }
}

/// <summary>
/// The protected constructor means only subclasses can be created, such as the success and failure
/// types below.
/// </summary>
public abstract class SerialisationLoadResult
{
    protected SerialisationLoadResult()
    {
    }
}

public class SerialisationLoadSuccess<T> : SerialisationLoadResult
{
    /// <summary>
    /// The loaded object, for example the GMProject passed back by LoadNewProject or
    /// AddPrefabProject.
    /// </summary>
    public readonly T LoadedObject;
    /// <summary>
    /// Taken from the file-system accessor after the load; false when an already-loaded prefab is
    /// returned.
    /// </summary>
    public readonly bool WasVersionChanged;

    public SerialisationLoadSuccess(T loadedObject, bool wasVersionChanged)
    {
        LoadedObject = loadedObject;
        WasVersionChanged = wasVersionChanged;
    }
}

public class SerialisationLoadFailure : SerialisationLoadResult
{
    /// <summary>
    /// Holds the YYP path for new projects and the package id and version for prefab additions.
    /// </summary>
    public readonly string AttemptedPathOrId;
    public readonly Exception Exception;

    public SerialisationLoadFailure(string attemptedPathOrId, Exception exception)
    {
        AttemptedPathOrId = attemptedPathOrId;
        Exception = exception;
    }
}
