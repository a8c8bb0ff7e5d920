using System;
using System.Diagnostics;
using System.IO;
using System.Text;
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
            Assert.Contains("_inst.gmlcaption = _inst.gmlcrate.gmldescribe(_inst.gmllives);", js);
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
            var (exitCode, _, outDir) = Run(null, "-t", "Linux LLVM");
            Assert.Equal(0, exitCode);
            string cpp = Path.Combine(outDir, "cache", "Scripts", "Linux LLVM");
            string step = File.ReadAllText(Path.Combine(cpp, "gml_Object_obj_player_Step_0.gml.cpp"));
            Assert.Contains("void gml_Object_obj_player_Step_0( CInstance* pSelf, CInstance* pOther )", step);
            Assert.Contains("gml_Script_count_to(", step);
            Assert.Contains("#define kVARID_self_lives", File.ReadAllText(Path.Combine(cpp, "gmlids.h")));
            Assert.True(File.Exists(Path.Combine(outDir, "Sample.unx")));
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
