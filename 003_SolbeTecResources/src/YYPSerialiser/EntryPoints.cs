/*
 * Loads a project, a prefab project or a single added resource from JSON files into a linked
 * resource graph, and parses or serialises standalone order, options, AI chat and prefab metadata
 * files. The three graph loaders all go through LoadFileAndReferences. It uses
 * ConcurrentFileSetLoader to load the starting file and every file reached through link notes that
 * the caller's decision function accepts. It reruns the whole load while the upgrader still
 * rewrites files, and writes the upgraded images to disk. It then applies outward and then inward
 * link actions, files each plain resource under its owning project and finishes every project.
 * Reader errors are rethrown with the file path through WithReaderExceptionHandling.
 */
using SerialisationCompiledCode;
using YYPSerialiser.Prefabs;
using YYPSerialiser.Upgrader;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.Resources.Prefabs;

namespace YYPSerialiser
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using GMSCJsonLibrary;
    using GMSCLibrary;
    using Newtonsoft.Json;
    using SolbeTec.Resources;
    using System.Collections.Immutable;

    /// <summary>
    /// Holds no instance state; each call builds its own cache, prefab lookup and loader, so calls
    /// share only the static ProjectInfo.UsingGMSCSerialiser flag that is set during linking.
    /// </summary>
    public class EntryPoints : ISerialiseGMSC
    {
        /// <summary>
        /// Matches the ResourceBase overload of Code.Parse, so the loaders pass Code.Parse here and
        /// LoadYYFileAsync calls it with a YYFile context.
        /// </summary>
        private delegate void ParseResourceBaseFileDelegate(GMSCDeserialiserBase userContext, byte[] fileImage,
            out GMSCFileParseResult<ResourceBase> result);

        /// <summary>
        /// Worker count handed to ConcurrentFileSetLoader.Load by all three graph loaders.
        /// </summary>
        private const int WorkerConcurrency = 8;

        /// <summary>
        /// Loads every reachable file afresh, because the decision function always returns true.
        /// The linker callback first shows the parsed root to betweenLoadAndLink and then returns
        /// null, so no existing linker is supplied.
        /// </summary>
        public GMProject LoadNewProject(string yypPath, Action<object> betweenLoadAndLink, PrefabCentralPaths prefabCentralPaths)
        {
            string rootFilename = FileIO.GetFileName(yypPath);
            YYFilePathPair yypFile = new YYFilePathPair(new StringAndHash(yypPath), rootFilename);

            GMProject rtn = LoadFileAndReferences(prefabCentralPaths, yypFile, FileIO.ReadDataFile, WorkerConcurrency, Code.Parse, 
                loadAfreshDecisionFunc: (_) => true, getLinkerAfterLoadCompleted: (rootObject) =>
            {
                betweenLoadAndLink(rootObject);
                return null;
            }) as GMProject;
            
            // The "as GMProject" cast yields null in two cases: when the root produced no parse
            // result, and when the root is some other resource type. Both cases end in the
            // exception below.
            if (rtn != null)
                return rtn;

            throw new YYPSerialiserException("File is not a Game Maker project file.");
        }
        
        /// <summary>
        /// Returns the instance already in the host's prefab graph when the path is found there.
        /// Otherwise it loads the prefab while refusing to reload any file that belongs to the host
        /// or to one of its loaded prefabs.
        /// </summary>
        public GMProject AddPrefabProject(GMProject hostProject, string prefabYYPPath, Func<object, Linker> getLinkerAfterLoadCompleted, PrefabCentralPaths prefabCentralPaths)
        {
            string rootFilename = FileIO.GetFileName(prefabYYPPath);
            YYFilePathPair prefabPathPair = new YYFilePathPair(new StringAndHash(prefabYYPPath), rootFilename);

            StringAndHash hostProjectPathTostring = hostProject.pathToYYP;
            
            LoadedPrefab[] hostProjectLoadedPrefabs = GMProjectGraphVisitors.PrefabsTransitivelyNeeded(hostProject).ToArray();
            
            LoadedPrefab[] alreadyLoaded = hostProjectLoadedPrefabs.Where(pp => pp.Project.pathToYYP == prefabPathPair.PathToYYP).ToArray();
            // Exactly one match means the prefab is reused as is. Zero matches means it is loaded.
            // More matches means the transitive prefab list holds the same project path twice.
            switch (alreadyLoaded.Length)
            {
              case 1:
                return alreadyLoaded[0].Project;
              case 0:
                break;
              default:
                throw new Exception("Unexpected repeat in prefabs list");
            }

            // Lists the project paths whose files must not be reloaded: each prefab the host
            // already needs, plus the host itself.
            StringAndHash[] deniedProjectPaths = hostProjectLoadedPrefabs.Select(p => p.Project.pathToYYP).Append(hostProjectPathTostring).ToArray();

            GMProject rtn = LoadFileAndReferences(prefabCentralPaths, prefabPathPair, FileIO.ReadDataFile, WorkerConcurrency,
                parseResource: Code.Parse,
                loadAfreshDecisionFunc: pair => {
                    // Be careful not to reload anything already loaded on the host - it causes multi threading deadlocks as you may end
                    // up with parts of code loading in two threads at once and having clashes in the progress etc.
                    if (deniedProjectPaths.Contains(pair.PathToYYP))
                        return false;
                    return true;
                }, getLinkerAfterLoadCompleted: getLinkerAfterLoadCompleted) as GMProject;
            
            if (rtn != null)
                return rtn;

            throw new YYPSerialiserException("File is not a Game Maker prefab project file.");
        }

        /// <summary>
        /// Parses the supplied JSON image as a resource of the host project and loads only those of
        /// its linked files that lie outside the host and its loaded prefabs. The result is null
        /// when the root produced no parse result.
        /// </summary>
        public ResourceBase LoadAdditionalResource(GMProject hostProject, string resourceRelPath, byte[] resourceJsonFileImage, Func<object, Linker> getLinkerAfterLoadCompleted, PrefabCentralPaths prefabCentralPaths)
        {
            StringAndHash hostProjectPathTostring = hostProject.pathToYYP;
            
            LoadedPrefab[] hostProjectLoadedPrefabs = GMProjectGraphVisitors.PrefabsTransitivelyNeeded(hostProject).ToArray();

            StringAndHash[] deniedProjectPaths = hostProjectLoadedPrefabs.Select(p => p.Project.pathToYYP).Append(hostProjectPathTostring).ToArray();

            YYFilePathPair proposedResourcePathPair = new YYFilePathPair(hostProjectPathTostring, resourceRelPath);
            string pathToProposedFile = proposedResourcePathPair.PathToFile;
            
            // The supplied image replaces the disk read only for the proposed file's full path;
            // every other path is read through FileIO.
            return LoadFileAndReferences(prefabCentralPaths, proposedResourcePathPair, 
                path => path == pathToProposedFile ? resourceJsonFileImage : FileIO.ReadDataFile(path), 
                WorkerConcurrency,
                parseResource: Code.Parse,
                loadAfreshDecisionFunc: (pair) => 
                {
                    // This is checked before the deny list because the proposed file sits under
                    // the host's own project path, which is denied. Without this check, the new
                    // resource itself would be skipped.
                    if (pair.PathToFile == pathToProposedFile)
                        return true;
                    // Be careful not to reload anything already loaded on the host - it causes multithreading deadlocks as you may end up with parts of code loading in two threads at once and have clashes in the progress etc.
                    if (deniedProjectPaths.Contains(pair.PathToYYP))
                        return false;
                    return true;
                }, getLinkerAfterLoadCompleted: getLinkerAfterLoadCompleted);
        }

        public GMResourceOrderFile LoadResourceOrderFile(byte[] fileImage, string pathToReportIfError)
        {
            return WithReaderExceptionHandling(pathToReportIfError, () =>
            {
                // Parsed with a bare GMSCDeserialiserBase rather than a YYFile, so the file has no
                // file-set context to link through; any required fix is treated as an error.
                Code.Parse(new GMSCDeserialiserBase(), fileImage, out GMSCFileParseResult<GMResourceOrderFile> result);
                
                if(result.RequiresFixes)
                    throw new YYPSerialiserException( pathToReportIfError + ": Resource order file unexpectedly requires linking or upgrading.");
                return result.Tree;
            });
        }

        public GMOptionsBase LoadOptionsFile(byte[] fileImage, string pathToReportIfError)
        {
            return WithReaderExceptionHandling(pathToReportIfError, () =>
            {
                // Parsed as a general ResourceBase and then type-tested, so a valid resource of
                // any other kind is rejected with the "not an options file" error.
                Code.Parse(new YYFile(), fileImage, out GMSCFileParseResult<ResourceBase> result);
                
                if (result.Tree is GMOptionsBase rtn)
                {
                    if(result.RequiresFixes)
                        throw new YYPSerialiserException( pathToReportIfError + ": Options file unexpectedly requires linking or upgrading.");
                    return rtn;
                }

                throw new YYPSerialiserException( pathToReportIfError + ": File is not an options file.");
            });
        }

        public GMAIChatContent LoadAIChatContentFile(byte[] fileImage, string pathToReportIfError)
        {
            return WithReaderExceptionHandling(pathToReportIfError, () =>
            {
                Code.Parse(new YYFile(), fileImage, out GMSCFileParseResult<ResourceBase> result);
                
                if(result.Tree is GMAIChatContent aiChatOptions)
                {
                    if(result.RequiresFixes)
                        throw new YYPSerialiserException( pathToReportIfError + ": AI chat file unexpectedly requires linking or upgrading.");
                    return aiChatOptions;
                }

                throw new YYPSerialiserException( pathToReportIfError + ": File is not an AI chat file.");
            });
        }
        
        public PrefabMetadata LoadPrefabMetadataFile(byte[] fileImage, string pathToReportIfError)
        {
            return WithReaderExceptionHandling(pathToReportIfError, () =>
            {
                // A null tree is what separates a non-metadata file from a metadata file here.
                Code.Parse(new YYFile(), fileImage, out GMSCFileParseResult<PrefabMetadata> result);

                PrefabMetadata rtn = result.Tree;
                
                if(rtn != null)
                {
                    if(result.RequiresFixes)
                        throw new YYPSerialiserException( pathToReportIfError + ": Prefab Metadata file unexpectedly requires linking or upgrading.");
                    return rtn;
                }

                throw new YYPSerialiserException( pathToReportIfError + ": File is not a Prefab Metadata file.");
            });
        }

    /// <summary>
    /// The three writers produce UTF-8 JSON images through Code.ToJsonUtf8FileImage, matching the
    /// formats the loaders above read.
    /// </summary>
    public byte[] GetUtf8JsonFileImageForResourceBase(ResourceBase resource)
    
        {
            return Code.ToJsonUtf8FileImage(resource);
        }

        public byte[] GetUtf8JsonFileImageForResourceOrderFile(GMResourceOrderFile gMResourceOrderFile)
        
        {
            return Code.ToJsonUtf8FileImage(gMResourceOrderFile);
        }

        public byte[] GetUtf8JsonFileImageForPrefabMetadata(PrefabMetadata prefabMetaData)
        
        {
            return Code.ToJsonUtf8FileImage(prefabMetaData);
        }

        /// <summary>
        /// The caller's functions decide three things: how images are read, which reached files are
        /// loaded afresh, and which linker is used once the root is parsed. The result is the root
        /// resource, or null when the root produced no parse result.
        /// </summary>
        private static ResourceBase LoadFileAndReferences(PrefabCentralPaths prefabCentralPaths, YYFilePathPair pathToLoad,
            Func<string, byte[]> loadFileImage, int workerConcurrency, 
            ParseResourceBaseFileDelegate parseResource, 
            Func<YYFilePathPair, bool> loadAfreshDecisionFunc, Func<object, Linker> getLinkerAfterLoadCompleted)
        {
            // Maps a full file path to its upgraded image. It lives outside the retry loop, so
            // each later pass reads the upgraded content, and whatever it holds at the end is
            // written back to disk.
            Dictionary<string, byte[]> cacheOfUpgradedFiles = new Dictionary<string, byte[]>();

            // A cached upgraded image takes priority over loadFileImage, so upgrades also override
            // an in-memory image supplied by LoadAdditionalResource.
            byte[] LoadFileWithCachingIfFileHasBeenUpgraded(string filePath)
            {
                byte[] cachedImage;
                return cacheOfUpgradedFiles.TryGetValue(filePath, out cachedImage) 
                    ? cachedImage : loadFileImage(filePath);;
            }
            
            string errorMessageFilterOnFullPath(YYFilePathPair pathPair) => pathPair.PathToFile;

            // Resolves prefab link names to project paths, searching the local prefabs folder of
            // the starting file's project together with the central prefab paths.
            PrefabLookup prefabLookup = new PrefabLookup(ResourceBase.PathToLocalPrefabs(pathToLoad.PathToYYP.String), prefabCentralPaths);
            
            IVersionChangeFunctionLocator locator = UpgradeManager.LocatorSingleton;
            
            ConcurrentFileSetLoader<GMSCFileParseResult<ResourceBase>, YYFilePathPair> result;
            YYFileSet yyFileSetContext;
            
            // Loop until upgrading is complete...
            while (true)
            {
                // Each pass gets a fresh file set so the inward link actions recorded by a
                // discarded pass are never applied. The per-pass local gives the closure below
                // this pass's set.
                yyFileSetContext = new YYFileSet();
                YYFileSet currentFileSetContext = yyFileSetContext;
                
                async Task<GMSCFileParseResult<ResourceBase>> FileLoadFunc(YYFilePathPair pathPair)
                {
                    return await LoadYYFileAsync(currentFileSetContext, pathPair, parseResource, LoadFileWithCachingIfFileHasBeenUpgraded);
                }

                void ResourceFileOutwardLinksVisitorWithPrefabLookup(GMSCFileParseResult<ResourceBase> fileParseResult,
                    Action<YYFilePathPair> actionWithPath) =>
                    ResourceFileOutwardLinksVisitor(prefabLookup, fileParseResult, actionWithPath);
                
                // Load and parse YY files in a different thread, providing the concurrency we want (but don't ask for too many threads)
                // No yields, blocks till complete
                result = ConcurrentFileSetLoader.Load(pathToLoad, workerConcurrency, 
                    loadAfreshDecisionFunc,
                    FileLoadFunc, ResourceFileOutwardLinksVisitorWithPrefabLookup,
                    errorMessageFilterOnFullPath);

                // The loop ends only when a pass upgrades nothing. For example, if pass 1 upgrades
                // 3 files, those 3 images are cached and pass 2 reloads the whole set with them;
                // if pass 2 upgrades none, the loop breaks.
                var upgradeRecords = UpgraderModule.GetFilePathAndImagesOfFilesWithUpgradingApplied(result.ParseResultsOfAllLoadedFiles, locator);
                if (!upgradeRecords.Any())
                    break;

                // We have upgraded, so next run need to use the files that have been loaded upgraded rather than the file on disk
                foreach(var upgradeRecord in upgradeRecords)
                {
                    // Remove-then-add replaces the cached image when a file is upgraded again in a
                    // later pass.
                    if (cacheOfUpgradedFiles.ContainsKey(upgradeRecord.filePath))
                        cacheOfUpgradedFiles.Remove(upgradeRecord.filePath);
                    cacheOfUpgradedFiles.Add(upgradeRecord.filePath, upgradeRecord.updatedFileImage);
                }
            }

            // Runs before the null-root check, so upgraded files are written back even when no
            // root result is returned.
            SaveAnyUpgradedFilesBack(cacheOfUpgradedFiles);

            if (result.InitialFileParseResult == null)
                return null;
            
            // The projects are collected before linking, while every loaded tree is still in its
            // own parse result.
            GMProject[] gmProjects = result.ParseResultsOfAllLoadedFiles.Select(x => x.Item2.Tree).OfType<GMProject>().ToArray();

            // The callback receives the root tree before any link action runs; this is the point
            // where LoadNewProject calls betweenLoadAndLink.
            Linker linker = getLinkerAfterLoadCompleted(result.InitialFileParseResult.Tree);
            ResourceBase rootInstance = result.InitialFileParseResult.Tree;
            
            // Set this before any actions redirect by typename in the linker
            ResourceLinkerForNewAndExtending linkerToUse = new ResourceLinkerForNewAndExtending(result, linker, prefabLookup);
            
            try
            {
                // The flag is raised only for the linking steps, and the finally block lowers it
                // even when one of them throws.
                ProjectInfo.UsingGMSCSerialiser = true;
            
                IEnumerable<(YYFilePathPair, GMSCFileParseResult<ResourceBase>)> allLoadedFiles = result.ParseResultsOfAllLoadedFiles;

                // We'll be moving ResourceBase into projects as we go, so to save searching, do this stuff first, before
                // things start moving around.
                foreach (var pathPairAndParseResult in allLoadedFiles)
                    pathPairAndParseResult.Item2.ApplyOutwardLinkingActions(linkerToUse);

                // Inward link actions run only after every file's outward actions have been
                // applied.
                yyFileSetContext.ApplyInwardLinkActions();

                AddNewFilesExceptTheRootToStorageOnRespectiveProjects(linkerToUse, allLoadedFiles, rootInstance);

                foreach (GMProject project in gmProjects)
                {
                    // Each project copies its order into its inner sort order before
                    // PostDeserialise, once all resources have been filed.
                    project.CopyOrderToInnerSortOrder();
                
                    project.PostDeserialise(project);
                }
            } 
            finally
            {
                ProjectInfo.UsingGMSCSerialiser = false;
            }
            
            return rootInstance;
        }

        /// <summary>
        /// Reads and parses one file inside WithReaderExceptionHandling, so any reader error
        /// carries this file's full path.
        /// </summary>
        private static async Task<GMSCFileParseResult<ResourceBase>> LoadYYFileAsync(
            YYFileSet fileSetContext,
            YYFilePathPair pathPair, 
            ParseResourceBaseFileDelegate parseResourceBaseFromFileImage,
            Func<string, byte[]> loadFileFunction)
        {
            var filePath = pathPair.PathToFile;
            return WithReaderExceptionHandling(filePath, () =>
            {
                // A null image is reported as a failed load for the path; it is not passed to the
                // parser.
                byte[] fileImage = loadFileFunction(filePath);
                
                if(fileImage == null)
                    throw new YYPSerialiserException("Failed to load resource file '" + filePath + "'.");

                // The YYFile context ties the parse to this pass's file set and path pair;
                // ResourceFileOutwardLinksVisitor later reads the path back from it.
                YYFile fileAsUserContext = new YYFile(fileSetContext, pathPair);
            
                parseResourceBaseFromFileImage(fileAsUserContext, fileImage, out GMSCFileParseResult<ResourceBase> result); 

                return result;
            });
        }

        private static void SaveAnyUpgradedFilesBack(IEnumerable<KeyValuePair<string, byte[]>> filesToSave)
        {
            foreach ((string filePath, byte[] updatedFileImage) in filesToSave)
            {
                FileIO.WriteDataFile(filePath, updatedFileImage);
            }
        }
        
        /// <summary>
        /// Queues the target of each outward-link note. A link with no prefab name resolves inside
        /// this file's own project. A prefab link queues the target file in the prefab project and
        /// also that project's yyp file, so the prefab project is loaded too.
        /// </summary>
        private static void ResourceFileOutwardLinksVisitor(PrefabLookup prefabLookup, GMSCFileParseResult<ResourceBase> fileParseResult, Action<YYFilePathPair> actionWithPath)
        {
            // This cast holds for results produced by LoadYYFileAsync, which always parses with a
            // YYFile context.
            YYFilePathPair thisFilePathPair = ((YYFile)fileParseResult.Deserialiser).YYFilePathPair;
            StringAndHash pathToThisProject = thisFilePathPair.PathToYYP;
            List<object> userNotes = fileParseResult.UserNotes;
            
            // Make sure we load all the files we link to
            foreach (var note in userNotes)
            {
                if (!(note is OutwardFileLinkNote outwardFileLinkNote))
                    continue;
                
                var workingLink = outwardFileLinkNote.resourceSymbolicLink;
                if (string.IsNullOrEmpty(workingLink.path))
                    throw new YYPSerialiserException("GMSC LINK: Resource path is empty.");

                if (string.IsNullOrEmpty(workingLink.link))
                {
                    YYFilePathPair target = new YYFilePathPair(pathToThisProject, workingLink.path);
                    actionWithPath(target);
                }
                else
                {
                    StringAndHash pathToPrefabProject = prefabLookup.GetYYPPathForPrefab(workingLink.link);
                    
                    YYFilePathPair pathInPrefab = new YYFilePathPair(pathToPrefabProject, workingLink.path);
                    actionWithPath(pathInPrefab);
                    
                    // The prefab's yyp file name comes from the file-name part of its resolved
                    // project path, and is then paired with that same path.
                    string prefabYYP = FileIO.GetFileName(pathToPrefabProject.String);
                    YYFilePathPair gotoPrefabYYP = new YYFilePathPair(pathToPrefabProject, prefabYYP);
                    actionWithPath(gotoPrefabYYP);
                }
            }
        }

        /// <summary>
        /// Pairs the folder of each loaded file whose tree is a GMProject with that project, and
        /// skips entries of every other type.
        /// </summary>
        static private IEnumerable<ValueTuple<string, GMProject>> GetPathsAndGMProjectsFromLoadedFileSet(
            ConcurrentFileSetLoader<GMSCFileParseResult<ResourceBase>, string> loadedFileSet)
        {
            foreach (var itemTuple in loadedFileSet.ParseResultsOfAllLoadedFiles)
            {
                string pathToHost = itemTuple.Item1;
                if (!(itemTuple.Item2.Tree is GMProject 
                        gmProject))
                    continue;
                
                string prefabPath = FileIO.FolderName(pathToHost);
                yield return (prefabPath, gmProject);
            }
        }

        /// <summary>
        /// Files each newly loaded resource under the project that matches its own project path.
        /// Projects and the root are skipped; a false return from AddResourceToStorage raises an
        /// exception.
        /// </summary>
        private static void AddNewFilesExceptTheRootToStorageOnRespectiveProjects(Linker linker, IEnumerable<ValueTuple<YYFilePathPair, GMSCFileParseResult<ResourceBase>>> parseResultsOfNewFiles, ResourceBase rootInstance)
        {
            foreach (var itemTuple in parseResultsOfNewFiles)
            {
                var pathPair = itemTuple.Item1;

                var newInstance = itemTuple.Item2.Tree;
                if (newInstance is GMProject)
                    continue;

                // The root is compared by reference; it is returned to the caller rather than
                // filed here.
                if (newInstance == rootInstance)
                    continue;

                if (!linker.GetGMProjectByPathToYYP(pathPair.PathToYYP).AddResourceToStorage(newInstance, false))
                    throw new YYPSerialiserShouldNeverHappenException($"Failed to add resource '{pathPair.PathToFile}' to storage on project '{pathPair.PathToYYP}'.");
            }
        }


        public PackageIdAndVersion LoadPackageIdAndVersionFrom(string pathToYYP)
        {
            return PrefabInfoMetaData.LoadFrom(pathToYYP);
        }
        
        /// <summary>
        /// Only GMSCJsonReaderException is rewrapped; any other exception passes through unchanged.
        /// For example, a message "(12:5): bad token" on file a.yy becomes "a.yy(12:5): bad token",
        /// while "bad token" becomes "a.yy: bad token".
        /// </summary>
        private static T WithReaderExceptionHandling<T>(string pathToFileBeingProcessed, Func<T> f)
        {
            try
            {
                return f();
            }
            catch (GMSCJsonReaderException e)
            {
                // The message is worked up into a UI message in the format filepath(line:col): message.
                // When the reader message has no leading (line:col) position, a ": " separator is added instead.
                string messageFormatFixup = e.Message.StartsWith("(") ? "" : ": ";
                throw new YYPSerialiserException($"{pathToFileBeingProcessed}{messageFormatFixup}{e.Message}", e);
            }
        }
    }
    
    /// <summary>
    /// The reader exception is kept in a field rather than passed to the base as InnerException;
    /// the third constructor carries it over when the message is replaced.
    /// </summary>
    [Serializable]
    public class YYPSerialiserException : Exception
    {
        // ReSharper disable once MemberCanBePrivate.Global
        public readonly GMSCJsonReaderException ReaderException;

        public YYPSerialiserException(string message) 
            : base(message) {}
        
        public YYPSerialiserException(string message, GMSCJsonReaderException readerException) 
            : base(message)
        {
            ReaderException = readerException;
        }
        
        public YYPSerialiserException(string newMessage, YYPSerialiserException oldException) 
            : base(newMessage)
        {
            ReaderException = oldException.ReaderException;
        }
    }
    
    [Serializable]
    public class YYPSerialiserShouldNeverHappenException : Exception 
    {
        public YYPSerialiserShouldNeverHappenException(string message)
            : base(message) {}
    }
    
    [Serializable]
    public class YYPUpgradeException : Exception 
    {
        public YYPUpgradeException(string message)
            : base(message) {}
    }
}
