using System.IO;
using Xunit;

namespace GMAssetCompiler.Tests
{
    /// <summary>A \u escape that names no character is a compile error, not a crash.</summary>
    public class UnicodeEscapeTests
    {
        [Theory]
        [InlineData("\\uD800", null)]
        [InlineData("\\u110000", "--publish")]
        public void UnconvertibleEscapeIsReported(string escape, string mode)
        {
            var (exitCode, output, _) = JobTests.Run(project => File.AppendAllText(Path.Combine(project, "scripts", "scr_math", "scr_math.gml"), "\nfunction sign_text() {\n\treturn \"" + escape + "\";\n}\n"), mode == null ? new string[0] : new[] { mode });
            Assert.Equal(1, exitCode);
            Assert.Contains("Error parsing \\u value", output);
        }
    }
}
