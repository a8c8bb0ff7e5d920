using System;
using System.Collections.Generic;
using App.CopyGroups;
using App.Ini;
using App.Json;
using App.ProjectFiles;
using CurveHandles;
using Lookup;
using ArrayAccess;
using MemberDefinitions;

namespace GMAssetCompiler
{
    /// <summary>
    /// The front end's start: the shared tables and the built-ins in them, the per-script
    /// entry (read the tokens, resolve names, parse the statements) and the whole-project passes
    /// the start runs (macros, enums, tree rewrites).
    /// </summary>
    internal sealed partial class GMLCompile
    {
        /// <summary>Every tree parsed so far, for the passes that run once all code is read.</summary>
        private static List<GMLToken> ParsedTrees;

        static GMLCompile()
        {
            variablesByName = new Dictionary<string, FunctionMetadata>();
            NumericConstants = new Dictionary<string, double>();
            ReferenceCounts = new Dictionary<string, int>();
            BuiltinFunctions = new Dictionary<string, BuiltinFunction>();
            BuiltinVariables = new Dictionary<string, BuiltinVariable>();
            FixedVariables = new Dictionary<string, BuiltinVariable>();
            AccessorPropertyTable = new Dictionary<string, BuiltinVariable>();
            AccessorFieldTable = new Dictionary<string, BuiltinVariable>();
            ImplicitVariables = new Dictionary<string, BuiltinVariable>();
            DynamicVariables = new Dictionary<string, BuiltinVariable>();
            Macros = new Dictionary<string, CompiledScript>();
            ResourceIds = null;
            ScriptNames = null;
            ConstantTokenUses = new Dictionary<string, List<GMLToken>>();
            SlotIndexTable = new Dictionary<int, Dictionary<int, Dictionary<int, int>>>();
            PragmaTokens = new List<GMLToken>();
            FunctionSlots = new FunctionSlot[1];
            messages = new List<CompileError>();
            LocalVariableNames = new Dictionary<string, string>();
            DeclaredNames = new Dictionary<string, string>();
            BitmaskOptions = new Dictionary<string, Dictionary<string, long?>>();
            tokenLookup = new Dictionary<string, GMLToken>();
            ExtensionFilesToBundle = new List<string>();
            pendingTokens = new List<GMLToken>();
            ReservedNames = new List<string> { "constructor" };
            Macros2 = new Dictionary<string, Dictionary<string, string>>();
            IndexCache = new Dictionary<string, int>();
            ResolvedResourceNames = new Dictionary<string, string>();
            SpriteIndexes = new Dictionary<string, int>();
            ParsedTrees = new List<GMLToken>();
            argumentSpecialId = -1;
            RegisterBuiltins();
        }

