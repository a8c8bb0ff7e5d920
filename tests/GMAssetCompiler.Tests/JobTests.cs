using System;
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
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        /// <summary>Copies the sample project, lets a test change it, runs the compiler on it.</summary>
        internal static (int ExitCode, string Output, string OutDir) Run(Action<string> change, params string[] options)
        {
            string work = Path.Combine(Path.GetTempPath(), "gmac-" + Guid.NewGuid().ToString("N"));
            string sample = Path.Combine(Root, "005_GMAssetCompiler", "SampleProject");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(work, "project", Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }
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
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, outDir);
        }

        [Fact]
        public void BytecodeJobWritesTheDataFileWithItsCodeChunks()
        {
            var (exitCode, output, outDir) = Run(null);
            Assert.Equal(0, exitCode);
            byte[] data = File.ReadAllBytes(Path.Combine(outDir, "Sample.win"));
            string text = Encoding.ASCII.GetString(data);
            Assert.StartsWith("FORM", text);
            foreach (string chunk in new[] { "GEN8", "SCPT", "CODE", "VARI", "FUNC", "STRG" })
                Assert.Contains(chunk, text);
            Assert.Contains("gml_Script_count_to", text);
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
            var (exitCode, output, _) = Run(project => File.AppendAllText(Path.Combine(project, "scripts", "scr_macros", "scr_macros.gml"), "function add(a) { return a; }\n"));
            Assert.Equal(1, exitCode);
            Assert.Contains("duplicate script name found gml_Script_add", output);
        }

        [Fact]
        public void Html5JobWritesTheGameAsJavaScript()
        {
            var (exitCode, _, outDir) = Run(null, "--html5");
            Assert.Equal(0, exitCode);
            string js = File.ReadAllText(Path.Combine(outDir, "Sample.js"));
            Assert.Contains("var JSON_game", js);
            Assert.Contains("function gml_Object_obj_player_Create_0", js);
            Assert.Contains("show_debug_message(", js);
        }

        [Fact]
        public void CppJobWritesTheSourcesAndTheDataFileForALinuxTarget()
        {
            var (exitCode, _, outDir) = Run(project =>
            {
                File.AppendAllText(Path.Combine(project, "scripts", "scr_math", "scr_math.gml"), "\nfunction shop_total(first, count) {\n\treturn first * count;\n}\n");
                File.AppendAllText(Path.Combine(project, "objects", "obj_player", "Create_0.gml"), "stock = 7;\nother.weight = 2;\nscore = shop_total(lives, 2);\n");
                File.WriteAllText(Path.Combine(project, "rooms", "rm_start", "RoomCreationCode.gml"), "global.level = 12;\n");
            }, "-t", "Linux LLVM");
            Assert.Equal(0, exitCode);
            string cpp = Path.Combine(outDir, "cache", "Scripts", "Linux LLVM");
            string step = File.ReadAllText(Path.Combine(cpp, "gml_Object_obj_player_Step_0.gml.cpp"));
            Assert.Contains("void gml_Object_obj_player_Step_0( CInstance* pSelf, CInstance* pOther )", step);
            Assert.Contains("gml_Script_count_to(", step);
            Assert.True(File.Exists(Path.Combine(outDir, "Sample.unx")));
            // Each slot and global a file uses is bound in that file; each script call fills its arguments.
            foreach (string file in Directory.GetFiles(cpp, "*.gml.cpp"))
            {
                string code = File.ReadAllText(file);
                foreach (Match use in Regex.Matches(code, @"\(\*(\w*self_\w+)\)"))
                    Assert.Contains(use.Groups[1].Value + " = &((CInstanceBase*)", code);
                foreach (Match use in Regex.Matches(code, @"\((global_\w+)\)"))
                    Assert.Contains("GetYYVarRef(kVARID_" + use.Groups[1].Value + ")", code);
                foreach (Match call in Regex.Matches(code, @"gml_Script_\w+\(pSelf,pOther,__ret\d+__,(\d+),&__pArgs__\[(\d+)\]\)"))
                    for (int i = 0; i < int.Parse(call.Groups[1].Value); i++)
                        Assert.Contains("__pArgs__[" + (int.Parse(call.Groups[2].Value) + i) + "] = ", code);
            }
            string room = File.ReadAllText(Path.Combine(cpp, "gml_Room_rm_start_Create.gml.cpp"));
            Assert.Contains("GetYYVarRef(kVARID_global_level) = global_level;", room);
            Assert.Contains("__pArgs__[1] = (YYRValue*)&gs_constArg", File.ReadAllText(Path.Combine(cpp, "gml_Object_obj_player_Create_0.gml.cpp")));
            // Each name in gmlids.h has its own id.
            MatchCollection ids = Regex.Matches(File.ReadAllText(Path.Combine(cpp, "gmlids.h")), @"#define kVARID_(\w+) (\d+)");
            Assert.Contains(ids, id => id.Groups[1].Value == "global_level");
            Assert.Contains(ids, id => id.Groups[1].Value == "self_stock");
            Assert.Equal(ids.Count, ids.Select(id => id.Groups[2].Value).Distinct().Count());
        }

        [Fact]
        public void HelpPrintsTheOptions()
        {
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
