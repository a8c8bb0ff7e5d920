/*
 * Turns the command line into the public static settings every other pass reads, then drives one
 * build. Main parses options with NDesk.Options, rejects leftover dash arguments, takes the
 * project from --project or the first positional argument and resolves the target by name,
 * returning 2 on any of these usage errors. Run then fills default folders from the project path,
 * loads Assets and compiles it, returning 1 when loading yields nothing and otherwise ExitCode,
 * which error helpers such as InternalError set to 1. ProjectFile must be set before Run, since
 * SetDefaultFolders builds every folder from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using App.Ini;
using App.Ini.Model;
using NDesk.Options;

namespace GMAssetCompiler
{
    /// <summary>
    /// The compiler's start: reads the command line into the settings the passes read, loads the
    /// project, runs the compile for the chosen target and returns ExitCode.
    /// </summary>
    internal static partial class Program
    {
        #region Settings (set from the command line)
        /// <summary>
        /// The message helpers write through these two writers, so assigning other TextWriters here
        /// redirects all their output; WriteError, the warnings and InternalError go to Out, and
        /// only WriteErrorLine goes to Error.
        /// </summary>
        public static TextWriter Out = Console.Out;
        public static TextWriter Error = Console.Error;
        /// <summary>
        /// Starts at 0; InternalError and the duplicate-name checks in the compile passes set it to
        /// 1 without stopping the build, and Run returns whatever it holds at the end.
        /// </summary>
        public static int ExitCode;
        public static GMAssets Assets;
        public static IPlatformTarget MachineType;
        /// <summary>
        /// The --target text; FindTarget matches it case-insensitively against each target's Name,
        /// so "windows" picks the same target as "Windows".
        /// </summary>
        public static string OriginalMachineName = "Windows";
        public static string Config = "Default";
        /// <summary>
        /// -1 has every bit set, so an extension whose config mask is any non-zero value shares a
        /// bit with it: 0x4 &amp; -1 = 0x4, kept. Narrowing it to 0x2 drops entries whose mask is
        /// 0x4.
        /// </summary>
        public static long TargetMask = -1L;
        public static string ProjectFile;
        public static string GameName;
        public static string OutputDir;
        public static string TempBaseDir;
        public static string ProjectCacheDir;
        /// <summary>
        /// Despite the default of "", --shaders stores a folder path here.
        /// </summary>
        public static string ShaderPreamble = "";
        public static string LLVMSourceDir;
        public static string PS4SDKDir;
        public static string PS5SDKDir;
        public static string HTMLRunner;
        public static string OptionsIniFileName;
        public static string PreProcessPathName;
        public static string YYDebugFile;
        public static string BuildType = "run";
        public static eScriptKind DefaultCodeKind = eScriptKind.GML;
        public static bool CompileToVM = true;
        public static bool ZeusProject = true;
        public static bool BigEndian;
        /// <summary>
        /// Inverted flags such as this one store v == null: NDesk passes a non-null value when the
        /// switch is given, so --x86 makes the game 32-bit, and null for the trailing-minus form
        /// (--x86-), which keeps the default.
        /// </summary>
        public static bool Is64BitGame = true;
        /// <summary>
        /// When false (--keep-dnd), CompileAssets clears its lists and returns true without
        /// compiling anything.
        /// </summary>
        public static bool RemoveDND = true;
        public static bool RemoveUnused;
        public static bool ShortCircuit = true;
        public static bool IgnoreCache;
        public static bool Verbose;
        public static bool CompileVerbose;
        public static bool DebugOutput;
        public static bool DOTOutput;
        public static bool ExperimentalVM2JS;
        public static bool InhibitErrorOutput;
        public static bool ExportMode;
        public static bool IsPublishMode;
        public static bool PNGCrush;
        /// <summary>
        /// CompileAssets sizes its first texture page from these two values.
        /// </summary>
        public static int TexturePageWidth = 2048;
        public static int TexturePageHeight = 2048;
        public static int MakerValue;
        /// <summary>
        /// Filled by each --feature; IsFeatureEnabled checks it with an exact, case-sensitive
        /// match.
        /// </summary>
        public static List<string> Features = new List<string>();
        /// <summary>
        /// Kept free of duplicates by AddGeneratedFile, which compares path strings exactly.
        /// </summary>
        public static List<string> GeneratedFiles = new List<string>();
        public static CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

        /// <summary>
        /// True while the macro pass reads scripts: macros are then checked and stored, and stray
        /// characters are not reported (the scripts are read again when they compile).
        /// </summary>
        public static bool ReadingMacros;

        /// <summary>Set when a compile asks for the output data file to be checked first.</summary>
        public static bool DataFileChecked;
        #endregion

        /// <summary>Texture groups by name; a gml_pragma can change a group's scale.</summary>
        public sealed class TextureGroupInfo
        {
            public string Name;
            public int TexScale = 1;
        }

        /// <summary>The options.ini given with --options-ini (an empty one when none is).</summary>
        public static IniFile OptionsIniFile => optionsIniFile ??= new IniFile(OptionsIniFileName ?? "");
        /// <summary>
        /// Created on the first read of OptionsIniFile and then reused, so OptionsIniFileName must
        /// be set before that read; a later change to the name is not picked up. A null name is
        /// passed on as "".
        /// </summary>
        private static IniFile optionsIniFile;

        /// <summary>
        /// Keyed by group name with the default, case-sensitive string comparer.
        /// </summary>
        public static Dictionary<string, TextureGroupInfo> TextureGroups = new Dictionary<string, TextureGroupInfo>();

        /// <summary>The targets a --target name picks (IPlatformTarget.Name).</summary>
        public static IEnumerable<IPlatformTarget> KnownTargets()
        {
            // Scans every type in this assembly and yields a fresh instance of each concrete
            // IPlatformTarget with a public parameterless constructor, so every call builds new
            // objects; a target class without such a constructor can never be picked.
            foreach (Type type in typeof(Program).Assembly.GetTypes())
            {
                if (!type.IsAbstract && !type.IsInterface && typeof(IPlatformTarget).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                    yield return (IPlatformTarget)Activator.CreateInstance(type);
            }
        }

        public static IPlatformTarget FindTarget(string name)
        {
            // Returns the first match in the assembly's type order, or null when no Name matches,
            // which Main reports as an unknown target.
            return KnownTargets().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static OptionSet BuildOptions(List<string> errors, Action help)
        {
            OptionSet options = new OptionSet();
            // The help callback only records the request; Main acts on it after the whole command
            // line is parsed.
            options.Add("h|?|help", "print these options and exit", v => help());
            options.Add("p|project=", "the project file (.yyp) to compile", v => ProjectFile = v);
            options.Add("o|output=", "output folder (default: <project folder>/output)", v => OutputDir = v);
            options.Add("n|game=", "game name, used for output file names (default: the project's name)", v => GameName = v);
            options.Add("t|target=", "target platform by name, e.g. Windows, Linux, \"Linux LLVM\" (C++), Tizen (default: Windows)", v => OriginalMachineName = v);
            options.Add("c|config=", "project config (default: Default)", v => Config = v);
            // Typed options such as this one convert their text while parsing; a value that is not
            // a number makes Parse throw, which Main reports and answers with exit code 2.
            options.Add("target-mask=", "bit mask of the target; extensions are kept whose mask for the config shares a bit (default: all)", (long v) => TargetMask = v);
            options.Add("temp=", "temporary folder (default: <output>/temp)", v => TempBaseDir = v);
            options.Add("cache=", "project cache folder (default: <output>/cache)", v => ProjectCacheDir = v);
            // Plain switches set their flag to v != null: present gives true, the trailing-minus
            // form gives false.
            options.Add("ignore-cache", "rebuild cached shader and C++ output", v => IgnoreCache = v != null);
            options.Add("js", "scripts are JavaScript, not GML", v => DefaultCodeKind = v != null ? eScriptKind.JavaScript : eScriptKind.GML);
            options.Add("html5", "write the game as JavaScript (VM2JS) instead of a data file", v => ExperimentalVM2JS = v != null);
            options.Add("html-runner=", "JavaScript runner file appended to the --html5 output", v => HTMLRunner = v);
            options.Add("llvm-source=", "source folder of the native (C++) runner", v => LLVMSourceDir = v);
            options.Add("shaders=", "folder holding the Shaders tools and common shader sources", v => ShaderPreamble = v);
            options.Add("ps4-sdk=", "PS4 SDK folder", v => PS4SDKDir = v);
            options.Add("ps5-sdk=", "PS5 SDK folder", v => PS5SDKDir = v);
            options.Add("options-ini=", "options.ini file packed with the game", v => OptionsIniFileName = v);
            options.Add("preprocess=", "folder of preprocessed resources", v => PreProcessPathName = v);
            options.Add("build=", "build type: run, exe (no debug file) (default: run)", v => BuildType = v);
            options.Add("tpage-width=", "texture page width (default: 2048)", (int v) => TexturePageWidth = v);
            options.Add("tpage-height=", "texture page height (default: 2048)", (int v) => TexturePageHeight = v);
            options.Add("feature=", "turn a language feature on (e.g. nullish); may be repeated", v => Features.Add(v));
            options.Add("big-endian", "write the data file big-endian", v => BigEndian = v != null);
            options.Add("x86", "32-bit game (default: 64-bit)", v => Is64BitGame = v == null);
            options.Add("gms1", "the project is of the older (XML) kind", v => ZeusProject = v == null);
            options.Add("no-short-circuit", "evaluate both sides of && and ||", v => ShortCircuit = v == null);
            options.Add("remove-unused", "leave out objects no room or code uses", v => RemoveUnused = v != null);
            options.Add("keep-dnd", "skip the compile passes (constants, scripts, rooms, objects...)", v => RemoveDND = v == null);
            options.Add("export", "export mode", v => ExportMode = v != null);
            options.Add("publish", "publish mode", v => IsPublishMode = v != null);
            options.Add("debug", "debug build of the native code", v => DebugOutput = v != null);
            options.Add("dot", "write DOT graphs of the compiled code", v => DOTOutput = v != null);
            options.Add("no-errors", "do not print compile errors", v => InhibitErrorOutput = v != null);
            options.Add("v|verbose", "verbose output", v => Verbose = v != null);
            options.Add("compile-verbose", "print the trees and disassembly of each script", v => CompileVerbose = v != null);
            return options;
        }

        public static int Main(string[] args)
        {
            bool helpWanted = false;
            List<string> errors = new List<string>();
            OptionSet options = BuildOptions(errors, () => helpWanted = true);
            List<string> rest;
            try
            {
                // Parse returns the arguments it did not consume as options, which are checked
                // below for stray switches and the positional project file.
                rest = options.Parse(args);
            }
            catch (Exception ex)
            {
                Error.WriteLine("GMAssetCompiler: {0}", ex.Message);
                Error.WriteLine("Try 'GMAssetCompiler --help'.");
                return 2;
            }
            // Checked only after every option was applied, so --help wins over a missing project
            // or bad target and exits with 0 before either is tested.
            if (helpWanted)
            {
                Out.WriteLine("Usage: GMAssetCompiler [options] <project.yyp>");
                Out.WriteLine("Compiles a project into the target's data file (or C++ / JavaScript).");
                Out.WriteLine();
                options.WriteOptionDescriptions(Out);
                return 0;
            }
            // Leftover arguments starting with '-' are unknown switches; a lone "-" passes this
            // check because its length is 1 and may become the project file.
            string unknown = rest.FirstOrDefault(a => a.Length > 1 && a.StartsWith("-"));
            if (unknown != null)
            {
                Error.WriteLine("GMAssetCompiler: unknown option '{0}'. Try 'GMAssetCompiler --help'.", unknown);
                return 2;
            }
            // --project takes precedence; otherwise the first positional argument is the project
            // and any further ones are ignored.
            if (ProjectFile == null && rest.Count > 0)
                ProjectFile = rest[0];
            if (string.IsNullOrEmpty(ProjectFile))
            {
                Error.WriteLine("GMAssetCompiler: no project given. Try 'GMAssetCompiler --help'.");
                return 2;
            }
            MachineType = FindTarget(OriginalMachineName);
            // An unknown target stops with exit code 2; the message lists every known Name in
            // alphabetical order, built by a second KnownTargets scan.
            if (MachineType == null)
            {
                Error.WriteLine("GMAssetCompiler: unknown target '{0}'. Known: {1}", OriginalMachineName, string.Join(", ", KnownTargets().Select(t => t.Name).OrderBy(n => n)));
                return 2;
            }
            return Run();
        }

        /// <summary>Loads the project, compiles it for MachineType and returns ExitCode.</summary>
        public static int Run()
        {
            // Folders come first: they are derived from ProjectFile and created on disk before the
            // project is loaded and compiled.
            SetDefaultFolders();
            LoadProject();
            // A null Assets ends the run with exit code 1 without calling Compile.
            if (Assets == null)
            {
                Error.WriteLine("GMAssetCompiler: the project {0} could not be loaded.", ProjectFile);
                return 1;
            }
            // Compile reports its outcome only through ExitCode, which is returned as it stands.
            Compile(Assets);
            return ExitCode;
        }

        /// <summary>Loads ProjectFile (through 003) into Assets.</summary>
        static partial void LoadProject();

        /// <summary>Runs the back end the target and options choose.</summary>
        static partial void Compile(GMAssets assets);

        /// <summary>Fills the folders left unset from the project's place.</summary>
        public static void SetDefaultFolders()
        {
            // A relative ProjectFile is resolved against the current directory: for
            // "game/proj.yyp" run from /work, the defaults become /work/game/output,
            // /work/game/output/temp and /work/game/output/cache.
            string projectDir = Path.GetDirectoryName(Path.GetFullPath(ProjectFile));
            if (string.IsNullOrEmpty(OutputDir))
                OutputDir = Path.Combine(projectDir, "output");
            // OutputDir is always made absolute, even when given; a --temp or --cache value is
            // kept exactly as given.
            OutputDir = Path.GetFullPath(OutputDir);
            if (string.IsNullOrEmpty(TempBaseDir))
                TempBaseDir = Path.Combine(OutputDir, "temp");
            if (string.IsNullOrEmpty(ProjectCacheDir))
                ProjectCacheDir = Path.Combine(OutputDir, "cache");
            // CreateDirectory does nothing for a folder that already exists, so repeated runs
            // reuse the same folders.
            Directory.CreateDirectory(OutputDir);
            Directory.CreateDirectory(TempBaseDir);
            Directory.CreateDirectory(ProjectCacheDir);
        }

        #region Messages
        /// <summary>
        /// Prints to Out with an "Error : " prefix but leaves ExitCode alone; callers that must
        /// fail the build set it themselves.
        /// </summary>
        public static void WriteError(string format, params object[] args)
        {
            Out.WriteLine("Error : " + string.Format(format, args));
        }

        public static void WriteErrorLine(string format, object[] args)
        {
            Error.WriteLine(format, args);
        }

        /// <summary>
        /// Both warning helpers print to Out with a "Warning : " prefix and leave ExitCode
        /// unchanged.
        /// </summary>
        public static void WriteWarning(string format, string context, params object[] args)
        {
            Out.WriteLine("Warning : " + string.Format(format, args));
        }

        public static void ReportWarning(string format, params object[] args)
        {
            Out.WriteLine("Warning : " + string.Format(format, args));
        }

        /// <summary>An error in the project that stops a clean build: printed, ExitCode 1.</summary>
        public static void InternalError(string format, params object[] args)
        {
            // With no arguments the text is printed as it stands, so braces in a message are not
            // read as format items; ExitCode becomes 1 but the caller carries on.
            Out.WriteLine("Error : " + (args.Length > 0 ? string.Format(format, args) : format));
            ExitCode = 1;
        }

        #endregion

        #region Helpers
        /// <summary>
        /// The line of a position in a script. Macro text carries "#line name line" markers,
        /// which reset the script name and the count.
        /// </summary>
        public static int GetLineNumber(string source, int index, ref string scriptName)
        {
            int line = 1;
            if (source == null)
                return line;
            // An index past the end is clamped to the length; a negative one skips the loop and
            // gives 1.
            int end = Math.Min(index, source.Length);
            int lineStart = 0;
            for (int i = 0; i < end; i++)
            {
                if (source[i] != '\n')
                    continue;
                // Trimming '\r' lets CRLF text match the marker; a marker counts only when it
                // starts its line and a newline follows it before index.
                string text = source.Substring(lineStart, i - lineStart).TrimEnd('\r');
                line++;
                if (text.StartsWith("#line "))
                {
                    string[] parts = text.Split(' ');
                    // The last word must be an integer; everything between "#line" and it is the
                    // name, so "#line my script 5" gives "my script". A marker without a number
                    // only adds to the count.
                    if (parts.Length >= 3 && int.TryParse(parts[parts.Length - 1], out int marked))
                    {
                        scriptName = string.Join(" ", parts, 1, parts.Length - 2);
                        line = marked;
                    }
                }
                lineStart = i + 1;
            }
            return line;
        }

        /// <summary>True when syntax is only being checked (no compile run): never, for this start.</summary>
        public static bool IsSyntaxCheckOnly() => false;

        public static bool IsExportMode() => ExportMode;

        public static bool IsFeatureEnabled(string feature) => Features.Contains(feature);

        /// <summary>A file name without characters that are not letters, digits, '_' or '-'.</summary>
        public static string SafeFileName(string name)
        {
            // Any other character becomes '_' rather than being dropped, so "My Game!" gives
            // "My_Game_"; char.IsLetterOrDigit also accepts non-ASCII letters, and null gives "".
            StringBuilder builder = new StringBuilder();
            foreach (char ch in name ?? "")
                builder.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            return builder.ToString();
        }

        public static string CombineStrings(string[] parts) => string.Concat(parts);

        /// <summary>An id made from a text: its MD5 as 32 hex digits.</summary>
        public static string MakeId(string text)
        {
            // The same text always gives the same id: the MD5 of its UTF-8 bytes, lowercased.
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public static void EnsurePathToFile(string path)
        {
            // A bare file name has no folder part, so nothing is created for it.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }

        public static string GetTempFile()
        {
            // Falls back to the system temp folder while TempBaseDir is unset; only a unique name
            // is returned, and no file is created.
            string dir = TempBaseDir ?? Path.GetTempPath();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
        }

        public static void AddGeneratedFile(string path)
        {
            // A linear search on exact strings, so two spellings of one path are both kept.
            if (!GeneratedFiles.Contains(path))
                GeneratedFiles.Add(path);
        }

        /// <summary>True when the cached file is there, not ignored, and newer than its source.</summary>
        public static bool CacheAllows(bool ignoreCache, string cacheFile, string sourceFile)
        {
            // A missing cache file or ignoreCache always fails; a null or missing source passes.
            // Equal UTC write times count as up to date: cache 10:00 against source 10:00 passes,
            // against source 10:01 fails.
            if (ignoreCache || !File.Exists(cacheFile))
                return false;
            return sourceFile == null || !File.Exists(sourceFile) || File.GetLastWriteTimeUtc(cacheFile) >= File.GetLastWriteTimeUtc(sourceFile);
        }

        /// <summary>True when the output is there, not ignored, and newer than every input.</summary>
        public static bool IsCacheUpToDate(bool ignoreCache, string outputFile, List<string> inputs)
        {
            // Every input must pass CacheAllows; the final test covers an empty input list, which
            // then depends only on the output existing and the cache not being ignored.
            foreach (string input in inputs)
            {
                if (!CacheAllows(ignoreCache, outputFile, input))
                    return false;
            }
            return !ignoreCache && File.Exists(outputFile);
        }

        /// <summary>Checks that the data file can be written to the output folder.</summary>
        public static void CheckDataWin_Write()
        {
            // The flag is set before the probe, so it is true even when the write fails. A probe
            // file is written and deleted in OutputDir, which must already be set, as
            // SetDefaultFolders does; any failure becomes an InternalError, setting ExitCode to 1.
            DataFileChecked = true;
            string probe = Path.Combine(OutputDir, ".write_check");
            try
            {
                File.WriteAllText(probe, "");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                InternalError("cannot write to the output folder {0}: {1}", OutputDir, ex.Message);
            }
        }

        #endregion
    }
}
