/*
 * Turns a GML call expression into the C++ text of a call and pushes the call's result type onto
 * TypeStack for the caller to pop. BuildFunctionCall first resolves the callee to one of four
 * targets: a script or sub-function, a known legacy signature, an extension function, or a method
 * value called through YYGML_CallMethod or YYGML_CallLegacyFunction. It then fills the fixed
 * prototype arguments and converts each GML argument, hoisting variadic arguments into
 * __Args__/__pArgs__ slots through VarTracking load records. The other helpers split dotted
 * references into object and member parts, build flat names and map instance ids to C++
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.CopyGroups;
using App.Ini;
using App.Json;
using Bindings;
using Compiler.Core;
using CurveHandles;
using FileTransfer;
using Lookup;

namespace GMAssetCompiler
{
    sealed partial class GML2CPP : GmlTokenRewriter
    {
        /// <summary>
        /// Treats a bare eVariable with no children as plain, and an eDot whose constant and
        /// variable children have the same text as plain. Any other token kind also counts as
        /// plain, because res starts true and only these two cases can clear it.
        /// </summary>
        private bool IsPlainVariableRef(GMLToken t)
        {
            bool res = true;
            switch (t.Token)
            {
                case eToken.eVariable:
                    res = t.Children.Count == 0;
                    break;
                case eToken.eDot:
                    res = ((t.Children[0].Token == eToken.eConstant) &&
                            (t.Children[1].Token == eToken.eVariable) &&
                            (t.Children[0].Text == t.Children[1].Text));
                    break;
            }
            return res;
        }

        /// <summary>
        /// For an eVariable, returns a token built from t with its last child removed. For an eDot,
        /// returns the left-hand child. Any other kind gets the token built from t unchanged.
        /// </summary>
        private GMLToken GetObjectPart(GMLToken t)
        {
            GMLToken c = new GMLToken(t);
            switch (t.Token)
            {
                case eToken.eVariable:
                    if (c.Children.Count > 0)
                        c.Children.RemoveAt(c.Children.Count - 1);
                    break;
                case eToken.eDot:
                    c = c.Children[0];
                    break;
            }
            return c;
        }

        /// <summary>
        /// Counterpart of GetObjectPart. It returns the last child of an eVariable or the
        /// right-hand child of an eDot. It returns null for other kinds and for an eVariable with
        /// no children.
        /// </summary>
        private GMLToken GetMemberPart(GMLToken t)
        {
            GMLToken c = null;
            switch (t.Token)
            {
                case eToken.eVariable:
                    if (t.Children.Count > 0)
                        c = t.Children[t.Children.Count - 1];
                    break;
                case eToken.eDot:
                    c = t.Children[1];
                    break;
            }
            return c;
        }

        /// <summary>
        /// The GML arguments are gmlToken.Children[0..Count-2] and the callee expression is the
        /// last child. When useobj is set, objName holds the object expression text and objCPPRef
        /// its variable reference. Returns the call text and pushes one eVM_Type onto TypeStack.
        /// </summary>
        private StringBuilder BuildFunctionCall(GMLToken gmlToken, bool useobj = false, StringBuilder objName = null, CPPVarRef objCPPRef = null)
        {
            bool isConstantFunction = false;
            string origFunctionName = gmlToken.Text;
            string objName_l = string.Empty;
            int lastChildIdx = gmlToken.Children.Count - 1;
            // lastchild is the callee expression. When the call token has no children, the call
            // token itself stands in for it.
            GMLToken lastchild = (lastChildIdx >= 0 ? gmlToken.Children[lastChildIdx] : gmlToken);
            BuiltinFunction localFunc = null;
            // Receiver passed as "self" to the target. Method calls on another object replace it
            // below.
            string Self = "pSelf";
            FunctionSignature legacyUsedFunc = null;
            string funcName = "gml_Script_" + origFunctionName;
            SubFunctionInfo sfi = null;

            // Name resolution only happens when no explicit object is given and the callee is a
            // plain name. Otherwise the code goes straight to the extension or method-call path.
            if (!useobj && IsPlainVariableRef(lastchild) == true)
            {
                // When the name is an alias in ArgumentNames and the callee token is a simple
                // variable, the token is renamed to the mapped name and its id and value are set
                // to -15. The rest of the resolution then uses the mapped name.
                if (ArgumentNames.ContainsKey(origFunctionName))
                {
                    GMLToken lastGMLToken = gmlToken.Children[gmlToken.Children.Count - 1];
                    if (lastGMLToken.Token == eToken.eVariableSimple)
                    {
                        origFunctionName = ArgumentNames[origFunctionName];
                        lastGMLToken.Text = origFunctionName;
                        lastGMLToken.Value.ValueI = -15.0;
                        lastGMLToken.Id = -15;
                    }
                }

                // Ids from 0 to 99999 are looked up first as legacy signatures and then as
                // builtins. Only a name that is neither is searched as a sub-function; a builtin
                // keeps localFunc set and leaves sfi null.
                if ((gmlToken.Id >= 0) && (gmlToken.Id < 100000))
                {
                    if (GMLTypeChecker.GMLFunctions.TryGetValue(origFunctionName, out legacyUsedFunc))
                    {
                        origFunctionName = legacyUsedFunc.CPPName;
                    }
                    else if (!GMLCompile.BuiltinFunctions.TryGetValue(origFunctionName, out localFunc))
                    {
                        sfi = FindSubFunction<GML2CPP>(origFunctionName);
                        funcName = (sfi != null) ? sfi.Decorated : origFunctionName;
                    }
                }
                else if ((gmlToken.Id >= 0) || (gmlToken.Id == lastchild.Id))
                {
                    sfi = FindSubFunction<GML2CPP>(origFunctionName);
                    funcName = (sfi != null) ? sfi.Decorated : origFunctionName;
                }

                // Fallback for ids of 100000 or more with no sub-function: it looks for
                // "gml_GlobalScript_" + name in the WAD script table. A hit builds a
                // SubFunctionInfo from the script's local, static and vararg metadata.
                if ((sfi == null) && (gmlToken.Id >= 100000)) {
                    FunctionMetadata gmlScript = null;
                    string gmlScriptName = "gml_GlobalScript_" + origFunctionName;
                    if (WADSaver<GML2CPP>.ScriptInfos.TryGetValue(gmlScriptName, out gmlScript)) {
                        sfi = new SubFunctionInfo(gmlScriptName, origFunctionName, 0, 0, gmlScript.LocalVars.Count);
                        sfi.VarArgs = gmlScript.VarArgs;
                        sfi.NumStatics = gmlScript.StaticVars.Count;
                        funcName = gmlScriptName;
                    }
                }
            }
            // Script path. The call is padded with default arguments, its arity is checked, and it
            // is bound to a shared FunctionSignature keyed by its C++ name.
            if (sfi != null)
            {
                // Insert default arguments
                int argsPassedSoFar = gmlToken.Children.Count - 1;
                // Missing trailing arguments become "undefined" tokens, each inserted at the same
                // index so they sit before the callee. For example, Children [a, callee] with
                // NumArguments 3 becomes [a, undef, undef, callee], and lastChildIdx becomes 3.
                if (argsPassedSoFar < sfi.NumArguments) {
                    int defArgNum = sfi.NumArguments - argsPassedSoFar;
                    for (int i = 0; i < defArgNum; i++) {
                        GMLToken defArg = new GMLToken(eToken.eVariableSimple, gmlToken.Index, "undefined");
                        defArg.Id = -6;
                        defArg.OriginalType = eVM_Type.eVMT_Double;
                        defArg.Type = eVM_Type.eVMT_Variable;
                        defArg.Value = new TokenValue {
                            Kind = eKind.eNumber,
                            ValueI = -6.0
                        };
                        gmlToken.Children.Insert(argsPassedSoFar, defArg);
                    }
                    argsPassedSoFar = sfi.NumArguments;
                    lastChildIdx = argsPassedSoFar;
                }

                // Padding has already raised short calls to NumArguments, so this error can only
                // report too many arguments. It is skipped for vararg scripts and for a negative
                // NumArguments.
                if ((!sfi.VarArgs) && (sfi.NumArguments >= 0) && (sfi.NumArguments != argsPassedSoFar))
                    ReportError(string.Format("function \"{0}\" expects {1} arguments, {2} provided", gmlToken.Text, sfi.NumArguments, argsPassedSoFar), gmlToken);
                legacyUsedFunc = null;

                // Reuses an existing signature with the same C++ name, so each script appears once
                // in ScriptsUsed however many times it is called.
                foreach (FunctionSignature gmlFunc in this.ScriptsUsed)
                {
                    if (gmlFunc.CPPName == funcName)
                    {
                        legacyUsedFunc = gmlFunc;
                        break;
                    }
                }

                if (legacyUsedFunc == null)
                {
                    legacyUsedFunc = new FunctionSignature(gmlToken.Text, funcName, "r|self,S|other,O|result,r|count,i|...");
                    ScriptsUsed.Add(legacyUsedFunc);
                }
                origFunctionName = funcName;
            }

            // if we still dont have the function by now, its either a legacy function or an extension funcId
            if (legacyUsedFunc == null)
            {
                // Extension lookup. An extension or include whose ConfigOptions has an entry for
                // the current config that shares no bit with Program.TargetMask is skipped.
                // Extensions with no ConfigOptions are always searched.
                bool foundExtension = false;
                foreach (var itr in gameAssets.Extensions)
                {
                    // Skip extensions which are not included for this target. (If dictionary is null, we have to assume it's included.)
                    if (itr.ConfigOptions != null && itr.ConfigOptions.ContainsKey(Program.Config) && (itr.ConfigOptions[Program.Config] & Program.TargetMask) == 0)
                    {
                        continue;
                    }

                    foreach (var iitr in itr.Includes)
                    {
                        // Skip extensions which are not included for this target. (If dictionary is null, we have to assume it's included.)
                        if (iitr.ConfigOptions != null && iitr.ConfigOptions.ContainsKey(Program.Config) && (iitr.ConfigOptions[Program.Config] & Program.TargetMask) == 0)
                        {
                            continue;
                        }

                        foreach (var fitr in iitr.Functions)
                        {
                            // A matching extension function is called through
                            // YYGML_CallExtensionFunction with a funcid argument. It is registered
                            // once in both the global and the local legacy tables.
                            if (fitr.Name == gmlToken.Text)
                            {
                                legacyUsedFunc = new FunctionSignature(gmlToken.Text, "YYGML_CallExtensionFunction", "r|self,S|other,O|result,r|count,i|funcid,i|...");
                                origFunctionName = legacyUsedFunc.CPPName;
                                foundExtension = true;
                                if (!LegacyUsed.ContainsKey(gmlToken.Text)) LegacyUsed.Add(legacyUsedFunc.GMLName, legacyUsedFunc);
                                if (!LocalLegacyUsed.ContainsKey(legacyUsedFunc.GMLName)) LocalLegacyUsed.Add(legacyUsedFunc.GMLName, legacyUsedFunc);
                            }
                        }
                    }
                }

                // No target found so far. Names that start with "@@" and builtins go through the
                // legacy dispatcher; everything else is treated as calling a method value.
                if (!foundExtension)
                {
                    if (!gmlToken.Text.StartsWith("@@") && (!GMLCompile.BuiltinFunctions.TryGetValue(gmlToken.Text, out localFunc)))
                    {
                        // Explicit object given. The object's variable use is tracked, and Self is
                        // derived from the object expression text below.
                        if (useobj && (objName != null))
                        {
                            StringBuilder curObjString = new StringBuilder();
                            TrackVarUsage(objCPPRef.Name, objCPPRef, curObjString);
                            objName_l = objCPPRef.Name;

                            string objText = objName.ToString();
                            // An object text of -5 selects the global instance as receiver.
                            if (objText == "-5")
                            {
                                Self = "(CInstance*)g_pGlobal";
                            }
                            else
                            {
                                int resulti = 0;
                                // Any other integer object text is resolved at run time with
                                // YYGML_GetObject relative to pSelf and pOther.
                                if (int.TryParse(objText, out resulti))
                                {
                                    Self = string.Format("((CInstance*)YYGML_GetObject({0}, {1}, {2}))",
                                        "pSelf", "pOther", objText);
                                }
                                else if (objText.StartsWith("YYGML_CallMethod(") && ReturnStack.Count > 0)
                                {
                                    // The object is itself a nested method call. The text between
                                    // the call's parentheses is scanned for its third top-level
                                    // argument, its result slot, and that slot becomes the
                                    // receiver. For example,
                                    // "YYGML_CallMethod(pSelf,pOther,__ret3__,0,x)" gives Self =
                                    // "__ret3__.asObject()".
                                    string callArgs = objText.Substring(17, objText.Length - 18);

                                    int argsParsed = 0;
                                    int scopeLevel = 0;
                                    StringBuilder selfExp = new StringBuilder();
                                    bool firstArg = false;
                                    bool finished = false;

                                    foreach (char c in callArgs)
                                    {
                                        switch (c)
                                        {
                                            case '(':
                                                scopeLevel++;
                                                break;
                                            case ')':
                                                scopeLevel--;
                                                break;
                                            case ',':
                                                {
                                                    // Only commas outside nested parentheses separate
                                                    // arguments. Characters are collected after the
                                                    // second such comma, and the scan stops at the
                                                    // third.
                                                    if (scopeLevel == 0)
                                                    {
                                                        argsParsed++;
                                                        firstArg = (argsParsed == 2);
                                                        if (argsParsed > 2)
                                                            finished = true;
                                                    }
                                                    break;
                                                }
                                            default:
                                                {
                                                    if (firstArg == true)
                                                        selfExp.Append(c);
                                                    break;
                                                }
                                        }
                                        if (finished)
                                            break;
                                    }
                                    Self = string.Format("{0}.asObject()", selfExp.ToString());
                                }
                                else if (!objText.Contains("++") && !objText.Contains("--"))
                                    Self = string.Format("{0}.asObject()", objText);
                                else
                                {
                                    // Object text containing ++ or -- is stored once in a new
                                    // local temporary. Both Self and the method lookup then read
                                    // that temporary instead of repeating the expression text.
                                    string globalSelf = "__temp{0}__";

                                    globalSelf = NewLocalVarName(globalSelf);
                                    VarTracker vti = VarTracking.Peek();
                                    int refIndex = vti.LoadRefs.Count - 1;

                                    AssignmentInfo sg = new AssignmentInfo();
                                    sg.Name = "local_" + globalSelf;
                                    sg.Expression = objText;
                                    sg.LocalRef = true;

                                    AddConstLoadRef(sg);
                                    int refIndex2 = vti.LoadRefs.Count - 1;
                                    // Swaps the new temporary's load record with the record that
                                    // was last before it, so the temporary is assigned ahead of
                                    // that earlier record.
                                    var loadRef = vti.LoadRefs[refIndex];
                                    var loadRef2 = vti.LoadRefs[refIndex2];
                                    vti.LoadRefs[refIndex] = loadRef2;
                                    vti.LoadRefs[refIndex2] = loadRef;

                                    StringBuilder sgSB = new StringBuilder();
                                    CPPVarRef sgRef = new CPPVarRef();

                                    TrackVarUsage(sg.Name, sgRef, sgSB);

                                    // Points the object reference at the temporary, so the method
                                    // value is read from the already evaluated object.
                                    objCPPRef.ObjRefExpr.Expr.Clear();
                                    objCPPRef.ObjRefExpr.Expr.Append(sg.Name);

                                    Self = string.Format("{0}.asObject()", sg.Name);
                                }
                                
                            }

                        }
                        else if (!IsPlainVariableRef(lastchild))
                        {
                            // Callee such as a.b with no explicit object. The object part is
                            // evaluated into a local temporary, and the callee is rebuilt as an
                            // "@" node. That node's object child is the temporary (id -7) and its
                            // member child is the original member, so the object expression is
                            // evaluated once and reused as Self.
                            GMLToken rmct = GetObjectPart(lastchild);
                            string globalSelf = "__temp{0}__";
                            globalSelf = NewLocalVarName(globalSelf);

                            GMLToken nmw = new GMLToken(lastchild.Token, lastchild.Index, "@");
                            GMLToken nmwr = new GMLToken(eToken.eVariableSimple, lastchild.Index, globalSelf);
                            nmwr.Value = new TokenValue
                            {
                                ValueI = -7
                            };
                            nmwr.Id = -7;
                            nmw.Children.Add(nmwr);
                            nmw.Children.Add(GetMemberPart(lastchild));

                            AssignmentInfo sg = new AssignmentInfo();
                            sg.Name = "local_" + globalSelf;
                            sg.Expression = BuildExpression(rmct).ToString();
                            sg.LocalRef = true;
                            AddConstLoadRef(sg);
                            // BuildExpression pushes a type for every expression it builds. The
                            // value is not needed here, so it is popped to keep TypeStack
                            // balanced.
                            TypeStack.Pop();

                            lastchild = nmw;

                            Self = string.Format("{0}.asObject()", sg.Name);

                            StringBuilder cppExpr = BuildExpression(lastchild);
                            TypeStack.Pop();
                            objName_l = cppExpr.ToString();
                        }
                        else
                        {
                            StringBuilder cppExpr = BuildExpression(lastchild);
                            TypeStack.Pop();
                            objName_l = cppExpr.ToString();
                        }

                        legacyUsedFunc = new FunctionSignature(gmlToken.Text, "YYGML_CallMethod", "r|self,S|other,O|result,r|count,i|method,r|...");
                        origFunctionName = legacyUsedFunc.CPPName;
                        // After a method call, every tracked variable whose object reference is
                        // variable-typed gets a fresh ContextID from the shared counter.
                        // References emitted after this call therefore carry a different context
                        // from those emitted before it.
                        foreach (var itr in CPPVars)
                        {
                            var localVar = itr.Value;
                            if (localVar.VarRef != null && localVar.VarRef.ObjRefExpr != null
                                    && localVar.VarRef.ObjRefExpr.Type == eVM_Type.eVMT_Variable)
                                localVar.VarRef.ContextID = ++VarTracker.nextId;
                        }
                    }
                    else
                    {
                        // Builtins and "@@" names are dispatched by id through
                        // YYGML_CallLegacyFunction.
                        legacyUsedFunc = new FunctionSignature(gmlToken.Text, "YYGML_CallLegacyFunction", "r|self,S|other,O|result,r|count,i|funcid,i|...");
                        origFunctionName = legacyUsedFunc.CPPName;
                    }

                    // A callee named "(" is not recorded in the legacy tables.
                    if (legacyUsedFunc.GMLName != "(")
                    {
                        if (!LegacyUsed.ContainsKey(legacyUsedFunc.GMLName)) LegacyUsed.Add(legacyUsedFunc.GMLName, legacyUsedFunc);
                        if (!LocalLegacyUsed.ContainsKey(legacyUsedFunc.GMLName)) LocalLegacyUsed.Add(legacyUsedFunc.GMLName, legacyUsedFunc);
                    }
                }
            }

            List<string> args = new List<string>();
            List<string> argProtos = new List<string>();
            int numArgs = 0;
            bool varArgs = ((legacyUsedFunc != null) ? legacyUsedFunc.VarArgs : false);
            List<string> varArgRefs = new List<string>();
            int argIndex = 0;
            // Variadic signature. Fixed prototype parameters are filled by name: funcid, self,
            // other, method, result and count produce argument text. Any other name only records
            // its C++ type in argProtos for later casting.
            if (varArgs && legacyUsedFunc != null)
            {
                // Stops before the last prototype entry, the trailing "..." marker. The actual
                // variadic values are appended after the argument loop.
                for (numArgs = 0; numArgs < (((legacyUsedFunc != null) ? legacyUsedFunc.Args.Count : 0) - 1); numArgs++)
                {
                    KeyValuePair<string, eVM_Type> protoArg = (legacyUsedFunc != null) ? legacyUsedFunc.Args[numArgs] : new KeyValuePair<string, eVM_Type>();
                    string protoType = "";
                    switch (protoArg.Key)
                    {
                        case "funcid":
                            {
                                if (!isConstantFunction)
                                {
                                    // The legacy function id is passed as the value of the global
                                    // g_FUNC_<name> symbol.
                                    args.Add(string.Format("g_FUNC_{0}.val", legacyUsedFunc.GMLName));
                                }
                                else
                                {
                                    StringBuilder exprStr = null;
                                    bool wasArgumentExpression = this.IsArgumentExpression;
                                    this.IsArgumentExpression = true;
                                    exprStr = BuildExpression(gmlToken.Children[0]);
                                    this.IsArgumentExpression = wasArgumentExpression;
                                    args.Add(exprStr.ToString());
                                }
                                break;
                            }
                        case "self":
                            args.Add(Self);
                            break;
                        case "other":
                            args.Add("pOther");
                            break;
                        case "method":
                            args.Add(objName_l);
                            break;
                        case "result":
                            {
                                // Each call gets a new return-value variable, recorded in the
                                // current tracker's ReturnsUsed. Its position in ReturnValueUsed
                                // is pushed on ReturnStack.
                                string context_var = string.Empty;
                                context_var = NewReturnValueName("__ret{0}__");
                                args.Add(context_var);
                                VarTracking.Peek().ReturnsUsed.Add(context_var);
                                ReturnStack.Push(ReturnValueUsed.Count);
                                break;
                            }
                        case "count":
                            // count is the number of GML arguments, which excludes the callee. For
                            // the padded example above it is 3.
                            args.Add(string.Format("{0}", lastChildIdx));
                            break;
                        default:
                            protoType = GetCppType(protoArg.Value);
                            break;
                    }
                    argProtos.Add(protoType);
                }
            }
            else if (legacyUsedFunc != null)
            {
                // Fixed-arity signature. Self is always pSelf here. result gets a new return
                // variable, and other names record their C++ type for casting.
                for (argIndex = 0; argIndex < (((legacyUsedFunc != null) ? legacyUsedFunc.Args.Count : 0)); argIndex++)
                {
                    KeyValuePair<string, eVM_Type> protoArg = (legacyUsedFunc != null) ? legacyUsedFunc.Args[argIndex] : new KeyValuePair<string, eVM_Type>();
                    string protoType = "";
                    switch (legacyUsedFunc.Args[argIndex].Key)
                    {
                        case "self":
                            {
                                args.Add("pSelf");
                                break;
                            }
                        case "other":
                            {
                                args.Add("pOther");
                                break;
                            }
                        case "result":
                            {
                                string context_var = string.Empty;
                                context_var = NewReturnValueName("__ret{0}__");
                                args.Add(context_var);
                                VarTracking.Peek().ReturnsUsed.Add(context_var);
                                break;
                            }
                        default:
                            protoType = GetCppType(protoArg.Value);
                            break;
                    }
                    argProtos.Add(protoType);
                }
            }

            // Marks the ReturnStack depth so that entries pushed while building arguments can be
            // dropped after the call text is built.
            int returnDepth = ReturnStack.Count(); // Mark depth of return stack


            argIndex = 0;
            // Converts each GML argument, excluding the callee at lastChildIdx.
            // IsArgumentExpression is set for the nested BuildExpression and restored afterwards
            // so enclosing calls keep their own setting.
            while (argIndex < lastChildIdx)
            {
                GMLToken arg = null;
                eVM_Type argType = eVM_Type.eVMT_Error;
                eVM_Type protoType = eVM_Type.eVMT_Error;

                if ((isConstantFunction) && (argIndex == 0))
                    protoType = eVM_Type.eVMT_Int;

                StringBuilder argResult = null;
                StringBuilder argBuilder = new StringBuilder();
                if (argIndex < gmlToken.Children.Count)
                {
                    // Pushes the current return-value count for each argument. These entries are
                    // trimmed after the loop.
                    ReturnStack.Push(ReturnValueUsed.Count);
                    arg = gmlToken.Children[argIndex];
                    bool wasArgumentExpression = this.IsArgumentExpression;
                    this.IsArgumentExpression = true;
                    argResult = BuildExpression(arg);
                    this.IsArgumentExpression = wasArgumentExpression;
                    argType = TypeStack.Pop();
                }

                if (argResult != null)
                {
                    // Shapes the argument text by prototype type. Variable prototypes are wrapped
                    // in YYRValue unless the call is variadic. Numeric prototypes receive a
                    // variable-typed argument as .asReal(), unless the text already ends with it.
                    switch (protoType)
                    {
                        case eVM_Type.eVMT_Variable: // Take arg as-is
                            if (!varArgs)
                                argBuilder.AppendFormat("YYRValue({0})", argResult);
                            else
                                argBuilder.Append(argResult);
                            break;
                        default: // Just put the code right there.
                            argBuilder.Append(argResult);
                            break;
                        case eVM_Type.eVMT_Double:
                        case eVM_Type.eVMT_Float:
                        case eVM_Type.eVMT_Int:
                        case eVM_Type.eVMT_Long:
                        case eVM_Type.eVMT_UnsignedInt:

                            if (argType == eVM_Type.eVMT_Variable)
                            {
                                if ((!isConstantFunction) || (argIndex != 0))
                                {
                                    if (!argResult.ToString().EndsWith(".asReal()"))
                                    {
                                        argBuilder.AppendFormat("{0}.asReal()", argResult);
                                    }
                                    else
                                    {
                                        argBuilder.Append(argResult);
                                    }
                                }
                                else
                                {
                                    argBuilder.Append(argResult);
                                }
                            }
                            else
                            {
                                argBuilder.Append(argResult);
                            }
                            break;
                    }

                    if (varArgs)
                    {
                        if ((isConstantFunction) && (argIndex == 0))
                            args.Add(argBuilder.ToString());
                        else
                        {
                            // Variadic arguments must be pointers to YYRValue. The boolean
                            // constants true and false point at shared constants instead of
                            // creating new slots.
                            if ((arg.Token == eToken.eConstant) && (arg.Value.Kind == eKind.eNumber) &&
                                ((arg.Text == "true") || (arg.Text == "false")))
                            {
                                if (arg.Text == "true")
                                    varArgRefs.Add("(YYRValue*)&gs_constTrue");
                                else
                                    varArgRefs.Add("(YYRValue*)&gs_constFalse");
                            }
                            else if ((arg.Token == eToken.eConstant) && (arg.Value.Kind == eKind.eNumber))
                            {
                                // Numeric constants become named constants from GetConstantName
                                // and are passed by address. Int64 constants are handled the same
                                // way through GetLongConstantName.
                                string constArg1 = GetConstantName("gs_constArg{0}", (double)arg.Value.ValueI);
                                varArgRefs.Add(string.Format("(YYRValue*)&{0}", constArg1));
                            }
                            else if ((arg.Token == eToken.eConstant) && (arg.Value.Kind == eKind.eInt64))
                            {
                                string constArg1 = GetLongConstantName("gs_constLongArg{0}", (Int64)arg.Value.ValueL);
                                varArgRefs.Add(string.Format("(YYRValue*)&{0}", constArg1));
                            }
                            else if ((arg.Token == eToken.eVariable) || (arg.Token == eToken.eVariableSimple) || 
                                     ((arg.Token == eToken.eFunction) && (argType == eVM_Type.eVMT_Variable)))
                            {
                                if (argBuilder.ToString().StartsWith("/* local */"))
                                {
                                    varArgRefs.Add(string.Format("&{0}", argBuilder));
                                }
                                else
                                    varArgRefs.Add(argBuilder.ToString());
                            }
                            else
                                varArgRefs.Add(argBuilder.ToString());
                        }
                    }
                    else
                    {
                        int jjjj = args.Count;
                        // Fixed prototype entries already fill the first args slots, so args.Count
                        // is the prototype index of this argument. For example, after self, other
                        // and result, argProtos[3] gives the cast for the first GML argument; an
                        // empty entry means no cast.
                        if ((jjjj >= 0) && (jjjj < argProtos.Count) && !string.IsNullOrEmpty(argProtos[jjjj]))
                            args.Add(string.Format("({0}){1}", argProtos[jjjj], argBuilder.ToString()));
                        else
                            args.Add(argBuilder.ToString());
                    }
                }
                argIndex++;
            }

            // Packs variadic values into the shared argument arrays. The call receives
            // &__pArgs__[first slot], or NULL when there are no variadic values.
            if (varArgs)
            {
                string varCount = "NULL";
                if (varArgRefs.Count > 0)
                {
                    varCount = string.Format("&__pArgs__[{0}]", ArgsCount);
                    foreach (string varRef in varArgRefs)
                    {
                        string localVarRef = varRef;
                        // A value that is not already an address is first stored into
                        // __Args__[slot] by a load record. Its address is then stored in
                        // __pArgs__[slot].
                        if (!localVarRef.StartsWith("&") && !localVarRef.StartsWith("(YYRValue*)&"))
                        {
                            AssignmentInfo vrf = new AssignmentInfo();
                            vrf.Name = string.Format("__Args__[{0}]", ArgsCount);
                            vrf.Expression = varRef;
                            vrf.LocalRef = true;
                            VarTracking.Peek().LoadRefs.Add(new LoadRecord(LoadKind.Constant, vrf, null));
                            localVarRef = string.Format("&{0}", vrf.Name);
                        }
                        AssignmentInfo vr2 = new AssignmentInfo();
                        vr2.Name = string.Format("__pArgs__[{0}]", ArgsCount);
                        vr2.Expression = localVarRef;
                        vr2.LocalRef = true;
                        VarTracking.Peek().LoadRefs.Add(new LoadRecord(LoadKind.Constant, vr2, null));

                        // ArgsCount is a running counter, so each call uses slots after those of
                        // earlier calls. For example, two values with ArgsCount 4 use slots 4 and
                        // 5, pass "&__pArgs__[4]", and leave ArgsCount at 6.
                        ArgsCount++;
                    }
                }
                args.Add(varCount);
            }

            StringBuilder scriptCode = new StringBuilder();
            // Emits "name(arg0,arg1,...)" with the arguments in the order they were collected.
            scriptCode.AppendFormat("{0}(", origFunctionName);
            numArgs = 0;
            foreach (string argstr in args)
            {
                if (numArgs > 0)
                    scriptCode.AppendFormat(",", new object[0]);
                scriptCode.AppendFormat("{0}", argstr);
                numArgs++;
            }
            scriptCode.Append(")");

            // A variable result, or one with no known signature, is converted to the type the type
            // checker gave the call token. Long uses .asInt64() but reports eVMT_Double, strings
            // use .GetString(), and other numeric types use .asReal().
            eVM_Type resType = ((legacyUsedFunc != null) ? legacyUsedFunc.RetType : eVM_Type.eVMT_Variable);
            switch (resType)
            {
                case eVM_Type.eVMT_Variable:
                    switch (gmlToken.Type)
                    {
                        case eVM_Type.eVMT_Long:
                            scriptCode.Append(".asInt64()");
                            resType = eVM_Type.eVMT_Double;
                            break;
                        case eVM_Type.eVMT_String:
                            scriptCode.Append(".GetString()");
                            resType = eVM_Type.eVMT_String;
                            break;
                        case eVM_Type.eVMT_Double:
                        case eVM_Type.eVMT_Float:
                        case eVM_Type.eVMT_Int:
                        case eVM_Type.eVMT_UnsignedInt:
                            scriptCode.Append(".asReal()");
                            resType = eVM_Type.eVMT_Double;
                            break;
                    }
                    break;
            }

            // Drops ReturnStack entries pushed while building this call, leaving at most one above
            // the depth marked before the argument loop.
            while (ReturnStack.Count > (returnDepth + 1))
            {
                ReturnStack.Pop();
            }

            // Callers pop this type after using the returned text, as this method itself does with
            // BuildExpression.
            TypeStack.Push(resType);
            return scriptCode;
        }

        /// <summary>
        /// Builds a flat name from a callee expression by joining dotted parts with "_". For
        /// example, a.b becomes "a_b", and a function named x@y becomes "x_y". A "(" call token
        /// yields the name of its last child. Other token kinds yield an empty string.
        /// </summary>
        private string GetQualifiedName(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            switch (token.Token)
            {
                default:
                    if (token.Token == eToken.eDot)
                    {
                        stringBuilder.AppendFormat("{0}_{1}", this.GetQualifiedName(token.Children[0]), this.GetQualifiedName(token.Children[1]));
                        break;
                    }
                    break;
                case eToken.eFunction:
                    if (token.Text == "(")
                    {
                        return this.GetQualifiedName(token.Children[token.Children.Count - 1]);
                    }
                    stringBuilder.AppendFormat("{0}", token.Text.Replace("@", "_"));
                    break;
                case eToken.eVariable:
                    stringBuilder.AppendFormat("{0}", token.Text);
                    break;
                case eToken.eVariableSimple:
                    stringBuilder.AppendFormat("{0}", token.Text);
                    break;
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Maps the special instance ids -16, -5, -2 and -1 to pStatic, g_pGlobal, pOther and
        /// pSelf. Any other id is looked up at run time, so 100005 gives "YYGML_FindInstance(
        /// 100005 )".
        /// </summary>
        private string GetInstanceExpression(int instanceId)
        {
            string text;
            switch (instanceId)
            {
                case -16:
                    text = "pStatic";
                    break;
                case -5:
                    text = "g_pGlobal";
                    break;
                case -2:
                    text = "pOther";
                    break;
                case -1:
                    text = "pSelf";
                    break;
                default:
                    text = string.Format("YYGML_FindInstance( {0} )", instanceId);
                    break;
            }
            return text;
        }
    }
}