        #region Built-ins
        /// <summary>
        /// The built-ins this compiler itself names: the functions with a type signature
        /// (GMLTypeChecker), the accessor functions the array rewrite calls, the calls array and
        /// struct literals become, the extension stubs, the scope constants and colours, and the
        /// argument variables.
        /// </summary>
        private static void RegisterBuiltins()
        {
            FunctionIdBase = 0;
            foreach (KeyValuePair<string, FileTransfer.FunctionSignature> signature in GMLTypeChecker.GMLFunctions)
            {
                int count = CountSignatureArguments(signature.Value);
                RegisterFunction(signature.Key, count, count, false);
            }
            string[] accessors =
            {
                "array_set", "array_set_pre", "array_set_post", "array_get", "array_set_2D", "array_set_2D_pre",
                "array_set_2D_post", "array_get_2D", "ds_grid_set", "ds_grid_set_pre", "ds_grid_set_post", "ds_grid_get",
                "ds_list_set", "ds_list_set_pre", "ds_list_set_post", "ds_list_find_value", "ds_map_set", "ds_map_set_pre",
                "ds_map_set_post", "ds_map_find_value", "variable_struct_set", "variable_struct_set_pre",
                "variable_struct_set_post", "variable_struct_get",
            };
            foreach (string name in accessors)
            {
                if (!BuiltinFunctions.ContainsKey(name))
                    RegisterFunction(name, -1, -1, false);
            }
            RegisterFunction("array_create", -1, -1, false);
            RegisterFunction("@@NewGMLArray@@", -1, -1, false);
            RegisterFunction("@@NewGMLObject@@", -1, -1, false);
            RegisterFunction("gml_pragma", -1, -1, false);
            RegisterFunction("extension_stubfunc_real", -1, -1, false);
            RegisterFunction("extension_stubfunc_string", -1, -1, false);

            AddNumericConstant("self", -1);
            AddNumericConstant("other", -2);
            AddNumericConstant("all", -3);
            AddNumericConstant("noone", -4);
            AddNumericConstant("global", -5);
            AddNumericConstant("true", ValueOne);
            AddNumericConstant("false", ValueZero);
            AddNumericConstant("pi", Math.PI);
            AddNumericConstant("c_black", ColourBlack);
            AddNumericConstant("c_maroon", ColourMaroon);
            AddNumericConstant("c_green", ColourGreen);
            AddNumericConstant("c_olive", ColourOlive);
            AddNumericConstant("c_navy", ColourNavy);
            AddNumericConstant("c_purple", ColourPurple);
            AddNumericConstant("c_teal", ColourTeal);
            AddNumericConstant("c_gray", ColourGrey);
            AddNumericConstant("c_grey", ColourGreyAlt);
            AddNumericConstant("c_silver", ColourSilver);
            AddNumericConstant("c_red", ColourRed);
            AddNumericConstant("c_lime", ColourLime);
            AddNumericConstant("c_yellow", ColourYellowGreen);
            AddNumericConstant("c_blue", ColourBlue);
            AddNumericConstant("c_fuchsia", ColourMagenta);
            AddNumericConstant("c_aqua", ColourCyan);
            AddNumericConstant("c_ltgray", ColourSilverAlt);
            AddNumericConstant("c_white", ColourWhite);

            // argument0..15, then argument and argument_count: the ids of argument0..15 are the
            // range whose use sets UsedBitMask.
            ResourceIdStart = FunctionIdBase;
            for (int i = 0; i < 16; i++)
                RegisterVariable("argument" + i, true, true, false, null, null);
            ResourceIdEnd = FunctionIdBase - 1;
            RegisterVariable("argument", true, true, false, null, null);
            argumentSpecialId = FunctionIdBase - 1;
            RegisterVariable("argument_count", true, false, false, null, null);
        }

        /// <summary>
        /// Arguments a caller passes to a function with this signature (self, other and the
        /// result slot are the runner's); -1 when it takes any number.
        /// </summary>
        private static int CountSignatureArguments(FileTransfer.FunctionSignature signature)
        {
            if (signature.VarArgs)
                return -1;
            int count = 0;
            foreach (KeyValuePair<string, eVM_Type> arg in signature.Args)
            {
                if (arg.Key != "self" && arg.Key != "other" && arg.Key != "result")
                    count++;
            }
            return count;
        }
        #endregion

        #region Per-script entry
        /// <summary>Clears the per-script state before a script is read.</summary>
        public static void ResetScriptState()
        {
            LocalVariableNames = new Dictionary<string, string>();
            DeclaredNames = new Dictionary<string, string>();
            pendingTokens = new List<GMLToken>();
            PragmaTokens = new List<GMLToken>();
            ExtensionFilesToBundle = new List<string>();
            messages = new List<CompileError>();
            HasErrors = false;
            hasErrors = false;
            HighestBitUsed = 0;
            UsedBitMask = 0;
            InStatement = false;
            JumpStatementCount = 0;
            FinallyDepth = 0;
            functionStack.Clear();
        }

        /// <summary>
        /// Reads one script: its tokens, then names resolved to variables, functions and
        /// constants, then (unless tokensOnly, for a macro's text) its statements as a block.
        /// </summary>
        public static GMLToken ReadScript(GMAssets assets, string name, string code, out List<CompileError> errors, bool tokensOnly, bool skipConstants)
        {
            CurrentAssets = assets;
            code = code ?? "";
            GMLToken.scriptStack.Push(code);
            GMLToken.scriptNameStack.Push(name);
            GMLToken.tokenStack.Push(name);
            GMLToken root;
            try
            {
                List<GMLToken> resolved = ResolveTokens(name, ReadTokens(code));
                if (tokensOnly)
                {
                    root = new GMLToken(eToken.eBlock, 0, name);
                    foreach (GMLToken token in resolved)
                    {
                        if (token.Token != eToken.eEOF)
                            root.Children.Add(token);
                    }
                }
                else
                {
                    root = ParseProgram(resolved);
                    ParsedTrees.Add(root);
                }
            }
            finally
            {
                GMLToken.scriptStack.Pop();
                GMLToken.scriptNameStack.Pop();
                GMLToken.tokenStack.Pop();
            }
            errors = messages;
            return root;
        }

