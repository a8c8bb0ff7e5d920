/*
 * Turns GML statement tokens into C++ source text. Each generator returns a StringBuilder, and
 * GenerateStatement, the central dispatcher, wraps that text with a stack-trace line marker,
 * reference loads before and stores after, a terminating semicolon and a context flush.
 * BuildExpression pushes each expression's static type onto TypeStack, and callers pop it when
 * they consume or discard the value, which keeps the stack balanced. Shared state such as
 * CurrentIndex, BreakVarName, ContinueVarName, IsStatic and the variable scope stack is saved and
 * restored around nested bodies. Switches become either a native C++ switch on an int or a
 * YYRValue lookup table that maps a value to a group index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Compiler.Options;
using Compiler.Core;

namespace GMAssetCompiler
{
    internal sealed partial class GML2CPP : GmlTokenRewriter
    {
        /// <summary>
        /// Appends a C++ boolean expression comparing left with right, choosing its form from the
        /// static types of both operands. Floating-point sides compare within g_GMLMathEpsilon,
        /// strings compare by content with strcmp, and integral or variant sides use a plain ==.
        /// Combinations that are not listed append nothing, so the caller gets the builder back
        /// unchanged.
        /// </summary>
        void AppendValueEquality(StringBuilder output, eVM_Type leftType, eVM_Type rightType, string left, string right)
        {

            switch (leftType)
            {
                // A double or float on the left is compared with a tolerance whatever the right
                // type is; e.g. 0.1+0.2 against 0.3 matches when their difference is no more than
                // g_GMLMathEpsilon.
                case eVM_Type.eVMT_Double:
                case eVM_Type.eVMT_Float:
                    output.AppendFormat("( yyfabs({0} - {1}) <= g_GMLMathEpsilon )", left, right);
                    return;


                // With a variant on the left, the right side's type decides how the variant is
                // read.
                case eVM_Type.eVMT_Variable:
                    switch (rightType)
                    {
                        case eVM_Type.eVMT_Double:
                        case eVM_Type.eVMT_Float:
                            // asReal() turns the variant into a number so the tolerance check can
                            // subtract it.
                            output.AppendFormat("( yyfabs({0}.asReal() - {1}) <= g_GMLMathEpsilon )", left, right);
                            return;

                        case eVM_Type.eVMT_String:
                            // Equal pointers, including both being NULL, count as a match;
                            // otherwise both must be non-NULL before strcmp runs, because strcmp
                            // needs valid strings.
                            output.AppendFormat("( ({0}.GetString() == {1}) || (({0}.GetString() != NULL) && ({1} != NULL) && (strcmp( {0}.GetString(), {1} ) == 0)))", left, right);
                            return;

                        // Integral, boolean and variant right sides are emitted as a plain ==,
                        // which leaves any conversion to the generated C++.
                        case eVM_Type.eVMT_Int:
                        case eVM_Type.eVMT_Long:
                        case eVM_Type.eVMT_Bool:
                        case eVM_Type.eVMT_Variable:
                        case eVM_Type.eVMT_UnsignedInt:
                            output.AppendFormat("( {0} == {1} )", left, right);
                            return;

                        // Any other right type produces no text at all.
                        default:
                            return;
                    }


                // A string on the left is compared with strcmp directly, with no NULL guard,
                // whatever the right type is.
                case eVM_Type.eVMT_String:
                    output.AppendFormat("( strcmp( {0}, {1} ) == 0 )", left, right);
                    return;


                // Every remaining left type, such as int, long, bool or unsigned int, is treated
                // as a plain scalar.
                default:
                    switch (rightType)
                    {
                        case eVM_Type.eVMT_Double:
                        case eVM_Type.eVMT_Float:
                            output.AppendFormat("( yyfabs({0} - {1}) <= g_GMLMathEpsilon )", left, right);
                            return;

                        case eVM_Type.eVMT_Variable:
                            // The variant's .val member is compared directly, without going
                            // through asReal().
                            output.AppendFormat("( {0} == {1}.val )", left, right);
                            return;

                        case eVM_Type.eVMT_String:
                            // This is the same NULL-tolerant string comparison as the variant
                            // case, applied to the raw values.
                            output.AppendFormat("( ({0} == {1}) || (({0} != NULL) && ({1} != NULL) && (strcmp( {0}, {1} ) == 0)))", left, right);
                            return;

                        case eVM_Type.eVMT_Int:
                        case eVM_Type.eVMT_Long:
                        case eVM_Type.eVMT_Bool:
                        case eVM_Type.eVMT_UnsignedInt:
                            output.AppendFormat("( {0} == {1} )", left, right);
                            return;

                        // Other right types again append nothing.
                        default:
                            return;
                    }

            }
        }

        /// <summary>
        /// Decides whether two static types may be used together, as in the switch clause check.
        /// Any two numeric or boolean types are compatible with each other and with a variant.
        /// Otherwise the types must be equal, or one side must be a variant. Examples: Int with
        /// Double gives true, Int with String gives false, and String with Variable gives true.
        /// </summary>
        bool IsTypeCompatible(eVM_Type leftType, eVM_Type rightType)
        {
            bool flag = false;

            switch (leftType)
            {
                case eVM_Type.eVMT_Double:
                case eVM_Type.eVMT_Float:
                case eVM_Type.eVMT_Int:
                case eVM_Type.eVMT_Long:
                case eVM_Type.eVMT_Bool:
                case eVM_Type.eVMT_UnsignedInt:
                    // eVMT_String is absent from this list, so a numeric left side paired with a
                    // string falls through with flag still false.
                    switch (rightType)
                    {
                        case eVM_Type.eVMT_Double:
                        case eVM_Type.eVMT_Float:
                        case eVM_Type.eVMT_Int:
                        case eVM_Type.eVMT_Long:
                        case eVM_Type.eVMT_Bool:
                        case eVM_Type.eVMT_Variable:
                        case eVM_Type.eVMT_UnsignedInt:
                            flag = true;
                            break;
                    }
                    break;

                default:
                    // Covers variant, string and every other left type: the pair is compatible
                    // when the types are equal or either side is a variant.
                    flag = (leftType == rightType) || (rightType == eVM_Type.eVMT_Variable) || (leftType == eVM_Type.eVMT_Variable);
                    break;
            }

            return flag;
        }

        /// <summary>
        /// Lowers a switch whose case values are compared as YYRValue at run time. The subject is
        /// evaluated once into a local, and each run of case labels is grouped with the statements
        /// that follow it. A table of value-to-group-index entries is searched linearly, and a
        /// native C++ switch over the index found runs that group's statements. A value with no
        /// table entry leaves the index at -1, which reaches the default group if there is one and
        /// otherwise runs nothing.
        /// </summary>
        StringBuilder GenerateSwitchTable(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder switchExpr = BuildExpression(token.Children[0]);
            string switchVarName = NewLocalVarName("___sw{0}___");
            // The subject's type is not needed because the value is stored as a YYRValue, so it is
            // popped to keep TypeStack balanced.
            TypeStack.Pop();

            // Loads gathered while building the subject are written before its declaration, and
            // the stores after it.
            EmitLoadRefs(output, GetLoadRefs(), true, VarTracking.Peek());

            // Store the result in a local variable, that way we don't need to evaluate the parameter for every 'case'

            output.AppendFormat("YYRValue {1} = {0}({2});\n", "", switchVarName, switchExpr.ToString());

            EmitStoreRefs(output, GetStoreRefs(), true);


            // Each entry is one group: its key holds the case value tokens (or the default token),
            // and its value holds indices into token.Children for the group's statements.
            List<KeyValuePair<List<GMLToken>, List<int>>> list = new List<KeyValuePair<List<GMLToken>, List<int>>>();

            // This is the position in list of the group that contains default, or -1 when there is
            // none.
            int idxDefault = -1;

            // Counts the labels seen since the last statement. A label arriving while it is zero
            // opens a new group, so consecutive labels such as case 1: case 2: share one group.
            int n = 0;

            // convert the cases and their statements into a list of groups, in the form:
            //  { {[cases] { body }} , {[cases] { body }} , {[cases] { body }} }

            for (int i = 1; i < token.Children.Count; i++)
            {
                switch (token.Children[i].Token)
                {
                    case eToken.eDefault:
                        {
                            // A second default is reported but still processed, which moves
                            // idxDefault to the later group.
                            if (idxDefault != -1)
                                ReportError("default cannot be used multiple times in a switch", token.Children[i]);

                            // no pending case labels, so start a new group
                            if (n == 0)
                            {
                                list.Add(new KeyValuePair<List<GMLToken>, List<int>>(new List<GMLToken>(), new List<int>()));
                            }

                            // Default may share a group with case labels; that whole group is then
                            // treated as the default group.
                            idxDefault = list.Count - 1;

                            KeyValuePair<List<GMLToken>, List<int>> l2 = list[list.Count - 1];
                            l2.Key.Add(token.Children[i]);
                            n++;
                        }
                        break;

                    case eToken.eCase:
                        {
                            if (n == 0)
                            {
                                list.Add(new KeyValuePair<List<GMLToken>, List<int>>(new List<GMLToken>(), new List<int>()));
                            }

                            KeyValuePair<List<GMLToken>, List<int>> l2 = list[list.Count - 1];
                            // Only the case value expression is kept, not the case token itself.
                            l2.Key.Add(token.Children[i].Children[0]);
                            n++;
                        }
                        break;

                    case eToken.eBreak:
                        {
                            KeyValuePair<List<GMLToken>, List<int>> l2 = list[list.Count - 1];
                            // A break is stored as an ordinary body statement so that the C++
                            // switch emitted later exits through it; it also ends the current run
                            // of labels.
                            l2.Value.Add(i);
                            n = 0;
                            continue;
                        }

                    default:
                        {
                            // body
                            KeyValuePair<List<GMLToken>, List<int>> l2 = list[list.Count - 1];
                            // Example: for case 1: case 2: a(); break; default: b(); the list
                            // becomes group 0 with keys 1 and 2 and body a(), break, plus group 1
                            // with key default and body b(). idxDefault ends as 1.
                            l2.Value.Add(i);
                            n = 0;
                            continue;
                        }
                }
            }

            StringBuilder statement;

            // simple switch with only a default group
            if (list.Count == 1 && idxDefault >= 0)
            {
                output.AppendLine("{");

                PushVarScope(false);
                KeyValuePair<List<GMLToken>, List<int>> group = list[idxDefault];
                // Raising CurrentIndex makes GenerateBreak emit nothing. This body is a plain
                // block with no C++ switch around it, so a C++ break here would apply to whatever
                // loop surrounds the generated code.
                CurrentIndex++;

                foreach (int j in group.Value)
                {
                    statement = GenerateStatement(token.Children[j]);
                    output.Append(statement.ToString());
                }

                // CurrentIndex is restored before the scope is discarded, so breaks after this
                // point are emitted again.
                CurrentIndex--;
                DiscardVarScope();
                output.AppendLine("}");
            }
            else
            {
                // Stays true only while every case value has a non-variant static type. Such a
                // table can be a static local, which C++ initialises once, whereas a variant value
                // may differ from one run to the next.
                bool isStaticTable = true;
                List<KeyValuePair<StringBuilder, eVM_Type>> caseValues = new List<KeyValuePair<StringBuilder, eVM_Type>>();

                // The first pass builds every case expression and pops its type. It visits groups
                // and labels in the same order as the table pass below, so caseValues can be read
                // back with a running counter.
                for (int j = 0; j < list.Count; j++)
                {
                    KeyValuePair<List<GMLToken>, List<int>> group = list[j];
                    // Labels in the default group are left out of the table; a value matching them
                    // finds no entry, keeps the index at -1 and still reaches default.
                    if (j != idxDefault)
                    {
                        foreach (GMLToken caseToken in group.Key)
                        {
                            if (caseToken.Token != eToken.eDefault)
                            {
                                StringBuilder caseExpr = BuildExpression(caseToken);
                                eVM_Type caseType = TypeStack.Pop();
                                if (caseType != eVM_Type.eVMT_Variable)
                                {
                                    string value = caseExpr.ToString();
                                    caseExpr = new StringBuilder();
                                    // Non-variant values are wrapped in YYRValue, so every entry
                                    // holds the same type.
                                    caseExpr.AppendFormat("YYRValue({0})", value);
                                }
                                else
                                {
                                    isStaticTable = false;
                                }
                                caseValues.Add(new KeyValuePair<StringBuilder, eVM_Type>(caseExpr, caseType));
                            }
                        }
                    }
                }

                // Fresh local names are made for the chosen group index, the entry table and the
                // search loop counter.
                string sTableValueName = NewLocalVarName("___swc{0}___");

                string sSwitchTableName = NewLocalVarName("___swcase{0}___");
                string sSwitchCountName = NewLocalVarName("___swcount{0}___");

                // -1 is the no-match index; no group uses it, because groups are numbered from 0.
                output.AppendFormat("int {0} = -1;\n", sTableValueName);
                // The doubled braces are format escapes for a literal {.
                output.AppendFormat("{1}SYYCaseEntry {0}[] = {{", sSwitchTableName, isStaticTable ? "static " : "");
                output.AppendLine();

                eVM_Type clauseType = eVM_Type.eVMT_Variable;
                int num = 0;

                for (int j = 0; j < list.Count; j++)
                {
                    KeyValuePair<List<GMLToken>, List<int>> group = list[j];
                    if (j != idxDefault)
                    {
                        foreach (GMLToken caseToken in group.Key)
                        {
                            if (caseToken.Token != eToken.eDefault)
                            {
                                // num walks caseValues in the order the first pass added them.
                                KeyValuePair<StringBuilder, eVM_Type> keypair = caseValues[num++];
                                StringBuilder caseExpr = keypair.Key;
                                eVM_Type type = eVM_Type.eVMT_Variable;

                                if (clauseType == eVM_Type.eVMT_Error)
                                    clauseType = type;

                                if (!IsTypeCompatible(type, clauseType))
                                {
                                    ReportError("clause expression type mismatch (clause expressions should all be the same type)", caseToken);
                                }

                                output.Append("{ ");
                                // Each entry pairs a case value with its group number j, so labels
                                // in one group share a number; e.g. case 1: case 2: in group 0
                                // produce two entries that both carry 0.
                                output.AppendFormat("YYRValue({0}), {1}", caseExpr, j);
                                output.AppendLine("},");
                            }
                        }
                    }
                }
                output.AppendLine("};");


                // The loop bound divides the array size by the element size to get the entry
                // count. The first entry equal to the subject wins and stops the search.
                output.AppendFormat("for( int {0}=0; {0}<sizeof({1})/sizeof({1}[0]); ++{0}) {{", sSwitchCountName, sSwitchTableName);
                output.AppendLine();
                output.AppendFormat("\tif ({0}[{1}].entry == {2}) {{", sSwitchTableName, sSwitchCountName, switchVarName);
                output.AppendLine();
                output.AppendFormat("\t\t{2} = {0}[{1}].value;", sSwitchTableName, sSwitchCountName, sTableValueName);
                output.AppendLine();
                output.AppendLine("\t\tbreak;");
                output.AppendLine("\t}");
                output.AppendLine("}");
                // The native switch runs on the integer group index, not on the subject value.
                output.AppendFormat("switch( {0} ) {{\n", sTableValueName);

                for (int j = 0; j < list.Count; j++)
                {
                    KeyValuePair<List<GMLToken>, List<int>> group = list[j];

                    // Group numbers come from positions in list, so each case label here matches
                    // the value stored in the table for that group.
                    if (j == idxDefault)
                        output.Append("default: {\n");
                    else
                        output.AppendFormat("case {0}: {{\n", j);

                    // Each group body gets its own braces and its own variable scope.
                    PushVarScope(false);

                    // write the body of each case
                    foreach (int key in group.Value)
                    {
                        statement = GenerateStatement(token.Children[key]);
                        output.Append(statement.ToString());
                    }
                    DiscardVarScope();
                    output.Append("}\n");
                }

                output.Append("}\n"); // close switch
            }
            return output;
        }

        /// <summary>
        /// Lowers a switch to a native C++ switch on the subject cast to int, with each case value
        /// emitted as written. inCase tracks whether a case or default label has been seen.
        /// Statements are accepted only after such a label. A break resets inCase, so a statement
        /// after it needs a new label.
        /// </summary>
        StringBuilder GenerateSwitchStatement(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder switchExpr = BuildExpression(token.Children[0]);
            // A variant subject is turned into a number with asReal() before the int cast; e.g. a
            // variant holding 2.7 switches on 2.
            if (TypeStack.Pop() == eVM_Type.eVMT_Variable)
            {
                StringBuilder realExpr = new StringBuilder();
                realExpr.Append("(");
                realExpr.Append(switchExpr.ToString());
                realExpr.Append(").asReal()");
                switchExpr = realExpr;
            }

            // Loads for the subject are emitted before the switch that reads it.
            EmitLoadRefs(output, GetLoadRefs(), true, VarTracking.Peek());
            output.AppendFormat("switch( (int){0} ) {{\n", switchExpr.ToString());

            bool inCase = false;
            int numDefaults = 0;
            for (int i = 1; i < token.Children.Count; i++)
            {
                GMLToken child = token.Children[i];
                switch (child.Token)
                {
                    case eToken.eDefault:
                        output.Append("default:\n");
                        inCase = true;
                        // A second or later default is still emitted; only an error is reported.
                        if (numDefaults != 0)
                            ReportError("default cannot be used multiple times in a switch", child);
                        numDefaults++;
                        break;

                    case eToken.eCase:
                        // Only plain constants, variable reads and dot accesses are accepted as
                        // case values; anything else is reported but still generated.
                        if (child.Children.Count > 0
                            && child.Children[0].Token != eToken.eConstant
                            && child.Children[0].Token != eToken.eVariable
                            && child.Children[0].Token != eToken.eDot
                            && child.Children[0].Token != eToken.eVariableSimple)
                        {
                            ReportError("Case argument should be a constant", child);
                        }
                        StringBuilder caseExpr = BuildExpression(child.Children[0]);
                        output.AppendFormat("case {0}:\n", caseExpr.ToString());
                        inCase = true;
                        break;

                    case eToken.eBreak:
                        if (!inCase)
                        {
                            ReportError("statement in a switch MUST appear after case or default", child);
                        }
                        else
                        {
                            // The break goes through GenerateStatement, so it gets the same line
                            // marker and terminator handling as other statements.
                            StringBuilder breakStatement = GenerateStatement(child);
                            output.Append(breakStatement.ToString());
                            inCase = false;
                        }
                        break;

                    default:
                        if (!inCase)
                        {
                            ReportError("statement in a switch MUST appear after case or default", child);
                            break;
                        }
                        // Each statement gets its own scope and braces, so anything it declares
                        // stays inside that block instead of spanning later case labels.
                        PushVarScope(false);
                        StringBuilder statement = GenerateStatement(child);
                        DiscardVarScope();
                        output.AppendFormat("{{ {0} }}", statement.ToString());
                        break;
                }
            }
            output.Append("}\n");
            return output;
        }

        /// <summary>
        /// Produces the C++ for a GML break. Text is emitted only when CurrentIndex is zero;
        /// otherwise the result is empty. When BreakVarName is set, a line setting that variable to
        /// true comes before the break. The trailing semicolon is added by GenerateStatement.
        /// </summary>
        StringBuilder GenerateBreak(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            if (token.Children.Count != 0)
            {
                ReportError("malformed break statement", token);
                return output;
            }

            if (CurrentIndex == 0)
            {
                if (!string.IsNullOrWhiteSpace(BreakVarName))
                {
                    output.AppendFormat("{0} = true;", BreakVarName);
                    output.AppendLine();
                }
                output.Append("break");
            }
            return output;
        }

        StringBuilder GenerateContinue(GMLToken token)
        {
            // Works like GenerateBreak but has no CurrentIndex check: it always emits continue,
            // after setting the variable named by ContinueVarName when one is set. ContinueIllegal
            // only causes an error report; generation still goes on.
            if (ContinueIllegal)
                ReportError("continue statement is not allowed at this point", token);

            StringBuilder output = new StringBuilder();
            if (token.Children.Count != 0)
            {
                ReportError("malformed continue statement", token);
                return output;
            }

            if (!string.IsNullOrWhiteSpace(ContinueVarName))
            {
                output.AppendFormat("{0} = true;", ContinueVarName);
                output.AppendLine();
            }
            output.Append("continue");
            return output;
        }

        /// <summary>
        /// Emits a return with no value. ReturnPreAmble, when set, comes first on its own line.
        /// Scripts return their _result variable and other code returns void. GenerateReturn also
        /// calls this for any return that does not have exactly one operand.
        /// </summary>
        StringBuilder GenerateExit(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            if (token.Children.Count != 0)
            {
                ReportError("malformed exit statement", token);
                return output;
            }

            if (!string.IsNullOrEmpty(ReturnPreAmble))
                output.AppendLine(ReturnPreAmble);

            if (IsScript)
                output.Append("return _result;\n");
            else
                output.Append("return;\n");
            return output;
        }

        /// <summary>
        /// Emits a return that carries a value. For scripts the value is assigned to _result before
        /// returning; for other code the emitted text is a plain return.
        /// </summary>
        StringBuilder GenerateReturn(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            if (token.Children.Count != 1)
                return GenerateExit(token);

            StringBuilder value = BuildExpression(token.Children[0]);
            // Popping keeps TypeStack balanced, and an eVMT_Error type on it is reported as a
            // missing value.
            if (TypeStack.Pop() == eVM_Type.eVMT_Error)
                ReportError("No return value from expression (does expression have a return value??)", token.Children[0]);

            if (!string.IsNullOrEmpty(ReturnPreAmble))
                output.AppendLine(ReturnPreAmble);

            if (IsScript)
            {
                output.AppendFormat("_result = {0};\n", value.ToString());
                // Stores are written before the return statement, because code placed after a
                // return would never run.
                EmitStoreRefs(output, GetStoreRefs(), true);
                output.Append("return _result;\n");
            }
            else
            {
                EmitStoreRefs(output, GetStoreRefs(), true);
                output.Append("return;\n");
            }
            return output;
        }

        /// <summary>
        /// Emits ++ or -- in front of the target reference built by GenerateVariableReference. An
        /// unknown operator id is reported, and the reference is then emitted bare.
        /// </summary>
        StringBuilder GeneratePrefixOperator(GMLToken token, bool inExpression)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder variable = GenerateVariableReference(token.Children[0], true, true, false);
            switch ((eToken)token.Id)
            {
                case eToken.eMinusMinus:
                    output.Append("--");
                    break;
                case eToken.ePlusPlus:
                    output.Append("++");
                    break;
                default:
                    ReportError("unknown Pre operator", token);
                    break;
            }
            output.Append(variable);
            return output;
        }

        /// <summary>
        /// Same as GeneratePrefixOperator, but the operator is written after the target.
        /// </summary>
        StringBuilder GeneratePostfixOperator(GMLToken token, bool inExpression)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder variable = GenerateVariableReference(token.Children[0], true, true, false);
            output.Append(variable);
            switch ((eToken)token.Id)
            {
                case eToken.eMinusMinus:
                    output.Append("--");
                    break;
                case eToken.ePlusPlus:
                    output.Append("++");
                    break;
                default:
                    ReportError("unknown Post operator", token);
                    break;
            }
            return output;
        }

        /// <summary>
        /// Wraps the initialisers in a block guarded by sInitialised and then sets sInitialised to
        /// true, so once it is set, later passes skip them. IsStatic is switched on while the
        /// initialisers are built and restored afterwards, so a nested call keeps the outer value.
        /// </summary>
        StringBuilder GenerateStaticInit(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            bool wasStatic = IsStatic;
            output.AppendLine("if (!sInitialised) {");
            PushVarScope(false);
            IsStatic = true;
            foreach (GMLToken child in token.Children)
            {
                // Names without an initialiser produce no code here.
                if (child.Children.Count > 0)
                {
                    StringBuilder body = child.Children[0].Token == eToken.eBlock ? BuildBlock(child.Children[0]) : BuildAssignmentStatement(child.Children[0]);
                    StringBuilder statement = new StringBuilder();
                    EmitLoadRefs(statement, GetLoadRefs(), true, VarTracking.Peek());
                    statement.Append(body);
                    // If the last non-whitespace character is neither ; nor }, a semicolon and a
                    // newline are added; otherwise only a missing final newline is added. E.g. a =
                    // 1 becomes a = 1; followed by a newline.
                    if (statement.Length != 0)
                    {
                        int last = statement.Length - 1;
                        while (char.IsWhiteSpace(statement[last]))
                            last--;

                        if (statement[last] != ';' && statement[last] != '}')
                            statement.AppendLine(";");
                        else if (statement[statement.Length - 1] != '\r' && statement[statement.Length - 1] != '\n')
                            statement.AppendLine();
                    }
                    // Stores follow the statement text, so they run after it.
                    EmitStoreRefs(statement, GetStoreRefs(), true);
                    output.Append(statement.ToString());
                }
            }
            IsStatic = wasStatic;
            DiscardVarScope();
            output.AppendLine("}");
            output.AppendLine("sInitialised = true;");
            return output;
        }

        /// <summary>
        /// Emits the initialisers of a var declaration. Each name is recorded in LocalNames before
        /// its initialiser is generated, and names without an initialiser emit nothing. The
        /// terminator handling is the same as in GenerateStaticInit.
        /// </summary>
        StringBuilder GenerateVarDeclaration(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            foreach (GMLToken child in token.Children)
            {
                LocalNames[child.Text] = child.Text;
                if (child.Children.Count > 0)
                {
                    StringBuilder body = child.Children[0].Token == eToken.eBlock ? BuildBlock(child.Children[0]) : BuildAssignmentStatement(child.Children[0]);
                    StringBuilder statement = new StringBuilder();
                    EmitLoadRefs(statement, GetLoadRefs(), true, VarTracking.Peek());
                    statement.Append(body);
                    if (statement.Length != 0)
                    {
                        int last = statement.Length - 1;
                        while (char.IsWhiteSpace(statement[last]))
                            last--;

                        if (statement[last] != ';' && statement[last] != '}')
                            statement.AppendLine(";");
                        else if (statement[statement.Length - 1] != '\r' && statement[statement.Length - 1] != '\n')
                            statement.AppendLine();
                    }
                    EmitStoreRefs(statement, GetStoreRefs(), true);
                    output.Append(statement.ToString());
                }
            }
            return output;
        }

        /// <summary>
        /// Lowers try/catch/finally. Children[0] is the try body, Children[1] the catch and
        /// Children[2] the finally, and an eSepStatement token marks a missing part. pSelf and
        /// pOther are copied into fresh locals before the try. Each handler then puts them back to
        /// their values on entry, whatever the body changed before throwing.
        /// </summary>
        StringBuilder GenerateTryStatement(GMLToken token)
        {
            CompileOptions options = token.Object as CompileOptions;
            StringBuilder output = new StringBuilder();

            PushVarScope(false);
            // The try body is generated first so its text can be placed after the declarations of
            // the saved pointers.
            StringBuilder tryBody = GenerateStatement(token.Children[0]);
            DiscardVarScope();

            string selfName = NewLocalVarName("__pSelf{0}__");
            string otherName = NewLocalVarName("__pOther{0}__");
            output.AppendFormat("CInstance* {0} = pSelf;", selfName);
            output.AppendLine();
            output.AppendFormat("CInstance* {0} = pOther;", otherName);
            output.AppendLine();
            output.AppendLine("try {");
            output.Append(tryBody);
            output.AppendLine("}");

            if (token.Children[1].Token != eToken.eSepStatement)
            {
                // A fixed name is enough, since each handler's variable is visible only in its own
                // catch clause.
                string exceptionName = "_ex0_";
                output.AppendFormat("catch( const YYGMLException& {0} ) {{", exceptionName);
                output.AppendLine();
                // The thrown object is copied into the catch variable by reading the value
                // returned by GetExceptionObject as a YYRValue.
                output.AppendFormat("{0} = *(YYRValue*)&{1}.GetExceptionObject();", GenerateVariableReference(token.Children[1].Children[0], true, false, false), exceptionName);
                output.AppendFormat("pSelf = {0};", selfName);
                output.AppendLine();
                output.AppendFormat("pOther = {0};", otherName);
                output.AppendLine();

                // Handler bodies are generated with CurrentIndex at zero and with no break or
                // continue variables, so a break or continue there is emitted plain, without
                // setting any outer flag. The previous values are restored afterwards.
                PushVarScope(false);
                string oldContinue = ContinueVarName;
                string oldBreak = BreakVarName;
                int oldIndex = CurrentIndex;
                CurrentIndex = 0;
                ContinueVarName = null;
                BreakVarName = null;
                StringBuilder catchBody = GenerateStatement(token.Children[1].Children[1]);
                BreakVarName = oldBreak;
                ContinueVarName = oldContinue;
                CurrentIndex = oldIndex;
                DiscardVarScope();

                output.Append(catchBody);
                output.AppendLine("}");
            }

            if (token.Children[2].Token != eToken.eSepStatement)
            {
                string finallyName = "_fin0_";
                // When Flag5 is off, a further catch clause for YYGMLException is added that runs
                // the finally body and then rethrows the caught exception.
                if (!options.Flag5)
                {
                    output.AppendFormat("catch( const YYGMLException& {0} )", finallyName);
                    output.AppendLine();
                    output.Append("{");
                    output.AppendLine();
                    output.AppendFormat("pSelf = {0};", selfName);
                    output.AppendLine();
                    output.AppendFormat("pOther = {0};", otherName);
                    output.AppendLine();

                    PushVarScope(false);
                    string oldContinue = ContinueVarName;
                    string oldBreak = BreakVarName;
                    int oldIndex = CurrentIndex;
                    CurrentIndex = 0;
                    ContinueVarName = null;
                    BreakVarName = null;
                    StringBuilder rethrowBody = GenerateStatement(token.Children[2].Children[0]);
                    BreakVarName = oldBreak;
                    ContinueVarName = oldContinue;
                    CurrentIndex = oldIndex;
                    DiscardVarScope();

                    output.Append(rethrowBody);
                    output.AppendFormat("throw {0};", finallyName);
                    output.AppendLine();
                    output.AppendLine("}");
                }

                // This plain block follows the try and its handlers, so it runs when the try
                // completes or a handler finishes without throwing.
                output.Append("{");
                output.AppendLine();
                output.AppendFormat("pSelf = {0};", selfName);
                output.AppendLine();
                output.AppendFormat("pOther = {0};", otherName);
                output.AppendLine();

                // Unlike the handlers, CurrentIndex is kept here; only the break and continue
                // variables are cleared.
                PushVarScope(false);
                string savedContinue = ContinueVarName;
                string savedBreak = BreakVarName;
                ContinueVarName = null;
                BreakVarName = null;
                StringBuilder finallyBody = GenerateStatement(token.Children[2].Children[0]);
                BreakVarName = savedBreak;
                ContinueVarName = savedContinue;
                DiscardVarScope();

                output.Append(finallyBody);
                output.AppendLine("}");
            }
            return output;
        }

        /// <summary>
        /// Wraps the thrown value in YYGMLException; the semicolon is added by GenerateStatement.
        /// </summary>
        StringBuilder GenerateThrow(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder value = BuildExpression(token.Children[0]);
            output.AppendFormat("throw YYGMLException( {0} )", value);
            return output;
        }

        /// <summary>
        /// Emits a parenthesised comma list such as (a, b, c), which C++ evaluates operand by
        /// operand and which yields the last value. The types of all but the last operand are
        /// popped, so only the last one's type is left for the caller.
        /// </summary>
        StringBuilder GenerateArgumentList(GMLToken token)
        {
            StringBuilder output = new StringBuilder();
            output.Append("(");
            for (int i = 0; i < token.Children.Count; i++)
            {
                // The stack size is recorded before each operand, so a type is popped only if
                // BuildExpression actually pushed one.
                int typeCount = TypeStack.Count;
                if (i != 0)
                    output.Append(", ");

                StringBuilder value = BuildExpression(token.Children[i]);
                output.Append(value);

                // only the last expression leaves its type on the stack
                if (i != token.Children.Count - 1 && TypeStack.Count > typeCount)
                    TypeStack.Pop();
            }
            output.Append(")");
            return output;
        }

        /// <summary>
        /// Central statement dispatcher. It folds the per-statement counters into their maxima,
        /// generates the statement, then wraps the text with a line marker when the source line
        /// changes, loads before and stores after, a terminating semicolon and a context flush.
        /// Finally it clears the per-statement return tracking and argument count.
        /// </summary>
        StringBuilder GenerateStatement(GMLToken token)
        {
            StringBuilder result = null;

            // Counts left by the previous statement are folded into the maxima before being reset,
            // so MaxNumConcats and MaxNumExactFPNeeded end up holding the largest value seen for
            // any single statement.
            if (NumConcats > MaxNumConcats)
                MaxNumConcats = NumConcats;
            if (NumExactFPNeeded > MaxNumExactFPNeeded)
                MaxNumExactFPNeeded = NumExactFPNeeded;
            NumConcats = 0;
            NumExactFPNeeded = 0;

            // The value from GetLineNumber is offset by one before it is used as the line marker.
            int lineNumber = Code.GetLineNumber(token.Index) + 1;

            switch (token.Token)
            {
                case eToken.eBegin:
                case eToken.eBlock:
                    result = BuildBlock(token);
                    break;
                // globalvar and lone constants emit nothing, so result stays null for them.
                case eToken.eGlobalVar:
                    break;
                case eToken.eDot:
                    result = GenerateVariableReference(token, false, true, false);
                    break;
                case eToken.eAssign:
                    result = BuildAssignmentStatement(token);
                    break;
                case eToken.eConstant:
                    ReportWarning("Constant token has no effect, ignoring.", token);
                    break;
                case eToken.eFunction:
                    result = BuildFunctionCall(token, false, null, null);
                    // A call used as a statement discards its value, so its type is popped.
                    TypeStack.Pop();
                    break;
                case eToken.eFunctionDecl:
                    result = CompileScriptDeclaration(token);
                    // A declaration leaves a type on TypeStack like an expression does; it is
                    // popped here because nothing uses it.
                    TypeStack.Pop();
                    break;
                case eToken.eIf:
                    result = BuildIfStatement(token);
                    break;
                case eToken.eWhile:
                    result = BuildWhileStatement(token);
                    break;
                case eToken.eDo:
                    result = BuildDoStatement(token);
                    break;
                case eToken.eFor:
                    result = BuildForStatement(token);
                    break;
                case eToken.eRepeat:
                    result = BuildRepeatStatement(token);
                    break;
                case eToken.eExit:
                    result = GenerateExit(token);
                    break;
                case eToken.eBreak:
                    result = GenerateBreak(token);
                    break;
                case eToken.eContinue:
                    result = GenerateContinue(token);
                    break;
                case eToken.eWith:
                    result = BuildWithStatement(token);
                    break;
                case eToken.eReturn:
                    result = GenerateReturn(token);
                    break;
                case eToken.eSwitch:
                    result = BuildSwitchStatement(token);
                    break;
                case eToken.eVar:
                    result = GenerateVarDeclaration(token);
                    break;
                case eToken.eTry:
                    result = GenerateTryStatement(token);
                    break;
                case eToken.eThrow:
                    result = GenerateThrow(token);
                    break;
                case eToken.eStatic:
                    result = GenerateStaticInit(token);
                    break;
                case eToken.ePreOp:
                case eToken.ePostOp:
                    // Both the pre and post forms go to the prefix generator. As a standalone
                    // statement the value is discarded, so ++x and x++ have the same effect.
                    result = GeneratePrefixOperator(token, false);
                    break;
                case eToken.eCommaOperator:
                    result = GenerateArgumentList(token);
                    break;
                default:
                    ReportError("malformed statement", token);
                    break;
            }

            // Folding again includes the counts gathered while generating this statement.
            if (NumConcats > MaxNumConcats)
                MaxNumConcats = NumConcats;
            if (NumExactFPNeeded > MaxNumExactFPNeeded)
                MaxNumExactFPNeeded = NumExactFPNeeded;

            StringBuilder output = new StringBuilder();
            output.AppendLine();
            // The marker is emitted only when the line differs from the last one written, so
            // several statements on one source line share one marker.
            if (lineNumber != lastIndex)
            {
                output.AppendFormat("YY_STACKTRACE_LINE({0});", lineNumber);
                output.AppendLine();
                lastIndex = lineNumber;
            }

            EmitLoadRefs(output, GetLoadRefs(), true, VarTracking.Peek());
            output.Append(result);

            if (output.Length != 0)
            {
                int last = output.Length - 1;
                // The scan stops at index 0, so an output that holds only whitespace ends with
                // last at 0.
                for (; last > 0; last--)
                {
                    if (!char.IsWhiteSpace(output[last]))
                        break;
                }

                // A statement ending in ) gets a semicolon and a newline, and one ending in } gets
                // only a missing newline. When result is null and no marker or loads were written,
                // the first character is a newline, so a lone semicolon is appended.
                if (output[last] != ';' && output[last] != '}')
                    output.AppendLine(";");
                else if (output[output.Length - 1] != '\r' && output[output.Length - 1] != '\n')
                    output.AppendLine();
            }

            // The return tracking and ReturnValueUsed belong to a single statement, so both are
            // cleared before the next one.
            while (ReturnStack.Count > 0)
                ReturnStack.Pop();
            ReturnValueUsed.Clear();

            // Stores and the context flush come after the statement text, so they run after it.
            EmitStoreRefs(output, GetStoreRefs(), true);
            FlushContextStack(output, true);
            // An extra semicolon line is always appended, which gives an empty C++ statement at
            // the end.
            output.AppendLine(";");

            // Unlike the other counters, ArgsCount is folded into MaxArgsThisFunc only after the
            // statement, and then reset.
            if (ArgsCount > MaxArgsThisFunc)
                MaxArgsThisFunc = ArgsCount;
            ArgsCount = 0;
            return output;
        }
    }
}
