/*
 * Runs the built compiler end to end, as a separate dotnet process, on a fresh temporary copy of
 * the sample project. Run copies the project, applies the test's edit to the copy, and passes the
 * project file, an output folder and any options. It returns the exit code, standard output and
 * error joined together, and the output folder. The tests then read the bytecode data file, the
 * HTML5 JavaScript or the generated C++ sources, or match the verbose listing printed on standard
 * output. The other compiler test classes in this namespace call Run to reach the same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace GMAssetCompiler.Tests
{
    /// <summary>The compiler's jobs, run from its command line on a copy of the sample project.</summary>
    public class JobTests
    {
        /// <summary>
        /// The folder five levels above the test binaries is taken as the root that holds the
        /// sample project.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        /// <summary>Copies the sample project, lets a test change it, runs the compiler on it.</summary>
        internal static (int ExitCode, string Output, string OutDir) Run(Action<string> change, params string[] options)
        {
            // A new GUID-named folder for each call keeps runs apart, so each test edits only its
            // own copy.
            string work = Path.Combine(Path.GetTempPath(), "gmac-" + Guid.NewGuid().ToString("N"));
            string sample = Path.Combine(Root, "005_GMAssetCompiler", "SampleProject");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the sample's folder layout under work/project, which the
                // tests' edit paths rely on.
                string dest = Path.Combine(work, "project", Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }
            // The edit runs after the copy and before the compiler starts. A null change leaves
            // the sample as it is.
            change?.Invoke(Path.Combine(work, "project"));
            string outDir = Path.Combine(work, "out");
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GMAssetCompiler.dll"));
            start.ArgumentList.Add(Path.Combine(work, "project", "Sample.yyp"));
            start.ArgumentList.Add("-o");
            start.ArgumentList.Add(outDir);
            foreach (string option in options)
                start.ArgumentList.Add(option);
            using Process process = Process.Start(start);
            // Standard output is read to its end first and standard error second, and the two are
            // joined in that order, so tests can search either one in a single string.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // The output folder is returned even when the job fails, so callers can still look at
            // whatever was written.
            return (process.ExitCode, output, outDir);
        }

        [Fact]
        public void BytecodeJobWritesTheDataFileWithItsCodeChunks()
        {
            var (exitCode, output, outDir) = Run(null, "--compile-verbose");
            Assert.Equal(0, exitCode);
            byte[] data = File.ReadAllBytes(Path.Combine(outDir, "Sample.win"));
            // The file opens with the FORM tag followed by a 32-bit length of everything after its
            // first 8 bytes.
            Assert.Equal("FORM", Encoding.ASCII.GetString(data, 0, 4));
            Dictionary<string, int> chunks = new Dictionary<string, int>();
            // Each chunk has a 4-byte tag and a 4-byte length, so the next chunk starts 8 plus
            // that length further on. For example, a chunk at 8 with length 100 puts the next one
            // at 116. The map stores each chunk's body position, just past its header.
            for (int at = 8; at < 8 + BitConverter.ToInt32(data, 4); at += 8 + BitConverter.ToInt32(data, at + 4))
                chunks[Encoding.ASCII.GetString(data, at, 4)] = at + 8;
            foreach (string chunk in new[] { "GEN8", "SCPT", "CODE", "VARI", "FUNC", "STRG" })
                Assert.Contains(chunk, chunks.Keys);
            // A list chunk: its count, then a slot per item holding the item's position.
            List<int> Items(string chunk) => Enumerable.Range(0, BitConverter.ToInt32(data, chunks[chunk])).Select(i => BitConverter.ToInt32(data, chunks[chunk] + 4 + 4 * i)).ToList();
            // A string reference points at the text, its length stands before it.
            string Text(int site)
            {
                // The slot holds an absolute file offset. The 32-bit value in the 4 bytes before
                // that offset gives the number of UTF-8 bytes to decode.
                int text = BitConverter.ToInt32(data, site);
                return Encoding.UTF8.GetString(data, text, BitConverter.ToInt32(data, text - 4));
            }
            List<string> strings = Items("STRG").Select(Text).ToList();
            // The 8 hex digits printed in the listing are taken as bytes in file order and read
            // back as an int.
            int Operand(string hex) => BitConverter.ToInt32(Convert.FromHexString(hex));

            // Each push.s line shows its address, the instruction word and an operand word. That
            // operand is the string's index in STRG, so every pushed text must equal the string
            // stored at that index.
            MatchCollection pushes = Regex.Matches(output, "^[0-9a-f]{8} : [0-9a-f]{8}([0-9a-f]{8}) +push\\.s +\"(.*)\"$", RegexOptions.Multiline);
            Assert.Contains(pushes, m => m.Groups[2].Value == "Quokka Emporium");
            foreach (Match push in pushes)
                Assert.Equal(push.Groups[2].Value, strings[Operand(push.Groups[1].Value)]);

            // Each CODE slot leads to its entry's record, whose first field names the entry.
            List<string> entries = Regex.Matches(output, "^[0-9A-F]{8} - (\\S+)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
            // The entry names printed in the listing must match, in the same order, the names the
            // CODE slots point at.
            Assert.Equal(entries, Items("CODE").Select(Text).ToList());
            Assert.Contains("gml_Script_count_to", entries);

            Assert.Contains("call.i    $@@NewGMLArray@@$", output);
            Assert.Contains("setowner", output);
            Assert.Contains("pop.v.v   $alarm$", output);
            // new Crate(5): the constructor and its one argument go to @@NewGMLObject@@ (2 arguments).
            Match construct = Regex.Match(output, "push\\.i +(\\d+)\n.*conv\\.i\\.v *\n.* : 020002d9[0-9a-f]{8} +call\\.i +\\$@@NewGMLObject@@\\$");
            Assert.True(construct.Success, output);
            // The integer pushed before the call is used as an index into STRG, and the string
            // there must be the constructor's script name.
            Assert.Equal("gml_Script_Crate", strings[int.Parse(construct.Groups[1].Value)]);
            Assert.True(File.Exists(Path.Combine(outDir, "Sample.yydebug")));
        }

        [Fact]
        public void SyntaxErrorIsReportedWithScriptAndLineAndExitCodeOne()
        {
            var (exitCode, output, _) = Run(project => File.WriteAllText(Path.Combine(project, "scripts", "scr_math", "scr_math.gml"), "function add(a, b) {\n\treturn a + ;\n}\n"));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error : gml_GlobalScript_scr_math(2)", output);
        }

        [Fact]
        public void DuplicateFunctionNameIsReported()
        {
            // A second add appended to another script must be reported as a duplicate script name,
            // with exit code 1.
            var (exitCode, output, _) = Run(project => File.AppendAllText(Path.Combine(project, "scripts", "scr_macros", "scr_macros.gml"), "function add(a) { return a; }\n"));
            Assert.Equal(1, exitCode);
            Assert.Contains("duplicate script name found gml_Script_add", output);
        }

        [Fact]
        public void Html5JobWritesTheGameAsJavaScript()
        {
            // The sample's functions, exit and try/catch, and a method call on a struct held in a variable.
            var (exitCode, _, outDir) = Run(project => File.AppendAllText(Path.Combine(project, "objects", "obj_player", "Step_0.gml"), "caption = crate.describe(lives);\n"), "--html5");
            Assert.Equal(0, exitCode);
            string file = Path.Combine(outDir, "Sample.js");
            string js = File.ReadAllText(file);
            Assert.Contains("var JSON_game", js);
            Assert.Contains("function gml_Object_obj_player_Create_0", js);
            Assert.Contains("show_debug_message(", js);
            Assert.Contains("function gml_Script_add( _inst ) { gml_Script_add: {", js);
            Assert.Contains("return (argument0 + argument1);", js);
            Assert.Contains("_inst.gmlscore = gml_Script_count_to(_inst.gmllives);", js);
            // Instance variables are reached through _inst with a gml prefix, and the method call
            // on the struct held in crate follows the same prefixing.
            Assert.Contains("_inst.gmlcaption = _inst.gmlcrate.gmldescribe(_inst.gmllives);", js);
            // count_to's while keeps its break and its do-until stays a loop (read without the listing's comment lines).
            string code = string.Join(" ", js.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("//")));
            Assert.Contains("while( (k < argument0) ) { k = (k + 1); if((k > 3)) { break; }", code);
            // The do-until loop is written as a do-while whose condition is the negated until
            // test.
            Assert.Contains("do { k = (k - 1); } while( !(k <= 0) );", code);
            // node --check parses the file without running it. A nonzero exit fails the test and
            // shows node's error text.
            ProcessStartInfo start = new ProcessStartInfo("node") { RedirectStandardError = true };
            start.ArgumentList.Add("--check");
            start.ArgumentList.Add(file);
            using Process node = Process.Start(start);
            string error = node.StandardError.ReadToEnd();
            node.WaitForExit();
            Assert.True(node.ExitCode == 0, error);
        }

        [Fact]
        public void CppJobWritesTheSourcesAndTheDataFileForALinuxTarget()
        {
            // The edits add a two-parameter script, a Create event that sets a self variable,
            // writes through other and calls that script, and room creation code that sets a
            // global.
            var (exitCode, _, outDir) = Run(project =>
            {
                File.AppendAllText(Path.Combine(project, "scripts", "scr_math", "scr_math.gml"), "\nfunction shop_total(first, count) {\n\treturn first * count;\n}\n");
                File.AppendAllText(Path.Combine(project, "objects", "obj_player", "Create_0.gml"), "stock = 7;\nother.weight = 2;\nscore = shop_total(lives, 2);\n");
                File.WriteAllText(Path.Combine(project, "rooms", "rm_start", "RoomCreationCode.gml"), "global.level = 12;\n");
            }, "-t", "Linux LLVM");
            Assert.Equal(0, exitCode);
            // The target's C++ sources are read from cache/Scripts/<target> under the output
            // folder.
            string cpp = Path.Combine(outDir, "cache", "Scripts", "Linux LLVM");
            string step = File.ReadAllText(Path.Combine(cpp, "gml_Object_obj_player_Step_0.gml.cpp"));
            Assert.Contains("void gml_Object_obj_player_Step_0( CInstance* pSelf, CInstance* pOther )", step);
            Assert.Contains("gml_Script_count_to(", step);
            Assert.True(File.Exists(Path.Combine(outDir, "Sample.unx")));
            // Each slot a file uses is bound in that file before its first use, each global is bound
            // in that file; each script call fills its arguments.
            foreach (string file in Directory.GetFiles(cpp, "*.gml.cpp"))
            {
                string code = File.ReadAllText(file);
                // Each use of a self slot pointer must follow the line that binds it. IndexOf must
                // find the binding at 0 or later but before the use's position, so a missing
                // binding (-1) or a later one fails.
                foreach (Match use in Regex.Matches(code, @"\(\*(\w*self_\w+)\)"))
                    Assert.InRange(code.IndexOf(use.Groups[1].Value + " = &((CInstanceBase*)"), 0, use.Index);
                // Each global read through a variable must have a GetYYVarRef binding for its id
                // somewhere in the same file.
                foreach (Match use in Regex.Matches(code, @"\((global_\w+)\)"))
                    Assert.Contains("GetYYVarRef(kVARID_" + use.Groups[1].Value + ")", code);
                // Each script call passes an argument count and a start index into __pArgs__. For
                // a count of 2 starting at 3, slots 3 and 4 must each be assigned somewhere in the
                // file.
                foreach (Match call in Regex.Matches(code, @"gml_Script_\w+\(pSelf,pOther,__ret\d+__,(\d+),&__pArgs__\[(\d+)\]\)"))
                    for (int i = 0; i < int.Parse(call.Groups[1].Value); i++)
                        Assert.Contains("__pArgs__[" + (int.Parse(call.Groups[2].Value) + i) + "] = ", code);
            }
            string room = File.ReadAllText(Path.Combine(cpp, "gml_Room_rm_start_Create.gml.cpp"));
            Assert.Contains("GetYYVarRef(kVARID_global_level) = global_level;", room);
            // The constant 2 passed to shop_total fills slot 1 from a gs_constArg value.
            Assert.Contains("__pArgs__[1] = (YYRValue*)&gs_constArg", File.ReadAllText(Path.Combine(cpp, "gml_Object_obj_player_Create_0.gml.cpp")));
            // Each name in gmlids.h has its own id.
            MatchCollection ids = Regex.Matches(File.ReadAllText(Path.Combine(cpp, "gmlids.h")), @"#define kVARID_(\w+) (\d+)");
            Assert.Contains(ids, id => id.Groups[1].Value == "global_level");
            Assert.Contains(ids, id => id.Groups[1].Value == "self_stock");
            // Comparing the distinct ids against the full count fails if any two names share the
            // same number.
            Assert.Equal(ids.Count, ids.Select(id => id.Groups[2].Value).Distinct().Count());
        }

        [Fact]
        public void HelpPrintsTheOptions()
        {
            // Only --help is passed, so no project is copied. The help text must exit with 0 and
            // list the target option.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GMAssetCompiler.dll"));
            start.ArgumentList.Add("--help");
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("--target=VALUE", output);
        }
    }
}
