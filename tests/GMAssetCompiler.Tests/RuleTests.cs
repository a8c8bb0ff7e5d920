/*
 * Checks the compiler's front end and code generation one script at a time, inside the test
 * process. Compile resets the static state on Program and registers the source under a fresh
 * script name. It then compiles global constants and the script, collapses enums, and generates
 * code when a token tree exists. It returns the disassembly together with the exit code that
 * reported errors leave behind. The tests search that listing for opcodes, operands and branch
 * targets, or check only the exit code; the last test calls Main directly.
 */
using System;
using System.IO;
using App.Json;
using Xunit;

namespace GMAssetCompiler.Tests
{
    /// <summary>The front end's and GML2VM's rules, on single scripts compiled in process.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Program's statics are shared across the process, so one lock keeps two compiles from
        /// interleaving their state.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>Compiles one script as the start does and returns GML2VM's listing.</summary>
        private static string Compile(string source, out int exitCode)
        {
            lock (Gate)
            {
                // Both flags are reset before each compile, so the exit code read afterwards
                // reflects only this script.
                Program.ExitCode = 0;
                Program.InhibitErrorOutput = false;
                GMAssets assets = new GMAssets(Path.GetTempPath());
                Program.Assets = assets;
                // A new GUID-based name on each call keeps scripts registered by earlier compiles
                // from clashing with this one.
                string name = "gml_Script_t" + Guid.NewGuid().ToString("N");
                GMLCompile.AddZeusScriptCode(source, name, name);
                GMLCompile.CompileGlobalGMLConstants(assets);
                CompiledScript code = new CompiledScript(assets, name, source, eScriptKind.GML, CodeOwnerKind.Function, false, null, null, -1);
                GMLCompile.CollapseEnums();
                GML2VM vm = new GML2VM();
                vm.Code = code;
                // Code generation runs only when the script has a token tree. Otherwise the
                // listing holds no compiled code and the exit code tells the test what happened.
                if (code.Token != null)
                    vm.CompileCode(assets, code);
                StringWriter listing = new StringWriter();
                vm.Disassemble(listing);
                exitCode = Program.ExitCode;
                return listing.ToString();
            }
        }

        [Fact]
        public void MultiplicationBindsTighterThanAddition()
        {
            string listing = Compile("var a = 1, b = 2, c = 3;\nvar r = a + b * c;", out int exitCode);
            Assert.Equal(0, exitCode);
            // mul must appear before add in the listing, meaning b * c is computed first and then
            // added to a.
            Assert.True(listing.IndexOf("mul.") >= 0 && listing.IndexOf("mul.") < listing.IndexOf("add."), listing);
        }

        [Fact]
        public void EnumMembersCollapseToTheirValues()
        {
            string listing = Compile("enum RuleColour { Red, Green = 7, Blue }\nvar c = RuleColour.Blue;", out int exitCode);
            Assert.Equal(0, exitCode);
            // Blue comes after Green = 7, so it collapses to the constant 8.
            Assert.Contains("pushi.e   8", listing);
        }

        [Fact]
        public void ConstantExpressionsAreFolded()
        {
            // -4 and 1 + 2 * 3 are folded during compilation: no neg or mul remains, and 7 is
            // pushed directly.
            string listing = Compile("var n = -4;\nvar m = 1 + 2 * 3;", out _);
            Assert.DoesNotContain("neg.", listing);
            Assert.DoesNotContain("mul.", listing);
            Assert.Contains("pushi.e   7", listing);
        }

        [Fact]
        public void VarIsLocalAndOtherNamesAreInstanceVariables()
        {
            string listing = Compile("var a = 1;\nb = a;", out _);
            // a, declared with var, is pushed as a local, while b is popped into an instance
            // variable and never read as a local.
            Assert.Contains("pushl.v   $a$", listing);
            Assert.Contains("pop.v.v   $b$", listing);
            Assert.DoesNotContain("pushl.v   $b$", listing);
        }

        [Fact]
        public void GlobalNamesGoThroughTheGlobalScope()
        {
            string listing = Compile("global.level = 2;", out int exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("$level$", listing);
        }

        [Fact]
        public void BreakAndContinueJumpToTheirOwnLoop()
        {
            string listing = Compile("for (var i = 0; i < 3; i++) { while (true) { break; } if (i == 1) continue; }", out int exitCode);
            Assert.Equal(0, exitCode);
            // Two backward branches: the while's loop back and the for's loop back, and the
            // break is a forward branch out of the while only.
            Assert.Equal(2, CountBackwardBranches(listing));
        }

        [Fact]
        public void ContinueInsideASwitchOutsideALoopIsAnError()
        {
            // continue has no loop to return to, even inside a switch, so the compile fails with
            // exit code 1.
            Compile("switch (1) { case 1: continue; }", out int exitCode);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void MissingUntilIsAnError()
        {
            // A do block with no until is reported as an error, giving exit code 1.
            Compile("do { x = 1; }", out int exitCode);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void UnknownOptionIsABadCommandLine()
        {
            // Main returns 2 when it sees an unknown option.
            Assert.Equal(2, Program.Main(new[] { "--no-such-option", "proj.yyp" }));
        }

        private static int CountBackwardBranches(string listing)
        {
            int count = 0;
            foreach (string line in listing.Split('\n'))
            {
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Split on spaces, a branch line reads as address, colon, instruction word,
                // mnemonic (b, bt or bf) and hex target.
                if (parts.Length >= 5 && (parts[3] == "b" || parts[3] == "bt" || parts[3] == "bf"))
                {
                    int at = Convert.ToInt32(parts[0], 16);
                    // The target may carry a 0x prefix, which is stripped. A target below the
                    // address, such as at 0x40 branching to 0x10, counts as a backward branch.
                    int to = Convert.ToInt32(parts[4].Replace("0x", ""), 16);
                    if (to < at)
                        count++;
                }
            }
            return count;
        }
    }
}
