using System;
using System.Collections.Immutable;
using System.Linq;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources.YYPSerialiser;

/// <summary>Memoizes access violation results, also has a rolling 'known access' list for packages we've already
/// seen.
///
/// If this class' methods are hot then after a (brief) warmup period, the performance difference between this and
/// being denied access is negligible.
/// </summary>
public class PrefabAccessRightsCache
{
    private readonly SerialiserFilePathProvider m_serialiserFilePathProvider;
    public readonly SerialiserFileIORedirect FileIORedirect;
    private SerialiserSettings m_serialiserSettings;
    private readonly bool m_readOnlyFileSystem;

    /// <summary>
    /// Memo sets for referees already judged as allowed or denied; they are immutable and replaced
    /// through ImmutableInterlocked, so concurrent readers never see a half-updated set.
    /// </summary>
    private ImmutableHashSet<SerialiserFileId> m_knownYes = ImmutableHashSet<SerialiserFileId>.Empty;

    private ImmutableHashSet<SerialiserFileId> m_knownDenied = ImmutableHashSet<SerialiserFileId>.Empty;

    /// <summary>This is a rolling store as we parse YYP Files. It doesn't get invalidated while a project is executing.
    /// It is used as the backing data for <see cref="m_knownYes"/></summary>
    private ImmutableDictionary<string, ImmutableArray<string>> m_permissionsStore =
        ImmutableDictionary<string, ImmutableArray<string>>.Empty;

    /// <summary>
    /// If <c>readOnlyFileSystem</c> is true, the assumption is that prefab graphs are immutable after compile time.
    /// </summary>
    public PrefabAccessRightsCache(SerialiserFilePathProvider serialiserFilePathProvider,
        SerialiserSettings serialiserSettings, bool readOnlyFileSystem)
    {
        m_serialiserFilePathProvider = serialiserFilePathProvider;
        m_serialiserSettings = serialiserSettings;
        m_readOnlyFileSystem = readOnlyFileSystem;
        FileIORedirect = serialiserFilePathProvider.FileIORedirect;
    }

    /// <summary>
    /// If prefabs are immutable, <c>PrefabProjectSettingsPath</c> will be relatively immutable. We can use the
    /// prefab access rights to compute the union of all the paths from every prefab containing this path. Since
    /// GameMaker's executable will already validate the prefab graph (because all used prefabs would be exported),
    /// this check is only 'paranoia'.
    ///
    /// Returns an exception if access is denied, or if something bad happened before even having a chance to check it.
    /// </summary>
    public Exception? AccessCheck(SerialiserFileId referrer, SerialiserFileId referee)
    {
        // References inside one package, or to a project YYP, are never checked against exports.
        if (referrer.IsInSameProjectAs(referee))
            return null;
        if (referee.RefersToTheGMProject)
            return null;
        
        // everything after is cross-prefab referencing, as we have settled the scenario above.

        if (referee.PackageIdAndVersionLink == null)
            return new Exception("No syntax exists to allow prefabs to refer to the user's main project?");

        if (m_knownYes.Contains(referee))
            return null;
        if (m_knownDenied.Contains(referee))
            return AccessDenied(referrer, referee);

        if (m_permissionsStore.TryGetValue(referee.PackageIdAndVersionLink, out var exports))
        {
            foreach (string expoort in exports) // by contract, all exports contain a trailing period after the asset name
            {
                // This is a substring test against "/Name." patterns. For example, the export
                // "/spr_a." matches "sprites/spr_a/spr_a.yy", and the trailing period stops it
                // from also matching "spr_ab".
                if (referee.ResourceRelPath.Contains(expoort))
                {
                    AddToMemoizationCache(ref m_knownYes, referee);
                    return null;
                }
            }

            AddToMemoizationCache(ref m_knownDenied, referee);
            return AccessDenied(referrer, referee);
        }

        try
        {
            HarvestRecordPrefabLibraryExportsIdempotent(referee.PackageIdAndVersionLink);
        }
        catch (Exception e)
        {
            return e;
        }

        // This recursion ends after one harvest, because the store then holds this link; if the
        // harvest stores nothing, it would recurse again.
        return AccessCheck(referrer, referee);
    }

    private static PrefabExportViolationException AccessDenied(SerialiserFileId referrer, SerialiserFileId referee)
    {
        return new PrefabExportViolationException(referrer, referee);
    }

    private void AddToMemoizationCache(ref ImmutableHashSet<SerialiserFileId> container, SerialiserFileId id)
    {
        // The update is retried under contention, and adding an id that is already present leaves
        // the set as it is.
        ImmutableInterlocked.Update(ref container,
            current => current.Contains(id) ? current : current.Add(id));
    }

    /// <summary>Low-level helper to grab prefab exports from a prefab graph root</summary>
    private void HarvestRecordPrefabLibraryExportsIdempotent(string packageIdAndVersionLink)
    {
        var pathToFolderAndYYP = m_serialiserFilePathProvider.GetPathToFolderAndYYPForLink(packageIdAndVersionLink);
        var projectFolderPath = pathToFolderAndYYP.ProjectFolderPath;
        var prefabJsonFilePath = FileIORedirect.PathCombine(projectFolderPath, "prefab.json");
        
        var metadata = Service.
            LoadPrefabMetadataFile(prefabJsonFilePath, m_readOnlyFileSystem, m_serialiserSettings, FileIORedirect);

        // Each export name is wrapped as "/" + name + ".", which is the shape AccessCheck relies
        // on when it matches paths.
        var exports = metadata.Exports.Select(ex => "/" + ex.AssetName + ".")
            .ToImmutableArray();

        // The first harvest stored for a link wins, so concurrent harvests cannot replace exports
        // that were already recorded.
        ImmutableInterlocked.Update(ref m_permissionsStore,
            store => store.ContainsKey(packageIdAndVersionLink) ? store : store.Add(packageIdAndVersionLink, exports));
    }
}