        /// <summary>All the raw tokens of a text, ending with eEOF.</summary>
        private static List<GMLToken> ReadTokens(string code)
        {
            List<GMLToken> tokens = new List<GMLToken>();
            int index = 0;
            while (true)
            {
                int before = index;
                GMLToken token = NextToken(code, ref index);
                if (token.Token == eToken.eError && index == before)
                    index++;
                tokens.Add(token);
                if (token.Token == eToken.eEOF || index > code.Length)
                    break;
            }
            if (tokens[tokens.Count - 1].Token != eToken.eEOF)
                tokens.Add(new GMLToken(eToken.eEOF, code.Length, string.Empty));
            return tokens;
        }

        /// <summary>
        /// Names become macros' tokens, function calls (a name before '('), constants or
        /// variables; numbers and strings become constants.
        /// </summary>
        private static List<GMLToken> ResolveTokens(string name, List<GMLToken> tokens)
        {
            List<GMLToken> output = new List<GMLToken>();
            for (int i = 0; i < tokens.Count; i++)
            {
                switch (tokens[i].Token)
                {
                    case eToken.eName:
                        if (i + 1 < tokens.Count && tokens[i + 1].Token == eToken.eOpen)
                            ExpandMacro(name, tokens, output, i);
                        else
                            ExpandIdentifier(name, tokens, output, i, i > 0 && tokens[i - 1].Token == eToken.eDot);
                        break;
                    case eToken.eNumber:
                        ParseNumberToken(name, tokens, output, i);
                        break;
                    case eToken.eString:
                        ParseStringToken(name, tokens, output, i);
                        break;
                    case eToken.eError:
                        break;
                    default:
                        CopyToken(name, tokens, output, i);
                        break;
                }
            }
            return output;
        }

        /// <summary>The statements of a script as one block.</summary>
        private static GMLToken ParseProgram(List<GMLToken> tokens)
        {
            GMLToken root = new GMLToken(eToken.eBlock, 0, "");
            int index = 0;
            while (index < tokens.Count && tokens[index].Token != eToken.eEOF && !HasErrors)
            {
                int before = index;
                index = ParseStatement(root.Children, tokens, index);
                if (index == before)
                {
                    ReportError(string.Format("unexpected symbol \"{0}\"", tokens[index].Text), tokens[index]);
                    index++;
                }
            }
            return root;
        }

        /// <summary>
        /// Reads a script's text once when it is loaded, so the #macro lines in it are known
        /// before any script compiles.
        /// </summary>
        public static void AddZeusScriptCode(string code, string name, string fileName)
        {
            if (string.IsNullOrEmpty(code))
                return;
            bool saved = Program.ReadingMacros;
            Program.ReadingMacros = true;
            GMLToken.scriptStack.Push(code);
            GMLToken.scriptNameStack.Push(name);
            GMLToken.tokenStack.Push(fileName ?? name);
            try
            {
                ReadTokens(code);
            }
            finally
            {
                GMLToken.scriptStack.Pop();
                GMLToken.scriptNameStack.Pop();
                GMLToken.tokenStack.Pop();
                Program.ReadingMacros = saved;
            }
        }

        public static void Compile_count_locals(string code, string name, string fileName) => AddZeusScriptCode(code, name, fileName);
        #endregion

        #region Whole-project passes
        /// <summary>
        /// Reads every project constant (the #macro definitions and the instance names) into
        /// Macros, as the tokens each one stands for.
        /// </summary>
        public static bool CompileGlobalGMLConstants(GMAssets assets)
        {
            CurrentAssets = assets;
            foreach (KeyValuePair<string, string> constant in new List<KeyValuePair<string, string>>(assets.Options.Constants))
            {
                ResetScriptState();
                CompiledScript macro = new CompiledScript(assets, constant.Key, constant.Value, eScriptKind.GML, CodeOwnerKind.Macro, true, null);
                if (assets.Options.ConstantsSourceFiles.TryGetValue(constant.Key, out string source))
                    macro.SourceFileName = source;
                Macros[constant.Key] = macro;
            }
            return Program.ExitCode == 0;
        }

