/*
 * Runs ngen in verbose display mode on the assembly path given as the first argument, then scans
 * the text output below the "NGEN Roots:" header. BuildDependencyTree turns each remaining
 * assembly display name into a Dependency child of a single root node, deduplicated by name.
 * FindExactFile instead returns the path from the first "File:" line. Both use the same line
 * filter, which drops blank lines, the root assembly's own entry and framework assemblies. Each
 * public call starts a new ngen process and overwrites the stored output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PdbGenerator.Tree;

namespace PdbGenerator
{
    class DependencyTree
    {
        /// <summary>
        /// Root of the parsed tree, replaced on every BuildDependencyTree call; every accepted
        /// assembly is added directly under it, so the tree is one level deep.
        /// </summary>
        private Tree.Dependency m_dependencyTree;
        /// <summary>
        /// Raw standard output of the most recent ngen run, overwritten by both public methods.
        /// </summary>
        private string m_ngenOutput = null;

        /// <summary>
        /// Returns false when the output has no exact "NGEN Roots:" line, otherwise true, even if
        /// no dependency was added. args must hold at least one element, since args[0] is read here
        /// and in CallNgen.
        /// </summary>
        public bool BuildDependencyTree(string[] args)
        {
            m_dependencyTree = new Tree.Dependency("parent", "", "", "");

            // Maps module name to its node, so an assembly listed several times in the output is
            // added to the tree only once.
            Dictionary<string, Tree.Dependency> d = new Dictionary<string, Dependency>();

            m_ngenOutput = CallNgen(args);

            string[] stringSeparators = new string[] { "\r\n" };
            // Splits only on CRLF; StringSplitOptions.None keeps empty entries, which the
            // blank-line check below then skips.
            string[] ngenOutputLines = m_ngenOutput.Split(stringSeparators, StringSplitOptions.None);

            bool startAdding = false;
            bool foundNgenRoots = false;

            foreach(string line in ngenOutputLines)
            {
                if (!startAdding)
                {
                    // The header must match the whole line. Lines before it are ignored, and once
                    // it is found the flag stays set for the rest of the output.
                    if(line == "NGEN Roots:")
                    {
                        startAdding = true;
                        foundNgenRoots = true;
                    }
                    else
                    {
                        continue;
                    }
                }
                else
                {
                    if(line.Length == 0)
                    {
                        continue;
                    }
                    // Skips the root assembly's own entry, whose line with trailing spaces trimmed
                    // is a substring of the path argument. A line of only spaces trims to an empty
                    // string, which every string contains, so it is skipped here too.
                    if(args[0].Contains(line.TrimEnd(' ')))
                    {
                        continue;
                    }
                    if(line.Contains("DisplayName"))
                    {
                        continue;
                    }
                    // These substring checks run before the regex and drop framework assemblies,
                    // along with any line that merely contains one of these words.
                    if(line.Contains("mscorlib"))
                    {
                        continue;
                    }
                    if (line.Contains("System"))
                    {
                        continue;
                    }
                    if (line.Contains("Microsoft"))
                    {
                        continue;
                    }
                    else
                    {
                        System.Text.RegularExpressions.Regex reg;
                        System.Text.RegularExpressions.Match m;
                        string pattern = @"(.*), Version=([0-9\.]*), Culture=(.*), PublicKeyToken=(.*)";

                        reg = new System.Text.RegularExpressions.Regex(pattern);
                        m = reg.Match(line);

                        if (m.Success)
                        {
                            System.Console.Out.Write(m.ToString());

                            // Removing every space strips the indentation, so "  Foo.Bar" becomes
                            // the key "Foo.Bar".
                            String modName = m.Groups[1].Value.Replace(" ", "");

                            if (!d.ContainsKey(modName))
                            {
                                // Group 4 is passed before group 3 because the constructor takes
                                // the public key token before the culture.
                                Tree.Dependency newDepend = new Tree.Dependency(modName, m.Groups[2].Value, m.Groups[4].Value, m.Groups[3].Value);
                                m_dependencyTree.AddChild(newDepend);
                                d.Add(modName, newDepend);
                            }
                        }
                        else
                        {
                            continue;
                        }
                    }
                }
            }

            if(foundNgenRoots == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the text after "File:" on the first such line below the header. Returns an empty
        /// string when ngen prints nothing, when the header is missing or when no line matches.
        /// </summary>
        public string FindExactFile(string[] args)
        {
            m_ngenOutput = CallNgen(args);

            if (m_ngenOutput != string.Empty)
            {
                string[] stringSeparators = new string[] { "\r\n" };
                string[] ngenOutputLines = m_ngenOutput.Split(stringSeparators, StringSplitOptions.None);

                bool startAdding = false;
                bool foundNgenRoots = false;

                foreach (string line in ngenOutputLines)
                {
                    if (!startAdding)
                    {
                        if (line == "NGEN Roots:")
                        {
                            startAdding = true;
                            foundNgenRoots = true;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        // These are the same filters as in BuildDependencyTree, applied before the
                        // File: match, so a File: line whose path contains System, Microsoft or
                        // mscorlib is passed over as well.
                        if (args[0].Contains(line.TrimEnd(' ')))
                        {
                            continue;
                        }
                        if (line.Contains("DisplayName"))
                        {
                            continue;
                        }
                        if (line.Contains("mscorlib"))
                        {
                            continue;
                        }
                        if (line.Contains("System"))
                        {
                            continue;
                        }
                        if (line.Contains("Microsoft"))
                        {
                            continue;
                        }
                        else
                        {
                            System.Text.RegularExpressions.Regex reg;
                            System.Text.RegularExpressions.Match m;
                            // Group 3 is everything after "File:" and any following whitespace;
                            // for "File:   dir\lib.ni.dll" the method returns "dir\lib.ni.dll".
                            string pattern = @"(File:)(\s*)(.*)";

                            reg = new System.Text.RegularExpressions.Regex(pattern);
                            m = reg.Match(line);

                            if (m.Success)
                            {
                                System.Console.Out.WriteLine(m.ToString());

                                String fileName = m.Groups[3].Value;
                                System.Console.Out.WriteLine(fileName);

                                return fileName;
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }
                return string.Empty;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts ngen with "display /verbose" and the quoted path, waits for it to exit and
        /// returns everything it wrote to standard output.
        /// </summary>
        private string CallNgen(string[] args)
        {
            string command_ngen_exe = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe");
            string command_ngen_cmd = @"display /verbose ";
            // All double quotes are removed and the path is wrapped in one pair, so a path with
            // spaces reaches ngen as one argument whether or not the caller quoted it.
            string command_arg0 = @"""" + args[0].Replace("\"", "") + @"""";

            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Shell execution must be off for standard output to be redirected.
            startInfo.UseShellExecute = false;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.FileName = command_ngen_exe;
            startInfo.Arguments = command_ngen_cmd + command_arg0;

            process.StartInfo = startInfo;
            process.Start();
            // Output is read to the end before waiting for exit, because waiting first could block
            // once the child fills the pipe buffer.
            string s_output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            return s_output;
        }
    }
}
