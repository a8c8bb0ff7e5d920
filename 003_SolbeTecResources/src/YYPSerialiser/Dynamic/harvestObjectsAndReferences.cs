/*
 * Loads a project's YYP and its verified options files as roots, then follows links outward
 * through a concurrent file-set loader until no new files are reached. Each file id is mapped by a
 * caller-supplied delegate into one or more result/tree pairs; the links parsed from each tree are
 * turned by scanForReferences into further file ids to load. The convenience overloads build the
 * path provider from the YYP path, the central prefab paths and a "prefabs" folder beside the YYP.
 * Any loader exceptions are gathered and thrown together once loading ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using static System.IO.Path;

namespace SolbeTec.Resources.YYPSerialiser.Dynamic;

/// <summary>
/// The only functionality here is the ability to take a string file path and return all files reachable, with concurrency (which is important).
/// Intended for fast harvesting of assets/references within a project, and nothing else. Likely transient so it's free to release new versions
/// without worrying about backwards compatibility.
/// </summary>
public static class HarvestObjectsAndReferences
{
    /// <summary>
    /// Returns an array because one file id can yield several trees, each of which becomes its own
    /// harvested entry.
    /// </summary>
    public delegate (TUserFileResult result, GMNode tree)[]
        MapFileToJsonAndObject<TUserFileResult>(SerialiserFileId path);

    public class HarvestFilesResult<TUserFileResult>
    {
        /// <summary>
        /// Counts parsed trees rather than file ids, since it is incremented once per returned
        /// tuple.
        /// </summary>
        public readonly int TotalFilesScanned;

        public readonly IEnumerable<(SerialiserFileId FileId, HarvestedYYFile<TUserFileResult>[] ParseResult)>
            AllFiles;

        public readonly
            ImmutableDictionary<SerialiserFileId, HarvestedYYFile<TUserFileResult>[]> FilesDictionary;

        public HarvestFilesResult(
            int totalFilesScanned,
            LoadedFileSet<HarvestedYYFile<TUserFileResult>[], SerialiserFileId> loadedFileSet)
        {
            TotalFilesScanned = totalFilesScanned;
            AllFiles = loadedFileSet.ParseResultsOfAllLoadedFiles;
            FilesDictionary = loadedFileSet.DictionaryOfParseResults;
        }
    }

    /// <summary>
    /// Worker count passed to the loader by the overload that takes central prefab paths.
    /// </summary>
    private const int WorkerConcurrency = 8;

    public static HarvestFilesResult<string> HarvestFiles(
        string yypPath,
        PrefabCentralPaths prefabCentralPaths,
        TypeVersionList projectToolTargetVersions,
        bool includeYYPLinks)
    {
        // The predicate accepts everything, so every reachable file is parsed.
        return HarvestFilesByCriteria(yypPath, prefabCentralPaths, projectToolTargetVersions,
        (fileId, path) => true,
         includeYYPLinks);
    }

    public static HarvestFilesResult<string> HarvestFilesByCriteria(
        string yypPath,
        PrefabCentralPaths prefabCentralPaths,
        TypeVersionList projectToolTargetVersions,
        Func<SerialiserFileId, string, bool> shouldScanFile,
        bool includeYYPLinks)
    {
        // The project-local prefab folder sits beside the YYP; for "C:/game/game.yyp" this yields
        // "C:/game/prefabs".
        var prefabProjectDirPath = FileIO.PathCombine(GetDirectoryName(yypPath), "prefabs");

        var prefabSearchPaths = new PrefabSearchPaths(prefabCentralPaths, prefabProjectDirPath);

        var pathProvider =
            new SerialiserFilePathProvider(PathToFolderAndYYP.From(yypPath), prefabSearchPaths, Service.GetFileIOFunctions());


        return HarvestFiles<string>(
            yypPath,
            pathProvider,
            fileId =>
            {
                var path = pathProvider.GetFileSystemPathFor(fileId);
                // A skipped file gets an empty record, so it contributes no links and nothing
                // beyond it is followed through it, but its path is still returned as the result.
                var tree = shouldScanFile.Invoke(fileId, path)
                    ? GMSCJsonReader.ParseToDynamicTree(path)
                    : GMRecord.From(Array.Empty<GMRecord.Field>());

                // Exactly one result per file, holding the file's filesystem path.
                return
                [
                    (path, tree)
                ];
            },
            8,
            projectToolTargetVersions,
           includeYYPLinks
        );
    }

    public static HarvestFilesResult<TUserFileResult> HarvestFiles<TUserFileResult>(
        string yypPath,
        PrefabCentralPaths prefabCentralPaths,
        MapFileToJsonAndObject<TUserFileResult> mapFileToJsonAndObject,
        TypeVersionList projectToolTargetVersions,
        bool includeYYPLinks
    )
    {
        var prefabProjectDirPath = FileIO.PathCombine(GetDirectoryName(yypPath), "prefabs");

        var prefabSearchPaths = new PrefabSearchPaths(prefabCentralPaths, prefabProjectDirPath);

        var pathProvider =
            new SerialiserFilePathProvider(PathToFolderAndYYP.From(yypPath), prefabSearchPaths, Service.GetFileIOFunctions());

        return HarvestFiles(
            yypPath,
            pathProvider,
            mapFileToJsonAndObject,
            WorkerConcurrency,
            projectToolTargetVersions,
            includeYYPLinks
        );
    }


    /// <summary>
    /// Loads the project YYP, its verified options files and every file reachable through their links
    /// Note that this produces multiple trees in the case of multiple results in the set file
    /// </summary> 
    public static HarvestFilesResult<TUserFileResult> HarvestFiles<TUserFileResult>(
        string yypPath,
        SerialiserFilePathProvider pathProvider,
        MapFileToJsonAndObject<TUserFileResult> mapFileToJsonAndObject,
        int workerConcurrency,
        TypeVersionList projectToolTargetVersions,
        bool includeYYPLinks
    )
    {
        // The project root is the YYP's directory, used to locate the verified options files.
        var rootPath = GetDirectoryName(yypPath);
        var projectYypRelPath = SerialiserFileId.ForUserProjectYYP(yypPath);
        var totalFilesScanned = 0;


        //Load all the verified options files, and never test them for file existence
        SerialiserFileId[] optionsVerifiedPaths = GMProject.GetVerifiedOptionsRelPaths((rootPath), projectToolTargetVersions)
            .Select((optionRelPath) =>
            {
                return SerialiserFileId.RelPathInUsersGame(optionRelPath);
            }).ToArray();



        // The mapping runs synchronously, so its output is wrapped in an already-completed task
        // for the loader.
        ConcurrentFileSetLoader<HarvestedYYFile<TUserFileResult>[], SerialiserFileId>.FileLoadFuncDelegate loadResourceFileTreeAndLinks =
            fileId =>
            {
                return Task.FromResult(
                   mapFileToJsonAndObject(fileId).Select(tuple =>
                   {
                       // Interlocked is needed because this lambda runs on several loader workers
                       // at once.
                       Interlocked.Increment(ref totalFilesScanned);
                       var (yy, tree) = tuple;
                       // includeYYPLinks decides whether links matched only under that option are
                       // followed.
                       var wipFilelinks = LinksParser.LinksFromTree(tree, includeYYPLinks);


                       // The caller's result is kept alongside the parsed links; the tree itself
                       // is not stored.
                       return new HarvestedYYFile<TUserFileResult>(fileId, wipFilelinks, yy);
                   }).ToImmutableArray().ToArray());
            };

        // scanForReferences is a local function declared below; it can be passed here because
        // local functions are usable throughout their enclosing method.
        var loadedFileSet =
            ConcurrentFileSetLoader.Load<HarvestedYYFile<TUserFileResult>[], SerialiserFileId>(
                //Root files
                [projectYypRelPath, .. optionsVerifiedPaths],
                workerConcurrency,
            _ => true,

                loadResourceFileTreeAndLinks,
                scanForReferences,
                (_, _) => null,
                //UI reporting of file path
                (fileId) => pathProvider.GetFileSystemPathFor(fileId));

        // Turns one file's harvested entries into outward file ids; the loader supplies
        // includeOutwardLink to enqueue them.
        void scanForReferences(HarvestedYYFile<TUserFileResult>[] subListOfFiles,
        Action<SerialiserFileId> includeOutwardLink)
        {
            foreach (var file in subListOfFiles)
            {
                foreach (var projectLink in file.LinkRecords.ProjectLinksInFile)
                {
                    // Project links are resolved inside the same package as the file that contains
                    // them, so links within a prefab stay in that prefab.
                    includeOutwardLink(
                        SerialiserFileId.PackageAndRelPath(file.FileId.PackageIdAndVersionLink,
                            projectLink.RelativePath));
                }

                foreach (var prefabLink in file.LinkRecords.PrefabLinksInFile)
                {
                    // Prefab links name their own library, so the target is resolved in that
                    // library rather than in the linking file's package.
                    includeOutwardLink(
                        SerialiserFileId.PackageAndRelPath(prefabLink.Library, prefabLink.RelativePath));

                    //Masks plus extra that are usually adjacent to prefab YYPs (included for cache-busting / file count completeness)
                    includeOutwardLink(SerialiserFileId.ForPrefabProjectYYP(prefabLink.Library));
                    includeOutwardLink(SerialiserFileId.ForPrefabProjectPrefabJsonFile(prefabLink.Library));
                }
            }
        }

        // Errors are raised only after the whole set is loaded, and no partial result is returned
        // when any file failed.
        if (loadedFileSet.Exceptions.Any())
        {
            throw new YYPSerialiserLoadingAggregateException(loadedFileSet.Exceptions.ToImmutableArray());
        }

        // totalFilesScanned is read after Load returns, once the workers have updated it.
        return new HarvestFilesResult<TUserFileResult>(totalFilesScanned, loadedFileSet);
    }

    /// <summary>
    /// May actually be a YIP linear-indexed file with many outputs due to repeated Package sources (prefabs)
    /// </summary>
    public class HarvestedYYFileBase
    {
        /// <summary>
        /// Identifies which file, within which package, this entry came from.
        /// </summary>
        public readonly SerialiserFileId FileId;
        public readonly LinkRecords LinkRecords;


        public HarvestedYYFileBase(SerialiserFileId fileId, LinkRecords linkRecords)
        {
            FileId = fileId;
            LinkRecords = linkRecords;
        }
    }

    /// <summary>
    /// Adds the caller-defined per-tree result to the file id and its links.
    /// </summary>
    public class HarvestedYYFile<T> : HarvestedYYFileBase
    {
        public readonly T UserDefinedFileResult;

        public HarvestedYYFile(SerialiserFileId fileId, LinkRecords outwardLinkRecords,
            T userDefinedFileResult) : base(fileId, outwardLinkRecords)
        {
            UserDefinedFileResult = userDefinedFileResult;
        }
    }
}
