/*
 * Compiles one GML script or event into a C++ source file and writes it to disk. Initialize
 * rewrites, optimises and type-checks the token tree, then builds the function body before
 * assembling the declarations that precede it. Those declarations are string byte arrays and
 * numeric constants, guarded by __YYNODEFS, followed by any sub-functions and the main function
 * with its local variables. The resulting text is kept in CompiledCode. WriteCompiledFile must run
 * after Initialize, because it writes CompiledCode to FileName unless the cache reports that file
 * current against its sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Ini;
using App.Json;
using Compiler.Core;
using FileTransfer;
using MemberDefinitions;

namespace GMAssetCompiler
{

internal sealed partial class GML2CPP : GmlTokenRewriter
{
    /// <summary>
    /// Sets up naming and a collision-free number for the script, runs the token tree through
    /// rewrite, optimisation and type-check, then assembles the complete C++ translation unit. Any
    /// exception is reported as a fatal compile error for this script, and CompiledCode is then not
    /// assigned by this call.
    /// </summary>
    public override void Initialize(GMAssets assets, CompiledScript script)
	{
		gameAssets = assets;
		Code = script;
		// Numbered argument names are registered only for scripts with no parent script name, and
		// only up to argument15. A script declaring 20 arguments still gets just argument0 to
		// argument15.
		if (script.NumArguments > 0 && script.ParentScriptName == null)
		{
			for (int i = 0; i < script.NumArguments; i++)
			{
				if (i >= 16)
				{
					break;
				}
				string argName = $"argument{i}";
				ArgumentNames.Add(argName, argName);
			}
		}
		// The bare "argument" name is added in every case, whether or not any numbered names were
		// added.
		ArgumentNames.Add("argument", "argument");
		try
		{
            FileName = Path.Combine(CppWadBuilder.CPPDir, $"{Program.SafeFileName(script.Name)}.gml.cpp");
			// Starts from the hash of the code plus the output path and probes upward to the first
			// number not already in AllUniqueNumbers. If the hash is 100 and both 100 and 101 are
			// taken, the script gets 102.
			UniqueNumber = (script.Code + FileName).GetHashCode();
			while (AllUniqueNumbers.ContainsKey(UniqueNumber))
			{
				UniqueNumber++;
			}
			AllUniqueNumbers.Add(UniqueNumber, FileName);
			BeginScript(script);
			// Only names with either prefix are treated as scripts; everything else is emitted as
			// a void event function.
			IsScript = (Code.Name.StartsWith("gml_Script_") || Code.Name.StartsWith("gml_GlobalScript_"));
			ReturnLabel = NewLocalVarName("__f{0}__");
			RewriteToken(script.Token);
			if (Program.CompileVerbose)
			{
				Console.WriteLine("-----\nRewriteTree\n-----");
				Console.WriteLine(script.Token);
			}
			// The optimised tree replaces script.Token, so the type check and BuildBlock both work
			// on the rewritten tree.
			script.Token = GMLCompile.RewriteTree(script.Token);
			if (Program.CompileVerbose)
			{
				Console.WriteLine("-----\nOptimizeTree\n-----");
				Console.WriteLine(script.Token);
			}
			GMLTypeChecker.CheckScript(script.Token);
			if (Program.CompileVerbose)
			{
				Console.WriteLine("-----\nTypeDecorator\n-----");
				Console.WriteLine(script.Token);
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("#include \"pch.hpp\"");
			// The body is built first and kept aside. It is appended only near the end, after the
			// declarations and locals that must precede it in the output.
			StringBuilder body = BuildBlock(script.Token);
			UsedStrings.Add(string.Format("g_Script_{0}", Code.Name));
			foreach (FunctionSignature item in ScriptsUsed)
			{
				stringBuilder.AppendFormat("{0};\n", item.BuildCppSignature());
			}
			foreach (string usedString in UsedStrings)
			{
				stringBuilder.AppendFormat("extern YYVAR {0};\n", usedString);
			}
			if (IsScript && Code.StaticVars.Count > 0)
			{
				stringBuilder.AppendFormat("extern YYVAR g_Script_{0};\n", Code.Name);
			}
			foreach (KeyValuePair<string, FunctionSignature> item2 in LocalLegacyUsed)
			{
				stringBuilder.AppendFormat("extern YYVAR g_FUNC_{0};\n", item2.Value.GMLName);
			}
			// Inside this guard, strings and constants get real definitions; in the #else branch
			// they get extern declarations. A build that defines __YYNODEFS therefore sees only
			// references.
			stringBuilder.AppendFormat("#ifndef __YYNODEFS");
			stringBuilder.AppendLine();
			foreach (KeyValuePair<string, byte[]> cPPString in CPPStrings)
			{
				stringBuilder.AppendFormat("char {0}[] = {{\n", cPPString.Key);
				byte[] bytes = cPPString.Value;
				int bytesPerLine = 16;
				int j;
				// Emits whole rows of 16 bytes, and j ends at the first byte that did not fill a
				// row. For 20 bytes this writes one row, and j stops at 16.
				for (j = 0; j < bytes.Length / bytesPerLine * bytesPerLine; j += bytesPerLine)
				{
					for (int k = j; k < j + bytesPerLine; k++)
					{
						// Values above 127 are cast so that a signed char initialiser is not a
						// narrowing conversion inside the brace list.
						if (bytes[k] > 127)
						{
							stringBuilder.AppendFormat("static_cast<char>(0x{0:x2}), ", bytes[k]);
						}
						else
						{
							stringBuilder.AppendFormat("0x{0:x2}, ", bytes[k]);
						}
					}
					stringBuilder.Append("     // ");
					for (int l = j; l < j + bytesPerLine; l++)
					{
						// Shows printable ASCII and replaces everything else with a dot. The
						// backslash is also replaced, so a trailing backslash cannot splice the
						// next line into this // comment.
						stringBuilder.AppendFormat("{0:c}", (bytes[l] >= 32 && bytes[l] < 128 && bytes[l] != 92) ? ((char)bytes[l]) : '.');
					}
					stringBuilder.AppendLine();
				}
				int m;
				// Writes the leftover bytes of a partial row. If the length is an exact multiple
				// of 16, this writes nothing, and an empty comment line still follows.
				for (m = j; m < bytes.Length; m++)
				{
					if (bytes[m] > 127)
					{
						stringBuilder.AppendFormat("static_cast<char>(0x{0:x2}), ", bytes[m]);
					}
					else
					{
						stringBuilder.AppendFormat("0x{0:x2}, ", bytes[m]);
					}
				}
				// Pads the partial row to a full 16 entries with six spaces each, the width of a
				// plain entry, so the comment column lines up. For 20 bytes, m runs from 20 to 32,
				// giving 12 pads.
				for (; m < (bytes.Length + (bytesPerLine - 1)) / bytesPerLine * bytesPerLine; m++)
				{
					stringBuilder.AppendFormat("      ");
				}
				stringBuilder.Append("     // ");
				for (int n = j; n < bytes.Length; n++)
				{
					stringBuilder.AppendFormat("{0:c}", (bytes[n] >= 32 && bytes[n] < 128 && bytes[n] != 92) ? ((char)bytes[n]) : '.');
				}
				stringBuilder.AppendLine();
				stringBuilder.AppendFormat("}};\n");
			}
			foreach (KeyValuePair<string, double> constantDef in ConstantDefs)
			{
				// InvariantCulture keeps a dot as the decimal separator in the generated C++
				// literal, whatever the machine's locale.
				stringBuilder.AppendFormat("DValue {0} = {{ {1}, 0, VALUE_REAL }};", constantDef.Key, Convert.ToString(constantDef.Value, Program.InvariantCulture));
				stringBuilder.AppendLine();
			}
			foreach (KeyValuePair<string, long> constantLongDef in ConstantLongDefs)
			{
				stringBuilder.AppendFormat("DLValue {0} = {{ {1}, 0, VALUE_INT64 }};", constantLongDef.Key, Convert.ToString(constantLongDef.Value, Program.InvariantCulture));
				stringBuilder.AppendLine();
			}
			stringBuilder.AppendLine("#else");
			foreach (KeyValuePair<string, byte[]> cPPString2 in CPPStrings)
			{
				stringBuilder.AppendFormat("extern char {0}[];", cPPString2.Key);
				stringBuilder.AppendLine();
			}
			foreach (KeyValuePair<string, double> constantDef2 in ConstantDefs)
			{
				stringBuilder.AppendFormat("extern DValue {0};", constantDef2.Key);
				stringBuilder.AppendLine();
			}
			foreach (KeyValuePair<string, long> constantLongDef2 in ConstantLongDefs)
			{
				stringBuilder.AppendFormat("extern DLValue {0};", constantLongDef2.Key);
				stringBuilder.AppendLine();
			}
			stringBuilder.AppendFormat("#endif // __YYNODEFS");
			stringBuilder.AppendLine();
			stringBuilder.AppendLine();
			foreach (KeyValuePair<string, SubFunctionInfo> subFunction in Code.SubFunctions)
			{
				// Each sub-function gets the full script-style signature, with self, other,
				// result, count and variadic arguments.
				FuncSignature = new FunctionSignature(subFunction.Value.Undecorated, subFunction.Value.Decorated, "r|self,S|other,O|result,r|count,i|...");
				string subSignature = FuncSignature.BuildCppSignature();
				bool subOptimizeOff = false;
				// Bodies longer than 1048576 characters are wrapped in the FORCEOPTIMIZE_OFF
				// markers, and their signature is prefixed with OPTIMIZE_OFF_ATTR.
				if (subFunction.Value.Body.Length > 1048576)
				{
					subOptimizeOff = true;
					stringBuilder.AppendLine("FORCEOPTIMIZE_OFF_START");
					stringBuilder.AppendLine();
					subSignature = "OPTIMIZE_OFF_ATTR " + subSignature;
				}
				// A force-inlined function is defined only when __YYNODEFS is set. A normal one is
				// declared unconditionally and defined only when __YYNODEFS is not set. Both paths
				// are closed by the shared #endif below.
				if (subFunction.Value.ForceInline)
				{
					stringBuilder.AppendLine("#ifdef __YYNODEFS");
					stringBuilder.AppendFormat("FORCEINLINE {0} FORCEINLINE_ATTR;", subSignature);
					stringBuilder.AppendLine();
					stringBuilder.AppendFormat("FORCEINLINE {0}", subSignature);
					stringBuilder.AppendLine();
				}
				else
				{
					stringBuilder.AppendFormat("{0};", subSignature);
					stringBuilder.AppendLine();
					stringBuilder.AppendLine("#ifndef __YYNODEFS");
					stringBuilder.AppendFormat("{0}", subSignature);
				}
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("{");
				stringBuilder.AppendLine(subFunction.Value.Body.ToString());
				stringBuilder.AppendLine("}");
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("#endif");
				if (subOptimizeOff)
				{
					stringBuilder.AppendLine("FORCEOPTIMIZE_OFF_END");
					stringBuilder.AppendLine();
				}
			}
			if (IsScript)
			{
				// Substring(11) drops the first 11 characters, the length of "gml_Script_".
				// Non-scripts use the shorter signature without result, count or arguments.
				FuncSignature = new FunctionSignature(Code.Name.Substring(11), Code.Name, "r|self,S|other,O|result,r|count,i|...");
			}
			else
			{
				FuncSignature = new FunctionSignature(Code.Name.Substring(11), Code.Name, "v|self,S|other,O");
			}
			string signature = FuncSignature.BuildCppSignature();
			bool optimizeOff = false;
			if (body.Length > 1048576)
			{
				optimizeOff = true;
				stringBuilder.AppendLine("FORCEOPTIMIZE_OFF_START");
				stringBuilder.AppendLine();
				signature = "OPTIMIZE_OFF_ATTR " + signature;
			}
			if (ForceInline)
			{
				stringBuilder.AppendLine("#ifdef __YYNODEFS");
				stringBuilder.AppendFormat("FORCEINLINE {0} FORCEINLINE_ATTR;", signature);
				stringBuilder.AppendLine();
				stringBuilder.AppendFormat("FORCEINLINE {0}", signature);
				stringBuilder.AppendLine();
			}
			else
			{
				stringBuilder.AppendFormat("{0};", signature);
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("#ifndef __YYNODEFS");
				stringBuilder.AppendFormat("{0}", signature);
				stringBuilder.AppendLine();
			}
			stringBuilder.Append("{");
			stringBuilder.AppendLine();
			stringBuilder.AppendFormat("YY_STACKTRACE_FUNC_ENTRY( \"{0}\", 0 );", Code.Name);
			stringBuilder.AppendLine();
			stringBuilder.AppendLine("YYGML_array_set_owner( (int64)(intptr_t)pSelf );");
			if (UsesExactFP)
			{
				for (int fpIndex = 0; fpIndex < MaxNumExactFPNeeded; fpIndex++)
				{
					stringBuilder.AppendFormat("uint64_t __d{0};", fpIndex);
					stringBuilder.AppendLine();
				}
			}
			if (ArgumentStoredTo.Count > 0)
			{
				// Space is the larger of the declared argument count and the passed _count, so
				// local copies fit either. The alloca buffers live in this function's stack frame,
				// and _count and _args are redirected to them.
				stringBuilder.AppendFormat("int argSpace = ({0} > _count) ? {0} : _count;", Code.NumArguments);
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("YYRValue* pLocal_arguments = (YYRValue*)alloca( argSpace * sizeof(YYRValue) );");
				stringBuilder.AppendLine("YYRValue** ppLocal_args = (YYRValue**)alloca( argSpace * sizeof(YYRValue**) );");
				stringBuilder.AppendFormat("YYLocalArgs yylocal_args( _count, {0}, _args, pLocal_arguments, ppLocal_args );", Code.NumArguments);
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("_count = yylocal_args.m_count;");
				stringBuilder.AppendLine("_args = yylocal_args.m_args;");
			}
			if (Code.StaticVars.Count > 0)
			{
				// The static object is looked up through the g_Script_ variable declared extern in
				// the header section.
				stringBuilder.AppendFormat("CInstance* pStatic = YYGML_GetStaticObject( g_Script_{0}.val );", Code.Name);
				stringBuilder.AppendLine();
				// As a function-local C++ static, this flag is shared by every call of the
				// generated function.
				stringBuilder.AppendFormat("static bool sInitialised = false;");
				stringBuilder.AppendLine();
			}
			if (MaxArgsThisFunc > 0)
			{
				// One shared argument buffer, sized for the largest call made in this function.
				stringBuilder.AppendFormat("YYRValue* __pArgs__[{0}];", MaxArgsThisFunc);
				stringBuilder.AppendLine();
				stringBuilder.AppendFormat("YYRValue __Args__[{0}];", MaxArgsThisFunc);
				stringBuilder.AppendLine();
			}
			foreach (KeyValuePair<string, CPPLocalVar> cPPVar in CPPVars)
			{
				CPPLocalVar localVar = cPPVar.Value;
				// Variables of self or other live on the instance: only the pointer to their slot
				// is declared here.
				if (!localVar.VarRef.SelfOrOther)
				{
					stringBuilder.AppendFormat("{0} {1};", GetLocalCppType(localVar.Type), localVar.Name);
					stringBuilder.AppendLine();
				}
				else
					stringBuilder.AppendFormat("YYRValue* {0} = NULL;", localVar.Name).AppendLine();
			}
			if (UsesConcat)
			{
				for (int concatIndex = 0; concatIndex < MaxNumConcats; concatIndex++)
				{
					stringBuilder.AppendFormat("YYStrBuilder concat{0};", concatIndex);
					stringBuilder.AppendLine();
				}
			}
			// Return temporaries are numbered from 1, so NumberReturnValues of 2 yields __ret1__
			// and __ret2__.
			for (int retIndex = 1; retIndex <= NumberReturnValues; retIndex++)
			{
				stringBuilder.AppendFormat("YYRValue __ret{0}__;", retIndex);
				stringBuilder.AppendLine();
			}
			if (GenerateArgumentCount)
			{
				stringBuilder.AppendFormat("YYRValue argc(_count);");
				stringBuilder.AppendLine();
			}
			stringBuilder.AppendLine();
			if (IsScript)
			{
				// Scripts start with an undefined result, so a path that never assigns one returns
				// undefined.
				stringBuilder.AppendFormat("_result.kind = VALUE_UNDEFINED; _result.ptr = NULL;");
				stringBuilder.AppendLine();
			}
			if (body != null)
			{
				stringBuilder.Append(body.ToString());
			}
			if (ReturnLabelUsed)
			{
				// The label is emitted only when some generated jump targets it. The empty
				// statement after the colon lets the label sit directly before the return or the
				// closing brace.
				stringBuilder.AppendFormat("{0}:;", ReturnLabel);
				stringBuilder.AppendLine();
			}
			if (IsScript)
			{
				stringBuilder.Append("return _result;");
				stringBuilder.AppendLine();
			}
			stringBuilder.AppendLine("}");
			stringBuilder.AppendLine("#endif");
			if (optimizeOff)
			{
				stringBuilder.AppendLine("FORCEOPTIMIZE_OFF_END");
				stringBuilder.AppendLine();
			}
			if (Program.CompileVerbose)
			{
				Console.WriteLine("-----\nCPPCode\n-----");
				Console.WriteLine(stringBuilder.ToString());
			}
			CompiledCode = stringBuilder;
		}
		catch (Exception ex)
		{
			ReportError($"Fatal Error while compiling {script.Name} - bailing details below", Code.Token);
			Program.Out.WriteLine(ex.ToString());
		}
	}

    /// <summary>
    /// Writes the generated C++ only when Program.IsCacheUpToDate says the output is stale relative
    /// to the script's source file and the given dependencies. It creates the target directory
    /// first if it is missing.
    /// </summary>
    public void WriteCompiledFile(List<string> dependencies)
    {
        List<string> list = new List<string>();
        list.Add(Code.SourceFileName);
        list.AddRange(dependencies);
        if (!Program.IsCacheUpToDate(Program.IgnoreCache, FileName, list))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllText(FileName, CompiledCode.ToString());
        }
    }
}

}
