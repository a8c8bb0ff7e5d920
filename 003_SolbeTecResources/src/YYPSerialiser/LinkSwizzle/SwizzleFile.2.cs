/*
 * Holds the change records of a swizzle file and works out which library version moves need an
 * override merge. The lines come either directly from the caller or harvested from a game by
 * SwizzleFileHarvester, and both routes go through SwizzleFileParser. The records are copied into
 * an array once and read by SwizzleFileApplicator and by GetOverrideMergeNeededRecords.
 */
namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public class SwizzleFile
{
    public readonly ChangeRecord[] ChangeRecords;

    internal SwizzleFile(IEnumerable<ChangeRecord> changeRecords)
    {
        ChangeRecords = changeRecords.ToArray();
    }

    public static SwizzleFile FromFileLines(string[] fileLines, bool removeLinesImplyingNoChange)
    {
        return SwizzleFileParser.ParseSwizzleFile(fileLines, removeLinesImplyingNoChange);
    }

    /// <summary>
    /// Only the line text of each harvested (file, line) pair is kept. Harvested lines carry
    /// matching visible and commented references, so passing true here normally leaves no records.
    /// </summary>
    public static SwizzleFile FromGame(string yypPath, SolbeTec.Resources.Prefabs.PrefabCentralPaths prefabCentralPaths, bool removeLinesImplyingNoChange)
    {
        string[] swizzleFileLines = SwizzleFileHarvester.GetSwizzleFileLinesFromGame(yypPath, prefabCentralPaths).Select(x=>x.Item2).ToArray();
        
        return FromFileLines(swizzleFileLines, removeLinesImplyingNoChange);
    }

    public delegate bool OverrideFileExistsDelegate(string libAndVersion, string relPath);

    /// <summary>
    /// Splits at the last dash so library names may themselves contain dashes: "my-lib-2.1" gives
    /// ("my-lib", "2.1"). The "-" used for project links gives two empty strings, and text with no
    /// dash throws.
    /// </summary>
    public static (string Library, string Version) SplitLibraryAndVersion(string libraryAndVersion)
    {
        int lastDashIndex = libraryAndVersion.LastIndexOf('-');
        
        if (lastDashIndex != -1)
        {
            return (
                Library: libraryAndVersion.Substring(0, lastDashIndex),
                Version: libraryAndVersion.Substring(lastDashIndex + 1)
            );
        }

        throw new Exception($"Invalid library and version syntax: {libraryAndVersion}.  Expected '-' to separate library name and its version. eg: com.dinosoft.dinosaurs-1.0");
    }
    public OverrideMergeNeededRecord[] GetOverrideMergeNeededRecords(OverrideFileExistsDelegate overrideFileExists)
    {
        // Records compare by value, so several change records describing the same library,
        // versions and path collapse into one entry.
        HashSet<OverrideMergeNeededRecord> overrideMergeNeededs = new();

        foreach (ChangeRecord cr in ChangeRecords)
        {
            // A TargetLib without a dash throws here and stops the whole scan.
            var original = SplitLibraryAndVersion(cr.OriginalReference.TargetLib);
            var new_ = SplitLibraryAndVersion(cr.NewReference.TargetLib);

            bool isversionChange = original.Library == new_.Library && original.Version != new_.Version;
            bool isSameRelativePath = cr.OriginalReference.RelativePath == cr.NewReference.RelativePath;
            // Qualifies when the same library moves to another version at an unchanged path, and
            // the callback reports an override for the old library-version but none for the new
            // one. The callback is reached only after the first two checks pass.
            bool okWithOverrideScenario = isversionChange && isSameRelativePath && overrideFileExists(cr.OriginalReference.TargetLib, cr.OriginalReference.RelativePath) && !overrideFileExists(cr.NewReference.TargetLib, cr.NewReference.RelativePath);

            if (isversionChange && isSameRelativePath && okWithOverrideScenario)
            {
                string Library = new_.Library;
                string fromVersion = original.Version;
                string toVersion = new_.Version;
                string RelativePath = cr.NewReference.RelativePath;
                var overrideMerge = new OverrideMergeNeededRecord(Library, fromVersion, toVersion, RelativePath);
                overrideMergeNeededs.Add(overrideMerge);
            }
        }
        
        return overrideMergeNeededs.ToArray();
    }
}
