using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Data;
using GMSCJsonLibrary;
using GMSharedCoding;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.YYPSerialiser.Linker;
using SolbeTec.Resources.YYPSerialiser.NoteTaking;
using static SolbeTec.Resources.YYPSerialiser.Linker.BasicGmResourceResolver;

namespace SolbeTec.Resources.YYPSerialiser.Loader;
/// <summary>
/// AddToStorageOnProject false keeps that root's loaded resource out of its project's storage list;
/// other newly loaded files are still added.
/// </summary>
public readonly record struct LoadRoot(SerialiserFileId SerialiserFileId, bool AddToStorageOnProject);
public static class ResourceBaseLoader
{
	/// <summary>
	/// Returns an empty array when there are no roots or when the first root was not freshly
	/// loaded. Any load or linking failure throws as an aggregate, unless every load failure is a
	/// missing-file skip and ChooseExceptionOverNull is set.
	/// </summary>
	internal static (SerialiserFileId, ResourceBase)[] LoadFilesAndReferences(
		LoadRoot[] rootsToLoad,
		SerialiserFileSystemAccessor fileSystemAccessor,
		int workerConcurrency,
		GenericTypeLoader.ParseFileDelegate<ResourceBase> parseResource,
		Func<SerialiserFileId, bool> loadAfreshDecisionFunc,
		LinkerBase linkerThatKnowsAboutExistingThings,
		bool isRefreshingResourceFromFileSystemChange,
		bool parsingDeveloperLeniencyMode,
		AccessCheckDelegate<SerialiserFileId> isAccessAllowed,
		PrefabLibrariesList prefabLibrariesList,
		SerialiserSettings serialiserSettings
	) {

		// With no roots there is nothing to index, and initialFilesToLoad[0] below would throw.
		if (!rootsToLoad.Any())
		{
			return [];
		}

		// Common items
		SerialiserFilePathProvider pathProvider = fileSystemAccessor.PathProvider;

		// New files loading infrastructure
		InwardLinker inwardLinker = new();

		SerialiserFileId[] initialFilesToLoad = rootsToLoad.Select(r => r.SerialiserFileId).ToArray();

		// The library doesn't know about all the projects to load at start, the loader will call back
		// into this code whenever it sees a successfully loaded referenced set of resources,
		// indicating that it is a project, by looking at whether its type is a GMProject or not.

		// This allows us to re-use that project loading code which
		// adds serialised project files into the project/package folders in both
		// Workspace and Project description object hierarchies.
		// This means the project needs to be constructed before we use it.
		async Task<GMSCFileParseResult<ResourceBase>> LoadFileDelegate(SerialiserFileId fileId)
		{
			// Runs for every file the set loader picks up, before that file is parsed.
			LookForOrphanedGhostFile(fileId);

			return await GenericTypeLoader.LoadFileAsync(fileId,
				inwardLinker,
				parseResource,
				fileSystemAccessor,
				parsingDeveloperLeniencyMode,
				serialiserSettings);
		}

		void LookForOrphanedGhostFile(SerialiserFileId fileId)
		{
			string resourceRelPath = fileId.ResourceRelPath;

			// Only .yy resource files can have a ghost origin file beside them.
			if (!resourceRelPath.EndsWith(".yy"))
				return;

			// As we delete the .ghost.origin file once parsed, its probably fine to say that if the
			// ghost.origin file is just sitting there, its back went missing.

			string ghostFilePath = FileIO.ResourceReferencePath(
				FileIO.PathCombine(
				FileIO.FolderName(resourceRelPath), "yy.ghost.origin"));

			SerialiserFileId ghostFileId =
				SerialiserFileId.PackageAndRelPath(fileId.PackageIdAndVersionLink, ghostFilePath);

			// A null image means no ghost file exists, which is the normal case.
			byte[]? ghostFileImage = fileSystemAccessor.loadFileFunction(ghostFileId);

			if (ghostFileImage is not null)
			{
				GhostLinkFile ghostLinkFile = GhostLinkFile.TryLoadFromFileImage(ghostFileImage, fileId.PackageIdAndVersionLinkMessage);

				// We have an rel path to a deleted yyp (because its a record). But we can check to see if that
				// is because the yyp is missing, or because this resource is still referenced in a packaged project.

				fileSystemAccessor.PathProvider.GetPathToFolderAndYYPForLink(ghostLinkFile.BackLinkSerialiserFileId.PackageIdAndVersionLink);
			}
		}

		// The visitor feeds each parsed file's outward links back in, so referenced files and
		// their projects join the same load set.
		LoadedFileSet<GMSCFileParseResult<ResourceBase>, SerialiserFileId> loadedFileSet =
			ConcurrentFileSetLoader.Load(
				initialFilesToLoad,
				workerConcurrency,
				loadAfreshDecisionFunc,
				LoadFileDelegate,
				(fileParseResult, actionWithPath) => ResourceFileOutwardLinksVisitor(pathProvider, fileParseResult, actionWithPath),
				isAccessAllowed,
				fileId => pathProvider.GetFileSystemPathFor(fileId)
				);

		if (loadedFileSet.Exceptions.Any())
		{
			// Missing-file skips are tolerated only when ChooseExceptionOverNull is set; any other
			// exception type always aborts the whole load.
			if (serialiserSettings.ChooseExceptionOverNull is null ||
				!loadedFileSet.Exceptions.All(ex => ex is LinkerMissingFileSkipException))
			{
				throw new YYPSerialiserLoadingAggregateException(loadedFileSet.Exceptions.ToImmutableArray());
			}

			// And here we deliberately ignore and continue.

			// If we have only those types of exception, then we can continue, it just means that the missing
			// resources will have become nulls. The problem with doing any filtering now is that the returned
			// set becomes the linking index used by the wider client, so that is no good.
		}

		// The first root decides whether anything new is returned; later roots do not.
		var result = loadedFileSet.GetObjectForFile(initialFilesToLoad[0]);

		if (result is null)
		{
			// All inputs were pre-existing, so we haven't loaded the resource we normally want to return.
			// We don't want to believe the return is a new loaded version, and put all its resources
			// into the client.
			return [];
		}

		GMProject[] loadedProjects = loadedFileSet.Successes.Select(kv => kv.Value.Tree).OfType<GMProject>().ToArray();

		(SerialiserFileId, ResourceBase)[] filesAndResourcesToReturn =
			loadedFileSet.GetAllObjects(initialFilesToLoad)
				.Select(tuple => (tuple.Item1, tuple.Item2.Tree))
				.ToArray();

		// Updating this linker is the step which makes the non-stored linked resources accessible from
		// linkerThatKnowsAboutExistingThings, so that the newly loaded files can resolve links to existing linked files.

		ResourceLinkerForNewAndExtending linkerWithKnowledgeOfNewFilesAndExistingFiles =
			new(loadedFileSet,
				linkerThatKnowsAboutExistingThings,
				pathProvider,
				serialiserSettings.ChooseExceptionOverNull
				);

		// This sequence is enumerated several times below (linking, storage, dirty clearing), so
		// each pass walks the same successes.
		IEnumerable<(SerialiserFileId, GMSCFileParseResult<ResourceBase>)> parseResultsOfNewFiles = loadedFileSet.ParseResultsOfAllSuccesses;

		List<YYPSerialiserPositionedError> outwardLinkingErrorAccumulator = [];
		foreach (var (fileId, parseResult) in parseResultsOfNewFiles)
		{
			// Read once per file and used only when a link action throws.
			string filePath = ((YYFile)parseResult.Deserialiser).FilePath;
			
			byte[]? fileImage = null;

			foreach (DeferredLinkAction action in parseResult.OutwardLinkingActions)
			{
				try
				{
					// Runs the action with the linkerWithKnowledgeOfNewFiles as the only argument.
					// This is the step that links actual resource items to other resources.

					// At this point, all files are successfully loaded, the rest of the problems must be
					// problems with links being unresolvable.

					action.LinkAction(linkerWithKnowledgeOfNewFilesAndExistingFiles);
				}
				catch (Exception ex)
				{
					// The file image is loaded at most once per file, and only when an error needs
					// its line and column.
					fileImage ??= fileSystemAccessor.loadFileFunction(fileId)!;

					(uint column, uint line) = DocumentOperations.OffsetToColumnAndLine(fileImage, action.ParseIndex);

					outwardLinkingErrorAccumulator.Add(new YYPSerialiserPositionedError(filePath, column, line, ex));
				}
			}
		}

		// All link errors across all files are gathered first, so one exception reports every
		// unresolved link.
		if (outwardLinkingErrorAccumulator.Any())
		{
			throw new YYPSerialiserLinkingAggregateException(outwardLinkingErrorAccumulator);
		}

		// Updates the internal inward linking mechanisms based on the knowledge of the new file set.

		ResourceBase root = result.Tree;

		// Passing the root only on a file-system refresh lets the inward linker treat it as a
		// replacement of an existing tree.
		ResourceBase? incomingTreeRoot = isRefreshingResourceFromFileSystemChange
			? root : null;

		inwardLinker.ApplyInwardLinkActions(incomingTreeRoot);

		// Must follow linking so the linker can map each file's package link to an already loaded
		// project.
		AddNewFilesExceptTheRootToStorageOnRespectiveProjects(linkerWithKnowledgeOfNewFilesAndExistingFiles, parseResultsOfNewFiles, rootsToLoad);

		foreach (GMProject loadedProject in loadedProjects)
		{
			// The previous loading state is restored in finally, so a project already loading
			// stays loading after an exception.
			bool wasLoading = loadedProject.isLoading;
			try
			{
				loadedProject.SerialiserAccess_SetLoadingState(true);

				// Sort order is copied before PostDeserialise, which runs with the project still
				// flagged as loading.
				loadedProject.CopyOrderToInnerSortOrder();

				// If there is a linked-in prefab library published, we load its metadata at this point.
				loadedProject.LoadPrefabMetadataIfPresent(serialiserSettings, fileSystemAccessor.ReadOnlyFileSystem);

				loadedProject.PostDeserialise(loadedProject);

				prefabLibrariesList.EnsureAdded(loadedProject);
			}
			finally
			{
				loadedProject.SerialiserAccess_SetLoadingState(wasLoading);
			}
		}

		// Runs last, so changes made during linking, storage and PostDeserialise do not leave
		// resources marked dirty.
		ClearDirtyFlagsOnDeltaFileSet(parseResultsOfNewFiles);

		return filesAndResourcesToReturn;
	}

