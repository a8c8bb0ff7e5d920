using System.Collections.Generic;
using System.IO;
using FileTransfer;

namespace GMAssetCompiler.Output
{
    /// <summary>
    /// The native (C++) build of a target after GML2CPP wrote its sources: how the game data
    /// travels (inside the native program or beside it), and building, linking and packing.
    /// </summary>
    public interface IPlatformOutput
    {
        string Name { get; }
        IList<string> Archs { get; }
        bool UsesExternalWad();
        bool IsDLLBased();
        bool PerArchitectureObjectFiles();
        string OutputExt();
        bool Save2GMLObjFileLLVM(MemoryStream data, GMAssets assets, string path, string arch);
        void BuildDLL(string name, string outputDir, List<string> cppFiles, List<FileTransferItem> files, GMAssets assets);
        bool BuildMakeFile(List<string> cppFiles, List<string> objectFiles, List<string> sourceFiles, string arch);
        string GetLLVMOutputName(string name, string arch);
        bool LinkLLVM(string output, string objectDir, string runnerSourceDir, string arch, string cppDir, List<string> objectFiles);
    }
}
