/*
 * Appends a script that uses div to the sample project, runs the HTML5 job, and checks that the
 * JavaScript truncates the quotient by wrapping the division in ~~.
 */
using System.IO;
using Xunit;

namespace GMAssetCompiler.Tests
{
    /// <summary>GML's integer division in the JavaScript the HTML5 job writes.</summary>
    public class Html5IntegerDivisionTests
    {
        [Fact]
        public void DivKeepsOnlyTheWholeQuotient()
        {
            var (exitCode, _, outDir) = JobTests.Run(project => File.AppendAllText(Path.Combine(project, "scripts", "scr_math", "scr_math.gml"), "\nfunction halves(n) {\n\treturn n div 2;\n}\n"), "--html5");
            Assert.Equal(0, exitCode);
            // argument0 here is n, the function's first parameter.
            Assert.Contains("(~~(argument0 / 2))", File.ReadAllText(Path.Combine(outDir, "Sample.js")));
        }
    }
}
