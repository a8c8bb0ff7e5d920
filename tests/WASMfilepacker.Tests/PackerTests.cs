/*
 * Runs the packer's non-public static Main through reflection with command-line style arguments,
 * then reads back the .data file and the JSON .metadata file written beside it. The arguments are
 * the root folder, an optional output path and an optional exposed path prefix. By default the
 * output is output.data in the root, and file names get the /assets prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

public class PackerTests
{
    static void RunMain(params string[] args)
    {
        // Main is not public, so it is looked up with the Static and NonPublic flags and called
        // with the string array as its single argument.
        Type program = Assembly.Load("WASMfilepacker").GetType("WASMfilepacker.Program");
        program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
    }

    [Fact]
    public void PacksFilesWithOffsetsUnderTheExposedPath()
    {
        string root = Directory.CreateTempSubdirectory("pack").FullName;
        Directory.CreateDirectory(Path.Combine(root, "img"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "0123456789");
        File.WriteAllBytes(Path.Combine(root, "img", "b.bin"), new byte[] { 1, 2, 3 });
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".data");

        RunMain(root, output, "/game");

        byte[] data = File.ReadAllBytes(output);
        JsonElement meta = JsonDocument.Parse(File.ReadAllText(output + ".metadata")).RootElement;
        // 13 is the 10 bytes of a.txt plus the 3 bytes of b.bin, and the package file must be
        // exactly that long.
        Assert.Equal(13, meta.GetProperty("remote_package_size").GetInt64());
        Assert.Equal(data.Length, meta.GetProperty("remote_package_size").GetInt64());
        Assert.True(Guid.TryParse(meta.GetProperty("package_uuid").GetString(), out _));
        JsonElement[] files = meta.GetProperty("files").EnumerateArray().ToArray();
        Assert.Contains(files, f => f.GetProperty("filename").GetString() == "/game/img/b.bin");
        foreach (JsonElement file in files)
        {
            // Stripping the prefix leaves the file's path relative to the root, written with
            // forward slashes.
            string name = file.GetProperty("filename").GetString().Substring("/game/".Length);
            byte[] expected = File.ReadAllBytes(Path.Combine(root, name));
            // start and end mark a half-open byte range in the package and are used directly as
            // range bounds.
            Assert.Equal(expected, data[file.GetProperty("start").GetInt32()..file.GetProperty("end").GetInt32()]);
        }
    }

    [Fact]
    public void DefaultOutputGoesIntoTheRootUnderAssets()
    {
        string root = Directory.CreateTempSubdirectory("pack").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
        RunMain(root);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(root, "output.data")));
        Assert.Contains("\"/assets/a.txt\"", File.ReadAllText(Path.Combine(root, "output.data.metadata")));
    }

    [Fact]
    public void ASecondRunWithTheDefaultOutputLeavesTheLastOutputOut()
    {
        string root = Directory.CreateTempSubdirectory("pack").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "abc");
        RunMain(root);
        RunMain(root);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(root, "output.data")));
        // The second run finds the first run's output.data in the root, and the metadata must not
        // list it as a packed file.
        Assert.DoesNotContain("output.data", File.ReadAllText(Path.Combine(root, "output.data.metadata")));
    }
}
