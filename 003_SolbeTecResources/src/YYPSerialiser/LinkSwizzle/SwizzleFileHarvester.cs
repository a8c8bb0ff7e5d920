/*
 * Produces the editable swizzle text for a game. HarvestFiles collects the link records of every
 * file, and each link found in the user's project becomes one line pairing the referring file with
 * the link's reference. A reversed copy of that reference sits in a trailing block comment.
 * GetStyledReportLines can add per-file banners around those lines, using only comment and blank
 * lines that SwizzleFileParser skips.
 */
using SolbeTec.Resources.YYPSerialiser.Dynamic;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
    public static class SwizzleFileHarvester
    {

        public static (SerialiserFileId ReferrerFile,string Line)[] GetSwizzleFileLinesFromGame(string yypPath, SolbeTec.Resources.Prefabs.PrefabCentralPaths prefabCentralPaths)
        {
            var harvestResult = HarvestObjectsAndReferences.HarvestFiles(yypPath, prefabCentralPaths, null, true);

            string reverse(string s)
            {
                return string.Concat(s.Reverse());
            }

            string padBeforeComment(string line, string comment)
            {
                return line.PadRight(150, ' ') + comment;
            }

            IEnumerable<(SerialiserFileId ReferrerFileId,string Line)> generateSwizzleFileLinesWithoutGrouping()
            {
                foreach ((SerialiserFileId referrerFileId, var subfiles) in harvestResult.AllFiles.OrderBy(tuple=>tuple.Item1))
                {
                    // Files outside the user's project are walked past without output.
                    if (referrerFileId.IsUsersProject)
                    {
                        foreach (var subFile in subfiles)
                        
                        {
                            foreach (var link in subFile.LinkRecords.ProjectLinksInFile)
                            {
                                // Project links get "-" as their library, so every line has three
                                // fields.
                                string originalRef = $"- | {link.RelativePath} | {link.ResourceName}";
                                // A line reads { referrer } => ( lib | path | name ), padded to
                                // column 150 and followed by that same reference text reversed in
                                // a block comment. When a user edits the visible part, the comment
                                // still yields the original reference. Lines already longer than
                                // 150 characters get the comment appended directly.
                                yield return ( referrerFileId,padBeforeComment($"{{ {referrerFileId.ResourceRelPath} }} => ( {originalRef} )", $"/* {reverse(originalRef)} */"));
                            }

                            foreach (var link in subFile.LinkRecords.PrefabLinksInFile)
                            {
                                string refLink = $"{(link.Library)} | {link.RelativePath} | {link.ResourceName}";
                                yield return (referrerFileId,padBeforeComment($"{{ {referrerFileId.ResourceRelPath} }} => ( {refLink} )", $"/* {reverse(refLink)} */"));
                            }
                        }
                    }
                }
            }



            // Distinct drops repeated file and line pairs, and sorting orders the result by file
            // id, then by line text.
            return generateSwizzleFileLinesWithoutGrouping().Distinct().OrderBy(x=>x).ToArray();

        }
        

        public static IEnumerable<string> GetStyledReportLines((SerialiserFileId ReferrerFile,string Line)[] swizzleFileLinesAndFileIds, bool includeGroupingBanners)
        {
            if (includeGroupingBanners)
            {
                // Group by ReferrerFile
                var grouped = swizzleFileLinesAndFileIds.OrderBy(x=>x).GroupBy(x => x.ReferrerFile);

                foreach (var group in grouped)
                {
                    // Output banner lines
                    foreach (var banner in GetBanner(group.Key.ResourceRelPath, 100))
                    {
                        yield return banner;
                    }
                    // Blank lines and banner lines starting with "//" are skipped by
                    // SwizzleFileParser, so this styled output can be parsed back.
                    yield return ""; // Line after banner

                    // Output lines in the group
                    foreach (var item in group) yield return item.Line;

                    // Output two blank lines after each group
                    yield return "";  // Line one after group content
                    yield return "";  // Line two after group content
                }
            }
            else
            {
                // Without banners, lines come out in the order given, ungrouped.
                foreach (var item in swizzleFileLinesAndFileIds)
                {
                    yield return item.Line;
                }
            }
        }

        public static IEnumerable<string> GetBanner(string title, int lowLengthLimit)
        {
            // A 20-character title with limit 100 gives 104 dashes, and a 120-character title
            // gives 124.
            int width = Math.Max(title.Length, lowLengthLimit) + 4;
            string border = "// " + new string('-', width);
            yield return border;
            yield return $"//   {title}";
            yield return border;
        }



    }
}
