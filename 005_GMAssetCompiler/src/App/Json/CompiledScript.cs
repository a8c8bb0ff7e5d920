/*
 * Compiles one script's source and keeps the result together with the lookup data that later
 * stages need. For JavaScript it hands the text to a native parser and prints any errors that
 * parser returns. For GML it drives the static GMLCompile state, copies out its results, applies
 * gml_pragma directives and then clears that shared state. CollectNames then walks the token tree,
 * filing each variable token in this script's maps and in process-wide maps, and it assigns shared
 * name ids from static counters, so the ids depend on the order in which scripts are constructed.
 * A table of line-start offsets built at the end lets GetLineNumber map a character offset to a
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CurveHandles;
using App.Ini.Model;
using App.CopyGroups;
using GMAssetCompiler;

namespace App.Json
{
	public sealed class CompiledScript
	{
		private CodeOwnerKind type;

		private string sourceFileName;

		private string name;

		private string code;

		private eScriptKind kind;

		private int numArguments;

		private int argumentMask;

		private GMLToken token;

		private List<CompileError> errors;

		private Dictionary<string, string> localVars;

		private Dictionary<string, string> staticVars;

		/// <summary>
		/// Per-script index of tokens that have children, keyed by token text, with each entry
		/// pairing this script with the token; RegisterToken fills it.
		/// </summary>
		public Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>> callTokens;

		/// <summary>
		/// Same as callTokens, but for tokens with no children.
		/// </summary>
		public Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>> plainTokens;

		/// <summary>
		/// Start offsets of each line, beginning with 0; the end of the constructor fills it and
		/// GetLineNumber searches it.
		/// </summary>
		private List<int> newLines;

		private List<GMLToken> pragmas;

		/// <summary>
		/// Native parse result for JavaScript scripts; set to IntPtr.Zero after a GML compile.
		/// </summary>
		private IntPtr javaScript;

		private List<KeyValuePair<string, SubFunctionInfo>> subFunctions;

		private int codeIndex;

		private int vmIndex;

		private int html5ScriptNumber;

		private List<string> fileDependencies;

		private List<GMLToken> tokenSubFunctions = new List<GMLToken>();

		private string parentScriptName;

		private bool constructor;

		/// <summary>
		/// Next free code index; each constructed script takes the current value and advances it.
		/// </summary>
		public static int nextCodeIndex;

		/// <summary>
		/// A name keeps the first id it is given, and ids run 0, 1, 2 and so on in registration
		/// order, with fixed and dynamic ids numbered independently.
		/// </summary>
		public static Dictionary<string, int> fixedNameIds;

		public static int nextFixedNameId;

		public static Dictionary<string, int> dynamicNameIds;

		public static int nextDynamicNameId;

		public static List<Tuple<string, string, int>> globalPragmas;

		public static List<Tuple<string, string, int>> globalScriptPragmas;

		/// <summary>
		/// Like callTokens and plainTokens, but shared by every script and holding only names that
		/// are not local or static in their own script.
		/// </summary>
		public static Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>> globalCallTokens;

		public static Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>> globalPlainTokens;

		public CodeOwnerKind Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}

		public string SourceFileName
		{
			get
			{
				return sourceFileName;
			}
			set
			{
				sourceFileName = value;
			}
		}

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public string Code
		{
			get
			{
				return code;
			}
			set
			{
				code = value;
			}
		}

		public eScriptKind Kind
		{
			get
			{
				return kind;
			}
			set
			{
				kind = value;
			}
		}

		public int NumArguments
		{
			get
			{
				return numArguments;
			}
			set
			{
				numArguments = value;
			}
		}

		public int ArgumentMask
		{
			get
			{
				return argumentMask;
			}
			set
			{
				argumentMask = value;
			}
		}

		public GMLToken Token
		{
			get
			{
				return token;
			}
			set
			{
				token = value;
			}
		}

		public List<CompileError> Errors
		{
			get
			{
				return errors;
			}
			set
			{
				errors = value;
			}
		}

		public Dictionary<string, string> LocalVars
		{
			get
			{
				return localVars;
			}
			set
			{
				localVars = value;
			}
		}

		public Dictionary<string, string> StaticVars
		{
			get
			{
				return staticVars;
			}
			set
			{
				staticVars = value;
			}
		}

		public List<int> NewLines
		{
			get
			{
				return newLines;
			}
			set
			{
				newLines = value;
			}
		}

		public List<GMLToken> Pragmas
		{
			get
			{
				return pragmas;
			}
			set
			{
				pragmas = value;
			}
		}

		public IntPtr pJavaScript
		{
			get
			{
				return javaScript;
			}
			set
			{
				javaScript = value;
			}
		}

		public List<KeyValuePair<string, SubFunctionInfo>> SubFunctions
		{
			get
			{
				return subFunctions;
			}
			set
			{
				subFunctions = value;
			}
		}

		public int CodeIndex
		{
			get
			{
				return codeIndex;
			}
			set
			{
				codeIndex = value;
			}
		}

		public int VMIndex
		{
			get
			{
				return vmIndex;
			}
			set
			{
				vmIndex = value;
			}
		}

		public int HTML5ScriptNumber
		{
			get
			{
				return html5ScriptNumber;
			}
			set
			{
				html5ScriptNumber = value;
			}
		}

		public List<string> FileDependencies
		{
			get
			{
				return fileDependencies;
			}
			set
			{
				fileDependencies = value;
			}
		}

		public List<GMLToken> TokenSubFunctions
		{
			get
			{
				return tokenSubFunctions;
			}
			set
			{
				tokenSubFunctions = value;
			}
		}

		public string ParentScriptName
		{
			get
			{
				return parentScriptName;
			}
			set
			{
				parentScriptName = value;
			}
		}

		public bool Constructor
		{
			get
			{
				return constructor;
			}
			set
			{
				constructor = value;
			}
		}

		/// <summary>
		/// skipConstants turns off the textual constant substitution for JavaScript and is also
		/// passed to the GML reader; localNames seeds the GML local-variable table; parentName and
		/// parentLine reach GMLCompile only while this script is read.
		/// </summary>
		public CompiledScript(GMAssets assets, string scriptName, string sourceCode, eScriptKind scriptKind, CodeOwnerKind ownerKind, bool skipConstants, List<string> localNames, string parentName = null, int parentLine = -1)
		{
			callTokens = new Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>>();
			plainTokens = new Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>>();
			// Spaces and tabs become underscores, so "my script" is stored as "my_script"; the
			// native parser below still receives the raw scriptName as its second argument.
			Name = scriptName.Replace(' ', '_').Replace('\t', '_');
			Code = sourceCode;
			Kind = scriptKind;
			Type = ownerKind;
			// Stays null on the JavaScript path, so Errors ends up null there.
			List<CompileError> list = null;
			SubFunctions = new List<KeyValuePair<string, SubFunctionInfo>>();
			switch (Kind)
			{
			case eScriptKind.JavaScript:
				if (!skipConstants)
				{
					// Each constant is a plain substring replacement, applied in the dictionary's
					// enumeration order, so it also hits matches inside longer identifiers, and a
					// value that contains another key may be replaced again.
					foreach (KeyValuePair<string, string> constant in assets.Options.Constants)
					{
						Code = Code.Replace(constant.Key, constant.Value);
					}
				}
				// The third argument is the sanitized Name only when the script's owner kind is
				// not None.
				pJavaScript = JsCompilerNative.EvdaRenJS_Parse(Code, scriptName, Type != CodeOwnerKind.None ? Name : "");
				FileDependencies = new List<string>();
				LocalVars = new Dictionary<string, string>();
				StaticVars = new Dictionary<string, string>();
				// The first 32-bit field of the native result is the error code; the full
				// NativeCompileResult is marshaled only when that code is nonzero.
				int errorCode = Marshal.ReadInt32(pJavaScript);
				if (errorCode != 0)
				{
					NativeCompileResult result = (NativeCompileResult)Marshal.PtrToStructure(pJavaScript, typeof(NativeCompileResult));
					UTF8Marshaler marshaler = new UTF8Marshaler();
					for (int i = 0; i < result.ErrorCount; i++)
					{
						// Errors points at an array of ErrorCount native string pointers, one pointer
						// width apart.
						IntPtr messagePtr = Marshal.ReadIntPtr(new IntPtr(result.Errors.ToInt64() + i * IntPtr.Size));
						// Each message is decoded as UTF-8 and written to the error stream.
						Program.Error.WriteLine(marshaler.MarshalNativeToManaged(messagePtr));
					}
					// The process exit code takes the native error code, but construction still
					// continues.
					Program.ExitCode = errorCode;
				}
				break;
			case eScriptKind.GML:
				// GMLCompile keeps its compile state in static members shared by every script, so
				// it is reset before reading, and the fields cleared at the end of this case must
				// not be left set for the next script.
				GMLCompile.ResetScriptState();
				if (localNames != null)
				{
					foreach (string item in localNames)
					{
						// Dictionary.Add throws on a repeated key, so localNames must not contain
						// duplicates.
						GMLCompile.LocalVariableNames.Add(item, item);
					}
				}
				ParentScriptName = parentName;
				GMLCompile.ParentScriptName = parentName;
				GMLCompile.ParentLineNumber = parentLine;
				Token = GMLCompile.ReadScript(assets, Name, Code, out list, Type == CodeOwnerKind.Macro, skipConstants);
				TokenSubFunctions = GMLCompile.pendingTokens;
				FileDependencies = new List<string>(GMLCompile.ExtensionFilesToBundle);
				LocalVars = GMLCompile.LocalVariableNames;
				StaticVars = GMLCompile.DeclaredNames;
				Pragmas = new List<GMLToken>(GMLCompile.PragmaTokens);
				foreach (GMLToken pragma in Pragmas)
				{
					int argCount = pragma.Children.Count - 1;
					if (pragma.Children.Count < 1)
					{
						GMLCompile.ReportError("malformed gml_pragma", pragma);
						continue;
					}
					switch (pragma.Children[0].Text)
					{
					case "Texgroup.Scale":
						if (argCount == 3)
						{
							string groupName = pragma.Children[1].Text;
							int scale = 1;
							// TryParse overwrites scale, so a non-numeric value yields 0 rather
							// than 1.
							int.TryParse(pragma.Children[2].Text, out scale);
							if (Program.TextureGroups.TryGetValue(groupName, out Program.TextureGroupInfo groupInfo))
							{
								groupInfo.TexScale = scale;
							}
							else
							{
								GMLCompile.ReportError(string.Format("unable to find TextureGroup {0}", groupName), pragma);
							}
						}
						else
						{
							GMLCompile.ReportError("malformed Texgroup.Scale gml_pragma", pragma);
						}
						break;
					case "PNGCrush":
						if (argCount == 1)
						{
							Program.PNGCrush = true;
						}
						else
						{
							GMLCompile.ReportError("malformed PNGCrush gml_pragma", pragma);
						}
						break;
					case "global":
						if (argCount == 2)
						{
							string globalCode = pragma.Children[1].Text;
							string globalScript = pragma.Children[1].ScriptName;
							// The script name is passed by ref, and whatever GetLineNumber leaves
							// in it is stored with the line.
							int globalLine = Program.GetLineNumber(pragma.Children[1].Script, pragma.Children[1].Index, ref globalScript);
							globalPragmas.Add(new Tuple<string, string, int>(globalCode, globalScript, globalLine));
						}
						else
						{
							GMLCompile.ReportError("malformed global gml_pragma", pragma);
						}
						break;
					case "AtGameEnd":
						if (argCount == 2)
						{
							string endCode = pragma.Children[1].Text;
							string endScript = pragma.Children[1].ScriptName;
							int endLine = Program.GetLineNumber(pragma.Children[1].Script, pragma.Children[1].Index, ref endScript);
							globalScriptPragmas.Add(new Tuple<string, string, int>(endCode, endScript, endLine));
						}
						else
						{
							GMLCompile.ReportError("malformed AtGameEnd gml_pragma", pragma);
						}
						break;
					case "UnityBuild":
						if (argCount == 2)
						{
							bool result = false;
							// A value that bool.TryParse cannot read turns UnityBuild off.
							bool.TryParse(pragma.Children[1].Text, out result);
							GML2CPP.UnityBuild = result;
						}
						else
						{
							GMLCompile.ReportError("malformed UnityBuild gml_pragma", pragma);
						}
						break;
					}
				}
				GMLCompile.ParentScriptName = null;
				GMLCompile.ParentLineNumber = -1;
				GMLCompile.LocalVariableNames = null;
				GMLCompile.DeclaredNames = null;
				GMLCompile.pendingTokens = null;

				if (Token != null)
				{
					// RegisterToken reads LocalVars and StaticVars, so they must already be
					// assigned before this walk.
					CollectNames(Token);
				}
				// Argument usage is read from the state ReadScript left in GMLCompile, as the
				// highest bit used and the mask of used bits.
				NumArguments = GMLCompile.HighestBitUsed;
				ArgumentMask = GMLCompile.UsedBitMask;
				pJavaScript = IntPtr.Zero;
				break;
			}
			Errors = list;
			CodeIndex = nextCodeIndex;
			// SubFunctions is still empty here, so each script reserves exactly one code index: a
			// script built when nextCodeIndex is 7 gets CodeIndex 7 and leaves the counter at 8.
			nextCodeIndex += 1 + SubFunctions.Count;
			NewLines = new List<int>();
			int position = 0;
			int lineCount = 0;
			NewLines.Add(0);
			if (sourceCode != null)
			{
				// The last character is never examined, so a newline in final position adds no
				// line.
				while (position < sourceCode.Length - 1)
				{
					int step = 1;
					// A CR LF or LF CR pair is stepped over as one break, and CR LF counts as a
					// pair only when it starts before length - 2. For "a", CR, LF, "b", the pair
					// at position 1 records 2 and jumps to 3, which ends the scan with NewLines =
					// [0, 2].
					step = ((position >= sourceCode.Length - 2 || sourceCode[position] != '\r' || sourceCode[position + 1] != '\n') && (sourceCode[position] != '\n' || sourceCode[position + 1] != '\r')) ? 1 : 2;
					if ((sourceCode[position] == '\r' && sourceCode[position + 1] == '\n') || (sourceCode[position] == '\n' && sourceCode[position + 1] == '\r') || sourceCode[position] == '\r' || sourceCode[position] == '\n')
					{
						lineCount++;
						NewLines.Add(position + 1);
						position += step;
					}
					else
					{
						position++;
					}
				}
			}
		}

		/// <summary>
		/// Binary search for the 1-based line holding offset. The result is i + 1 for the entry i
		/// where NewLines[i] &lt;= offset &lt; NewLines[i + 1], or Count when offset is at or past
		/// the last entry. With [0, 2, 5], offset 3 gives 2 and offset 6 gives 3; a single entry
		/// always gives 1, and a negative offset ends with 0.
		/// </summary>
		public int GetLineNumber(int offset)
		{
			int line = NewLines.Count;
			int low = 0;
			int high = NewLines.Count - 1;
			int mid = 0;
			if (NewLines.Count > 1)
			{
				while (low <= high)
				{
					mid = low + (high - low) / 2;
					if (mid < NewLines.Count - 1 && NewLines[mid] <= offset && NewLines[mid + 1] > offset)
					{
						mid++;
						break;
					}
					if (mid == NewLines.Count - 1 && NewLines[mid] <= offset)
					{
						mid++;
						break;
					}
					if (NewLines[mid] > offset)
					{
						high = mid - 1;
					}
					else
					{
						low = mid + 1;
					}
				}
				line = mid;
			}
			return line;
		}

		/// <summary>
		/// Files the token under its text, in callTokens if it has children and in plainTokens if
		/// not. Unless the name is a local or static of this script, it also goes into the matching
		/// global map and gets a shared id. That is a fixed id for names in
		/// BuiltinNames.GlobalNames, or otherwise a dynamic id unless GMLCompile already lists the
		/// name as a builtin, fixed, accessor or implicit variable. Repeated names add list entries
		/// but keep their first id.
		/// </summary>
		public void RegisterToken(GMLToken token)
		{
			List<KeyValuePair<CompiledScript, GMLToken>> globalList = null;
			List<KeyValuePair<CompiledScript, GMLToken>> localList = null;
			Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>> globalTokens;
			Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>> localTokens;
			if (token.Children.Count > 0)
			{
				globalTokens = globalCallTokens;
				localTokens = callTokens;
			}
			else
			{
				globalTokens = globalPlainTokens;
				localTokens = plainTokens;
			}
			if (!localTokens.TryGetValue(token.Text, out localList))
			{
				localList = new List<KeyValuePair<CompiledScript, GMLToken>>();
				localTokens.Add(token.Text, localList);
			}
			localList.Add(new KeyValuePair<CompiledScript, GMLToken>(this, token));
			if (LocalVars.ContainsKey(token.Text) || StaticVars.ContainsKey(token.Text))
			{
				return;
			}
			if (!globalTokens.TryGetValue(token.Text, out globalList))
			{
				globalList = new List<KeyValuePair<CompiledScript, GMLToken>>();
				globalTokens.Add(token.Text, globalList);
			}
			globalList.Add(new KeyValuePair<CompiledScript, GMLToken>(this, token));
			if (BuiltinNames.GlobalNames.ContainsKey(token.Text))
			{
				if (!fixedNameIds.ContainsKey(token.Text))
				{
					fixedNameIds.Add(token.Text, nextFixedNameId++);
				}
			}
			else if (!GMLCompile.BuiltinVariables.ContainsKey(token.Text) && !GMLCompile.FixedVariables.ContainsKey(token.Text) && !GMLCompile.AccessorPropertyTable.ContainsKey(token.Text) && !GMLCompile.ImplicitVariables.ContainsKey(token.Text) && !dynamicNameIds.ContainsKey(token.Text))
			{
				dynamicNameIds.Add(token.Text, nextDynamicNameId++);
			}
		}

		/// <summary>
		/// Gives ids to the member names of a dot token. An integer-constant Children[0] selects
		/// the table for Children[1] only: -5 gives a fixed id, -7 gives none, and any other value
		/// gives a dynamic id. owner then resets to -1, so Children[2] onward always get dynamic
		/// ids, and Children[0] itself never gets an id here.
		/// </summary>
		public void RegisterMemberNames(GMLToken token)
		{
			if (token.Children != null && token.Children.Count > 0)
			{
				int owner = -1;
				if (token.Children[0].Token == eToken.eConstant)
				{
					switch (token.Children[0].Value.Kind)
					{
					case eKind.eInt64:
						owner = (int)token.Children[0].Value.ValueL;
						break;
					case eKind.eNumber:
						owner = (int)token.Children[0].Value.ValueI;
						break;
					}
				}
				for (int i = 1; i < token.Children.Count; i++)
				{
					string text = token.Children[i].Text;
					switch (owner)
					{
					case -5:
						if (!fixedNameIds.ContainsKey(text))
						{
							fixedNameIds.Add(text, nextFixedNameId++);
						}
						break;
					default:
						if (!dynamicNameIds.ContainsKey(text))
						{
							dynamicNameIds.Add(text, nextDynamicNameId++);
						}
						break;
					case -7:
						break;
					}
					owner = -1;
				}
			}
		}

		/// <summary>
		/// Depth-first walk that returns the token it is given, or null for null. Local and static
		/// variable tokens are registered. A dot token goes to RegisterMemberNames, and its
		/// children are not visited further. Every other token has each child replaced by the
		/// recursive result, which is that same child.
		/// </summary>
		public GMLToken CollectNames(GMLToken token)
		{
			int index = 0;
			if (token != null)
			{
				switch (token.Token)
				{
				case eToken.eToken_LocalVar:
				case eToken.eToken_StaticVar:
					RegisterToken(token);
					break;
				case eToken.eDot:
					RegisterMemberNames(token);
					break;
				default:
					for (index = 0; index < token.Children.Count; index++)
					{
						token.Children[index] = CollectNames(token.Children[index]);
					}
					break;
				}
			}
			return token;
		}

		/// <summary>
		/// The shared counters and tables start empty once per process, and nothing in this class
		/// resets them, so they gather data from every script built afterwards.
		/// </summary>
		static CompiledScript()
		{
			nextCodeIndex = 0;
			fixedNameIds = new Dictionary<string, int>();
			nextFixedNameId = 0;
			dynamicNameIds = new Dictionary<string, int>();
			nextDynamicNameId = 0;
			globalPragmas = new List<Tuple<string, string, int>>();
			globalScriptPragmas = new List<Tuple<string, string, int>>();
			globalCallTokens = new Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>>();
			globalPlainTokens = new Dictionary<string, List<KeyValuePair<CompiledScript, GMLToken>>>();
		}
	}
}