	static void ResourceFileOutwardLinksVisitor(
		SerialiserFilePathProvider pathProvider,
		GMSCFileParseResult<ResourceBase> fileParseResult,
		Action<SerialiserFileId> actionWithPath)
	{
		SerialiserFileId fileId = ((YYFile)fileParseResult.Deserialiser).FileId;

		// There is an order of construction problem. OutwardFileLinkNote allow us to say that
		// we will need to call a function with a resource by index.

		// In order to use the ConcurrentFileSetLoader to ascend links to referenced packages,
		// we need to know about these requirements and their file id,
		// so that we can load the other project (we could be loading a project which is a dependency)
		// before we think about loading the project for our referencing resource.

		// Note - Package linking only works at the folder level, if we want to
		// reference the YY directly as a prefab we would create a prefab library
		// and reference that instead, which contains a single reference to the prefab library item.

		foreach (var notes in fileParseResult.UserNotes)
		{
			// Only outward file link notes produce further files to load; other notes are ignored
			// here.
			if (notes is not OutwardFileLinkNote linkNote)
				continue;

			ResourceSymbolicLink rsl = linkNote.resourceSymbolicLink;

			if (string.IsNullOrEmpty(rsl.path))
			{
				throw new YYPLinkerException($"Resource path is empty.");
			}

			// An empty link resolves the path inside the referencing file's own package.
			if (string.IsNullOrEmpty(rsl.link))
			{
				// Null link means relative to current project location.

				SerialiserFileId newFileId = SerialiserFileId.PackageAndRelPath(
					fileId.PackageIdAndVersionLink,
					rsl.path);

				actionWithPath(newFileId);

				continue;
			}

			// Otherwise there is a definite external project reference.

			// First we need to load the resource itself.

			SerialiserFileId dependantFileId = SerialiserFileId.PackageAndRelPath(
				rsl.link,
				rsl.path);

			actionWithPath(dependantFileId);

			// Then THAT PROJECT also needs to be loaded, so we add the project YYP explicitly.

			// There is no loading function that looks at a package/project reference without loading its resources.

			try
			{
				// Failure to locate the linked project's yyp is swallowed, so the resource file
				// itself is still loaded.
				PathToFolderAndYYP prefabLibraryPath = pathProvider.GetPathToFolderAndYYPForLink(rsl.link);

				SerialiserFileId prefabYypFileId = SerialiserFileId.PackageAndRelPath(
					rsl.link,
					prefabLibraryPath.YYPFileName);

				actionWithPath(prefabYypFileId);
			}
			catch (Exception)
			{
				// OK so this is not a disaster because we can parse the file ok, GetPathToFolderAndYYPForLink is throwing,
				// so we should just let the loading of the references continue at the next item after our catch,
				// instead of cancelling the parsing process with an exception.
			}
		}
	}

