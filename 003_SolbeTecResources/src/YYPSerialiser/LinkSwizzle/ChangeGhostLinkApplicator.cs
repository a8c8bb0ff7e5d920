/*
 * Retargets ghost links in a project folder so that they point at a new package and version. It
 * walks every yy.ghost.origin file under the folder that holds the .yyp, skipping the project's
 * own prefabs folder, and parses each file into a JSON tree. Where the origin record's link string
 * matches the old spec, the link is replaced and the file is written back. The result is a success
 * flag plus the number of files rewritten; the flag is false if any ghost file could not be read.
 */
using GMSCJsonLibrary;
using GMSCJsonTree;
using SolbeTec.Resources.Prefabs;
using System;
using System.Linq;
using System.IO;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public static class ChangeGhostLinkApplicator
{
        public static (bool Success, int Count) ApplyGhostLinkChange(
                string yypPath, string oldPackageMatchSpec, string newPackageIdAndVersion)
        {
                // A spec that parses as a package identifier must equal the link exactly. Any
                // other spec is treated as a bare package id and is matched as a prefix, using
                // leftMatch below.
                bool isVersionGiven = 
                        PackageIdentifierParser.CanParse(oldPackageMatchSpec);

                // The trailing hyphen makes spec "abc" match links such as "abc-…" but not
                // "abcd-…".
                string leftMatch = 
                        isVersionGiven
                                ? ""
                                : oldPackageMatchSpec + "-";
                
                string yypFolderName = 
                        FileIO.FolderName(yypPath);
                
                // Backslashes become forward slashes here and in the filter below, so the
                // comparison works with either separator. The trailing slash keeps a sibling
                // folder such as "prefabsX" from being excluded.
                string localPrefabsFolderPlusSlash = 
                        FileIO
                        .PathCombine(yypFolderName, "prefabs")
                        .Replace('\\', '/')
                        + '/';

                int changeCount = 0;

                bool success = true;
                
                // The Where on the exact file name keeps only files named yy.ghost.origin. OrderBy
                // makes the processing order, and so the order of messages, deterministic.
                foreach (string ghostLinkPath in Directory
                        .EnumerateFiles(yypFolderName, "yy.ghost.origin", SearchOption.AllDirectories)
                        .Where(p => Path.GetFileName(p) == "yy.ghost.origin")
                        .Where(p => !p.Replace('\\', '/').StartsWith(localPrefabsFolderPlusSlash))
                        .OrderBy(x => x))
                {
                        byte[] ghostLinkPathBytes = FileIO.ReadDataFile(ghostLinkPath);
                        
                        // An unreadable file only marks the run as failed; the remaining files are
                        // still processed.
                        if (ghostLinkPathBytes == null)
                        {
                                MessageIO.ShowInfo("Unexpectedly could not read ghost link file to apply changes: " + ghostLinkPath);
                                success = false;
                                continue;
                        }

                        GMNode ghostTree = 
                                GMSCJsonReader.ParseToDynamicTree(
                                        ghostLinkPathBytes, ghostLinkPath);

                        // Files without an origin record, or whose link is not a string, are left
                        // untouched and not counted.
                        if (ghostTree.Record.TryFindValueOf("origin", out var valueNode))
                        {
                                if (valueNode is GMRecord originRecord
                                    && originRecord.TryFindValueOf("link", out var linkValueNode)
                                    && linkValueNode is GMString linkValue
                                    && GhostLinkMatches(linkValue.Value))
                                {
                                        originRecord.Replace("link", GMString.Of(newPackageIdAndVersion));

                                        MessageIO.ShowInfo("    - Saving ghost link change to: " + ghostLinkPath);

                                        byte[] changedGhostLinkPathBytes = 
                                                ghostTree.ToUtf8JsonFileImage();

                                        FileIO.WriteDataFile(ghostLinkPath, changedGhostLinkPathBytes);

                                        changeCount++;
                                }
                        }

                        // This local function captures isVersionGiven and leftMatch from the
                        // enclosing method.
                        bool GhostLinkMatches(string ghostOriginLink)
                        {
                                if (!isVersionGiven)
                                {
                                        return ghostOriginLink.StartsWith(leftMatch);
                                }
                                else
                                {
                                        return ghostOriginLink == oldPackageMatchSpec;
                                }
                        }
                }
                return (success, changeCount);
        }
}
