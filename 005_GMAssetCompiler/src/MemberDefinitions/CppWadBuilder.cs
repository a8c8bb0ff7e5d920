/*
 * Produces the C++ half of an LLVM game build. It compiles the assets, serialises them into an
 * in-memory WAD, and writes a generated vars.cpp that registers variables, legacy functions and
 * scripts. It then passes the accumulated source and object lists to a platform exporter, which
 * builds a DLL or per-architecture objects and links them. CompileToWad drives the whole sequence,
 * and the static CPPDir it sets first is the directory that every later step writes into. When the
 * target path ends in .zip, the collected output files are packed into an archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GMAssetCompiler.Output;
using GMAssetCompiler;
using ArrayAccess;
using Bindings;
using FileTransfer;
using Naming;
using App.Tree;
using Platforms.LlvmTargets;
using Ionic.Zip;

namespace MemberDefinitions
{
    internal sealed class CppWadBuilder : WADSaver<GML2CPP>
    {
		/// <summary>
		/// Backing field for CPPDir. CompileToWad assigns it before anything is written, so the
		/// property is only meaningful after that call has started.
		/// </summary>
		static string accCPPDir;
		public static string CPPDir { get => accCPPDir; set => accCPPDir = value; }

		/// <summary>
		/// Picks the exporter by exact match on the machine type's display name. Any name not
		/// listed returns null.
		/// </summary>
		IPlatformOutput GetLLVMExporter()
		{
			var s = Program.MachineType.Name;
			switch(s)
			{
				case "Windows UAP LLVM"		: return new LLVM_WindowsUAP();
				case "iOS LLVM"				: return new LLVM_iOS();
				case "Android LLVM"			: return new LLVM_Android();
				case "Windows LLVM"			: return new LLVM_Windows();
				case "Linux LLVM"           : return new LinuxLlvmOutput();
				case "Mac LLVM"				: return new LLVM_Mac();
				case "Windows Phone 8 LLVM"	: return new LLVM_WindowsPhone();
				case "Windows 8 LLVM"		: return new LLVM_Windows8();
				case "PSVita LLVM"			: return new LLVM_PSVita();
				case "PS4 LLVM"				: return new LLVM_PS4();
				case "XBox One LLVM"		: return new LLVM_XBoxOne();
				case "Switch LLVM"			: return new LLVM_Switch();
				case "PS3 LLVM"				: return new LLVM_PS3();
				case "tvOS LLVM"			: return new LLVM_tvOS();
				case "Xbox Series XS LLVM"	: return new LLVM_XboxSeriesXS();
				case "PS5 LLVM"             : return new LLVM_PS5();
				case "Tizen LLVM"           : return new LLVM_Tizen();
				case "OperaGX LLVM"         : return new LLVM_OperaGX();
				default						: return null; 
			}
		}

		/// <summary>
		/// Empties a directory tree but keeps the root. Files are deleted first, then each
		/// subdirectory is emptied recursively before its own Delete(), because the non-recursive
		/// DirectoryInfo.Delete() only succeeds on an empty directory.
		/// </summary>
		void CleanCPPDir(string dir)
		{
			DirectoryInfo di = new DirectoryInfo(dir);
			foreach (FileInfo file in di.GetFiles())
				file.Delete();
			foreach (DirectoryInfo subDirectory in di.GetDirectories())
			{
				CleanCPPDir(subDirectory.FullName);
				subDirectory.Delete();
			}
		}

		/// <summary>
		/// The order matters: compile assets, serialise the WAD, write vars.cpp and the script
		/// files, write any external WAD, then build the DLL or per-architecture objects, and
		/// finally zip. Later steps read lists and streams that earlier steps fill.
		/// </summary>
		public void	CompileToWad(GMAssets assets, string path)
		{
			// For example, this gives <cache>/Scripts/<machine>. The Debug/Release subfolder in
			// dir is used only for per-architecture object output.
			CPPDir = Path.Combine(Program.ProjectCacheDir, "Scripts", Program.OriginalMachineName); 
			string	dir = Path.Combine(CPPDir, Program.DebugOutput ? "Debug" : "Release");
			assets.PrepareForWriting();
			// A failed compile or a nonzero exit code stops the build before any C++ file is
			// written.
			if (!CompileAssets(assets))
				return;
			if (Program.ExitCode != 0)
				return;
			if (Program.ZeusProject && (assets.FunctionClassifications & 1099511627776L) != 0)
				Program.CheckDataWin_Write();

			// Collects files that are later passed to BuildDLL and packed into the zip.
			// Architecture link outputs and, for WAD or archive machines, the target path are
			// appended further down.
			List<FileTransferItem>	tempFiles = new List<FileTransferItem>();
			Dictionary<string, uint>	assetOffsets = new Dictionary<string,uint>();
			
			MemoryStream	mStream = new MemoryStream();
			// Must run before WriteOutputFile, which bakes mStream.Length into g_nWADFileLength.
			SaveOutToMemoryStream(assets, mStream, tempFiles, assetOffsets);

			SaveWavs(assets, tempFiles);
			IPlatformOutput	llvm = GetLLVMExporter();
			Directory.CreateDirectory(CPPDir);
			string	fullFileName = Path.Combine(CPPDir, string.Format("{0}.vars.cpp", Program.SafeFileName(Program.GameName)));
			WriteOutputFile(mStream, assets, fullFileName, llvm.UsesExternalWad());
			string idsFileName = Path.Combine(CPPDir, "gmlids.h");

			// Force-inline scripts are gathered first because every compiled file, inline or not,
			// lists all inline sources as dependencies, followed by its own FileDependencies.
			List<string> inlineSources = new List<string>();
			List<string> inlineFiles = new List<string>();
			foreach (var script in CompiledCodes)
			{
				if (script.ForceInline)
				{
					inlineFiles.Add(script.FileName);
					inlineSources.Add(script.Code.SourceFileName);
				}
			}
			foreach (var script in CompiledCodes)
			{
				List<string> dependencies = new List<string>(inlineSources);
				dependencies.AddRange(script.Code.FileDependencies);
				script.WriteCompiledFile(dependencies);
			}
			// The ids header receives only the force-inline file names.
			GML2CPP.WriteIdsHeader(idsFileName, inlineFiles);

			// With an external WAD the serialised bytes go to disk instead of being embedded. The
			// exporter named LLVM-Windows writes data.win beside path rather than path itself.
			if (llvm.UsesExternalWad())
			{
				Program.Out.WriteLine("saving file {0}", path);
				if (llvm.Name == "LLVM-Windows")
					File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), "data.win"), mStream.ToArray());
				else
					File.WriteAllBytes(path, mStream.ToArray());
			}

			// cppfiles and sourceFiles are parallel lists, one entry per position. Generated files
			// with no GML origin pair with an empty source name.
			List<String>	cppfiles = new List<string>();
			List<string>	sourceFiles = new List<string>();
			foreach (var script in CompiledCodes)
			{
				cppfiles.Add(script.FileName);
				sourceFiles.Add(script.Code.SourceFileName);
			}
			cppfiles.Add(fullFileName);
			sourceFiles.Add("");
			cppfiles.Add(idsFileName);
			sourceFiles.Add("");

			// The pch files are created only when absent, so an existing pch.hpp or pch.cpp is
			// left untouched. Only the header is added to cppfiles.
			string pchHeader = Path.Combine(CPPDir, "pch.hpp");
			if (!File.Exists(pchHeader))
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("#include <YYGML.h>");
				sb.AppendLine("#include \"gmlids.h\"");
				File.WriteAllText(pchHeader, sb.ToString());
				Program.AddGeneratedFile(pchHeader);
			}
			string pchSource = Path.Combine(CPPDir, "pch.cpp");
			if (!File.Exists(pchSource))
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("#include \"pch.hpp\"");
				File.WriteAllText(pchSource, sb.ToString());
				Program.AddGeneratedFile(pchSource);
			}
			cppfiles.Add(pchHeader);
			sourceFiles.Add("");

			// When the WAD is embedded, the asset data is first saved as an object file with
			// extension from OutputExt and an empty architecture. That file, or the external path,
			// joins the DLL inputs.
			if (llvm.IsDLLBased())
			{
				string assetOutputPath = path;
				if (!llvm.UsesExternalWad())
				{
					assetOutputPath = Path.Combine(CPPDir, string.Format("{0}.gml{1}", Program.SafeFileName(Program.GameName), llvm.OutputExt()));
					llvm.Save2GMLObjFileLLVM(mStream, assets, assetOutputPath, "");
				}
				cppfiles.Add(assetOutputPath);
				if (Program.MachineType is WadMachineType || Program.MachineType is ArchiveMachineType)
					tempFiles.Add(new FileTransferItem(path));
				llvm.BuildDLL(Program.SafeFileName(Program.GameName), Program.OutputDir, cppfiles, tempFiles, assets);
			}

			// Each architecture gets its own output folder and object list. The list holds one
			// object per script in CompiledCodes order, then the vars object, two empty entries,
			// and the asset object only when the WAD is embedded.
			if (llvm.PerArchitectureObjectFiles())
			{
				foreach(var arch in llvm.Archs)
				{
					Program.Out.WriteLine("Build for architecture - {0}\n", arch);
					string outDir = Path.Combine(dir, arch);
					Directory.CreateDirectory(outDir);
					string assetObjOutputPath = Path.Combine(outDir, string.Format("{0}.gml.o", Program.SafeFileName(Program.GameName)));
					string varsObjOutputPath = Path.Combine(outDir, string.Format("{0}.vars.o", Program.SafeFileName(Program.GameName)));

					List<string> makeFileObjectFies = new List<string>();

					foreach (var script in CompiledCodes)
					{
						string objName = Path.Combine(outDir, string.Format("{0}.gml.o", script.Code.Name));
						makeFileObjectFies.Add(objName);
					}
					makeFileObjectFies.Add(varsObjOutputPath);
					makeFileObjectFies.Add("");
					makeFileObjectFies.Add("");
					bool result = true;

					if (!llvm.UsesExternalWad())
					{
						makeFileObjectFies.Add(assetObjOutputPath);
						result = llvm.Save2GMLObjFileLLVM(mStream, assets, assetObjOutputPath, arch);
					}
					// Each failure in the asset object or makefile step sets ExitCode to 1 and
					// moves on to the next architecture. A link failure instead breaks out of the
					// loop, leaving later architectures unbuilt.
					if (result)
						result = llvm.BuildMakeFile(cppfiles, makeFileObjectFies, sourceFiles, arch);
					else
						Program.ExitCode = 1;

					if (result)
					{
						string output = llvm.GetLLVMOutputName(Program.SafeFileName(Program.GameName), arch);
						Program.Out.WriteLine("linking {0}", Path.GetFileName(output));
						Directory.CreateDirectory(Path.GetDirectoryName(output));
						if (!llvm.LinkLLVM(output, outDir, Program.LLVMSourceDir, arch, CPPDir, makeFileObjectFies))
							break;
						tempFiles.Add(new FileTransferItem(output));
					}
					else
						Program.ExitCode = 1;
				}
			}

			// Zip output if required
			if (Path.GetExtension(path) == ".zip")
			{
				// Any existing zip at path is deleted and rebuilt from scratch. options.ini, when
				// present, is added first under assets.
				File.Delete(path);
				using (FileStream fs = File.Create(path))
				{
					ZipOutputStream stream = new ZipOutputStream(fs);

					// lets add OptionsIniFile if we have one
					if (!string.IsNullOrEmpty(Program.OptionsIniFileName) && File.Exists(Program.OptionsIniFileName))
					{
						stream.PutNextEntry("assets\\options.ini");
						byte[] buffer = File.ReadAllBytes(Program.OptionsIniFileName);
						stream.Write(buffer, 0, buffer.Length);
					}
					foreach (var tempFile in tempFiles)
					{
						if (File.Exists(tempFile.SourceFileName))
						{
							// Assumes each source file lies under OutputDir. For example,
							// OutputDir C:\out and file C:\out\snd\A b.ogg give snd\A b.ogg; for
							// AssetKind.File this becomes snd\a_b.ogg, and the entry is
							// assets\snd\a_b.ogg.
							string relFileName = tempFile.SourceFileName.Substring(Program.OutputDir.Length + 1);

							if (tempFile.Type == AssetKind.File)
							{
								relFileName = relFileName.ToLower().Replace(' ', '_');
							}
							string entryFilename = Path.Combine("assets", relFileName);
							// Files with .mp3 or .ogg extensions are stored without compression;
							// everything else uses best compression.
							string ext = Path.GetExtension(entryFilename);
							if (ext == ".mp3" || ext == ".ogg")
								stream.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
							else
								stream.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
							// When two files map to the same entry name, the first one wins and
							// each later one only prints a warning.
							if (stream.ContainsEntry(entryFilename) == false)
							{
								stream.PutNextEntry(entryFilename);
								byte[] buffer = File.ReadAllBytes(tempFile.SourceFileName);
								if (buffer.Length > 0)
									stream.Write(buffer, 0, buffer.Length);
							}
							else
								Program.Out.WriteLine("Warning :: trying to output duplicate resource in WAD file {0}", relFileName);
						}
					}
					stream.Close();
				}
			}
		}

        /// <summary>
        /// Emits vars.cpp as one string. It defines a YYVAR per distinct name, the NULL-terminated
        /// g_Vars and g_Funcs tables, forward declarations, script ids, the g_GMLFuncs table, and
        /// InitLLVM, which passes everything to the runtime.
        /// </summary>
        void WriteOutputFile(MemoryStream memoryStream, GMAssets assets, string fileName, bool extRes)
		{
			StringBuilder	sb = new StringBuilder();

			sb.AppendLine("#include \"pch.hpp\"");

			// Keyed by variable name, so a name that appears as both a global and an instance
			// variable gets a single g_VAR_ definition, using the id from whichever loop sees it
			// first.
			Dictionary<string, string> strings = new Dictionary<string, string>();
			foreach(var kvp in GML2CPP.GlobalVariables)
			{
				if (!strings.ContainsKey(kvp.Value))
				{
					sb.AppendFormat("YYVAR g_VAR_{0} = {{ \"{0}\",  kVARID_{1} }};\n", kvp.Value, kvp.Key);
					strings.Add(kvp.Value, kvp.Value);
				}
			}
			foreach (var kvp in GML2CPP.InstanceVariables)
			{
				if (!strings.ContainsKey(kvp.Value))
				{
					sb.AppendFormat("YYVAR g_VAR_{0} = {{ \"{0}\",  kVARID_{1} }};\n", kvp.Value, kvp.Key);
					strings.Add(kvp.Value, kvp.Value);
				}
			}
			// String literals without a matching variable get id -1.
			foreach(var literal in GML2CPP.Strings)
			{
				if (!strings.ContainsKey(literal))
					sb.AppendFormat("YYVAR g_VAR_{0} = {{ \"{0}\", -1 }};\n", literal);
			}
			sb.AppendLine();
			// g_Vars order is globals, then instance variables not already among the globals, then
			// literals. nInstanceVariables counts only the middle group.
			sb.AppendFormat("YYVAR* g_Vars[] = {{\n");
			foreach (var kvp in GML2CPP.GlobalVariables)
			{
				sb.AppendFormat("&g_VAR_{0},\n", kvp.Value);
			}
			int nInstanceVariables = 0;
			foreach (var kvp in GML2CPP.InstanceVariables)
			{
				if (GML2CPP.GlobalVariables.ContainsValue(kvp.Value))
					continue;
				sb.AppendFormat("&g_VAR_{0},\n", kvp.Value);
				nInstanceVariables++;
			}
			foreach(var literal in GML2CPP.Strings)
			{
				if (strings.ContainsKey(literal))
					continue;
				sb.AppendFormat("&g_VAR_{0},\n", literal);
			}
			sb.AppendFormat("NULL\n");
			sb.AppendFormat("}};\n");
			sb.AppendLine();
			// Each legacy function entry uses GMLName for the C++ symbol and OrigGMLName as its
			// stored string.
			foreach (var kvp in GML2CPP.LegacyUsed)
			{
				sb.AppendFormat("YYVAR g_FUNC_{0} = {{ \"{1}\", 0 }};\n", kvp.Value.GMLName, kvp.Value.OrigGMLName);
			}
			sb.AppendLine();
			sb.AppendFormat("YYVAR* g_Funcs[] = {{\n");
			foreach (var kvp in GML2CPP.LegacyUsed)
			{
				sb.AppendFormat("&g_FUNC_{0},\n", kvp.Value.GMLName);
			}
			sb.AppendFormat("NULL\n");
			sb.AppendFormat("}};\n");
			sb.AppendLine();

			sb.AppendLine("extern unsigned char g_WAD[];");
			sb.AppendLine("SYYStackTrace* SYYStackTrace::s_pStart = NULL;");
			sb.AppendFormat("int nGlobalVariables = {0};\n", GML2CPP.GlobalVariables.Count);
			sb.AppendFormat("int nInstanceVariables = {0};\n", nInstanceVariables);
			sb.AppendFormat("int g_nWADFileLength = {0};\n", memoryStream.Length);
			if (extRes)
				sb.AppendLine("char* g_pWAD = (char*)NULL;");
			else
				sb.AppendLine("char* g_pWAD = (char*)&g_WAD[0];");
			
			// Non-inline scripts get a prototype from their signature. Every sub-function is
			// declared with the fixed YYGML calling signature whether its parent is inline or not.
			foreach (var code in CompiledCodes)
			{
				if (!code.ForceInline)
				{
					sb.AppendFormat("{0};", code.FuncSignature.BuildCppSignature());
					sb.AppendLine();
				}
				foreach (var kvp in code.Code.SubFunctions)
				{
					sb.AppendFormat("YYRValue& {0}( CInstance* pSelf, CInstance* pOther, YYRValue& result, int count, YYRValue** _args );", kvp.Key);
					sb.AppendLine();
				}
			}
			
			// Ids run from 100000 across scripts and their sub-functions in the same order as
			// g_GMLFuncs. For example, a script with two sub-functions takes 100000 to 100002, and
			// the next script takes 100003.
			int nVariables = 0;
			foreach (var code in CompiledCodes)
			{
				{
					sb.AppendFormat("YYVAR g_Script_{0} = {{ \"{0}\", {1} }};", code.Code.Name, nVariables + 100000);
					sb.AppendLine();
					nVariables++;
				}
				foreach (var kvp in code.Code.SubFunctions)
				{
					sb.AppendFormat("YYVAR g_Script_{0} = {{ \"{0}\", {1} }};", kvp.Key, nVariables + 100000);
					sb.AppendLine();
					nVariables++;
				}
			}
			
			sb.Append("YYGMLFuncs g_GMLFuncs[] = {\n");
			int nScript = 0;
			string gscrap;	
			string arg;
			foreach (var code in CompiledCodes)
			{
				gscrap = code.Code.Name;
				// Substring(17) skips the 16-character prefix plus one more character. For
				// example, gml_GlobalScript_Foo gives Foo and points at g_Script_Foo, while
				// gml_GlobalScript_3 starts with a digit and gets a NULL variable pointer.
				if (gscrap.StartsWith("gml_GlobalScript"))
				{
					arg = code.Code.Name.Substring(17);
					if (Char.IsDigit(arg[0]))
						sb.AppendFormat("{{ \"{0}\", (PFUNC_YYGML){0}, NULL }}, //  {1}, 0x{1:X}, {2}", code.Code.Name, nScript, code.Code.CodeIndex, arg);
					else
						sb.AppendFormat("{{ \"{0}\", (PFUNC_YYGML){0}, &g_Script_{0} }}, //  {1}, 0x{1:X}, {2}", code.Code.Name, nScript, code.Code.CodeIndex, arg);
				}
				else if (gscrap.StartsWith("gml_Script"))
					sb.AppendFormat("{{ \"{0}\", (PFUNC_YYGML){0}, &g_Script_{0} }}, //  {1}, 0x{1:X}, {2}", code.Code.Name, nScript, code.Code.CodeIndex);
				else
					sb.AppendFormat("{{ \"{0}\", (PFUNC_YYGML){0}, &g_Script_{0} }}, //  {1}, 0x{1:X}, {2}", code.Code.Name, nScript, code.Code.CodeIndex);
				sb.AppendLine();
				nScript++;
				foreach (var kvp in code.Code.SubFunctions)
				{
					sb.AppendFormat("{{ \"{0}\", (PFUNC_YYGML){0}, &g_Script_{0} }}, //  {1}, 0x{1:X}", kvp.Key, nScript);
					sb.AppendLine();
					nScript++;
				}
			}
			
			// An empty table still gets one NULL element, so the C++ initialiser is never empty.
			if (nScript == 0)
				sb.AppendLine("{ NULL }");
			
			sb.Append("};\n");

			// Only compiled when YYLLVM_SEP_DLL is defined. It gives the module its own global
			// object pointer and math epsilon, which the host sets through SetLLVMVar.
			sb.AppendLine("#if defined(YYLLVM_SEP_DLL)");
			sb.AppendLine("\tYYObjectBase*\t\tg_pGlobal = NULL;");
			sb.AppendLine("\tdouble\t\t\tg_GMLMathEpsilon = 1e-10;");
			sb.AppendLine("\tYYCEXPORT\t\tvoid SetLLVMVar( eLLVMVars _key, const YYRValue* _pVal ) {");
			sb.AppendLine("\t\tswitch( _key ) {");
			sb.AppendLine("\t\tcase eYYVar_Global:");
			sb.AppendLine("\t\t\tg_pGlobal = (YYObjectBase*)_pVal->ptr;");
			sb.AppendLine("\t\t\tbreak;");
			sb.AppendLine("\t\tcase eYYVar_MathEpsilon:");
			sb.AppendLine("\t\t\tg_GMLMathEpsilon = _pVal->val;");
			sb.AppendLine("\t\t} // end switch");
			sb.AppendLine("\t} // end SetLLVMVar");
			sb.AppendLine("#endif");
			sb.AppendLine("YYCEXPORT void InitLLVM( SLLVMVars* _pVars ) {");
			// Mirrors the g_pWAD choice above: NULL for an external WAD, otherwise the embedded
			// g_WAD array.
			if (extRes)
				sb.AppendLine("_pVars->pWad =  NULL;");
			else
				sb.AppendLine("_pVars->pWad =  (char*)&g_WAD[0];");
			sb.AppendLine("_pVars->nWadFileLength = g_nWADFileLength;");
			sb.AppendLine("_pVars->nGlobalVariables = nGlobalVariables+nInstanceVariables;");
			sb.AppendLine("_pVars->nInstanceVariables = nGlobalVariables+nInstanceVariables;");
			// Receives the final nScript, which is the total count of scripts plus sub-functions
			// written to g_GMLFuncs.
			sb.AppendLine(string.Format("_pVars->nMiroRen = {0};", nScript));
			sb.AppendLine("_pVars->ppVars = &g_Vars[0];");
			sb.AppendLine("_pVars->ppFuncs = &g_Funcs[0];");
			sb.AppendLine("_pVars->pGMLFuncs = &g_GMLFuncs[0];");
			sb.AppendLine("_pVars->pYYStackTrace = &SYYStackTrace::s_pStart;");
			// Emits a call to YYGML_color_get_red only for 64-bit games.
			if (Program.Is64BitGame)
				sb.AppendLine("YYGML_color_get_red(0x0); // ensure that EvdaRen.Lib is linked in on windows x64");
			sb.AppendLine("} // end InitLLVM");

			File.WriteAllText(fileName, sb.ToString());
		}

		/// <summary>
		/// Dumps the stream as a C byte array named g_WAD, 16 bytes per line, each full line
		/// followed by a printable-ASCII comment. GetBuffer can be longer than the data, so reads
		/// are bounded by Length.
		/// </summary>
		void Save2GMLCPPFile(MemoryStream memoryStream, GMAssets assets, string fileName)
		{
			StringBuilder	sb = new StringBuilder();
			sb.Append("#include <YYGML.h>\n");
			sb.Append("unsigned char g_WAD[] = {\n");
			int j = 0;
			int nItemsPerLine = 16;
			byte[] buf = memoryStream.GetBuffer();
			while (j + nItemsPerLine <= memoryStream.Length)
			{
				for (int i = j; i < (j + nItemsPerLine); i++)
				{
					sb.AppendFormat("0x{0:x2}, ", buf[i]);
				}
				sb.Append("     // ");
				for (int i = j; i < (j + nItemsPerLine); i++)
				{
					// Backslash (92) is shown as '.' because a trailing backslash would splice the
					// next source line into this // comment.
					sb.AppendFormat("{0:c}", (buf[i] >= 32) && (buf[i] < 128) && (buf[i] != 92) ? (char)buf[i] : '.');
				}
				sb.AppendLine();
				j += nItemsPerLine;
			}
			// Leftover bytes follow without a comment. For example, 37 bytes give two full lines
			// and then 5 trailing values.
			for (; (j < memoryStream.Length); j++)
			{
				sb.AppendFormat("0x{0:x2}, ", buf[j]);
			}
			sb.Append("};\n");
			File.WriteAllText(fileName, sb.ToString());
		}
	}
}
