// Stand-in for the per-platform native toolchains (LLVM exporters: SDK compilers and linkers that
// are not to be had here). Each exporter keeps the game data beside the program, writes a makefile
// that lists every generated C++ file with its object, and "links" by writing a link list of the
// objects in place of the program. Built into 005_GMAssetCompiler.
using System.Collections.Generic;
using System.IO;
using System.Text;
using FileTransfer;
using GMAssetCompiler;
using GMAssetCompiler.Output;

namespace GMAssetCompiler.Output
{
    public class LLVMExporterStandIn : IPlatformOutput
    {
        private readonly string name;

        protected LLVMExporterStandIn(string name)
        {
            this.name = name;
        }

        public string Name => name;
        public IList<string> Archs { get; } = new List<string> { "x86_64" };
        public bool UsesExternalWad() => true;
        public bool IsDLLBased() => false;
        public bool PerArchitectureObjectFiles() => true;
        public string OutputExt() => ".o";

        public bool Save2GMLObjFileLLVM(MemoryStream data, GMAssets assets, string path, string arch)
        {
            File.WriteAllBytes(path, data.ToArray());
            return true;
        }

        public void BuildDLL(string gameName, string outputDir, List<string> cppFiles, List<FileTransferItem> files, GMAssets assets)
        {
        }

        public bool BuildMakeFile(List<string> cppFiles, List<string> objectFiles, List<string> sourceFiles, string arch)
        {
            StringBuilder make = new StringBuilder();
            make.AppendLine("# " + name + " " + arch + ": objects from the generated C++ files");
            for (int i = 0; i < cppFiles.Count && i < objectFiles.Count; i++)
            {
                if (!string.IsNullOrEmpty(objectFiles[i]) && cppFiles[i].EndsWith(".cpp"))
                    make.AppendFormat("{0}: {1}\n\t$(CXX) $(CXXFLAGS) -c {1} -o {0}\n", objectFiles[i], cppFiles[i]);
            }
            string dir = Path.GetDirectoryName(objectFiles.Find(f => !string.IsNullOrEmpty(f)) ?? Program.OutputDir);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Makefile"), make.ToString());
            return true;
        }

        public string GetLLVMOutputName(string gameName, string arch)
        {
            return Path.Combine(Program.OutputDir, arch, gameName);
        }

        public bool LinkLLVM(string output, string objectDir, string runnerSourceDir, string arch, string cppDir, List<string> objectFiles)
        {
            Program.Out.WriteLine("{0}: no native toolchain here; writing the link list {1}.link", name, output);
            File.WriteAllLines(output + ".link", objectFiles.FindAll(f => !string.IsNullOrEmpty(f)));
            return true;
        }

        /// <summary>Prepares the Xcode-style project of an Apple target (nothing to prepare here).</summary>
        public void method_18(GMAssets assets) { }
        public void method_21(GMAssets assets) { }
        public void method_22(GMAssets assets) { }

        /// <summary>Builds the Apple project from the given sources (listed in a build list here).</summary>
        public void imethod_9(string gameName, string outputDir, List<string> sources, List<FileTransferItem> files, GMAssets assets)
        {
            List<string> lines = new List<string>(sources);
            foreach (FileTransferItem file in files)
                lines.Add(file.SourceFileName);
            File.WriteAllLines(Path.Combine(outputDir, gameName + "." + name + ".build"), lines);
        }

        public void vmethod_3(GMAssets assets) { }
    }

    public sealed class LLVM_WindowsUAP : LLVMExporterStandIn { public LLVM_WindowsUAP() : base("LLVM-WindowsUAP") { } }
    public sealed class LLVM_iOS : LLVMExporterStandIn { public LLVM_iOS() : base("LLVM-iOS") { } }
    public sealed class LLVM_Android : LLVMExporterStandIn { public LLVM_Android() : base("LLVM-Android") { } }
    public sealed class LLVM_Windows : LLVMExporterStandIn { public LLVM_Windows() : base("LLVM-Windows") { } }
    public sealed class LinuxLlvmOutput : LLVMExporterStandIn { public LinuxLlvmOutput() : base("LLVM-Linux") { } }
    public sealed class LLVM_Mac : LLVMExporterStandIn { public LLVM_Mac() : base("LLVM-Mac") { } }
    public sealed class LLVM_WindowsPhone : LLVMExporterStandIn { public LLVM_WindowsPhone() : base("LLVM-WindowsPhone") { } }
    public sealed class LLVM_Windows8 : LLVMExporterStandIn { public LLVM_Windows8() : base("LLVM-Windows8") { } }
    public sealed class LLVM_PSVita : LLVMExporterStandIn { public LLVM_PSVita() : base("LLVM-PSVita") { } }
    public sealed class LLVM_PS4 : LLVMExporterStandIn { public LLVM_PS4() : base("LLVM-PS4") { } }
    public sealed class LLVM_XBoxOne : LLVMExporterStandIn { public LLVM_XBoxOne() : base("LLVM-XBoxOne") { } }
    public sealed class LLVM_Switch : LLVMExporterStandIn { public LLVM_Switch() : base("LLVM-Switch") { } }
    public sealed class LLVM_PS3 : LLVMExporterStandIn { public LLVM_PS3() : base("LLVM-PS3") { } }
    public sealed class LLVM_tvOS : LLVMExporterStandIn { public LLVM_tvOS() : base("LLVM-tvOS") { } }
    public sealed class LLVM_XboxSeriesXS : LLVMExporterStandIn { public LLVM_XboxSeriesXS() : base("LLVM-XboxSeriesXS") { } }
    public sealed class LLVM_PS5 : LLVMExporterStandIn { public LLVM_PS5() : base("LLVM-PS5") { } }
    public sealed class LLVM_Tizen : LLVMExporterStandIn { public LLVM_Tizen() : base("LLVM-Tizen") { } }
    public sealed class LLVM_OperaGX : LLVMExporterStandIn { public LLVM_OperaGX() : base("LLVM-OperaGX") { } }
}
