using System;
using System.Collections.Generic;
using System.IO;
using App.Ini.Model;
using MemberDefinitions;

using SolbeTec.Resources;

namespace GMAssetCompiler
{
    internal static partial class Program
    {
        /// <summary>The extension functions the code calls, in the order they were first seen.</summary>
        public static List<ExtensionFunctionRef> ExtensionFunctionsUsed = new List<ExtensionFunctionRef>();

        /// <summary>Sets up the project model (003) and loads ProjectFile into Assets.</summary>
        static partial void LoadProject()
        {
            FileIO.SetDefaultFileFunctions();
            MessageIO.SetDefaultMessageFunctions();
            GMProject.LicenseModules = new LicenseModules.NoLicenseModules();
            ResourceInfo.FindAllResources();
            GMProject project;
            try
            {
                project = GMProject.LoadProjectBasic(Path.GetFullPath(ProjectFile), false);
            }
            catch (Exception ex)
            {
                Error.WriteLine("GMAssetCompiler: {0}", ex.Message);
                return;
            }
            if (project == null)
                return;
            ProjectInfo.SetProjectAsCurrent(project);
            if (string.IsNullOrEmpty(GameName))
                GameName = project.name;
            Assets = GMAssets.FromProject(project);
        }

        /// <summary>
        /// Compiles for MachineType: with --html5 the game becomes JavaScript (VM2JS), a target
        /// that outputs bytecode gets its data file (IFFSaver), a C++ (LLVM) target its sources.
        /// </summary>
        static partial void Compile(GMAssets assets)
        {
            string output = Path.Combine(OutputDir, SafeFileName(GameName) + (ExperimentalVM2JS ? ".js" : MachineType.Extension));
            if (MachineType.OutputType == OutputKind.ASM && !ExperimentalVM2JS)
            {
                CompileToVM = false;
                CompileNative(assets, output);
                return;
            }
            new IFFSaver().SaveIffFile(assets, output);
            if (ExitCode == 0)
                Out.WriteLine("written {0}", output);
        }

        /// <summary>The C++ back end (GML2CPP, CppWadBuilder) for an LLVM target.</summary>
        static void CompileNative(GMAssets assets, string output)
        {
            new CppWadBuilder().CompileToWad(assets, output);
            if (ExitCode == 0)
                Out.WriteLine("C++ sources in {0}", CppWadBuilder.CPPDir);
        }
    }
}
