/*
 * Rewrites prefab links inside a game's resource files as a swizzle file directs. Each distinct
 * source file is parsed once into a JSON tree. Every change record for that file is matched
 * against the file's prefab links, and the matching link nodes are overwritten in place. The tree
 * is then serialised and handed to the caller's saveFile callback, so the caller decides how the
 * bytes are written.
 */
using GMSCJsonLibrary;
using GMSCJsonTree;
using SolbeTec.Resources.YYPSerialiser.Dynamic;


namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
    public static class SwizzleFileApplicator
    {
        public record Result(string GameFolderRootPath, int ReplacementCount, List<string> errors);

        public static Result Apply(SwizzleFile instructionFile, string gameRootFolderPath, Action<string, byte[]> saveFile)
        {
            List<string> errors = new List<string>();
            
            int replacements = 0;

            // Grouping by source file means each file is read, edited and saved once, however many
            // records target it.
            var distinctSourceFiles = instructionFile.ChangeRecords.Select(cr => cr.SourceFile).Distinct().ToList();

            foreach (string sourceFile in distinctSourceFiles)
            {
            
                string fullPath = Path.Combine(gameRootFolderPath, sourceFile);
                GMNode sourceFileTree = GMSCJsonReader.ParseToDynamicTree(fullPath);

                var links = LinksParser.LinksFromTree(sourceFileTree, true);

                foreach (ChangeRecord cr in instructionFile.ChangeRecords)
                {
                    if (cr.SourceFile != sourceFile) continue;

                    string targetLib = cr.OriginalReference.TargetLib;
                    string relativePath = cr.OriginalReference.RelativePath;
                    string resourceName = cr.OriginalReference.ResourceName;

                    bool found = false;

                    // Only links listed in PrefabLinksInFile are searched. Every link matching all
                    // three fields is rewritten and counted, so one record can add several
                    // replacements.
                    foreach (PrefabLinkRecord plr in links.PrefabLinksInFile)
                    {
                        if (plr.Library == targetLib && plr.RelativePath == relativePath && plr.ResourceName == resourceName)
                        {

                            plr.link
                                .Replace("name", GMString.Of(cr.NewReference.ResourceName))
                                .Replace("path", GMString.Of(cr.NewReference.RelativePath))
                                .Replace("link", GMString.Of(cr.NewReference.TargetLib))
                             ;
                            found = true;
                            replacements++;
                        }
                    }
                    // An unmatched record is reported, not thrown, so the remaining records and
                    // files are still processed.
                    if (!found) errors.Add($"Cannot find any instances of link {targetLib} {relativePath} {resourceName} in {fullPath}");
                }

                byte[] modifiedFile = sourceFileTree.ToUtf8JsonFileImage();
                // Each file is saved even when none of its records matched.
                saveFile.Invoke(fullPath, modifiedFile);
            }

            return new Result(gameRootFolderPath,replacements, errors);
        }
    }
}