        /// <summary>
        /// The array rewrites of a tree: accessors (a[i], a[? k], a[| i], a[# x, y]...) become
        /// calls, then arrays written through get their owner set (copy on write).
        /// </summary>
        public static GMLToken RewriteTree(GMLToken token)
        {
            if (token == null)
                return null;
            token = new ArrayAccessRewriter().RewriteTopLevel(token);
            token = new GMArrayOwnership.ArrayOwnerRewriter().RewriteTopLevel(token);
            return FoldConstants(token);
        }

        /// <summary>
        /// Folds what is known at compile time: a unary operator on a constant, and +, -, * and
        /// / over number constants only (left to right).
        /// </summary>
        private static GMLToken FoldConstants(GMLToken token)
        {
            if (token.Token == eToken.eFunctionDecl)
            {
                foreach (GMLToken child in token.Children)
                    FoldConstants(child);
                return token;
            }
            for (int i = 0; i < token.Children.Count; i++)
                token.Children[i] = FoldConstants(token.Children[i]);
            if (token.Token == eToken.eUnary)
            {
                GMLToken folded = token;
                FoldUnaryConstant(ref folded);
                return folded;
            }
            if (token.Token != eToken.eBinary || token.Children.Count < 3 || token.Children.Count % 2 == 0)
                return token;
            for (int i = 0; i < token.Children.Count; i += 2)
            {
                if (token.Children[i].Token != eToken.eConstant || token.Children[i].Value.Kind != eKind.eNumber)
                    return token;
            }
            double value = token.Children[0].Value.ValueI;
            for (int i = 1; i < token.Children.Count; i += 2)
            {
                double right = token.Children[i + 1].Value.ValueI;
                switch (token.Children[i].Token)
                {
                    case eToken.ePlus: value += right; break;
                    case eToken.eMinus: value -= right; break;
                    case eToken.eTime: value *= right; break;
                    case eToken.eDivide:
                        if (right == 0)
                            return token;
                        value /= right;
                        break;
                    default:
                        return token;
                }
            }
            GMLToken constant = new GMLToken(token);
            constant.Token = eToken.eConstant;
            constant.Id = 0;
            constant.Value = new TokenValue(value);
            constant.Children.Clear();
            constant.Text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return constant;
        }

        /// <summary>
        /// An assignment node holds its target, one operator and one value; extra operators
        /// left by a malformed line (a = += b) are reported and dropped.
        /// </summary>
        public static GMLToken TrimExtraCompoundOps(GMLToken token)
        {
            if (token == null)
                return null;
            if (token.Token == eToken.eAssign && token.Children.Count > 3)
            {
                ReportError("malformed assignment", token);
                token.Children.RemoveRange(2, token.Children.Count - 3);
            }
            for (int i = 0; i < token.Children.Count; i++)
                token.Children[i] = TrimExtraCompoundOps(token.Children[i]);
            return token;
        }

        /// <summary>
        /// Replaces every Enum.Member reference in the parsed code with the member's value, now
        /// that all enums of the project are known.
        /// </summary>
        public static void CollapseEnums()
        {
            foreach (GMLToken tree in ParsedTrees)
                CollapseEnums(tree);
        }

        private static void CollapseEnums(GMLToken token)
        {
            if (token.Token == eToken.eDot && token.Children.Count == 2 && token.Children[1].Children.Count == 0
                && BitmaskOptions.TryGetValue(token.Children[0].Text, out Dictionary<string, long?> members))
            {
                if (members.TryGetValue(token.Children[1].Text, out long? value) && value.HasValue)
                {
                    token.Token = eToken.eConstant;
                    token.Text = token.Children[0].Text + "." + token.Children[1].Text;
                    token.Value = new TokenValue((double)value.Value);
                    token.Children.Clear();
                    return;
                }
                ReportError(string.Format("enum {0} has no member {1}", token.Children[0].Text, token.Children[1].Text), token.Children[1]);
            }
            foreach (GMLToken child in token.Children)
                CollapseEnums(child);
        }
        #endregion
    }
}
