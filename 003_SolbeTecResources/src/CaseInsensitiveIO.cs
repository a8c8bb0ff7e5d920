using System;
using System.Linq;
namespace SolbeTec.Resources
{
    /// <summary>
    /// Understands Pascal style file naming.
    ///
    /// Pascal file name rules;
    ///     - A directory entry name is either a file or a directory.
    ///     - A directory entry (file or directory) may exist within a directory or at top-level.
    ///     - A directory entry name is case insensitive.
    ///         - Eg. For the path `A/B/C`, A, B and C case insensitive match 'A', 'a', 'B', 'b', 'C' or 'c'
    ///     - A path `A/B` requires the directory entry 'A' be a directory.
    ///         - See underlying FindEntry algorithm for limitations applied when autoMatchCase=false.
    /// </summary>
    public sealed class CaseInsensitiveIO
    {
        /// <summary>
        /// All entry existence checks and directory listings go through this adapter, so tests can
        /// substitute a fake file system.
        /// </summary>
        private readonly ISystemIO systemIOAdapter;

        public CaseInsensitiveIO(ISystemIO systemIOAdapter)
        {
            this.systemIOAdapter = systemIOAdapter;
        }

        /// <summary>
        /// Finds the platform native file using 'Pascal' rules
        /// </summary>
        /// <param name="pathName">The path to match, windows path separators are converted to * nix format before matching.</param>
        /// <returns>Returns a path that is safe to use for file operations, both on windows and on * nix platforms, even when the path has been matched 'Pascal' style.</returns>
        public string FindEntryPlatformSafe(string pathName) => FindEntry(pathName.Replace('\\', '/').TrimEnd('/')).pathName;

        /// <summary>
        /// Returns the resolved path and whether every component was found on disk; null and false
        /// for a null or empty path or a missing root. Once one component fails to match, it and
        /// every later component are kept exactly as given.
        /// </summary>
        public (string pathName, bool casingMatches) FindEntry(string pathName)
        {
            // Starts true and is switched off at the first component that has no case-insensitive
            // match; the final value becomes casingMatches.
            bool autoMatchCase = true;

            if (string.IsNullOrEmpty(pathName))
            {
                return (null, false);
            }
            else
            {
                if (autoMatchCase)
                {
                    // match the path exactly and return early for simple relative or absolute unix paths
                    if (systemIOAdapter.EntryExists(pathName))
                    {
                        return (pathName, true);
                    }
                }

                // note: if matching a path that was created on * unix with capital letters we will return a path that does NOT match the correct case.
                //       this is NOT a bug but a limitation of the Pascal matching.

                var pathParts = SplitPath(pathName);
                var numPathPartsToMatch = pathParts.Length;
                if (numPathPartsToMatch == 0)
                {
                    return (null, false);
                }
                else
                {
                    // holds the current path that we are matching
                    int matchIndex = 0;
                    // holds the 'current' path prefix as we match components
                    string currentDirectory = "";
                    // this 'final' path will accumulate the Pascal matched directories.
                    var finalPathArray = new string[numPathPartsToMatch + 1];

                    // the first component of a path determines whether it is a absolute path or a relative path.

                    string foundRoot;
                    // path was `/Users/MyFolder`
                    if (numPathPartsToMatch > 1)
                    {
                        // Splitting "/Users/x" gives a leading empty component, which marks an
                        // absolute path.
                        if (pathParts[0] == "")
                        {
                            // this is a root path like "/"
                            currentDirectory = "/";
                            if (!systemIOAdapter.EntryExists(currentDirectory))
                            {
                                // we got a path like "/MyFolder/Users", we did not find "/"
                                return (null, false);
                            }
                            else
                            {
                                // since we found the '/' the 'final' path is now     '/'
                                finalPathArray[matchIndex++] = "";
                                // and the 'current' directory we are matching is now '/'
                                // this allows us to precisely match `/Users/MyFolder` when we find `/Users`
                            }
                        }
                        else
                        {
                            // this is a relative path with multiple path components, for example `Users/MyFolder`
                            if (!systemIOAdapter.EntryExists("."))
                            {
                                return (null, false);
                            }
                            foundRoot = FindInDir(".", pathParts[0]);
                            if (foundRoot == null)
                            {
                                // keep the component as-is and stop matching case for the rest of the path.
                                foundRoot = pathParts[0];
                                currentDirectory = foundRoot;
                                finalPathArray[matchIndex++] = foundRoot;
                                autoMatchCase = false;
                            }
                            else
                            {
                                currentDirectory = foundRoot;
                                finalPathArray[matchIndex++] = foundRoot;
                            }
                        }
                    }
                    else
                    {
                        if (autoMatchCase)
                        {
                            // A single empty component comes from a path such as "/" alone and
                            // cannot be matched.
                            var pathIsNotValid = "";
                            if (pathParts[0] == pathIsNotValid)
                            {
                                throw new Exception("Invalid component");
                            }
                            // this is a relative path with an individual path component, for example `MyFolder`
                            if (!systemIOAdapter.EntryExists("."))
                            {
                                return (null, false);
                            }
                            foundRoot = FindInDir(".", pathParts[0]);
                            if (foundRoot == null)
                            {
                                // tell the loop below that we are not matching anymore
                                autoMatchCase = false;
                                finalPathArray[matchIndex++] = pathParts[0];
                            }
                            else
                            {
                                finalPathArray[matchIndex++] = foundRoot;
                            }
                        }
                        else
                        {
                            finalPathArray[matchIndex++] = pathParts[0];
                        }
                    }

                    // The multi-component path loop match
                    string matchResult;
                    while (matchIndex < numPathPartsToMatch)
                    {
                        if (!autoMatchCase)
                        {
                            // we have failed to match earlier, so we just take the path component as-is.
                            matchResult = pathParts[matchIndex];
                            finalPathArray[matchIndex] = matchResult;
                        }
                        else
                        {
                            // the next path segment will match against the 'current' directory we are walking.
                            matchResult = FindInDir(currentDirectory, pathParts[matchIndex]);
                            if (matchResult == null)
                            {
                                // we got a mismatch so turn off autoMatchCase and just use the path as-is
                                matchResult = pathParts[matchIndex];
                                autoMatchCase = false;
                            }
                        }

                        // Even if we fail to match as-is, we need to set the entry in the finalPathArray otherwise we strip the path.
                        finalPathArray[matchIndex] = matchResult;
                        // The joined prefix is only needed to list the next directory, so it is
                        // not rebuilt after the last component.
                        if (matchIndex < numPathPartsToMatch - 1)
                        {
                            // always update currentDirectory EXCEPT when we are matching the last path component.
                            currentDirectory = string.Join(
                                "/",
                                finalPathArray.Where(x => x != null)
                            );
                        }
                        matchIndex++;
                    }

                    var finalPath = string.Join('/', finalPathArray.Where(x => x != null));

                    return (pathName: finalPath, casingMatches: autoMatchCase);
                }
            }
        }

        private string[] SplitPath(string pathName) => pathName.Split('/');

        /// <summary>
        /// Returns the first directory entry whose name equals fileName ignoring case, or null when
        /// none matches; with several candidates differing only in case, listing order decides.
        /// </summary>
        public string FindInDir(string currentDirectory, string fileName)
        {
            foreach (string delim in systemIOAdapter.GetEntriesNames(currentDirectory))
            {
                if (string.Compare(delim, fileName, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return delim;
                }
            }
            return null;
        }
    }
}
