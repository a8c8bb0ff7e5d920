/*
 * Each test runs the built generator as a `dotnet` process in a temporary work folder, with WINDIR
 * set to a `win` folder inside it. Run links the ngen path under WINDIR to the repository's
 * stubs/ngen before each run, and tests check the exit code, the output and the symbols folder.
 * One test covers a successful run; the other covers a missing assembly, a symbols folder that
 * cannot be written, and no argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built PdbGenerator as a user does, with WINDIR pointing at the ngen stand-in of stubs/ngen.
public class PdbGeneratorTests
{
    /// <summary>
    /// Walks up from the test binaries until a folder holds stubs/ngen; if none does, dir reaches
    /// null and Path.Combine throws.
    /// </summary>
    static string RepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "ngen"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    static (int code, string output) Run(string workDir, params string[] args)
    {
        string windir = Path.Combine(workDir, "win");
        // Where backslash is an ordinary character, this names one file directly in workDir whose
        // name starts with `win\`, so no folders have to exist first.
        var link = Path.Combine(workDir, @"win\Microsoft.NET\Framework64\v4.0.30319\ngen.exe");
        // Created only once per work folder, so the three runs in one test share the link.
        if (!File.Exists(link)) File.CreateSymbolicLink(link, Path.Combine(RepoRoot(), "stubs", "ngen", "ngen"));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PdbGenerator.dll"));
        foreach (string a in args) start.ArgumentList.Add(a);
        // Set on the child only; the test process keeps its own WINDIR.
        start.Environment["WINDIR"] = windir;
        using Process p = Process.Start(start);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void WritesThePdbOfTheNativeImageAndClearsOldSymbols()
    {
        string work = Directory.CreateTempSubdirectory("pdb").FullName;
        // Where backslash is not a separator and "C:" is no root, this names a single entry inside
        // work, not a path on a drive.
        string symbols = Path.Combine(work, @"C:\RennoRenStudioSymbols");
        Directory.CreateDirectory(symbols);
        File.WriteAllText(Path.Combine(symbols, "old.pdb"), "old");
        string assembly = Path.Combine(work, "Game.dll");
        File.WriteAllText(assembly, "assembly");

        var (code, output) = Run(work, assembly);

        Assert.Equal(0, code);
        // The native image path is built from WINDIR plus
        // `/assembly/NativeImages_v4.0.30319_64/Game/Game.ni.dll`, with the assembly name taken
        // from Game.dll.
        Assert.Contains("NI file found: " + Path.Combine(work, "win") + "/assembly/NativeImages_v4.0.30319_64/Game/Game.ni.dll", output);
        // old.pdb is gone and the new PDB is the only file left.
        Assert.Equal(new[] { Path.Combine(symbols, "Game.ni.pdb") }, Directory.GetFiles(symbols));
    }

    [Fact]
    public void ExitCodesForNoNativeImageFailedCreationAndNoArgument()
    {
        string work = Directory.CreateTempSubdirectory("pdb").FullName;
        // No Game.dll exists yet, so this run finds no native image.
        Assert.Equal(1, Run(work, Path.Combine(work, "missing.dll")).code);
        // A plain file where the symbols folder goes: ngen can't write the PDB.
        File.WriteAllText(Path.Combine(work, @"C:\RennoRenStudioSymbols"), "in the way");
        File.WriteAllText(Path.Combine(work, "Game.dll"), "assembly");
        Assert.Equal(1, Run(work, Path.Combine(work, "Game.dll")).code);
        // With no argument the exit code is 2, unlike the 1 of both failures above.
        var (code, output) = Run(work);
        Assert.Equal(2, code);
        Assert.Contains("No arguments provided!", output);
    }
}
