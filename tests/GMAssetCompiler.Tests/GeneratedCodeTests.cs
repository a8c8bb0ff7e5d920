using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GMAssetCompiler.Tests
{
    /// <summary>The code the compiler writes for branches, string conditions and stored arguments.</summary>
    public class GeneratedCodeTests
    {
        [Fact]
        public void ArrayWriteAfterABranchThatMayNotRunSetsItsOwnerAgain()
        {
            // Each write follows a write to the other array, or a branch that may have skipped
            // such a write, so each needs its own owner call.
            var (exitCode, output, _) = Run("Step_0.gml",
                "aa[0] = 1;\nif (x > 5) bb[0] = 1;\nbb[1] = 2;\naa[1] = 1;\nswitch (x) { case 1: bb[2] = 1; }\nbb[3] = 2;\n",
                "--compile-verbose");
            Assert.Equal(0, exitCode);
            // The Step event is compiled last: its listing follows the last token tree.
            string listing = output.Substring(output.LastIndexOf("]>\n"));
            listing = listing.Substring(0, listing.IndexOf("finished."));
            Assert.Equal(6, Regex.Matches(listing, "setowner").Count);
        }

        [Fact]
        public void CppJobParenthesizesStringConditionsAndSizesStoredArgumentsByTheDeclaredCount()
        {
            var (exitCode, _, outDir) = Run("Step_0.gml", "if (\"a\" + \"b\") { x = 1; }\nargument1 = lives;\n", "-t", "Linux LLVM");
            Assert.Equal(0, exitCode);
            string step = File.ReadAllText(Path.Combine(outDir, "cache", "Scripts", "Linux LLVM", "gml_Object_obj_player_Step_0.gml.cpp"));
            Assert.Contains("if(BOOL_RValue( YYRValue(", step);
            Assert.DoesNotMatch(@"\bif\s*BOOL_RValue", step);
            // The event is called with fewer arguments than the two it uses.
            MatchCollection allocations = Regex.Matches(step, @"alloca\( (\w+) \*");
            Assert.Equal(2, allocations.Count);
            Assert.All(allocations, allocation => Assert.Equal("argSpace", allocation.Groups[1].Value));
        }

        private static (int ExitCode, string Output, string OutDir) Run(string eventFile, string code, params string[] options) =>
            JobTests.Run(project => File.AppendAllText(Path.Combine(project, "objects", "obj_player", eventFile), code), options);
    }
}
