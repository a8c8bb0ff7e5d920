/*
 * Turns variable-reference, conditional and nullish-coalescing tokens into C++ expression text
 * built in StringBuilders. GenerateVariableReference follows one of two paths. The first handles
 * ordinary and dotted variables: it resolves the name, reuses any reference already declared in
 * the tracker stack, records loads and stores, and writes the access. The second handles argument
 * and builtin names, reading through YY_GET_ARG or builtin getters. The methods share TypeStack,
 * VarTracking, ObjectContextName and CPPVars. Each BuildExpression call on a child pushes a type
 * that the caller must pop, and each generator pushes the type of the expression it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ArrayAccess;
using Compiler.Core;
using CurveHandles;
using FileTransfer;
using GMAssetCompiler;
using MemberDefinitions;

namespace GMAssetCompiler
{
	internal sealed partial class GML2CPP : GmlTokenRewriter
	{
		/// <summary>
		/// Returns the C++ text for one variable access. isAssignment and isRead decide whether the
		/// reference is recorded as a store, a load or both, and whether leading casts are written.
		/// pushContext wraps a self/other store in PushContextStack. When the method ends, the type
		/// of the emitted expression is normally left on TypeStack.
		/// </summary>
		private StringBuilder GenerateVariableReference (GMLToken token, bool isAssignment, bool isRead, bool pushContext=false)
		{
			// The reference starts out owned by the innermost tracker. For a dot token the
			// variable name is the member child's text, not the token's own text.
			CPPVarRef varRef = new CPPVarRef();
			varRef.ContextID = VarTracking.Peek().ID;
			varRef.OriginalContextID = VarTracking.Peek().ID;
			varRef.Name = (token.Token == eToken.eDot ? token.Children[1].Text : token.Text);
			
			StringBuilder result = new StringBuilder();
			
			bool skipConversion = false;
			bool isNamedArgument = false;
			
			// Tokens with Id -7 or -15 whose name is a key in ArgumentNames take the mapped name.
			// So does a variable or dot token whose constant instance child has the same text as
			// the member.
			if ((token.Id == -7 || token.Id == -15) && ArgumentNames.ContainsKey(varRef.Name)) {
				varRef.Name = ArgumentNames[varRef.Name];
				isNamedArgument = true;
			} else if ((token.Token == eToken.eVariable || token.Token == eToken.eDot) && token.Children.Count >= 2) {
				if (token.Children[0].Token == eToken.eConstant && token.Children[0].Text == token.Children[1].Text && ArgumentNames.ContainsKey(token.Children[0].Text)) {
					varRef.Name = ArgumentNames[token.Children[0].Text];
					isNamedArgument = true;
				}
			}
			
			// The argument branch at the else is taken for a named argument. It is also taken when
			// the token is a simple variable with Id -6 or -15, or a dot whose instance child has
			// Id -6, and the name starts with "argument" and is listed in BuiltinVariables or
			// FixedVariables. Every other reference is generated here.
			if (!isNamedArgument && ((token.Token != eToken.eVariableSimple || (token.Id != -6 && token.Id != -15))
			    && (token.Token != eToken.eDot || token.Children[0].Id != -6)
			    || (!varRef.Name.StartsWith("argument")
			        || !GMLCompile.BuiltinVariables.ContainsKey(varRef.Name) && !GMLCompile.FixedVariables.ContainsKey(varRef.Name)))) {
				varRef.ObjInd = token.Id;
				
				// For a dot member, volatility depends only on AccessorFieldTable. Any other token
				// is volatile when its name is in AccessorPropertyTable or ImplicitVariables.
				if (token.Token == eToken.eDot)
					varRef.Volatile = GMLCompile.AccessorFieldTable.ContainsKey(varRef.Name);
				else
					varRef.Volatile = GMLCompile.AccessorPropertyTable.ContainsKey(varRef.Name) || GMLCompile.ImplicitVariables.ContainsKey(varRef.Name);
				
				// Inside constructors the Get/Set checks are skipped. Elsewhere a violation is
				// reported, but code generation still continues.
				if (varRef.Volatile && !Code.Constructor) {
					BuiltinVariable builtin;
					if (GMLCompile.AccessorPropertyTable.TryGetValue(varRef.Name, out builtin) || GMLCompile.ImplicitVariables.TryGetValue(varRef.Name, out builtin)) {
						if (isAssignment && !builtin.Set)
							ReportError("assignment to read only variable", token);

						if (isRead && !builtin.Get)
							ReportError("reading a write only variable", token);
					}
				}
				
				// An ObjInd of -7 makes the reference local and non-volatile. Every other ObjInd
				// gets a global variable index from WrapGlobalVar.
				if (varRef.ObjInd == -7) {
					varRef.Local = true;
					varRef.Volatile = false;
				} else
					varRef.VarInd = WrapGlobalVar(varRef.Name);
				
				switch (token.Token) {
					case eToken.eVariableSimple:
					{
						varRef.ObjInd = token.Id;
						// A simple variable always carries one placeholder index, so it is never
						// treated as indexed.
						varRef.ArrInd = new List<string> {
							"ARRAY_INDEX_NO_INDEX"
						};
						
						switch (token.Type) {
							case eVM_Type.eVMT_Double:
							case eVM_Type.eVMT_Float:
								varRef.Kind = eKind.eNumber;
								break;
								
							// Reads of Int, Long and UnsignedInt get a leading cast here. The
							// common block at the end may wrap the whole text in a second cast.
							case eVM_Type.eVMT_Int:
								if (!isAssignment)
									result.Append("(int)(int64)");
								
								varRef.Kind = eKind.eNumber;
								
								break;
								
							case eVM_Type.eVMT_Long:
								if (!isAssignment)
									result.Append("(int64)");
								
								varRef.Kind = eKind.eInt64;
								
								break;
								
							case eVM_Type.eVMT_Bool:
								varRef.Kind = eKind.eNumber;
								break;
								
							case eVM_Type.eVMT_Variable:
								varRef.Kind = eKind.eNone;
								break;
								
							case eVM_Type.eVMT_String:
								varRef.Kind = eKind.eString;
								break;
								
							case eVM_Type.eVMT_UnsignedInt:
								if (!isAssignment)
									result.Append("(unsigned int)(int)");
								
								varRef.Kind = eKind.eNumber;
								
								break;
						}

						// This push is the one that the conversion block at the end pops, unless a
						// later step swaps it out.
						TypeStack.Push(token.Type);
						
						int id = token.Id;
						string text = token.Text;
						
						string name = string.Format("gml_Script_{0}", text);
						FunctionMetadata script = null;
						
						bool isScript = false;
						
						// A reference to "toString" with Id -1 is redirected to ObjInd -16 before
						// any function lookup runs.
						if (id == -1 && text == "toString") {
							id = -16;
							varRef.ObjInd = -16;
						}
						
						// Id -5 with a numeric value inside the builtin function table's range
						// counts as a builtin function. For example, value 3 with 10 builtins
						// keeps the plain text name and sets isScript.
						if (id == -5 && token.Value.Kind == eKind.eNumber && token.Value.ValueI >= 0.0 && token.Value.ValueI < GMLCompile.BuiltinFunctions.Count) {
							name = text;
							isScript = true;
						} else {
							// A read with Id -1 and a value of 100000 or more, or exactly -6, is
							// looked up first as a sub-function (using its decorated name), then
							// as a global script, then as a builtin.
							if (!isAssignment && id == -1 && token.Value.Kind == eKind.eNumber && (token.Value.ValueI >= 100000.0 || token.Value.ValueI == -6.0)) {
								SubFunctionInfo subFunction = FindSubFunction<GML2CPP>(text);
								name = ((subFunction != null) ? subFunction.Decorated : text);
								isScript = (subFunction != null);
								
								if (subFunction == null) {
									if (WADSaver<GML2CPP>.ScriptInfos.TryGetValue(string.Format("gml_GlobalScript_{0}", text), out script)) {
										name = token.Text;
									} else if (GMLCompile.BuiltinFunctions.ContainsKey(token.Text)) {
										name = token.Text;
										isScript = true;
									}
								}
							} else if (id == -6) {
								if (LocalNames.ContainsKey(text)) {
									id = -7;
									varRef.ObjInd = -7;
								} else if (Code.StaticVars.ContainsKey(text)) {
									id = -16;
									varRef.ObjInd = -16;
								} else {
									SubFunctionInfo subFunction = FindSubFunction<GML2CPP>(text);
									name = ((subFunction != null) ? subFunction.Decorated : text);
									isScript = (subFunction != null);
									
									if (subFunction == null) {
										if (WADSaver<GML2CPP>.ScriptInfos.TryGetValue(string.Format("gml_GlobalScript_{0}", text), out script)) {
											name = token.Text;
										} else if (GMLCompile.BuiltinFunctions.ContainsKey(token.Text)) {
											name = token.Text;
											isScript = true;
										}
									}
								}
							}
						}
						
						// A function reference is registered once in both LegacyUsed and
						// LocalLegacyUsed. It is emitted as a value, for example "foo" becomes
						// "g_FUNC_foo.val". The break skips all variable tracking.
						if (isScript) {
							FunctionSignature legacyUsed = new FunctionSignature(name, "YYGML_CallLegacyFunction", "r|self,S|other,O|result,r|count,i|funcid,i|...");
							
							if (!LegacyUsed.ContainsKey(legacyUsed.GMLName))
								LegacyUsed.Add(legacyUsed.GMLName, legacyUsed);
							
							if (!LocalLegacyUsed.ContainsKey(legacyUsed.GMLName))
								LocalLegacyUsed.Add(legacyUsed.GMLName, legacyUsed);
							
							name = string.Format("g_FUNC_{0}", name);
							
							result.AppendFormat("{0}.val", name);
							
							break;
						} else if (script != null) {
							name = string.Format("g_Script_{0}", name);
							
							result.AppendFormat("{0}.val", name);
							
							UsedStrings.Add(name);
							
							break;
						}
					
						// After the name is resolved, every tracker on VarTracking is searched,
						// innermost first because a Stack enumerates from the top. The first
						// declared reference with the same name replaces varRef, so later tracking
						// updates that shared object.
						varRef.Name = ResolveVarName(varRef.Name, varRef, token);
						
						CppVarRefHolder holder = new CppVarRefHolder { VarRef = varRef };
						IEnumerable<CPPVarRef> declaredRefs = VarTracking.SelectMany((VarTracker tracker) => holder.GetDeclaredRefsByName(tracker));
						varRef = (declaredRefs.FirstOrDefault() ?? varRef);
						
						// While an argument expression is being built, any local whose instance
						// expression is named after this variable receives a new ContextID taken
						// from the shared VarTracker.nextId counter.
						if (IsArgumentExpression && varRef != null) {
							foreach (KeyValuePair<string,CPPLocalVar> entry in CPPVars) {
								CPPLocalVar localVar = entry.Value;
								
								if (localVar.VarRef.ObjRefExpr != null && varRef.Name == localVar.VarRef.ObjRefExpr.Name) {
									localVar.VarRef.ContextID = ++VarTracker.nextId;
								}
							}
						}
						
						// A compound access is tracked as a load before it is tracked as a store.
						if (isRead)
							TrackVarUsage(varRef.Name, varRef, result);
						
						if (isAssignment)
							TrackVarStore(varRef.Name, varRef);
						
						// The resolved name stored on the token is what a parent dot access reads
						// back at its instance lookup.
						token.Object = varRef.Name;

						// A reference that is neither self/other nor ObjInd -5 is written bare.
						// Otherwise it is parenthesised and dereferenced when ObjInd is negative.
						// For example, ObjInd -1 with name "x" gives "(*x)".
						if (!varRef.SelfOrOther && varRef.ObjInd != -5) {
							result.Append(varRef.Name);
						} else {
							bool pushedContext = false;
							
							if (isAssignment && pushContext) {
								// The pushed context name is left on ObjectContextName; nothing in
								// this method pops it.
								ObjectContextName.Push((varRef.ObjRefExpr != null) ? varRef.ObjRefExpr.Name : GetInstanceExpression(varRef.ObjInd));
								
								result.AppendFormat("(PushContextStack( (YYObjectBase*){0} ), ", ObjectContextName.Peek());
								pushedContext = true;
							}
							
							result.AppendFormat("({1}{0})", varRef.Name, (varRef.ObjInd < 0 && varRef.ObjInd != -5) ? "*" : "");
							
							if (pushedContext) {
								result.AppendFormat(")");
							}
						}
						
						break;
					}
					case eToken.eVariable:
					case eToken.eDot:
					{
						// A variable or dot access needs both an instance child and a member
						// child. With fewer, control falls through to the malformed-reference
						// error.
						if (token.Children.Count >= 2) {
							// The instance expression is built in its own scope, so its loads can
							// be merged or kept with the expression.
							PushUndeclaredScope();
							StringBuilder instanceBuilder = BuildExpression(token.Children[0]);
							
							int instanceId;
							// An instance that compiles to an integer literal, such as "3",
							// becomes the ObjInd directly, and its tracked loads merge into the
							// current scope.
							if (int.TryParse(instanceBuilder.ToString(), out instanceId)) {
								varRef.ObjInd = instanceId;
								
								VarTracker instanceTracking = PopVarScope();
								VarTracking.Peek().Merge(instanceTracking);
								
								varRef.ObjRefExpr = new ExpressionState();
								varRef.ObjRefExpr.Expr = instanceBuilder;
								varRef.ObjRefExpr.Type = TypeStack.Pop();
							} else {
								// For any other instance, the popped scope stays attached to the
								// instance expression with fresh declared and undeclared maps. Its
								// first load becomes the instance's VarRef. That load moves to the
								// outer context if it was created in the popped scope.
								varRef.ObjRefExpr = new ExpressionState();
								varRef.ObjRefExpr.Expr = instanceBuilder;
								varRef.ObjRefExpr.Type = TypeStack.Pop();
								varRef.ObjRefExpr.VarTracking = PopVarScope();
								varRef.ObjRefExpr.VarTracking.DeclaredVars = new Dictionary<string,CPPLocalVar>();
								varRef.ObjRefExpr.VarTracking.UnDeclaredVars = new Dictionary<string,CPPLocalVar>();
								
								if (varRef.ObjRefExpr.VarTracking.LoadRefs != null && varRef.ObjRefExpr.VarTracking.LoadRefs.Count > 0) {
									varRef.ObjRefExpr.VarRef = varRef.ObjRefExpr.VarTracking.LoadRefs[0].Load;
									
									if (varRef.ObjRefExpr.VarRef != null && varRef.ObjRefExpr.VarRef.OriginalContextID == varRef.ObjRefExpr.VarTracking.ID)
										varRef.ObjRefExpr.VarRef.OriginalContextID = varRef.OriginalContextID;
								}
								
								varRef.ObjRefExpr.Name = GetQualifiedName(token.Children[0]);
								varRef.Name = GetQualifiedName(token.Children[1]);
								
								// The instance child's token.Object was set when that child was
								// generated. Its store count is copied so this access can be
								// matched against later stores of the instance.
								string instanceName = (string)token.Children[0].Object;
								if (instanceName != null) {
									CPPLocalVar instanceVar;
									
									if (!CPPVars.TryGetValue(instanceName, out instanceVar))
										ReportError(string.Format("Unable to find variable named {0}", instanceName), token.Children[0]);
									else
										varRef.ObjRefExpr.StoreCount = instanceVar.StoreCount;
								}
								
								// The instance is marked ObjInd -8 when its whole chain consists
								// only of constants, variables and dots. Any other shape gives -9.
								switch (token.Children[0].Token) {
									case eToken.eVariable:
									case eToken.eVariableSimple:
									case eToken.eDot:
										if (IsSimpleAccessChain(token.Children[0]))
											varRef.ObjInd = -8;
										else
											varRef.ObjInd = -9;
										break;
										
									default:
										varRef.ObjInd = -9;
										break;
								}
							}
							
							GMLToken member = token.Children[1];
							// A member that is a function turns the whole access into a method
							// call, and the text from BuildFunctionCall replaces result.
							if (member.Token == eToken.eFunction) {
								varRef.Name = ResolveVarName(varRef.Name, varRef, token);
								result = BuildFunctionCall(member, true, instanceBuilder, varRef);
								
								break;
							}
							
							List<string> arrayIndices = new List<string>();
							
							// Each index expression is built, its type popped and its text kept.
							// The index also makes the reference volatile and extends the instance
							// expression.
							if (token.Children[1].Children.Count > 0) {
								varRef.Volatile = true;
								
								foreach (GMLToken indexToken in token.Children[1].Children) {
									StringBuilder indexBuilder = BuildExpression(indexToken);
									TypeStack.Pop();
									
									arrayIndices.Add(indexBuilder.ToString());
									
									if (varRef.ObjRefExpr != null)
										varRef.ObjRefExpr.AppendPart(indexBuilder);
								}
							}
							
							// Unlike the simple-variable branch, this branch only sets Kind and
							// writes no leading casts.
							switch (token.Type) {
								case eVM_Type.eVMT_Long:
									varRef.Kind = eKind.eInt64;
									break;
									
								case eVM_Type.eVMT_Variable:
									varRef.Kind = eKind.eNone;
									break;
									
								case eVM_Type.eVMT_String:
									varRef.Kind = eKind.eString;
									break;
									
								case eVM_Type.eVMT_Double:
								case eVM_Type.eVMT_Float:
								case eVM_Type.eVMT_Int:
								case eVM_Type.eVMT_Bool:
								case eVM_Type.eVMT_UnsignedInt:
									varRef.Kind = eKind.eNumber;
									break;
							}
							
							varRef.Name = ResolveVarName(varRef.Name, varRef, token);
							
							// A declared reference is reused unless this is an indexed access to a
							// reference that already has Var set.
							if (arrayIndices.Count <= 0 || varRef.Var == null) {
								CppVarRefHolder holder = new CppVarRefHolder { VarRef = varRef };
								IEnumerable<CPPVarRef> declaredRefs = VarTracking.SelectMany((VarTracker tracker) => holder.GetDeclaredRefs(tracker));
								varRef = (declaredRefs.FirstOrDefault() ?? varRef);
							}
							
							// Indices are assigned after the reuse, so a reused shared reference
							// takes this access's indices.
							varRef.ArrInd = arrayIndices;
							token.Object = varRef.Name;
							
							if (IsArgumentExpression && varRef != null) {
								foreach (KeyValuePair<string,CPPLocalVar> entry in CPPVars) {
									CPPLocalVar localVar = entry.Value;
									
									if (localVar.VarRef.ObjRefExpr != null && varRef.Name == localVar.VarRef.ObjRefExpr.Name) {
										localVar.VarRef.ContextID = ++VarTracker.nextId;
									}
								}
							}
							
							if (isRead)
								TrackVarUsage(varRef.Name, varRef, result);
							
							if (isAssignment)
								TrackVarStore(varRef.Name, varRef);
							
							if (!varRef.SelfOrOther && varRef.ObjInd != -5) {
								result.Append(varRef.Name);
							} else {
								bool pushedContext = false;
								
								// An indexed store pushes the context even when pushContext is
								// false. An empty instance name falls back to
								// GetInstanceExpression.
								if (isAssignment && (pushContext || arrayIndices.Count > 0)) {
									ObjectContextName.Push((varRef.ObjRefExpr != null && !string.IsNullOrEmpty(varRef.ObjRefExpr.Name)) ? varRef.ObjRefExpr.Name : GetInstanceExpression(varRef.ObjInd));
									
									result.AppendFormat("(PushContextStack( (YYObjectBase*){0} ), ", ObjectContextName.Peek());
									pushedContext = true;
								}
								
								result.AppendFormat("({1}{0})", varRef.Name, (varRef.ObjInd < 0 && varRef.ObjInd != -5) ? "*" : "");
								
								if (pushedContext) {
									result.AppendFormat(")");
								}
							}
							
							// When Var is null, indices are written inline, "[(int)(2)]" for a
							// read or "((int)(2))" for a store. Each store index is also pushed
							// onto ObjectContextName, and ArrInd is then emptied.
							if (arrayIndices.Count > 0 && varRef.Var == null) {
								foreach (string arrayIndex in arrayIndices) {
									result.AppendFormat("{0}", isAssignment ? "(" : "[");
									result.AppendFormat("(int)({0})", arrayIndex);
									
									if (isAssignment)
										ObjectContextName.Push(arrayIndex);
									
									result.AppendFormat("{0}", isAssignment ? ")" : "]");
								}
								
								varRef.ArrInd.Clear();
							}
							
							TypeStack.Push(token.Type);
							
							break;
						}
						
						// Reached only when a variable or dot token has fewer than two children.
						ReportError("Malformed variable reference", token);
						
						break;
					}
					case eToken.eConstant:
					case eToken.eFunction:
					default:
					{
						ReportError("Cannot set a constant to a value", token);
						
						break;
					}
				}
			} else {
				// Any path through this branch marks the function as using its argument array.
				UsesArgs = true;
				
				string argsName = "_args";
				string argIndex = string.Empty;
				
				bool isIndexedArg = false;
				
				switch (varRef.Name) {
					case "argument0":
					case "argument1":
					case "argument2":
					case "argument3":
					case "argument4":
					case "argument5":
					case "argument6":
					case "argument7":
					case "argument8":
					case "argument9":
					case "argument10":
					case "argument11":
					case "argument12":
					case "argument13":
					case "argument14":
					case "argument15":
					{
						// Substring(8) removes the "argument" prefix, so "argument3" gives index
						// "3" and number 3. Each number is recorded in ArgumentStoredTo at most
						// once.
						argIndex = varRef.Name.Substring(8);
						
						int argNumber;
						int.TryParse(argIndex, out argNumber);
						
						if (isAssignment && !ArgumentStoredTo.Contains(argNumber))
							ArgumentStoredTo.Add(argNumber);
						
						TypeStack.Push(eVM_Type.eVMT_Variable);
						isIndexedArg = true;
						
						break;
					}
					case "argument_count":
					{
						// argument_count becomes "argc". Setting the token type to eVMT_Error
						// makes the final conversion block skip, so Int stays on TypeStack.
						result.Append("argc");
						
						GenerateArgumentCount = true;
						
						token.Type = eVM_Type.eVMT_Error;
						TypeStack.Push(eVM_Type.eVMT_Int);
						
						break;
					}
					case "argument":
					{
						// For argument[expr] the index is only known at run time, so a store marks
						// all slots 0 to 15 as written. Without an index child, argIndex stays
						// empty and no YY_GET_ARG access is written.
						if (token.Children.Count >= 2 && token.Children[1].Children.Count > 0) {
							StringBuilder indexBuilder = BuildExpression(token.Children[1].Children[0]);
							TypeStack.Pop();
							
							argIndex = indexBuilder.ToString();
							
							if (isAssignment) {
								for (int k = 0; k < 16; k++) {
									if (!ArgumentStoredTo.Contains(k))
										ArgumentStoredTo.Add(k);
								}
							}
						}
						
						TypeStack.Push(eVM_Type.eVMT_Variable);
						
						break;
					}
					default:
					{
						BuiltinVariable builtinVar;
						
						// Other names starting with "argument" are parsed the same way. If the
						// suffix does not parse, TryParse leaves the number at 0.
						if (varRef.Name.StartsWith("argument")) {
							argIndex = varRef.Name.Substring(8);
		
							int argNumber;
							int.TryParse(argIndex, out argNumber);
							
							if (isAssignment && !ArgumentStoredTo.Contains(argNumber))
								ArgumentStoredTo.Add(argNumber);
							
							TypeStack.Push(eVM_Type.eVMT_Variable);
							isIndexedArg = true;
						} else if (GMLCompile.BuiltinVariables.TryGetValue(varRef.Name, out builtinVar) || GMLCompile.FixedVariables.TryGetValue(varRef.Name, out builtinVar)) {
							if (builtinVar.Get) {
								if (string.IsNullOrEmpty(builtinVar.getFunction)) {
									result.Append(builtinVar.Name);
									TypeStack.Push(eVM_Type.eVMT_Variable);
								} else {
									if (varRef.Name == "argument_relative") {
										result.AppendFormat("Argument_Relative");
										TypeStack.Push(eVM_Type.eVMT_Bool);
										
										skipConversion = true;
									} else {
										result.AppendFormat("{0}()", builtinVar.getFunction);
										TypeStack.Push(eVM_Type.eVMT_Variable);
									}
								}
							} else {
								ReportError(string.Format("variable {0} is write-only", varRef.Name), token.Children[0]);
							}
						}
						
						break;
					}
				}
				
				// A non-empty index yields, for example, "(*YY_GET_ARG(_args, (int)(3), _count))".
				if (!string.IsNullOrEmpty(argIndex))
					result.AppendFormat("(*YY_GET_ARG({0}, (int)({1}), _count))", argsName, argIndex);
				
				// Further indices, such as the one in argument0[1], are appended inline. Every
				// index after the first is built with the current ReturnValueUsed count pushed
				// onto ReturnStack around it.
				if (isIndexedArg && token.Children.Count > 0)
				{
					var stringBuilderList = new List<StringBuilder>();
					
					int j = 0;
					
					foreach (GMLToken indexToken in token.Children[1].Children) {
						if (j != 0)
							ReturnStack.Push(ReturnValueUsed.Count);
						
						StringBuilder indexBuilder = BuildExpression(indexToken);
						TypeStack.Pop();
						stringBuilderList.Add(indexBuilder);
						
						if (j != 0)
							ReturnStack.Pop();
						
						j++;
					}
	
					if (stringBuilderList.Count > 0)
					{
						foreach (StringBuilder stringBuilder in stringBuilderList)
						{
							result.AppendFormat("{0}", isAssignment ? "(" : "[");
							result.AppendFormat("(int)({0})", stringBuilder);
							
							if (isAssignment)
								ObjectContextName.Push(stringBuilder.ToString());
							
							result.AppendFormat("{0}", isAssignment ? ")" : "]");
						}
					}
				}
				
				// This repeats the ContextID refresh done in the variable branches, this time for
				// argument references.
				if (IsArgumentExpression && varRef != null) {
					foreach (KeyValuePair<string,CPPLocalVar> entry in CPPVars) {
						CPPLocalVar localVar = entry.Value;

						if (localVar.VarRef.ObjRefExpr != null && varRef.Name == localVar.VarRef.ObjRefExpr.Name) {
							localVar.VarRef.ContextID = ++VarTracker.nextId;
						}
					}
				}
			}

			// The common conversion pops the branch's type and applies AppendTypeConversion. For
			// Float, Int, Long and UnsignedInt it then wraps the text, so T becomes "(float)(T)".
			// Finally it pushes token.Type.
			if (!skipConversion && token.Type != eVM_Type.eVMT_Error && TypeStack.Count > 0) {
				TypeStack.Pop();
				
				AppendTypeConversion(token.Type, result);
				
				string text = string.Empty;
				
				switch (token.Type) {
					case eVM_Type.eVMT_Float: text = "(float)"; break;
					case eVM_Type.eVMT_Int: text = "(int)(int64)"; break;
					case eVM_Type.eVMT_Long: text = "(int64)"; break;
					case eVM_Type.eVMT_UnsignedInt: text = "(unsigned int)(int)"; break;
					case eVM_Type.eVMT_Bool: break;
				}
				
				if (!string.IsNullOrEmpty(text)) {
					StringBuilder castBuilder = new StringBuilder();
					
					castBuilder.Append(text);
					castBuilder.AppendFormat("({0})", result.ToString());
					
					result = castBuilder;
				}

				TypeStack.Push(token.Type);
			}

			return result;
		}
		
		/// <summary>
		/// Returns true only if this token and every descendant are constants, variables or dots.
		/// It stops at the first child that fails, and a leaf is decided by its own token kind
		/// alone.
		/// </summary>
		private bool IsSimpleAccessChain (GMLToken token)
		{
			bool simple = true;
			
			foreach (GMLToken child in token.Children) {
				if (!(simple = IsSimpleAccessChain(child)))
					break;
			}
			
			if (simple) {
				switch (token.Token) {
					case eToken.eConstant:
					case eToken.eVariable:
					case eToken.eVariableSimple:
					case eToken.eDot:
					{
						simple = true;
						
						break;
					}

					default:
						simple = false;
						break;
				}
			}
			
			return simple;
		}
		
		/// <summary>
		/// Builds "(cond ? YYRValue(a) : YYRValue(b))" and pushes Variable. A condition whose type
		/// is not Bool is first rewritten through AppendBoolCondition.
		/// </summary>
		private StringBuilder GenerateConditional (GMLToken token)
		{
			if (token.Children.Count != 3) {
				ReportError("Malformed Conditional operator", token);
			}

			StringBuilder condition = BuildExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			
			if (type != eVM_Type.eVMT_Bool) {
				StringBuilder boolBuilder = new StringBuilder();
				
				AppendBoolCondition(token.Children[0], boolBuilder, condition, type);
				
				condition = boolBuilder;
			}
			
			// Load-ref and conditional counts are taken before a branch is built, to detect
			// whether the branch produced tracked loads.
			PushVarScope(false);
			int loadCount = GetLoadRefs().Count;
			int conditionalCount = ConditionalCount;
			
			StringBuilder thenBuilder = BuildExpression(token.Children[1]);
			TypeStack.Pop();
			
			int newLoadCount = GetLoadRefs().Count;
			if (loadCount != newLoadCount || conditionalCount != ConditionalCount) {
				// If the branch added loads or conditionals, it is rebuilt against a fresh
				// one-tracker VarTracking stack. Its loads are then written inside its own
				// YYCOMPOUNDEXPR block before the saved stack is restored.
				Stack<VarTracker> savedTracking = VarTracking;
				VarTracking = new Stack<VarTracker>();
				VarTracking.Push(new VarTracker());
				
				thenBuilder = BuildExpression(token.Children[1]);
				TypeStack.Pop();
				
				StringBuilder vartrackingBuilder = new StringBuilder();
				
				vartrackingBuilder.Append(" YYCOMPOUNDEXPR_BEGIN ");
				AppendTrackedLoads(vartrackingBuilder, GetLoadRefs(), true, VarTracking.Peek());
				vartrackingBuilder.Append(" YYCOMPOUNDEXPR_RETURN ");
				vartrackingBuilder.Append(thenBuilder.ToString());
				vartrackingBuilder.Append(" YYCOMPOUNDEXPR_END ");
									
				thenBuilder = vartrackingBuilder;
				
				VarTracking.Pop();
				VarTracking = savedTracking;
			}
			
			// The then-branch scope is discarded before the else branch opens its own, so the two
			// branches share no tracked state.
			DiscardVarScope();
			PushVarScope(false);
			int elseLoadCount = GetLoadRefs().Count;
			int elseConditionalCount = ConditionalCount;
			
			StringBuilder elseBuilder = BuildExpression(token.Children[2]);
			TypeStack.Pop();
			
			int newElseLoadCount = GetLoadRefs().Count;
			
			if (elseLoadCount != newElseLoadCount || elseConditionalCount != ConditionalCount) {
				Stack<VarTracker> savedTracking = VarTracking;
				VarTracking = new Stack<VarTracker>();
				VarTracking.Push(new VarTracker());
				
				elseBuilder = BuildExpression(token.Children[2]);
				TypeStack.Pop();
				
				StringBuilder vartrackingBuilder = new StringBuilder();
				
				vartrackingBuilder.Append(" YYCOMPOUNDEXPR_BEGIN ");
				AppendTrackedLoads(vartrackingBuilder, GetLoadRefs(), true, VarTracking.Peek());
				vartrackingBuilder.Append(" YYCOMPOUNDEXPR_RETURN ");
				vartrackingBuilder.Append(elseBuilder.ToString());
				vartrackingBuilder.Append(" YYCOMPOUNDEXPR_END ");
									
				elseBuilder = vartrackingBuilder;
				
				VarTracking.Pop();
				VarTracking = savedTracking;
			}
			
			DiscardVarScope();
			
			StringBuilder result = new StringBuilder();

			result.Append("(");
			result.Append(condition);
			result.Append(" ? ");
			
			result.AppendFormat("YYRValue({0})", thenBuilder);
			
			result.Append(" : ");
			
			result.AppendFormat("YYRValue({0})", elseBuilder);
			result.Append(")");
			
			TypeStack.Push(eVM_Type.eVMT_Variable);
			
			return result;
		}
		
		/// <summary>
		/// Evaluates the left side once into a generated temporary named from "__tmp{0}__". The
		/// result is "((T = lhs, YYGML_IsNullish(T)) ? YYRValue(rhs) : YYRValue(T))", and Variable
		/// is pushed.
		/// </summary>
		private StringBuilder GenerateNullishCoalesce (GMLToken token)
		{
			if (token.Children.Count != 2) {
				ReportError("Malformed Nullish operator", token);
			}

			StringBuilder lhs = BuildExpression(token.Children[0]);
			TypeStack.Pop();

			StringBuilder rhs = BuildExpression(token.Children[1]);
			
			if (TypeStack.Pop() == eVM_Type.eVMT_Error) {
				string text = rhs.ToString();
				rhs.Clear();
				rhs.Append(text);
			}
			
			StringBuilder result = new StringBuilder();
			string tempName = NewLocalVarName("__tmp{0}__");
			// The temporary is registered as a local with a new, empty CPPVarRef.
			GetOrAddLocalVar(tempName).VarRef = new CPPVarRef();
			
			result.Append("(");
			result.AppendFormat("({1} = {0}, YYGML_IsNullish({1}))", lhs, tempName);
			result.Append(" ? ");
			result.AppendFormat("YYRValue({0})", rhs);
			result.Append(" : ");
			result.AppendFormat("YYRValue({0})", tempName);
			result.Append(")");
			TypeStack.Push(eVM_Type.eVMT_Variable);

			return result;
		}
	}
}