	/// <summary>
	/// Unlike the initial path list to load the folder on disk, we know for sure we don't need to walk references
	/// from these new nodes to others, we have already done that by walking references in the initial load.
	/// </summary>
	static void AddNewFilesExceptTheRootToStorageOnRespectiveProjects(
		LinkerBase linker,
		IEnumerable<(SerialiserFileId, GMSCFileParseResult<ResourceBase>)> parseResultsOfNewFiles,
		LoadRoot[] loadRoots)
	{
		// Linear scan over the roots: a file is excluded only if it matches a root whose
		// AddToStorageOnProject is false.
		bool shouldAddToStorage(SerialiserFileId fileId)
		{
			for (int i = 0; i < loadRoots.Length; i++)
			{
				if (!loadRoots[i].AddToStorageOnProject)
				{
					// Could be a linear scan that may be as quick/quicker than a HashSet union set look-up
					if (loadRoots[i].SerialiserFileId == fileId)
						return false;
				}
			}

			return true;
		};

		foreach ((SerialiserFileId fileId, GMSCFileParseResult<ResourceBase> parseResult) in parseResultsOfNewFiles)
		{
			ResourceBase resourceBase = parseResult.Tree;

			// The file with the parseResult.result being a GMProject is actually the refresh of the project yyp,
			// and we don't want to try to add it to a storage list.

			if (resourceBase is not GMProject && shouldAddToStorage(fileId))
			{
				GMProject project = linker.GetGMProjectByPackageIdAndVersionLink(fileId.PackageIdAndVersionLink);
				
				bool wasLoading = project.isLoading;
				try
				{
					project.SerialiserAccess_SetLoadingState(true);

					// Storage is filled while loading, so post-checks are skipped and deferred to
					// the project's PostDeserialise.
					if (!project.AddResourceToStorage(resourceBase, doPostChecks: false, isLoading: true))
					{
						throw new ShouldNeverHappenException(
							$"Failed to add resource '{fileId.ResourceRelPath}' to storage on {fileId.PackageIdAndVersionLinkMessage}.");
					}
				}
				finally
				{
					project.SerialiserAccess_SetLoadingState(wasLoading);
				}
			}
		}
	}

	/// <summary>
	/// We can't make use of the dirty flag for any of the things recently loaded (needing
	/// an unsave-able save to the serialiser). This is because during loading the post-deserialiser calls
	/// tract a whole lot of changes outside of the concept of what has really changed in memory since the state on disk.
	/// </summary>
	static void ClearDirtyFlagsOnDeltaFileSet(IEnumerable<(SerialiserFileId, GMSCFileParseResult<ResourceBase>)> parseResultsOfNewFiles)
	{
		// Every newly loaded tree is cleared, including project trees.
		foreach ((_, GMSCFileParseResult<ResourceBase> parseResult) in parseResultsOfNewFiles)
		{
			parseResult.Tree.ClearDirty();
		}
	}
}
