/*
 * Command-line entry point that generates a PDB for the native image of one assembly. Main deletes
 * the symbols directory and asks DependencyTree for the native image file that ngen reports for
 * args[0]. It then runs ngen createPDB on that file, writing into the same directory. The exit
 * code is 0 only when ngen's output reports success, 2 when no argument is given and 1 otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using PdbGenerator.Tree;


namespace PdbGenerator
{
    class Program
    {
        /// <summary>
        /// Output directory for generated PDBs; it is deleted with all its contents at every start
        /// and passed to ngen createPDB without quotes.
        /// </summary>
        private static string m_rennoRenSymbols = @"C:\RennoRenStudioSymbols";
        /// <summary>
        /// Returns true when ngen's standard output contains the success text anywhere; ngen's own
        /// exit code is not checked.
        /// </summary>
        private static bool CreatePDB(string _file)
        {
            string command_ngen_exe = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe");
            string command_ngen_cmd = @"createPDB ";
            string command_arg0 = @"""" + _file.Replace("\"", "") + @"""";
            string command_arg1 = " " + m_rennoRenSymbols;

            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.FileName = command_ngen_exe;
            startInfo.Arguments = command_ngen_cmd + command_arg0 + command_arg1;

            process.StartInfo = startInfo;
            process.Start();
            string s_output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            System.Text.RegularExpressions.Regex reg;
            System.Text.RegularExpressions.Match m;
            // The pattern has no special regex characters, so Match acts as a plain substring
            // search.
            string pattern = @"Successfully generated PDB for ";

            reg = new System.Text.RegularExpressions.Regex(pattern);
            m = reg.Match(s_output);

            if (m.Success)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the symbols directory recursively. Only DirectoryNotFoundException is caught,
        /// which covers the directory vanishing between the existence check and the delete; any
        /// other error propagates out of Main.
        /// </summary>
        private static void CleanupRennoRenSymbols()
        {
            try
            {
                // Delete the old directory
                if (System.IO.Directory.Exists(m_rennoRenSymbols))
                {
                    System.IO.Directory.Delete(m_rennoRenSymbols, true);
                }
            }
            catch (DirectoryNotFoundException dirEx)
            {
                System.Console.Out.WriteLine(dirEx.ToString());
            }
        }

        /// <summary>
        /// 0 = Success
        /// 1 = General Failure
        /// 2 = No Args
        /// </summary>
        /// <param name="args">Arg0 is NetPath</param>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Trace.WriteLine("No arguments provided!");
                Console.Out.WriteLine("No arguments provided!");
                return 2;
            }

            Trace.WriteLine("Arg: " + args[0]);
            Console.Out.WriteLine("Arg: " + args[0]);

            Trace.WriteLine("Cleanup Old Symbols.");
            Console.Out.WriteLine("Cleanup Old Symbols.");

            CleanupRennoRenSymbols();


            Trace.WriteLine("Find the file we need to create PDBs for.");
            Console.Out.WriteLine("Find the file we need to create PDBs for.");

            // Stays 1 unless a file is found and PDB creation succeeds.
            int returnValue = 1;

            DependencyTree dt = new DependencyTree();
            string pdbTargetFile = dt.FindExactFile(args);

            Trace.WriteLine("NI file found: " + pdbTargetFile);
            Console.Out.WriteLine("NI file found: " + pdbTargetFile);

            // An empty path means FindExactFile found no File: line, so createPDB is never run and
            // the result stays 1.
            if (pdbTargetFile != string.Empty)
            {
                Trace.WriteLine("Create the PDB");
                Console.Out.WriteLine("Create the PDB");

                if(CreatePDB(pdbTargetFile))
                {
                    returnValue = 0;
                }
            }

            Trace.WriteLine("Return Status: " + returnValue.ToString());
            Console.Out.WriteLine("Return Status: " + returnValue.ToString());

            return returnValue;
        }
    }
}
