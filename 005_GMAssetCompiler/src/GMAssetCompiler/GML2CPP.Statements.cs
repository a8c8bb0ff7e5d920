/*
 * Translates GML statement and expression tokens into C++ source text, with each builder returning
 * a StringBuilder that its caller splices into the output. Expression builders leave a result type
 * on TypeStack. Statement builders pop that type to pick a truth test or a conversion. Around
 * condition and target expressions, pending load refs are written before the C++ that uses them
 * and store refs after it, while PushVarScope and DiscardVarScope bracket nested bodies. Loop,
 * with and switch builders save ContinueVarName, BreakVarName and CurrentIndex, set them for the
 * body, and restore them afterward, so break and continue inside a nested construct resolve
 * against the innermost one. Generated local names come from shared counters combined with
 * UniqueNumber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace GMAssetCompiler
{
    internal sealed partial class GML2CPP : Compiler.Core.GmlTokenRewriter
    {
        /// <summary>
        /// Emits a one-line C++ block that assigns child 2 to child 0 only when child 0 tests
        /// nullish; child 1, the operator token, is not read. The target text is pasted twice, once
        /// in the guard and once as the assignment target. eVMT_Variable is pushed as this
        /// construct's result type.
        /// </summary>
        private StringBuilder BuildNullishAssignment(GMLToken token)
        {
            if (token.Children.Count != 3) ReportError("Malformed Nullish assignment", token);
            StringBuilder a = BuildExpression(token.Children[0]);
            StringBuilder b = BuildExpression(token.Children[2]);
            StringBuilder c = new StringBuilder();
            // Doubled braces are literal braces in AppendFormat, so the output reads "if
            // (YYGML_IsNullish(a)) {a = b;}".
            c.AppendFormat("if (YYGML_IsNullish({0})) {{", (object)a);
            c.AppendFormat("{0} = {1};", (object)a, (object)b);
            c.Append("}");
            TypeStack.Push(eVM_Type.eVMT_Variable);
            return c;
        }
        /// <summary>
        /// Routes an expression token to the builder for its kind and returns that builder's C++
        /// text; kinds not listed fall to the default case and return null. It also counts, in
        /// NumConcats, the expressions whose builders set UsesConcatThisExpression.
        /// </summary>
        private StringBuilder BuildExpression(GMLToken token)
        {
            StringBuilder a = null;
            // The flag is cleared on entry, so the increment below reflects only what was set
            // after this reset.
            UsesConcatThisExpression = false;
            // The caller's InsideExpression value is saved and restored on exit, so a nested call
            // leaves the outer expression still marked as inside.
            bool b = InsideExpression;
            InsideExpression = true;
            switch (token.Token)
            {
                case eToken.eVariable:
                case eToken.eVariableSimple:
                case eToken.eDot:
                    a = GenerateVariableReference(token, false, true, false);
                    break;
                case eToken.eNew:
                    a = CompileNewObjectExpression(token);
                    break;
                case eToken.eConstant:
                    a = EmitConstant(token);
                    break;
                case eToken.eFunction:
                    a = BuildFunctionCall(token, false, null, null);
                    break;
                case eToken.eConditional:
                    a = GenerateConditional(token);
                    break;
                case eToken.eUnary:
                    a = BuildUnaryExpression(token);
                    break;
                case eToken.eBinary:
                    a = BuildLogicalOrComparisonExpression(token);
                    break;
                case eToken.ePre:
                    a = GeneratePrefixOperator(token, true);
                    break;
                case eToken.ePost:
                    a = GeneratePostfixOperator(token, true);
                    break;
                case eToken.eFunctionDecl:
                    a = CompileScriptDeclaration(token);
                    break;
                case eToken.eNullCoalesce:
                    a = GenerateNullishCoalesce(token);
                    break;
                case eToken.eCommaOperator:
                    a = GenerateArgumentList(token);
                    break;
                default:
                    break;
            }
            // Each expression that raises the flag adds exactly one to NumConcats, however many
            // times the flag was set inside it.
            if (UsesConcatThisExpression)
            {
                int e = NumConcats + 1;
                NumConcats = e;
            }
            InsideExpression = b;
            return a;
        }
        /// <summary>
        /// Emits the condition's load refs, then "if(&lt;truth test&gt;) {", the store refs, and
        /// the then branch. An else branch follows when the token has a third child. Two children
        /// mean no else and three mean else; any other count reports an error and returns empty
        /// text.
        /// </summary>
        private StringBuilder BuildIfStatement(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (token.Children.Count != 3 && token.Children.Count != 2)
            {
                ReportError("malformed if statement", token);
                return stringBuilder;
            }
            // The condition is built before anything is written so that its load refs can be
            // placed ahead of the if and its type popped to choose the truth test.
            StringBuilder stringBuilder2 = BuildExpression(token.Children[0]);
            eVM_Type eVM_Type = TypeStack.Pop();
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            stringBuilder.Append("if");
            AppendBoolCondition(token, stringBuilder, stringBuilder2, eVM_Type);
            stringBuilder.Append(" {\n");
            AppendStoreRefs(stringBuilder, GetStoreRefs(), false);
            // Each branch gets its own scope, discarded right after, so variables tracked in one
            // branch are not carried into the other.
            PushVarScope(false);
            StringBuilder value = GenerateStatement(token.Children[1]);
            DiscardVarScope();
            stringBuilder.Append(value);
            stringBuilder.Append("}\n");
            // When an else branch exists, the store refs are written at its start as well, so they
            // run whichever branch is taken.
            if (token.Children.Count > 2)
            {
                stringBuilder.Append("else {\n");
                AppendStoreRefs(stringBuilder, GetStoreRefs(), false);
                PushVarScope(false);
                StringBuilder value2 = GenerateStatement(token.Children[2]);
                DiscardVarScope();
                stringBuilder.Append(value2);
                stringBuilder.Append("}\n");
            }
            else if (GetStoreRefs().Count > 0)
            {
                // Even without an else in the source, an else block holding only the pending store
                // refs is emitted, so the false path performs them too.
                stringBuilder.Append("else {\n");
                AppendStoreRefs(stringBuilder, GetStoreRefs(), false);
                stringBuilder.Append("}\n");
            }
            return stringBuilder;
        }
        /// <summary>
        /// Wraps an expression in the C++ test that matches its VM type. For example, a Double
        /// expression x becomes "(x &gt; 0.5 )", so 0.5 counts as false and 0.6 as true. An Int
        /// expression n becomes "(n &gt; 0 )", so zero and negatives are false.
        /// </summary>
        private void AppendBoolCondition(GMLToken token, StringBuilder sb, StringBuilder expression, eVM_Type type)
        {
            switch (type)
            {
                case eVM_Type.eVMT_Double:
                case eVM_Type.eVMT_Float:
                    sb.AppendFormat("({0} > 0.5 )", expression);
                    return;
                case eVM_Type.eVMT_Bool:
                    sb.AppendFormat("({0})", expression);
                    return;
                case eVM_Type.eVMT_Variable:
                    // Variable values go through BOOL_RValue; string values are first wrapped in a
                    // YYRValue construction so the same routine can be used.
                    sb.AppendFormat("(BOOL_RValue( {0} ))", expression);
                    return;
                case eVM_Type.eVMT_String:
                    sb.AppendFormat("(BOOL_RValue( YYRValue({0}) ))", expression);
                    return;
                case eVM_Type.eVMT_Int:
                case eVM_Type.eVMT_Long:
                case eVM_Type.eVMT_UnsignedInt:
                    sb.AppendFormat("({0} > 0 )", expression);
                    return;
                case eVM_Type.eVMT_Instance:
                case eVM_Type.eVMT_Error:
                    // Instance and Error expressions are appended exactly as built, with no test
                    // and no added parentheses.
                    sb.Append(expression);
                    return;
                // Delete, Undefined and any other type append nothing to sb.
                case eVM_Type.eVMT_Delete:
                case eVM_Type.eVMT_Undefined:
                default:
                    return;
            }
        }
        private void VisitChildren(GMLToken token)
        {
            foreach (GMLToken child in token.Children)
            {
            }
        }
        /// <summary>
        /// Produces the assignment-target text through GenerateVariableReference, passing
        /// isVariableValue through as its fourth flag.
        /// </summary>
        private StringBuilder BuildTypedExpression(GMLToken token, eVM_Type type, bool isVariableValue = false)
        {
            return GenerateVariableReference(token, true, false, isVariableValue);
        }
        /// <summary>
        /// Appends the accessor that reads a generic value as the given type. All four numeric
        /// kinds, Double, Float, Int and UnsignedInt, read through .asReal(); only Long uses
        /// .asInt64(). Variable, Instance, Delete and Undefined append nothing.
        /// </summary>
        private static void AppendTypeConversion(eVM_Type type, StringBuilder sb)
        {
            switch (type)
            {
                case eVM_Type.eVMT_Long:
                    sb.Append(".asInt64()");
                    return;
                case eVM_Type.eVMT_Bool:
                    sb.Append(".asBool()");
                    return;
                case eVM_Type.eVMT_String:
                    sb.Append(".GetString()");
                    return;
                case eVM_Type.eVMT_Variable:
                case eVM_Type.eVMT_Instance:
                case eVM_Type.eVMT_Delete:
                case eVM_Type.eVMT_Undefined:
                    return;
                case eVM_Type.eVMT_Double:
                case eVM_Type.eVMT_Float:
                case eVM_Type.eVMT_Int:
                case eVM_Type.eVMT_UnsignedInt:
                    sb.Append(".asReal()");
                    return;
                default:
                    return;
            }
        }
        /// <summary>
        /// True only for error, variable, simple-variable or dot tokens that have at least one
        /// child. For example, a childless eVariable token gives false.
        /// </summary>
        private bool IsValueToken(GMLToken token)
        {
            bool result = false;
            eToken kind = token.Token;
            if (kind == eToken.eError || kind == eToken.eVariable || kind == eToken.eVariableSimple || kind == eToken.eDot)
            {
                result = (token.Children.Count > 0);
            }
            return result;
        }
        /// <summary>
        /// Compares Ids only when the first token is one of the four value kinds and checks nothing
        /// about the second token's kind. Callers first confirm both sides with IsValueToken.
        /// </summary>
        private bool HasSameValueId(GMLToken one, GMLToken two)
        {
            bool result = false;
            eToken kind = one.Token;
            if (kind == eToken.eError || kind == eToken.eVariable || kind == eToken.eVariableSimple || kind == eToken.eDot)
            {
                result = (one.Id == two.Id);
            }
            return result;
        }
        /// <summary>
        /// Emits "&lt;target&gt;&lt;op&gt;&lt;value&gt;;" and then flushes the object context
        /// stack. The target is built first, with its fourth flag true when the right side's type
        /// is Variable.
        /// </summary>
        private StringBuilder BuildCompoundAssignment(GMLToken token, string op, bool isIntegerOp)
        {
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder value = GenerateVariableReference(token.Children[0], true, true, token.Children[2].Type == eVM_Type.eVMT_Variable);
            // Both pushed types are discarded; the operator text is applied to the two operands as
            // built, with no conversion.
            TypeStack.Pop();
            StringBuilder value2 = BuildExpression(token.Children[2]);
            TypeStack.Pop();
            stringBuilder.Append(value);
            stringBuilder.Append(op);
            bool flag;
            // For an operand such as "a += a", where both sides are value tokens with the same Id,
            // the right side is emitted as "YYRValue(...)" so that it is a newly constructed value
            // rather than the target expression itself.
            if (IsValueToken(token.Children[2]) && IsValueToken(token.Children[0]))
            {
                flag = HasSameValueId(token.Children[2], token.Children[0]);
                if (flag)
                {
                    stringBuilder.Append("YYRValue(");
                }
            }
            else
            {
                flag = false;
            }
            stringBuilder.Append(value2);
            if (flag)
            {
                stringBuilder.Append(")");
            }
            stringBuilder.AppendLine(";");
            // Any object contexts pushed while building either side are popped right after this
            // statement.
            FlushContextStack(stringBuilder, false);
            return stringBuilder;
        }
        /// <summary>
        /// Writes one PopContextStack call covering every name pushed onto ObjectContextName and
        /// then empties that stack. For example, with two names pushed it writes
        /// "PopContextStack(2)" and a newline. A semicolon is added only when addSemicolon is true.
        /// With an empty stack nothing is written.
        /// </summary>
        private void FlushContextStack(StringBuilder sb, bool addSemicolon = false)
        {
            if (ObjectContextName.Count > 0)
            {
                sb.AppendFormat("PopContextStack({0})", ObjectContextName.Count);
                if (addSemicolon)
                {
                    sb.Append(";");
                }
                sb.AppendLine();
                while (ObjectContextName.Count > 0)
                {
                    ObjectContextName.Pop();
                }
            }
        }
        /// <summary>
        /// Expects three children: the target, an operator token and the value. It branches on the
        /// operator token and returns null for a malformed token or for an operator not listed.
        /// </summary>
        private StringBuilder BuildAssignmentStatement(GMLToken token)
        {
            StringBuilder result = null;
            if (token.Children.Count != 3)
            {
                ReportError("malformed assignment statement", token);
            }
            else
            {
                switch (token.Children[1].Token)
                {
                    case eToken.eAssign:
                        {
                            // The value is built before the target so that TypeStack.Peek can
                            // check its type. Peek leaves that entry on the stack.
                            StringBuilder value = BuildExpression(token.Children[2]);
                            // An Error type on the value means the expression produced nothing to
                            // assign, as with a call that returns no value. The error is reported
                            // but the assignment is still emitted.
                            if (TypeStack.Peek() == eVM_Type.eVMT_Error)
                            {
                                ReportError("Assignment of an empty value (function does not return anything?)", token);
                            }
                            // The target is requested in variable-value form when the right side's
                            // type is Variable or Error.
                            StringBuilder value2 = BuildTypedExpression(token.Children[0], token.Children[0].Type, (token.Children[2].Type == eVM_Type.eVMT_Variable) || token.Children[2].Type == eVM_Type.eVMT_Error);
                            result = new StringBuilder();
                            // As in BuildCompoundAssignment, assigning a variable to itself wraps
                            // the right side in "YYRValue(...)".
                            if (IsValueToken(token.Children[2]) && IsValueToken(token.Children[0]) && HasSameValueId(token.Children[2], token.Children[0]))
                            {
                                result.AppendFormat("{0}=YYRValue({1})", value2, value);
                            }
                            else
                            {
                                result.AppendFormat("{0}={1}", value2, value);
                            }
                            result.AppendLine(";");
                            FlushContextStack(result, false);
                            break;
                        }
                    case eToken.eAssignPlus:
                        result = BuildCompoundAssignment(token, "+=", false);
                        break;
                    case eToken.eAssignMinus:
                        result = BuildCompoundAssignment(token, "-=", false);
                        break;
                    case eToken.eAssignTimes:
                        result = BuildCompoundAssignment(token, "*=", false);
                        break;
                    case eToken.eAssignDivide:
                        result = BuildCompoundAssignment(token, "/=", false);
                        break;
                    case eToken.eAssignOr:
                        // Only the three bitwise operators pass true for isIntegerOp.
                        result = BuildCompoundAssignment(token, "|=", true);
                        break;
                    case eToken.eAssignAnd:
                        result = BuildCompoundAssignment(token, "&=", true);
                        break;
                    case eToken.eAssignXor:
                        result = BuildCompoundAssignment(token, "^=", true);
                        break;
                    case eToken.eAssignMod:
                        result = BuildCompoundAssignment(token, "%=", false);
                        break;
                    case eToken.eNullCoalesceAssign:
                        result = BuildNullishAssignment(token);
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Evaluates the count once into an int local named from "__rep{0}__", then loops with
        /// "while( --n &gt;= 0 )". A count of 3 runs the body with n at 2, 1 and 0, so three times
        /// in all. A count of zero or below runs it zero times.
        /// </summary>
        private StringBuilder BuildRepeatStatement(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (token.Children.Count != 2)
            {
                ReportError("malformed repeat statement", token);
                return stringBuilder;
            }
            // The count's type is popped and dropped, because the expression text is assigned
            // straight to a C++ int.
            StringBuilder value = BuildExpression(token.Children[0]);
            TypeStack.Pop();
            string value2 = NewLocalVarName("__rep{0}__");
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            stringBuilder.AppendFormat("int {0} = {1};\n", value2, value);
            AppendStoreRefs(stringBuilder, GetStoreRefs(), true);
            stringBuilder.AppendFormat("while( --{0} >= 0 ) {{\n", value2);
            PushVarScope(false);
            // The body sits directly inside the C++ while, so the break and continue names are
            // cleared to null for it, unlike the do statement, which sets flag names. The outer
            // values are restored after the body is built.
            string continueVarName = ContinueVarName;
            string breakVarName = BreakVarName;
            int savedIndex = CurrentIndex;
            CurrentIndex = 0;
            ContinueVarName = null;
            BreakVarName = null;
            StringBuilder value3 = GenerateStatement(token.Children[1]);
            BreakVarName = breakVarName;
            ContinueVarName = continueVarName;
            CurrentIndex = savedIndex;
            DiscardVarScope();
            stringBuilder.Append(value3);
            stringBuilder.AppendFormat("}}\n", Array.Empty<object>());
            return stringBuilder;
        }
        /// <summary>
        /// Returns a C++ constant name for a double, reusing the name of an equal value already in
        /// ConstantDefs. A whole value outside the 32-bit int range goes to the long table instead.
        /// For example, 3000000000.0 is stored as a long, while 5.0 and 2.5 stay in the double
        /// table.
        /// </summary>
        private string GetConstantName(string prefix, double value)
        {
            if ((long)value == value && (-2147483648.0 > value || 2147483647.0 < value))
            {
                return GetLongConstantName(prefix, (long)value);
            }
            // The lookup is a linear scan by value, so the first entry whose value equals this one
            // is returned.
            using (Dictionary<string, double>.Enumerator enumerator = ConstantDefs.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, double> keyValuePair = enumerator.Current;
                    if (keyValuePair.Value == value)
                    {
                        return keyValuePair.Key;
                    }
                }
            }
            // The prefix holds format slot {0}, the running ConstantCount, and {1}, UniqueNumber,
            // is printed as eight hex digits, so every new name from this prefix is distinct.
            string text = prefix + "_{1:X8}";
            int num = ConstantCount;
            ConstantCount = num + 1;
            string text2 = string.Format(text, num, UniqueNumber);
            ConstantDefs.Add(text2, value);
            return text2;
        }
        /// <summary>
        /// Looks up an equal value in ConstantLongDefs by a linear scan and returns its name.
        /// Otherwise it adds a new entry and returns the new name.
        /// </summary>
        private string GetLongConstantName(string prefix, long value)
        {
            using (Dictionary<string, long>.Enumerator enumerator = ConstantLongDefs.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    KeyValuePair<string, long> keyValuePair = enumerator.Current;
                    if (keyValuePair.Value == value)
                    {
                        return keyValuePair.Key;
                    }
                }
            }
            // Same naming as the double table: ConstantCount fills the prefix's slot {0}, so each
            // name is distinct across both tables.
            string text = string.Format(prefix + "_{1:X8}", ConstantCount++, UniqueNumber);
            ConstantLongDefs.Add(text, value);
            return text;
        }
        /// <summary>
        /// Fills slot {0} of format with the current LocalVarNumber before incrementing it, and
        /// slot {1} with UniqueNumber. For example, "___b{0}___" with LocalVarNumber at 4 gives
        /// "___b4___" and leaves the counter at 5.
        /// </summary>
        private string NewLocalVarName(string format)
        {
            string text = format;
            int localVarNumber = LocalVarNumber;
            LocalVarNumber = localVarNumber + 1;
            return string.Format(text, localVarNumber, UniqueNumber);
        }
        /// <summary>
        /// Claims the lowest free slot at or above the current used count, records it, and keeps
        /// NumberReturnValues at least the highest number issued. The formatted number is the
        /// slot index claimed plus one.
        /// </summary>
        private string NewReturnValueName(string format)
        {
            int num = ReturnValueUsed.Count;
            // For example, with slots {0, 1, 3} in use the count is 3. Slot 3 is taken, so slot 4
            // is claimed, NumberReturnValues rises to at least 5, and 5 is formatted.
            while (ReturnValueUsed.Contains(num))
            {
                num++;
            }
            ReturnValueUsed.Add(num);
            if (num + 1 > NumberReturnValues)
            {
                NumberReturnValues = num + 1;
            }
            return string.Format(format, num + 1);
        }
        /// <summary>
        /// Emits "while( true ) {", the condition's load refs, "bool b = &lt;test&gt;;", the store
        /// refs, and "if (!b) break;", then the body in its own block. Because the condition sits
        /// inside the loop, it and its loads are re-run on every pass.
        /// </summary>
        private StringBuilder BuildWhileStatement(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (token.Children.Count != 2)
            {
                ReportError("malformed while statement", token);
                return stringBuilder;
            }
            // The first scope, opened here, covers the condition and its temporary flag. The
            // second scope, pushed later, covers only the body. They are discarded in reverse
            // order.
            stringBuilder.AppendFormat("while( true ) {{\n", Array.Empty<object>());
            PushVarScope(false);
            StringBuilder value = BuildExpression(token.Children[0]);
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            eVM_Type eVM_Type = TypeStack.Pop();
            string value2 = NewLocalVarName("___b{0}___");
            stringBuilder.AppendFormat("bool {0} = ", value2);
            AppendBoolCondition(token.Children[0], stringBuilder, value, eVM_Type);
            stringBuilder.AppendFormat(";\n", Array.Empty<object>());
            AppendStoreRefs(stringBuilder, GetStoreRefs(), true);
            stringBuilder.AppendFormat("if (!{0}) break;\n", value2);
            stringBuilder.AppendFormat("{{\n", Array.Empty<object>());
            PushVarScope(false);
            string continueVarName = ContinueVarName;
            string breakVarName = BreakVarName;
            int savedIndex = CurrentIndex;
            CurrentIndex = 0;
            ContinueVarName = null;
            BreakVarName = null;
            StringBuilder value3 = GenerateStatement(token.Children[1]);
            BreakVarName = breakVarName;
            ContinueVarName = continueVarName;
            CurrentIndex = savedIndex;
            DiscardVarScope();
            stringBuilder.Append(value3);
            stringBuilder.AppendFormat("}}\n", Array.Empty<object>());
            DiscardVarScope();
            stringBuilder.AppendFormat("}}", Array.Empty<object>());
            return stringBuilder;
        }
        /// <summary>
        /// Builds a do-until loop: child 0 is the body and child 1 the exit condition. The outer
        /// C++ loop repeats while the stored condition result is false, so it ends once the
        /// condition is true. The body sits inside an inner "do { } while( false );", and break and
        /// continue in the body are given flag variables instead of the null names other loops use.
        /// </summary>
        private StringBuilder BuildDoStatement(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (token.Children.Count != 2)
            {
                ReportError("malformed do statement", token);
                return stringBuilder;
            }
            // This flag holds the last condition result. It starts false, which lets the "while(
            // !flag )" test repeat the loop until the condition first comes out true.
            string value = NewLocalVarName("___b{0}___");
            stringBuilder.AppendFormat("bool {0} = false;", value);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("do {");
            // Both flag names share one ContinueCount value, which is then incremented once. For
            // example, at 2 they are cont2 and break2, and the counter becomes 3. They are
            // declared inside the outer loop, so they reset to false on each pass.
            string text = string.Format("cont{0}", ContinueCount);
            string text2 = string.Format("break{0}", ContinueCount++);
            stringBuilder.AppendFormat("bool {0} = false;", text);
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("bool {0} = false;", text2);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("do {");
            string continueVarName = ContinueVarName;
            string breakVarName = BreakVarName;
            int savedIndex = CurrentIndex;
            CurrentIndex = 0;
            ContinueVarName = text;
            BreakVarName = text2;
            PushVarScope(false);
            StringBuilder value2 = GenerateStatement(token.Children[0]);
            stringBuilder.Append(value2);
            PopVarScope();
            ContinueVarName = continueVarName;
            BreakVarName = breakVarName;
            CurrentIndex = savedIndex;
            // After the inner block ends, a set break flag exits the outer loop before the
            // condition is evaluated.
            stringBuilder.AppendLine("} while( false );");
            stringBuilder.AppendFormat("if ({0}) break;", text2);
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("{{", Array.Empty<object>());
            stringBuilder.AppendLine();
            PushVarScope(false);
            // The condition is built in its own scope after the body, with its loads, assignment
            // and stores placed in a separate block.
            StringBuilder value3 = BuildExpression(token.Children[1]);
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            eVM_Type eVM_Type = TypeStack.Pop();
            stringBuilder.AppendFormat("{0} = ", value);
            AppendBoolCondition(token.Children[1], stringBuilder, value3, eVM_Type);
            stringBuilder.AppendFormat(";", Array.Empty<object>());
            stringBuilder.AppendLine();
            AppendStoreRefs(stringBuilder, GetStoreRefs(), true);
            DiscardVarScope();
            stringBuilder.AppendFormat("}}", Array.Empty<object>());
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("if ({0}) continue;", text);
            stringBuilder.AppendLine();
            // The loop repeats while the condition result is false.
            stringBuilder.AppendFormat("}} while( !{0} );", value);
            stringBuilder.AppendLine();
            return stringBuilder;
        }
        /// <summary>
        /// Builds a C++ loop from four children: child 0 is the init, child 1 the condition, child
        /// 2 the step and child 3 the body. The init is emitted once before the loop. Inside
        /// "while( true )", the step runs at the top of every pass except the first, guarded by a
        /// first-pass flag, and then the condition is tested. A native continue in the body
        /// therefore returns to the top and still runs the step.
        /// </summary>
        private StringBuilder BuildForStatement(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (token.Children.Count != 4)
            {
                ReportError("malformed for statement", token);
                return stringBuilder;
            }
            StringBuilder value = GenerateStatement(token.Children[0]);
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            stringBuilder.Append(value);
            AppendStoreRefs(stringBuilder, GetStoreRefs(), true);
            // The flag starts true, so "if (!flag)" skips the step on the first pass and the
            // following "flag = false;" enables it from then on.
            string value2 = NewLocalVarName("___f{0}___");
            stringBuilder.AppendFormat("bool {0} = true;\n", value2);
            stringBuilder.AppendFormat("while( true ) {{\n", Array.Empty<object>());
            // Two scopes are pushed here. The inner one holds the step and is discarded right
            // after it. The outer one holds the condition and is discarded last, after the body's
            // own scope.
            PushVarScope(false);
            PushVarScope(false);
            bool continueIllegal = ContinueIllegal;
            // ContinueIllegal is raised while the step is built, so a continue written inside the
            // step is treated as not allowed there. The caller's value is restored after the step.
            ContinueIllegal = true;
            StringBuilder value3 = GenerateStatement(token.Children[2]);
            ContinueIllegal = continueIllegal;
            stringBuilder.AppendFormat("if (!{0}) {{", value2);
            stringBuilder.AppendLine();
            stringBuilder.Append(value3);
            stringBuilder.AppendLine("}");
            stringBuilder.AppendFormat("{0} = false;", value2);
            stringBuilder.AppendLine();
            DiscardVarScope();
            // Condition handling matches the while loop: loads, "bool b = <test>;", stores, and
            // "if (!b) break;".
            StringBuilder value4 = BuildExpression(token.Children[1]);
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            eVM_Type eVM_Type = TypeStack.Pop();
            string value5 = NewLocalVarName("___b{0}___");
            stringBuilder.AppendFormat("bool {0} = ", value5);
            AppendBoolCondition(token.Children[1], stringBuilder, value4, eVM_Type);
            stringBuilder.AppendFormat(";\n", Array.Empty<object>());
            AppendStoreRefs(stringBuilder, GetStoreRefs(), true);
            stringBuilder.AppendFormat("if (!{0}) break;\n", value5);
            stringBuilder.AppendFormat("{{\n", value5);
            PushVarScope(false);
            string continueVarName = ContinueVarName;
            string breakVarName = BreakVarName;
            int savedIndex = CurrentIndex;
            CurrentIndex = 0;
            ContinueVarName = null;
            BreakVarName = null;
            // The break and continue names are cleared for the body, as in the while loop, and
            // restored after it.
            StringBuilder value6 = GenerateStatement(token.Children[3]);
            stringBuilder.Append(value6);
            BreakVarName = breakVarName;
            ContinueVarName = continueVarName;
            CurrentIndex = savedIndex;
            DiscardVarScope();
            stringBuilder.AppendFormat("}}\n", value5);
            DiscardVarScope();
            stringBuilder.AppendFormat("}}", Array.Empty<object>());
            return stringBuilder;
        }
        /// <summary>
        /// Emits C++ that runs the body once for each instance chosen by child 0. It walks a
        /// with-iterator that is given pSelf and pOther by address, and it saves and restores the
        /// variable-reference pointers whose context changes inside the body. After the loop it
        /// queues and writes reloads for object-referenced variables that may be stale.
        /// </summary>
        private StringBuilder BuildWithStatement(GMLToken token)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (token.Children.Count != 2)
            {
                ReportError("malformed with statement", token);
                return stringBuilder;
            }
            // The target expression is evaluated once, before the iterator is created, and its
            // text becomes the last argument of YYGML_NewWithIterator.
            StringBuilder value5 = BuildExpression(token.Children[0]);
            AppendLoadRefs(stringBuilder, GetLoadRefs(), true, VarTracking.Peek());
            TypeStack.Pop();
            AppendStoreRefs(stringBuilder, GetStoreRefs(), true);
            // Maps each tracked self-or-other, non-object-ref variable name to a tuple of its
            // name, a running index and the ContextID it had before the body.
            Dictionary<string, Tuple<string, int, int>> dictionary = new Dictionary<string, Tuple<string, int, int>>();
            int num = 0;
            foreach (CurveHandles.VarTracker scopeInfo in VarTracking)
            {
                foreach (KeyValuePair<string, CPPLocalVar> keyValuePair in scopeInfo.DeclaredVars)
                {
                    if (keyValuePair.Value.VarRef != null)
                    {
                        // Each tracked variable that has a VarRef is written into the output as a
                        // C++ comment listing its original context and whether that context is
                        // still in use.
                        stringBuilder.AppendFormat("// considering {0} with OriginalContextID {1} VarTracking_ContextIDIsValid {2}", keyValuePair.Value.VarRef.Name, keyValuePair.Value.VarRef.OriginalContextID, IsContextInUse(keyValuePair.Value.VarRef.OriginalContextID));
                        stringBuilder.AppendLine();
                    }
                    if (keyValuePair.Value.VarRef != null && keyValuePair.Value.VarRef.SelfOrOther && !keyValuePair.Value.VarRef.ObjectRef)
                    {
                        dictionary.Add(keyValuePair.Value.VarRef.Name, new Tuple<string, int, int>(keyValuePair.Value.VarRef.Name, num, keyValuePair.Value.VarRef.ContextID));
                        num++;
                    }
                }
            }
            PushVarScope(false);
            string continueVarName = ContinueVarName;
            string breakVarName = BreakVarName;
            ContinueVarName = null;
            BreakVarName = null;
            int savedIndex = CurrentIndex;
            CurrentIndex = 0;
            // The body is built before the surrounding loop text, because the save and restore
            // lists depend on which contexts it changed.
            StringBuilder value = GenerateStatement(token.Children[1]);
            ContinueVarName = continueVarName;
            BreakVarName = breakVarName;
            CurrentIndex = savedIndex;
            DiscardVarScope();
            // A name is collected only if it was recorded before the body and its VarRef's
            // ContextID now differs from the recorded one. Its position in this list becomes its
            // array index.
            List<Tuple<string, int, int, CPPVarRef>> list = new List<Tuple<string, int, int, CPPVarRef>>();
            foreach (CurveHandles.VarTracker scopeInfo2 in VarTracking)
            {
                foreach (KeyValuePair<string, CPPLocalVar> keyValuePair2 in scopeInfo2.DeclaredVars)
                {
                    if (keyValuePair2.Value.VarRef != null)
                    {
                        Tuple<string, int, int> tuple = null;
                        if (dictionary.TryGetValue(keyValuePair2.Value.VarRef.Name, out tuple) && keyValuePair2.Value.VarRef.ContextID != tuple.Item3)
                        {
                            list.Add(new Tuple<string, int, int, CPPVarRef>(tuple.Item1, list.Count, tuple.Item3, keyValuePair2.Value.VarRef));
                        }
                    }
                }
            }
            // This name is drawn even when no array is emitted, so LocalVarNumber advances either
            // way.
            string value2 = NewLocalVarName("___wcp{0}___");
            if (list.Count > 0)
            {
                // The pointer array has one slot per collected variable, and each slot is filled
                // before the iterator is created so the original pointers can be put back after
                // the loop.
                stringBuilder.AppendFormat("YYRValue* {0}[{1}];", value2, list.Count);
                stringBuilder.AppendLine();
                foreach (Tuple<string, int, int, CPPVarRef> tuple2 in list)
                {
                    stringBuilder.AppendFormat("{1}[{2}] = {0}; /* context ID is {3}*/", new object[]
                    {
                        tuple2.Item1,
                        value2,
                        tuple2.Item2,
                        tuple2.Item3
                    });
                    stringBuilder.AppendLine();
                }
            }
            string value3 = NewLocalVarName("___wi{0}___");
            stringBuilder.AppendFormat("SWithIterator {0};\n", value3);
            string value4 = NewLocalVarName("___wc{0}___");
            // YYGML_NewWithIterator takes pSelf and pOther by address together with the target
            // value, and returns a count. The body runs only when that count is positive.
            stringBuilder.AppendFormat("int {2} = YYGML_NewWithIterator( &{0}, (YYObjectBase**) &pSelf, (YYObjectBase**) &pOther, {1});\n", value3, value5, value4);
            stringBuilder.AppendFormat("if ({0} > 0 ) {{\n", value4);
            stringBuilder.AppendFormat("do {{\n", value4);
            foreach (Tuple<string, int, int, CPPVarRef> tuple3 in list)
            {
                CPPVarRef rhs = tuple3.Item4;
                string text = string.Empty;
                int objInd = rhs.ObjInd;
                // For a changed ref with no Var, the base object is chosen by ObjInd: -16 gives
                // pStatic, -2 gives pOther and -1 gives pSelf. Any other ObjInd, or a non-null
                // Var, leaves text empty, and no rebinding line is written for it.
                if (objInd != -16)
                {
                    if (objInd != -2)
                    {
                        if (objInd == -1)
                        {
                            if (rhs.Var == null)
                            {
                                text = "pSelf";
                            }
                        }
                    }
                    else if (rhs.Var == null)
                    {
                        text = "pOther";
                    }
                }
                else if (rhs.Var == null)
                {
                    text = "pStatic";
                }
                if (!string.IsNullOrEmpty(text))
                {
                    // The ref is re-pointed at the chosen instance's variable slot at the top of
                    // each pass, before the body, because pSelf and pOther are handed to the
                    // iterator by address.
                    stringBuilder.AppendFormat("{0} = &((CInstanceBase*){1})->GetYYVarRef(kVARID_{2});" , rhs.Name, text, rhs.IndexName);
                    stringBuilder.AppendLine();
                }
            }
            // The loop continues for as long as YYGML_WithIteratorNext returns true. The iterator
            // is deleted after the if block, so it is also deleted when the body never ran.
            stringBuilder.Append(value);
            stringBuilder.AppendFormat("}} while(YYGML_WithIteratorNext( &{0}, (YYObjectBase**) &pSelf, (YYObjectBase**) &pOther));\n", value3);
            stringBuilder.AppendFormat("}}\n", Array.Empty<object>());
            stringBuilder.AppendFormat("YYGML_DeleteWithIterator( &{0}, (YYObjectBase**) &pSelf, (YYObjectBase**) &pOther);\n", value3);
            // After the loop, each saved pointer is copied back from the array, and the
            // compiler-side ContextID is reset to the value recorded before the body, so later
            // code sees the pre-with binding.
            foreach (Tuple<string, int, int, CPPVarRef> tuple4 in list)
            {
                stringBuilder.AppendFormat("{0} = {1}[{2}]; /* current context id {3} replacing with {4} */", new object[]
                {
                    tuple4.Item1,
                    value2,
                    tuple4.Item2,
                    tuple4.Item4.ContextID,
                    tuple4.Item3
                });
                stringBuilder.AppendLine();
                tuple4.Item4.ContextID = tuple4.Item3;
            }
            // Looks for globally tracked variables with ObjInd -8 that are not built-in, local or
            // self-or-other. A variable qualifies if its key starts with "o_" or if MatchesObjRef
            // pairs it with a ref whose context the body changed.
            foreach (KeyValuePair<string, CPPLocalVar> keyValuePair3 in CPPVars)
            {
                CapturedVarRef captured = new CapturedVarRef();
                captured.VarRef = keyValuePair3.Value.VarRef;
                if (!captured.VarRef.BuiltIn && !captured.VarRef.Local && !captured.VarRef.SelfOrOther && captured.VarRef.ObjInd == -8 && (keyValuePair3.Key.StartsWith("o_") || list.Any(new Func<Tuple<string, int, int, CPPVarRef>, bool>(captured.MatchesObjRef))))
                {
                    if (captured.VarRef.ObjRefExpr != null && captured.VarRef.ObjRefExpr.VarRef != null && captured.VarRef.ObjRefExpr.VarRef.ObjInd != -7)
                    {
                        stringBuilder.AppendFormat("// considering {0} with OriginalContextID {1} VarTracking_ContextIDIsValid {2}, expr {3} with OriginalContextID {4} VarTracking_ContextIDIsValid {5}", new object[]
                        {
                            keyValuePair3.Key,
                            captured.VarRef.OriginalContextID,
                            IsContextInUse(captured.VarRef.OriginalContextID),
                            captured.VarRef.ObjRefExpr.Name,
                            captured.VarRef.ObjRefExpr.VarRef.OriginalContextID,
                            IsContextInUse(captured.VarRef.ObjRefExpr.VarRef.OriginalContextID)
                        });
                        stringBuilder.AppendLine();
                    }
                    else
                    {
                        stringBuilder.AppendFormat("// considering {0} with OriginalContextID {1} VarTracking_ContextIDIsValid {2}", keyValuePair3.Key, captured.VarRef.OriginalContextID, IsContextInUse(captured.VarRef.OriginalContextID));
                        stringBuilder.AppendLine();
                    }
                    // A reload is queued only when the variable's original context and its
                    // object-ref expression's context are both still in use, and that expression's
                    // ObjInd is not -7.
                    if (IsContextInUse(captured.VarRef.OriginalContextID) && captured.VarRef.ObjRefExpr != null && captured.VarRef.ObjRefExpr.VarRef != null && IsContextInUse(captured.VarRef.ObjRefExpr.VarRef.OriginalContextID) && captured.VarRef.ObjRefExpr.VarRef.ObjInd != -7)
                    {
                        AddLoadRef(captured.VarRef);
                    }
                }
            }
            // Writes the load refs now held by the innermost tracking scope, including those just
            // queued, immediately after the with block.
            AppendLoadRefs(stringBuilder, VarTracking.Peek().LoadRefs, true, VarTracking.Peek());
            return stringBuilder;
        }
        /// <summary>
        /// Needs at least the subject and one more child; otherwise it reports an error and returns
        /// empty text. It computes tryJumpTable from the subject's type and text and from each case
        /// label, then builds the switch through GenerateSwitchTable with break, continue and
        /// CurrentIndex cleared, restoring them afterward.
        /// </summary>
        private StringBuilder BuildSwitchStatement(GMLToken token)
        {
            if (token.Children.Count <= 1)
            {
                ReportError("malformed switch statement", token);
                return new StringBuilder();
            }
            bool tryJumpTable;
            // A subject whose type is not Variable, UnsignedInt, Int, Long or Bool sets the flag
            // false, and so does a subject whose text is "undefined".
            if (token.Children[0].Type != eVM_Type.eVMT_Variable && token.Children[0].Type != eVM_Type.eVMT_UnsignedInt && token.Children[0].Type != eVM_Type.eVMT_Int && token.Children[0].Type != eVM_Type.eVMT_Long && token.Children[0].Type != eVM_Type.eVMT_Bool)
            {
                tryJumpTable = false;
            }
            else
            {
                tryJumpTable = (token.Children[0].Text != "undefined"); 
            }
            int num = 1;
            // The scan stops early once the flag is false. Children that are not eCase tokens are
            // skipped.
            while (tryJumpTable && num < token.Children.Count)
            {
                if (token.Children[num].Token == eToken.eCase)
                {
                    if (token.Children[num].Children.Count > 0 && (token.Children[num].Children[0].Token != eToken.eConstant && token.Children[num].Children[0].Token != eToken.eVariable && token.Children[num].Children[0].Token != eToken.eVariableSimple))
                    {
                        tryJumpTable = false;
                    }
                    // The flag is also cleared when a case label is not a constant token, or when
                    // its value fails both the number-or-constant test with an int-sized ValueI
                    // and the Int64-or-constant kind test.
                    if (token.Children[num].Children[0].Token != eToken.eConstant
                        || ((token.Children[num].Children[0].Value.Kind != eKind.eNumber && token.Children[num].Children[0].Value.Kind != eKind.eConstant) || token.Children[num].Children[0].Value.ValueI != (int)token.Children[num].Children[0].Value.ValueI)
                        && ((token.Children[num].Children[0].Value.Kind != eKind.eInt64 && token.Children[num].Children[0].Value.Kind != eKind.eConstant) || token.Children[num].Children[0].Value.ValueL != token.Children[num].Children[0].Value.ValueL))
                    {
                        tryJumpTable = false;
                    }
                }
                num++;
            }
            string continueVarName = ContinueVarName;
            string breakVarName = BreakVarName;
            int savedIndex = CurrentIndex;
            CurrentIndex = 0;
            ContinueVarName = null;
            BreakVarName = null;
            StringBuilder result = GenerateSwitchTable(token);
            ContinueVarName = continueVarName;
            BreakVarName = breakVarName;
            CurrentIndex = savedIndex;
            return result;
        }
    }
}
