/*
 * Translates parsed GML expression trees into C++ source text built in StringBuilders. Each
 * operand's type is tracked on TypeStack so every operator can pick its C++ form: strcmp for
 * string comparisons, epsilon tests for floating comparisons, string builders for concatenation,
 * and helper calls for div and fractional mod. Function declarations are compiled into separate
 * C++ bodies kept in SubFunctionInfo records. Around each nested declaration the enclosing
 * compiler state is saved, reset and then restored. A new-object expression is reshaped into a
 * function call and handed to BuildFunctionCall.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Ini;
using App.Ini.Model;
using App.Json;
using Compiler.Core;
using CurveHandles;

namespace GMAssetCompiler
{
	internal sealed partial class GML2CPP : GmlTokenRewriter
	{
		/// <summary>
		/// Turns a flat chain [operand, operator, operand, ...] into one C++ expression. If
		/// Program.ShortCircuit is on and every operator is eAnd or eOr, it defers to
		/// EmitShortCircuit. Otherwise it folds operands left to right, popping both operand types
		/// from TypeStack and pushing the operator's result type, so a single entry stands for the
		/// whole chain.
		/// </summary>
		private StringBuilder BuildLogicalOrComparisonExpression(GMLToken token)
		{
			StringBuilder result = null;
			// Records the current ReturnValueUsed count on ReturnStack before any operand is
			// built.
			this.ReturnStack.Push(this.ReturnValueUsed.Count);
			bool useShortCircuit = Program.ShortCircuit;
			bool hasAnd = false;
			bool hasOr = false;
			// Operators sit at odd indices, so the scan steps by two; with a single child the loop
			// breaks at once and useShortCircuit stays true.
			int i = 1;
			while (useShortCircuit)
			{
				if (i >= token.Children.Count)
				{
					break;
				}
				// Any operator other than eAnd or eOr ends the scan with useShortCircuit false, so
				// mixed chains take the general path.
				useShortCircuit = (token.Children[i].Token == eToken.eAnd || token.Children[i].Token == eToken.eOr);
				hasAnd |= (token.Children[i].Token == eToken.eAnd);
				hasOr |= (token.Children[i].Token == eToken.eOr);
				i += 2;
			}
			if (useShortCircuit)
			{
				result = this.EmitShortCircuit(token, hasAnd, hasOr);
			}
			else
			{
				result = new StringBuilder();
				this.ReturnStack.Push(this.ReturnValueUsed.Count);
				StringBuilder leftOperand = this.BuildExpression(token.Children[0]);
				StringBuilder leftCast = this.EmitOperandCast(token, 1);
				// For a logical xor on a non-bool operand, the left operand is first turned into a
				// condition by AppendBoolCondition, and a fresh builder is started for the result.
				if (token.Children[1].Token == eToken.eXor && this.TypeStack.Peek() != eVM_Type.eVMT_Bool)
				{
					this.AppendBoolCondition(token.Children[0], result, leftOperand, token.Children[0].OriginalType);
					leftOperand = result;
					result = new StringBuilder();
				}
				// The left operand's text starts the accumulated result; every later operator
				// appends to it.
				result.AppendFormat("{0}{1}", leftCast, leftOperand);
				bool isConcat = false;
				string prefix = string.Empty;
				// Holds one prefix per operator, often empty; after the loop they are prepended in
				// reverse order, each followed by "(", opening the parenthesis each operator's
				// suffix closes.
				List<string> prefixes = new List<string>();
				for (int j = 1; j < token.Children.Count; j += 2)
				{
					this.ReturnStack.Push(this.ReturnValueUsed.Count);
					StringBuilder rightOperand = this.BuildExpression(token.Children[j + 1]);
					StringBuilder rightCast = this.EmitOperandCast(token, j);
					if (token.Children[j].Token == eToken.eXor && this.TypeStack.Peek() != eVM_Type.eVMT_Bool)
					{
						StringBuilder boolCondition = new StringBuilder();
						this.AppendBoolCondition(token.Children[j + 1], boolCondition, rightOperand, token.Children[j + 1].OriginalType);
						rightOperand = boolCondition;
					}
					// The right operand was built last, so its type is on top and must be popped
					// first.
					eVM_Type rightType = this.TypeStack.Pop();
					eVM_Type leftType = this.TypeStack.Pop();
					eVM_Type resultType = token.Children[j].Type;
					// The default suffix closes the "(" that the prefix pass adds for this
					// operator; string comparisons replace it with a strcmp result test, and
					// concatenation with nothing.
					string suffix = ")";
					prefix = string.Empty;
					string separator = string.Empty;
					bool isComparison = false;
					switch (token.Children[j].Token)
					{
					case eToken.eAnd:
					{
						separator = " && ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eOr:
					{
						separator = " || ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eLess:
					{
						// If either side is a string, ordering becomes a strcmp test: a < b on
						// strings ends as "(strcmp(a, b) < 0)" once the prefix and its "(" are
						// added.
						if (rightType == eVM_Type.eVMT_String || leftType == eVM_Type.eVMT_String)
						{
							separator = ", ";
							prefix = "(strcmp";
							suffix = ") < 0)";
						}
						else
						{
							separator = " < ";
						}
						this.TypeStack.Push(eVM_Type.eVMT_Bool);
						isComparison = true;
						break;
					}
					case eToken.eLessEqual:
					{
						if (rightType == eVM_Type.eVMT_String || leftType == eVM_Type.eVMT_String)
						{
							separator = ", ";
							prefix = "(strcmp";
							suffix = ") <= 0)";
						}
						else
						{
							separator = " <= ";
						}
						this.TypeStack.Push(eVM_Type.eVMT_Bool);
						isComparison = true;
						break;
					}
					case eToken.eNotEqual:
					{
						if (rightType == eVM_Type.eVMT_String || leftType == eVM_Type.eVMT_String)
						{
							separator = ", ";
							prefix = "(strcmp";
							suffix = ") != 0)";
						}
						else
						{
							separator = " != ";
						}
						this.TypeStack.Push(eVM_Type.eVMT_Bool);
						isComparison = true;
						break;
					}
					case eToken.eGreaterEqual:
					{
						if (rightType == eVM_Type.eVMT_String || leftType == eVM_Type.eVMT_String)
						{
							separator = ", ";
							prefix = "(strcmp";
							suffix = ") >= 0)";
						}
						else
						{
							separator = " >= ";
						}
						this.TypeStack.Push(eVM_Type.eVMT_Bool);
						isComparison = true;
						break;
					}
					case eToken.eGreater:
					{
						if (rightType == eVM_Type.eVMT_String || leftType == eVM_Type.eVMT_String)
						{
							separator = ", ";
							prefix = "(strcmp";
							suffix = ") > 0)";
						}
						else
						{
							separator = " > ";
						}
						this.TypeStack.Push(eVM_Type.eVMT_Bool);
						isComparison = true;
						break;
					}
					case eToken.ePlus:
					{
						// Only when the left side is a string and the right is a string or
						// Variable, appends are chained onto a YYStrBuilder named concat plus
						// NumConcats; with NumConcats 0, a + b yields "(const char*)(concat0 << a
						// << b, concat0.answer())". UsesConcat makes the enclosing function
						// declare the builders.
						if ((rightType == eVM_Type.eVMT_String || rightType == eVM_Type.eVMT_Variable) && leftType == eVM_Type.eVMT_String)
						{
							separator = " << ";
							prefix = string.Format("concat{0}", this.NumConcats);
							isConcat = true;
							suffix = "";
							this.UsesConcat = true;
							this.UsesConcatThisExpression = true;
							resultType = eVM_Type.eVMT_String;
						}
						else
						{
							separator = " + ";
						}
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eMinus:
					{
						separator = " - ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eTime:
					{
						separator = " * ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eDivide:
					{
						separator = " / ";
						this.TypeStack.Push(resultType);
						break;
					}
					// eDiv is emitted as a yyfdiv(left, right) call and its result typed Double.
					case eToken.eDiv:
					{
						separator = ", ";
						prefix = "yyfdiv";
						this.TypeStack.Push(eVM_Type.eVMT_Double);
						break;
					}
					case eToken.eMod:
					{
						// yyfmod is used only when neither side is Variable and at least one is
						// Float or Double, typed Double; so int % double gives yyfmod, while int %
						// int or anything with a Variable keeps C++ % and the operator's own type.
						if (rightType != eVM_Type.eVMT_Variable && leftType != eVM_Type.eVMT_Variable && (rightType == eVM_Type.eVMT_Double || rightType == eVM_Type.eVMT_Float || leftType == eVM_Type.eVMT_Double || leftType == eVM_Type.eVMT_Float))
						{
							separator = ", ";
							prefix = "yyfmod";
							this.TypeStack.Push(eVM_Type.eVMT_Double);
						}
						else
						{
							separator = " % ";
							this.TypeStack.Push(resultType);
						}
						break;
					}
					case eToken.eBitOr:
					{
						separator = " | ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eBitAnd:
					{
						separator = " & ";
						this.TypeStack.Push(resultType);
						break;
					}
					// Logical xor shares ^ with bitwise xor; non-bool operands of eXor were
					// already turned into conditions above.
					case eToken.eXor:
					case eToken.eBitXor:
					{
						separator = " ^ ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eBitShiftLeft:
					{
						separator = " << ";
						this.TypeStack.Push(resultType);
						break;
					}
					case eToken.eBitShiftRight:
					{
						separator = " >> ";
						this.TypeStack.Push(resultType);
						break;
					}
					// Inside an expression eAssign is compared exactly like eEqual.
					case eToken.eAssign:
					case eToken.eEqual:
					{
						if (rightType == eVM_Type.eVMT_String || leftType == eVM_Type.eVMT_String)
						{
							prefix = "(strcmp";
							suffix = ") == 0)";
							separator = ", ";
						}
						else
						{
							separator = " == ";
						}
						this.TypeStack.Push(eVM_Type.eVMT_Bool);
						isComparison = true;
						break;
					}
					}
					prefixes.Add(prefix);
					// Comparisons whose left type is Float or Double test the difference against
					// g_GMLMathEpsilon, with the whole accumulated result as the left side: a == b
					// becomes "yyfabs(a-(b))<=g_GMLMathEpsilon )" and a < b becomes
					// "(a-(b))<-g_GMLMathEpsilon )", the suffix still closing the prefix "(".
					if (isComparison && (leftType == eVM_Type.eVMT_Double || leftType == eVM_Type.eVMT_Float))
					{
						string epsilonOp = "";
						string epsilonFunc = "";
						switch (token.Children[j].Token)
						{
						case eToken.eLess:
						{
							epsilonOp = "<-";
							break;
						}
						case eToken.eLessEqual:
						{
							epsilonOp = "<=";
							break;
						}
						case eToken.eNotEqual:
						{
							epsilonOp = ">";
							epsilonFunc = "yyfabs";
							break;
						}
						case eToken.eGreaterEqual:
						{
							epsilonOp = ">=-";
							break;
						}
						case eToken.eGreater:
						{
							epsilonOp = ">";
							break;
						}
						case eToken.eAssign:
						case eToken.eEqual:
						{
							epsilonOp = "<=";
							epsilonFunc = "yyfabs";
							break;
						}
						}
						StringBuilder epsilonExpr = new StringBuilder();
						epsilonExpr.AppendFormat("{5}({0}-({1}{2})){4}g_GMLMathEpsilon {3}", new object[]
						{
							result,
							rightCast,
							rightOperand,
							suffix,
							epsilonOp,
							epsilonFunc
						});
						result = epsilonExpr;
					}
					else
					{
						// The ordinary case appends separator, cast, right operand and suffix, for
						// example " - b)".
						result.AppendFormat("{3}{0}{1}{2}", new object[]
						{
							rightCast,
							rightOperand,
							suffix,
							separator
						});
					}
				}
				// isConcat is set by any string + in the chain; the wrap uses the prefix left by
				// the last operator, and the prefix pass is skipped, matching the empty suffixes
				// concatenation uses.
				if (isConcat)
				{
					StringBuilder concatExpr = new StringBuilder();
					concatExpr.AppendFormat("(const char*)({0} << ", prefix);
					concatExpr.Append(result);
					concatExpr.AppendFormat(", {0}.answer())", prefix);
					result = concatExpr;
				}
				else
				{
					// Prefixes are prepended from the last operator back to the first, so the
					// innermost parenthesis belongs to the first operator: [a, div, b, -, c] gives
					// prefixes "yyfdiv" and "" and the text "(yyfdiv(a, b) - c)".
					StringBuilder prefixed = new StringBuilder();
					int k = prefixes.Count - 1;
					int l = 1;
					while (l < token.Children.Count)
					{
						prefixed.Append(prefixes[k]);
						prefixed.AppendFormat("(", Array.Empty<object>());
						l += 2;
						k--;
					}
					prefixed.Append(result);
					result = prefixed;
				}
			}
			return result;
		}

		/// <summary>
		/// Emits unary +, !, ~ and - around the operand's C++ text, based on the type the operand
		/// left on TypeStack; conversions replace that entry with the new type, and any other token
		/// id gives an empty result.
		/// </summary>
		private StringBuilder BuildUnaryExpression(GMLToken token)
		{
			StringBuilder result = new StringBuilder();
			StringBuilder operand = this.BuildExpression(token.Children[0]);
			eVM_Type operandType = this.TypeStack.Peek();
			switch ((eToken)token.Id)
			{
			// Unary plus passes the operand text through unchanged.
			case eToken.ePlus:
			{
				result.AppendFormat("{0}", operand);
				break;
			}
			case eToken.eNot:
			{
				// Variable and numeric operands become a condition through AppendBoolCondition and
				// are retyped Bool; Bool operands are negated as they are.
				switch (operandType)
				{
				case eVM_Type.eVMT_Variable:
				{
					this.TypeStack.Pop();
					StringBuilder converted = new StringBuilder();
					this.AppendBoolCondition(token, converted, operand, operandType);
					operand = converted;
					this.TypeStack.Push(eVM_Type.eVMT_Bool);
					operandType = eVM_Type.eVMT_Bool;
					break;
				}
				case eVM_Type.eVMT_Int:
				case eVM_Type.eVMT_Long:
				case eVM_Type.eVMT_UnsignedInt:
				case eVM_Type.eVMT_Float:
				case eVM_Type.eVMT_Double:
				{
					this.TypeStack.Pop();
					StringBuilder converted = new StringBuilder();
					this.AppendBoolCondition(token, converted, operand, operandType);
					operand = converted;
					this.TypeStack.Push(eVM_Type.eVMT_Bool);
					operandType = eVM_Type.eVMT_Bool;
					break;
				}
				case eVM_Type.eVMT_String:
				case eVM_Type.eVMT_Error:
				{
					// A string literal that parses as a number is accepted silently, any other
					// literal is an error, and a non-literal string only warns; in every case the
					// operand is wrapped in YYRValue before "!" and its TypeStack entry is left as
					// it was.
					if (token.Children[0].Token == eToken.eConstant && token.Children[0].Value.Kind == eKind.eString)
					{
						double parsed;
						bool isNumber = double.TryParse(token.Children[0].Value.ValueS, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);
						if (!isNumber)
						{
							this.ReportError("Unable to Not a string", token);
						}
					}
					else
					{
						this.ReportWarning("Unable to Not a string", token);
					}
					StringBuilder original = operand;
					operand = new StringBuilder();
					operand.AppendFormat("YYRValue({0})", original);
					break;
				}
				}
				result.AppendFormat("!({0})", operand);
				break;
			}
			case eToken.eBitNegate:
			{
				// Variable, Float, Double and Error operands are cast to int64 and retyped Long; a
				// string is reported but still emitted as "~" and its text.
				switch (operandType)
				{
				case eVM_Type.eVMT_String:
				{
					this.ReportError("Unable to Negate a string", token);
					break;
				}
				case eVM_Type.eVMT_Variable:
				case eVM_Type.eVMT_Float:
				case eVM_Type.eVMT_Double:
				case eVM_Type.eVMT_Error:
				{
					this.TypeStack.Pop();
					StringBuilder converted = new StringBuilder();
					converted.AppendFormat("(int64){0}", operand);
					operand = converted;
					this.TypeStack.Push(eVM_Type.eVMT_Long);
					operandType = eVM_Type.eVMT_Long;
					break;
				}
				}
				result.AppendFormat("~{0}", operand);
				break;
			}
			case eToken.eMinus:
			{
				switch (operandType)
				{
				// Bool is cast to int before negation, so the text becomes "-(int)flag" typed Int.
				case eVM_Type.eVMT_Bool:
				{
					this.TypeStack.Pop();
					StringBuilder converted = new StringBuilder();
					converted.AppendFormat("(int){0}", operand);
					operand = converted;
					this.TypeStack.Push(eVM_Type.eVMT_Int);
					operandType = eVM_Type.eVMT_Int;
					result.AppendFormat("-{0}", operand);
					break;
				}
				// A string reports an error and leaves the result empty.
				case eVM_Type.eVMT_String:
				{
					this.ReportError("Unable to Negate a string", token);
					break;
				}
				case eVM_Type.eVMT_Int:
				case eVM_Type.eVMT_Long:
				case eVM_Type.eVMT_UnsignedInt:
				case eVM_Type.eVMT_Float:
				case eVM_Type.eVMT_Double:
				{
					result.AppendFormat("-{0}", operand);
					break;
				}
				// Variable and Error operands are negated as reals and rewrapped, "YYRValue(
				// -x.asReal() )", with the TypeStack entry unchanged.
				case eVM_Type.eVMT_Variable:
				case eVM_Type.eVMT_Error:
				{
					result.AppendFormat("YYRValue( -{0}.asReal() )", operand);
					break;
				}
				}
				break;
			}
			}
			return result;
		}

		/// <summary>
		/// True when the expression uses only constants, names in knownArguments, or builtin, fixed
		/// or numeric-constant names. Calls and simple variables are judged by name alone. Any
		/// other node passes only if all its children do, stopping at the first failure, so a node
		/// without children passes.
		/// </summary>
		private static bool IsConstantOrArgumentExpression(GMLToken token, Dictionary<string, string> knownArguments)
		{
			bool isConstant = false;
			switch (token.Token)
			{
			case eToken.eConstant:
				isConstant = true;
				break;
			case eToken.eFunction:
			case eToken.eVariableSimple:
				isConstant = (knownArguments.ContainsKey(token.Text) || GMLCompile.BuiltinVariables.ContainsKey(token.Text) || GMLCompile.FixedVariables.ContainsKey(token.Text) || GMLCompile.NumericConstants.ContainsKey(token.Text));
				break;
			default:
				{
					isConstant = true;
					using (List<GMLToken>.Enumerator enumerator = token.Children.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							if (!(isConstant = GML2CPP.IsConstantOrArgumentExpression(enumerator.Current, knownArguments)))
							{
								break;
							}
						}
					}
					break;
				}
			}
			return isConstant;
		}

		/// <summary>
		/// Compiles a function declaration whose children are the name ("undefined" if anonymous),
		/// the parameters, then an optional inheritance label, the optional-argument block when the
		/// metadata has one, and the body. The body becomes a C++ function stored in a
		/// SubFunctionInfo, and the returned expression binds a YYRValue of the function. Fewer
		/// than three children reports an error and returns null.
		/// </summary>
		private StringBuilder CompileScriptDeclaration(GMLToken token)
		{
			StringBuilder result = null;
			if (token.Children.Count >= 3)
			{
				string decoratedName = string.Empty;
				string functionName = "";
				List<string> argNames = new List<string>();
				Dictionary<string, string> argumentMap = new Dictionary<string, string>();
				int argIndex = 0;
				// Parameters map in order to argument0, argument1 and so on; a repeated name makes
				// Dictionary.Add throw.
				foreach (GMLToken parameter in token.Children[1].Children)
				{
					argumentMap.Add(parameter.Text, string.Format("argument{0}", argIndex));
					argNames.Add(parameter.Text);
					argIndex++;
				}
				int extraArgument = 0;
				// "argument" maps to itself unless a parameter already has that name;
				// extraArgument keeps that entry out of every argument count below.
				if (!argumentMap.ContainsKey("argument"))
				{
					argumentMap.Add("argument", "argument");
					extraArgument = 1;
				}
				GMLToken nameToken = null;
				if (token.Children[0].Text != "undefined")
				{
					functionName = token.Children[0].Text;
					nameToken = token.Children[0];
				}
				else
				{
					// Anonymous functions are named from the parent script, the token index and
					// resetCount, which is incremented so the next name differs.
					functionName = string.Format("anon_{0}_{1}{2}", this.Code.ParentScriptName, token.Index, resetCount);
					resetCount++;
				}
				// Top-level functions are decorated gml_Script_name and must not share a builtin
				// or fixed variable name; nested ones also append the parent script name.
				if (string.IsNullOrEmpty(this.Code.ParentScriptName))
				{
					decoratedName = string.Format("gml_Script_{0}", functionName);
					if (GMLCompile.BuiltinVariables.ContainsKey(functionName) || GMLCompile.FixedVariables.ContainsKey(functionName))
					{
						this.ReportError(string.Format("function cannot be the same name as a builtin variable {0}", functionName), token);
					}
				}
				else
				{
					decoratedName = string.Format("gml_Script_{0}_{1}", functionName, this.Code.ParentScriptName);
				}
				// The state saved from here on is reset for the nested function and restored after
				// its body is emitted, so the enclosing function's counters, names and stacks come
				// back as they were.
				long bufferPosition = this.VMB.Buffer.Position;
				Dictionary<string, string> argumentNames = this.ArgumentNames;
				Dictionary<string, string> localNames = this.LocalNames;
				Dictionary<string, string> localVars = this.Code.LocalVars;
				Dictionary<string, CPPLocalVar> cppvars = this.CPPVars;
				Stack<VarTracker> varTracking = this.VarTracking;
				Dictionary<string, int> dynamicNameIds = CompiledScript.dynamicNameIds;
				List<int> returnValueUsed = this.ReturnValueUsed;
				Dictionary<string, string> staticVars = this.Code.StaticVars;
				Stack<int> returnStack = this.ReturnStack;
				this.ReturnStack = new Stack<int>();
				int argsCount = this.ArgsCount;
				int maxArgsThisFunc = this.MaxArgsThisFunc;
				bool isStatic = this.IsStatic;
				string parentScriptName = this.Code.ParentScriptName;
				this.IsStatic = false;
				bool usesConcat = this.UsesConcat;
				int maxNumConcats = this.MaxNumConcats;
				int numberReturnValues = NumberReturnValues;
				bool generateArgumentCount = this.GenerateArgumentCount;
				bool returnLabelUsed = this.ReturnLabelUsed;
				bool isScript = this.IsScript;
				bool constructor = this.Code.Constructor;
				bool usesExactFP = this.UsesExactFP;
				int maxNumExactFPNeeded = this.MaxNumExactFPNeeded;
				int numExactFPNeeded = this.NumExactFPNeeded;
				List<int> argumentStoredTo = this.ArgumentStoredTo;
				Stack<string> objectContextName = this.ObjectContextName;
				string continueVarName = this.ContinueVarName;
				string breakVarName = this.BreakVarName;
				int currentIndex = this.CurrentIndex;
				this.CurrentIndex = 0;
				this.UsesExactFP = false;
				this.ContinueVarName = null;
				this.BreakVarName = null;
				this.ObjectContextName = new Stack<string>();
				this.ArgumentNames = argumentMap;
				this.ArgsCount = argumentMap.Count - extraArgument;
				int childIndex = 2;
				this.ArgumentStoredTo = new List<int>();
				// The token must carry FunctionMetadata; it is registered under the decorated
				// name, and its local and static tables become the current ones.
				FunctionMetadata metadata = token.Object as FunctionMetadata;
				GMLCompile.variablesByName[decoratedName] = metadata;
				this.LocalNames = metadata.LocalVars;
				this.Code.LocalVars = metadata.LocalVars;
				this.Code.StaticVars = metadata.StaticVars;
				this.CPPVars = new Dictionary<string, CPPLocalVar>();
				this.ReturnValueUsed = new List<int>();
				this.VarTracking = new Stack<VarTracker>();
				this.VarTracking.Push(new VarTracker());
				// The nested function starts from a copy of the outer dynamic name ids; ids added
				// while compiling it are dropped when the outer dictionary is restored.
				CompiledScript.dynamicNameIds = new Dictionary<string, int>(dynamicNameIds);
				this.UsesConcat = false;
				this.MaxNumConcats = 0;
				this.MaxNumExactFPNeeded = 0;
				this.NumExactFPNeeded = 0;
				NumberReturnValues = 0;
				this.GenerateArgumentCount = false;
				this.ReturnLabelUsed = false;
				this.IsScript = true;
				string returnPreAmble = this.ReturnPreAmble;
				this.ReturnPreAmble = "";
				StringBuilder prelude = new StringBuilder();
				string scriptName = null;
				// Optional-argument defaults are rewritten and compiled into the prelude,
				// bracketed by their load and store references, so they run before the body.
				if (metadata.NumOptionalArgs > 0)
				{
					this.RewriteToken(token.Children[metadata.OptionalIndex]);
					GMLToken optionalToken = GMLCompile.RewriteTree(token.Children[metadata.OptionalIndex]);
					StringBuilder optionalCode = this.BuildBlock(optionalToken);
					prelude.Append(optionalCode);
					VarTracker tracker = this.VarTracking.Peek();
					this.EmitLoadRefs(prelude, this.GetLoadRefs(), true, tracker);
					this.EmitStoreRefs(prelude, this.GetStoreRefs(), true);
				}

				#region Inheritance block
				// An inheritance label at index 2 holds the parent call; all its children but the
				// last must be constants or this function's own arguments.
				if (token.Children[childIndex].Token == eToken.eLabel)
				{
					GMLToken inheritToken = token.Children[childIndex];
					for (int k = 0; k < inheritToken.Children.Count - 1; k++)
					{
						if (!GML2CPP.IsConstantOrArgumentExpression(inheritToken.Children[k], argumentMap))
						{
							this.ReportError(string.Format("argument {0} in inheritance call is not constant or use arguments passed to function", k), inheritToken.Children[k]);
						}
					}
					// The parent's decorated name becomes scriptName, which later enables static
					// copying and the constructor's static restore.
					SubFunctionInfo subFunctionInfo = this.FindSubFunction<GML2CPP>(token.Children[childIndex].Text);
					scriptName = ((subFunctionInfo != null) ? subFunctionInfo.Decorated : null);
					if (subFunctionInfo == null)
					{
						this.ReportError(string.Format("Unable to find inherited function {0}", token.Children[childIndex].Text), token.Children[childIndex]);
					}
					this.RewriteToken(token.Children[childIndex]);
					GMLToken callToken = GMLCompile.RewriteTree(token.Children[childIndex]);
					StringBuilder inheritCall = this.BuildFunctionCall(callToken, false, null, null);
					VarTracker tracker = this.VarTracking.Peek();
					this.EmitLoadRefs(prelude, this.GetLoadRefs(), true, tracker);
					// The call's result type is discarded because the call stands as a statement
					// in the prelude.
					this.TypeStack.Pop();
					this.MaxArgsThisFunc = this.ArgsCount;
					prelude.Append(inheritCall);
					// Makes the prelude end with a terminator and a newline: if the last
					// non-whitespace character is neither ';' nor '}' a ";" line is added, else a
					// newline only when missing.
					if (prelude.Length != 0)
					{
						int last = prelude.Length - 1;
						while (char.IsWhiteSpace(prelude[last]))
						{
							last--;
						}
						char c = prelude[last];
						if (c != ';' && c != '}')
						{
							prelude.AppendLine(";");
						}
						else
						{
							char end = prelude[prelude.Length - 1];
							if (end != '\r' && end != '\n')
							{
								prelude.AppendLine();
							}
						}
					}
					this.EmitStoreRefs(prelude, this.GetStoreRefs(), true);
					childIndex++;
				}
				#endregion

				// Steps past the optional-argument block so childIndex lands on the body.
				if (metadata.NumOptionalArgs > 0)
				{
					childIndex++;
				}
				// Constructors with statics or a parent restore the caller's static object before
				// any return; the same line is also emitted before the final return.
				if (metadata.StaticVars.Count > 0 || scriptName != null)
				{
					if (metadata.Constructor)
					{
						this.ReturnPreAmble = "YYGML_SetStaticObject( pSelf, pOriginalStatic );";
					}
				}

				// Declarations nested in this body chain onto this name; with no parent name and
				// script "s", function "f" sets "f_s", so an inner "g" is decorated
				// gml_Script_g_f_s.
				this.Code.ParentScriptName = string.Format("{0}_{1}", functionName, (parentScriptName != null) ? parentScriptName : token.ScriptName);
				this.Code.Constructor = metadata.Constructor;
				this.RewriteToken(token.Children[childIndex]);
				GMLCompile.RewriteTree(token.Children[childIndex]);
				GMLTypeChecker.CheckScript(token);
				this.Code.CollectNames(token);

				// The body is built before the header because the declarations emitted next depend
				// on what it records: exact FP temporaries, stored arguments, call argument
				// arrays, C++ locals, concat builders, return temporaries and argc.
				StringBuilder body = this.BuildBlock(token.Children[childIndex]);
				StringBuilder functionBody = new StringBuilder();
				functionBody.AppendFormat("YY_STACKTRACE_FUNC_ENTRY( \"{0}\", 0 );", decoratedName);
				functionBody.AppendLine();
				functionBody.AppendLine("YYGML_array_set_owner( (int64)(intptr_t)pSelf );");
				if (UsesExactFP)
				{
					for (int l = 0; l < MaxNumExactFPNeeded; l++)
					{
						functionBody.AppendFormat("uint64_t __d{0};", l);
						functionBody.AppendLine();
					}
				}
				// When any argument is stored to, _count and _args are redirected to a YYLocalArgs
				// sized for at least the declared argument count.
				if (ArgumentStoredTo.Count > 0)
				{
					functionBody.AppendFormat("int argSpace = ({0} > _count) ? {0} : _count;", argumentMap.Count - extraArgument);
					functionBody.AppendLine();
					functionBody.AppendFormat("YYLocalArgs yylocal_args( _count, {0}, _args );", argumentMap.Count - extraArgument);
					functionBody.AppendLine();
					functionBody.AppendLine("_count = yylocal_args.m_count;");
					functionBody.AppendLine("_args = yylocal_args.m_args;");
				}
				// MaxArgsThisFunc sizes the argument arrays shared by calls in the body.
				if (MaxArgsThisFunc > 0)
				{
					functionBody.AppendFormat("YYRValue* __pArgs__[{0}];", MaxArgsThisFunc);
					functionBody.AppendLine();
					functionBody.AppendFormat("YYRValue __Args__[{0}];", MaxArgsThisFunc);
					functionBody.AppendLine();
				}
				// Self and other references become YYRValue pointers starting NULL; other locals
				// are declared with their mapped C++ type.
				foreach (KeyValuePair<string, CPPLocalVar> keyValuePair in this.CPPVars)
				{
					CPPLocalVar value = keyValuePair.Value;
					if (!value.VarRef.SelfOrOther)
					{
						functionBody.AppendFormat("{0} {1};", GetLocalCppType(value.Type), value.Name);
						functionBody.AppendLine();
					}
					else
						functionBody.AppendFormat("YYRValue* {0} = NULL;", value.Name).AppendLine();
				}
				if (this.UsesConcat)
				{
					// One YYStrBuilder per concatenation slot, matching the concat names used in
					// expressions.
					for (int m = 0; m < this.MaxNumConcats; m++)
					{
						functionBody.AppendFormat("YYStrBuilder concat{0};", m);
						functionBody.AppendLine();
					}
				}
				// Return temporaries are numbered from 1.
				for (int n = 1; n <= NumberReturnValues; n++)
				{
					functionBody.AppendFormat("YYRValue __ret{0}__(0);", n);
					functionBody.AppendLine();
				}
				if (this.GenerateArgumentCount)
				{
					functionBody.AppendFormat("YYRValue argc(_count);", Array.Empty<object>());
					functionBody.AppendLine();
				}
				functionBody.AppendLine();
				functionBody.AppendFormat("_result.kind = VALUE_UNDEFINED; _result.ptr = NULL;", Array.Empty<object>());
				functionBody.AppendLine();
				if (metadata.Constructor)
				{
					functionBody.AppendFormat("YYGML_SetObjectConstructorName( pSelf, \"{0}\");", decoratedName);
					functionBody.AppendLine();
				}
				// pStatic is this function's static object, looked up through the g_Script value
				// of its decorated name.
				functionBody.AppendFormat("CInstance* pStatic = YYGML_GetStaticObject( g_Script_{0}.val );", decoratedName);
				functionBody.AppendLine();
				// Constructors keep pSelf's static object, or pStatic when it has none, and switch
				// pSelf to pStatic for the call.
				if (metadata.Constructor)
				{
					functionBody.AppendLine("CInstance* pOriginalStatic = YYGML_GetStaticObject( pSelf );");
					functionBody.AppendLine("if (pOriginalStatic == NULL) pOriginalStatic = pStatic;");
					functionBody.AppendLine("YYGML_SetStaticObject( pSelf, pStatic );");
				}
				functionBody.AppendLine(prelude.ToString());
				UsedStrings.Add(string.Format("g_Script_{0}", decoratedName));
				functionBody.AppendFormat("static bool sInitialised = false;", Array.Empty<object>());
				functionBody.AppendLine();
				// With a parent, the code guarded by sInitialised copies the parent's statics into
				// this function's static object.
				if (scriptName != null)
				{
					functionBody.AppendLine("if (!sInitialised) {");
					functionBody.AppendFormat("CInstance* pBase = YYGML_GetStaticObject( g_Script_{0}.val );", scriptName);
					functionBody.AppendLine();
					functionBody.AppendLine("YYGML_CopyStatic( pSelf, (YYObjectBase*)pStatic, (YYObjectBase*)pBase );");
					functionBody.AppendLine("}");
					UsedStrings.Add(string.Format("g_Script_{0}", scriptName));
				}
				if (body != null)
				{
					functionBody.Append(body.ToString());
				}
				// Emitted only when the body jumped to the label, placing it before the static
				// restore and the return.
				if (this.ReturnLabelUsed)
				{
					functionBody.AppendFormat("{0}:;", this.ReturnLabel);
					functionBody.AppendLine();
				}
				if (metadata.StaticVars.Count > 0 || scriptName != null)
				{
					if (metadata.Constructor)
					{
						functionBody.AppendLine("YYGML_SetStaticObject( pSelf, pOriginalStatic );");
					}
				}
				functionBody.Append("return _result;");
				functionBody.AppendLine();
				// Read before LocalNames is restored, so it counts the nested function's locals.
				int localCount = this.LocalNames.Count;
				this.ArgumentNames = argumentNames;
				this.LocalNames = localNames;
				this.Code.LocalVars = localVars;
				this.Code.StaticVars = staticVars;
				this.Code.Constructor = constructor;
				this.CPPVars = cppvars;
				this.UsesConcat = usesConcat;
				this.MaxNumConcats = maxNumConcats;
				NumberReturnValues = numberReturnValues;
				this.GenerateArgumentCount = generateArgumentCount;
				this.ReturnLabelUsed = returnLabelUsed;
				this.ReturnValueUsed = returnValueUsed;
				this.ReturnStack = returnStack;
				this.VarTracking = varTracking;
				this.IsScript = isScript;
				this.IsStatic = isStatic;
				this.ReturnPreAmble = returnPreAmble;
				CompiledScript.dynamicNameIds = dynamicNameIds;
				this.Code.ParentScriptName = parentScriptName;
				this.ArgumentStoredTo = argumentStoredTo;
				this.ObjectContextName = objectContextName;
				this.ContinueVarName = continueVarName;
				this.BreakVarName = breakVarName;
				this.CurrentIndex = currentIndex;
				this.ArgsCount = argsCount;
				this.MaxArgsThisFunc = maxArgsThisFunc;
				this.UsesExactFP = usesExactFP;
				this.MaxNumExactFPNeeded = maxNumExactFPNeeded;
				this.NumExactFPNeeded = numExactFPNeeded;
				// Buffer position, declared argument count without "argument", and local count
				// describe the compiled function.
				SubFunctionInfo info = new SubFunctionInfo(decoratedName, functionName, bufferPosition, argumentMap.Count - extraArgument, localCount);
				metadata.MyFunctionInfo = info;
				info.VarArgs = metadata.VarArgs;
				info.Body = functionBody;
				info.Args = argNames;
				info.NumStatics = metadata.StaticVars.Count;
				info.ForceInline = metadata.ForceInline;
				// Only the first declaration with a given decorated name is registered; its script
				// index is the parent code index plus its position in SubFunctions, so the first
				// one gets CodeIndex + 1.
				if (!this.Code.SubFunctions.Any((KeyValuePair<string, SubFunctionInfo> key) => key.Key == decoratedName))
				{
					this.Code.SubFunctions.Add(new KeyValuePair<string, SubFunctionInfo>(decoratedName, info));
					GMScript gmscript = new GMScript(decoratedName)
					{
						CompiledIndex = this.Code.CodeIndex + this.Code.SubFunctions.Count,
						Kind = eScriptKind.GML,
						Code = null
					};
					gameAssets.Scripts.Add(new KeyValuePair<string, GMScript>(decoratedName, gmscript));
				}
				// When named, the result is "name = (YYRValue(decorated, self))", wrapped in
				// parentheses inside an expression and followed by a comma giving the stored
				// value; self is NULL in a static context or for constructors, else pSelf, with
				// IsStatic already restored to the outer flag.
				result = new StringBuilder();
				StringBuilder target = null;
				if (nameToken != null)
				{
					nameToken = this.RewriteToken(nameToken);
					target = this.GenerateVariableReference(nameToken, true, false, true);
					if (this.InsideExpression)
					{
						result.Append("(");
					}
					result.AppendFormat("{0} = ", target);
					// Drops the type pushed for the assignment target; the whole expression is
					// then typed Variable.
					this.TypeStack.Pop();
				}
				result.AppendFormat("(YYRValue({0}, {1}))", decoratedName, (this.IsStatic || metadata.Constructor) ? "NULL" : "pSelf");
				// A context pushed while resolving the target is popped both in the emitted code
				// and in ObjectContextName.
				if (nameToken != null && this.ObjectContextName.Count > 0)
				{
					result.Append(", PopContextStack()");
					this.ObjectContextName.Pop();
				}
				if (target != null && this.InsideExpression)
				{
					result.AppendFormat(", (*{0}))", nameToken.Object);
				}
				this.TypeStack.Push(eVM_Type.eVMT_Variable);
			}
			else
			{
				this.ReportError("Malformed function declaration", token);
			}
			return result;
		}

		/// <summary>
		/// Compiles a new-object expression by renaming the token to a fixed marker and passing it
		/// to BuildFunctionCall.
		/// </summary>
		private StringBuilder CompileNewObjectExpression(GMLToken token)
		{
			GMLToken target = token.Children[0];
			// The id comes from a simple variable's value, otherwise from the token's Id; when it
			// is -7 or -15 and the name is one of this function's arguments, the target's Id
			// becomes -15.
			int id = (target.Token == eToken.eVariableSimple) ? ((int)target.Value.ValueI) : target.Id;
			if (id == -7 || id == -15)
			{
				if (this.ArgumentNames.ContainsKey(target.Text))
				{
					target.Id = -15;
				}
			}
			token.Text = "@@NewGMLObject@@";
			// For a call target, the token's children become the call's arguments followed by the
			// token's own last child.
			if (target.Token == eToken.eFunction)
			{
				List<GMLToken> children = new List<GMLToken>();
				children.AddRange(target.Children);
				children.Add(token.Children[token.Children.Count - 1]);
				token.Children = children;
			}
			return this.BuildFunctionCall(token, false, null, null);
		}
	}
}
