/*
 * Turns the first tokens of an operand into parse-tree tokens for the GML compiler, dispatching
 * from ParseOperand to the struct-literal, variable-reference, array-access and unary handlers. A
 * struct literal becomes a call to "@@NewGMLObject@@" whose first child is a generated constructor
 * function and whose last child is that function's name as a variable. Field values that are not
 * constants or function declarations are moved out as extra call arguments and read back inside
 * the body as argument[n]. While a struct body is parsed, the shared LocalVariableNames and
 * DeclaredNames dictionaries are swapped for fresh ones and restored afterwards, and every handler
 * returns the index of the first token it did not consume.
 */
using System;
using System.Collections.Generic;
using App.CopyGroups;
using CurveHandles;

namespace GMAssetCompiler {
    internal sealed partial class GMLCompile {

            private static int ParseStructLiteral(List<GMLToken> output, List<GMLToken> tokens, int start)
        {
            int index = start;
            // A missing '{' is reported but parsing carries on from the same index, so the token
            // is treated as the opening brace.
            if (tokens[index].Token != eToken.eBegin)
            {
                ReportError("[ expected", tokens[index]);
            }
            var item = new GMLToken(tokens[index])
            {
                Token = eToken.eFunction,
                Text = "@@NewGMLObject@@"
            };
            // The call token is added to output before its children are filled in, so later code
            // sees it in place even if a field fails to parse.
            output.Add(item);
            GMLToken functionDecl = new GMLToken(eToken.eFunctionDecl, index, "function");
            item.Children.Add(functionDecl);
            // Keep the enclosing scope's name tables, because declarations made inside the
            // generated constructor must go into its own FunctionMetadata and not leak into the
            // outer function.
            var savedLocals = LocalVariableNames;
            var savedDeclared = DeclaredNames;
            LocalVariableNames = new Dictionary<string, string>();
            DeclaredNames = new Dictionary<string, string>();
            // extensionIndex is post-incremented, so each struct literal gets a distinct generated
            // name such as ___struct___0, then ___struct___1.
            GMLToken structName = new GMLToken(eToken.eVariableSimple, index, "___struct___"+extensionIndex++)
            {
                Value = new TokenValue {
                    Kind = eKind.eNumber,
                    ValueI = -16
                },
                Id = ErrorFatal
            };
            // The generated name is registered in the outer scope's table, the one restored at the
            // end, not in the fresh table used for the body.
            savedDeclared.Add(structName.Text, structName.Text);
            functionDecl.Children.Add(structName);
            GMLToken parameters = new GMLToken(eToken.eOpen, index, "(");
            functionDecl.Children.Add(parameters);
            GMLToken block = new GMLToken(eToken.eBlock, index, "{");
            functionDecl.Children.Add(block);
            // Step past the '{'; an empty literal "{}" then meets eEnd at once and yields a body
            // with no assignments.
            index++;
            int argumentIndex = 0;
            // The loop stops on the first reported error, on end of input, or on '}', which also
            // lets a trailing comma before '}' pass.
            while (!HasErrors)
            {
                if (tokens[index].Token == eToken.eEOF)
                {
                    break;
                }
                if (tokens[index].Token == eToken.eEnd)
                {
                    break;
                }
                GMLToken assign = new GMLToken(eToken.eAssign, index, "=");
                block.Children.Add(assign);
                if (tokens[index].Token == eToken.eVariable)
                {
                    // The source token itself is reused and changed in place rather than copied.
                    GMLToken fieldName = tokens[index];
                    fieldName.Value.Kind = eKind.eNumber;
                    fieldName.Value.ValueI = -1.0;
                    fieldName.Id = -1;
                    assign.Children.Add(fieldName);
                    index++;
                }
                else
                {
                    ReportError("Expected id", tokens[index]);
                }
                if (tokens[index].Token == eToken.eLabel)
                {
                    index++;
                }
                else
                {
                    ReportError($"got '{tokens[index].Text}' expected ':'", tokens[index]);
                }
                GMLToken valueAssign = new GMLToken(eToken.eAssign, index, "=");
                assign.Children.Add(valueAssign);
                List<GMLToken> expression = new List<GMLToken>();
                index = ParseExpression(expression, tokens, index);
                if (HasErrors)
                {
                    // Because the loop condition tests HasErrors, this continue ends the loop, and
                    // the '}' check below then reports the position where parsing stopped.
                    continue;
                }
                eToken token = expression[0].Token;
                // Constants and function declarations can be evaluated inside the constructor, so
                // they are placed directly in the body.
                if (token == eToken.eConstant || token == eToken.eFunctionDecl)
                {
                    assign.Children.Add(expression[0]);
                }
                else if (token == eToken.eFunction && (expression[0].Text == "@@NewGMLArray@@" || expression[0].Text == "@@NewGMLObject@@"))
                {
                    List<GMLToken> list = new List<GMLToken>();
                    // The last child is skipped here and appended unchanged below; for a nested
                    // struct that child is its generated constructor variable. For a nested struct
                    // the first child, its function declaration, is kept because it is an
                    // eFunctionDecl.
                    for (int i = 0; i < expression[0].Children.Count - 1; i++)
                    {
                        GMLToken child = expression[0].Children[i];
                        eToken childToken = child.Token;
                        if (childToken == eToken.eConstant || childToken == eToken.eFunctionDecl)
                        {
                            list.Add(child);
                        }
                        else
                        {
                            argumentIndex = AddArgumentToken(index, item, argumentIndex, list, child);
                        }
                    }
                    list.Add(expression[0].Children[expression[0].Children.Count - 1]);
                    expression[0].Children = list;
                    assign.Children.Add(expression[0]);
                }
                else
                {
                    // Any other value is evaluated at the call site. Example: {a: 1, b: x} gives
                    // the body "a = 1; b = argument[0]" and call children functionDecl, x, then
                    // the struct variable.
                    argumentIndex = AddArgumentToken(index, item, argumentIndex, assign.Children, expression[0]);
                }
                if (tokens[index].Token == eToken.eSepArgument)
                {
                    index++;
                }
                else if (tokens[index].Token != eToken.eEnd)
                {
                    ReportError($"got '{tokens[index].Text}' expected ',' or '}}'", tokens[index]);
                }
            }
            // A missing '}' is reported without advancing, so the caller resumes at the offending
            // token.
            if (tokens[index].Token != eToken.eEnd)
            {
                ReportError($"got '{tokens[index].Text}' expected '}}'", tokens[index]);
            }
            else
            {
                index++;
            }
            // The struct's own name, copied and turned into a variable reference, always becomes
            // the call's last child, after any hoisted arguments.
            var structVariable = new GMLToken(structName)
            {
                Token = eToken.eVariable
            };
            item.Children.Add(structVariable);
            var parameterNames = new List<string>();
            // Nothing in this method adds to parameters, so the metadata records zero parameters
            // and an empty name list.
            foreach (var parameter in parameters.Children)
            {
                parameterNames.Add(parameter.Text);
            }
            functionDecl.Object = new FunctionMetadata(LocalVariableNames, DeclaredNames, true, parameters.Children.Count, parameterNames);
            // Restore the outer tables saved above; from here on, names resolve in the enclosing
            // scope again.
            LocalVariableNames = savedLocals;
            DeclaredNames = savedDeclared;
            return index;
        }

        /// <summary>
        /// Appends expression as the next argument of callToken, adds an "argument[argumentIndex]"
        /// read to target in its place, and returns the next free index. Example: with
        /// argumentIndex 2, the target gets argument[2] and 3 is returned.
        /// </summary>
        private static int AddArgumentToken(int position, GMLToken callToken, int argumentIndex, List<GMLToken> target, GMLToken expression)
        {
            callToken.Children.Add(expression);
            GMLToken token = new GMLToken(eToken.eVariable, position, "argument")
            {
                Value = new TokenValue {
                    ValueI = 0.0,
                    Kind = eKind.eNumber
                }
            };
            GMLToken item = new GMLToken(eToken.eConstant, position, argumentIndex.ToString());
            item.Value = new TokenValue {
                ValueI = argumentIndex,
                Kind = eKind.eNumber
            };
            token.Children.Add(item);
            target.Add(token);
            return ++argumentIndex;
        }

        /// <summary>
        /// Parses one operand starting at tokens[start], appends its tree to output and returns the
        /// index after it. An unknown token is reported and not consumed.
        /// </summary>
        private static int ParseOperand(List<GMLToken> output, List<GMLToken> tokens, int start)
        {
            int index = start;
            switch (tokens[index].Token)
            {
                case eToken.eNew:
                    index = ParseNewExpression(output, tokens, index);
                    break;

                case eToken.eConstant:
                {
                    var item = new GMLToken(tokens[index]);
                    output.Add(item);
                    index++;
                    // Only the scope constants self and other may be followed by an accessor, for
                    // example self[...]; other constants stand alone.
                    if ((item.Text == "self") || (item.Text == "other"))
                    {
                        index = ParseArrayAccess(tokens, index, item);
                    }
                    break;
                }
                case eToken.eVariable:
                {
                    var reference = new List<GMLToken>();
                    index = ParseVariableReference(reference, tokens, index);
                    switch (tokens[index].Token)
                    {
                        // A trailing ++ or -- wraps the whole variable reference, including any
                        // array indexes, in an ePost token carrying the operator kind.
                        case eToken.eInc:
                        case eToken.eDec:
                        {
                            GMLToken item = new GMLToken(eToken.ePost, tokens[index], (int) tokens[index].Token)
                            {
                                Children = reference
                            };
                            index++;
                            output.Add(item);
                            break;
                        }
                        default:
                            output.AddRange(reference);
                            break;
                    }
                    break;
                }
                case eToken.eFunction:
                {
                    index = ParseFunctionCall(output, tokens, index, true, null);
                    break;
                }
                case eToken.eOpen:
                {
                    // The parentheses are dropped and only the inner expression is emitted; a
                    // missing ')' is reported, but the index still moves one token on.
                    index = ParseExpression(output, tokens, index + 1);
                    if (tokens[index].Token != eToken.eClose)
                    {
                        ReportError(string.Format("got '{0}' expected ')'", tokens[index].Text), tokens[index]);
                    }
                    index++;
                    break;
                }
                case eToken.eArrayOpen:
                    index = ParseArrayLiteral(output, tokens, index);
                    break;

                case eToken.eFunctionDecl:
                    index = ParseFunctionDeclaration(output, tokens, index);
                    break;

                case eToken.eInc:
                case eToken.eDec:
                {
                    // Prefix ++/-- parses its target through ParsePostfix so that accessors such
                    // as ++a[i] attach to the operand before the prefix applies.
                    var preToken = new GMLToken(eToken.ePre, tokens[index], (int)tokens[index].Token);
                    index = ParsePostfix(preToken.Children, tokens, index + 1, true);
                    output.Add(preToken);
                    break;
                }
                case eToken.eBegin:
                    index = ParseStructLiteral(output, tokens, index);
                    break;

                case eToken.eNot:
                case eToken.eMinus:
                case eToken.ePlus:
                case eToken.eBitNegate:
                {
                    // Unary operators bind to a single postfix operand, so -a[i] negates the
                    // element and not the expression that follows it. The int passed is the
                    // operator kind.
                    GMLToken unaryToken = new GMLToken(eToken.eUnary, tokens[index], (int) tokens[index].Token);
                    index = ParsePostfix(unaryToken.Children, tokens, index + 1, true);
                    output.Add(unaryToken);
                    break;
                }
                default:
                    ReportError(string.Format("unexpected symbol \"{0}\" in expression", tokens[index].Text), tokens[index]);
                    break;
            }
            return index;
        }

        /// <summary>
        /// Rejects a string constant used as an index; callers invoke this only for accessors that
        /// are neither map nor struct accessors.
        /// </summary>
        private static void CheckStringIndex(GMLToken token)
        {
            if ((token.Token == eToken.eConstant) && (token.Value.Kind == eKind.eString))
            {
                ReportError("Only map datatype can be looked up using a string.  Have you forgotten a '?' accessor?", token);
            }
            return;
        }

        /// <summary>
        /// True only for self, other and all, the names that may never be used as a variable name
        /// even when they are code constants.
        /// </summary>
        private static bool IsReservedScope(string name)
        {
            bool flag = false;
            if ((name == "self") || (name == "other") || (name == "all"))
            {
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Turns tokens[start] into an eVariable token, records the resolved function index in its
        /// value, appends a copy to output, and parses any trailing accessors into that copy.
        /// </summary>
        private static int ParseVariableReference(List<GMLToken> output, List<GMLToken> tokens, int start)
        {
            int index = start;
            // This check is skipped once an error has been reported, so an earlier failure does
            // not raise this message again.
            if ((!hasErrors && ((tokens[index].Value.Kind == eKind.eNumber) && (tokens[index].Value.ValueI == -6.0))) && ((tokens[index].Id == argumentSpecialId) || ((tokens[index].Id >= ResourceIdStart) && (tokens[index].Id <= ResourceIdEnd))))
            {
                ReportError("cannot use an argument outside a script", tokens[index]);
                return index;
            }
            if ((tokens[index].Token != eToken.eFunction) && (tokens[index].Token != eToken.eVariable))
            {
                // Apart from functions and variables, only code constants that are not reserved
                // scope names may be reused as variable names.
                if ((tokens[index].Token != eToken.eConstant) || (!tokens[index].CodeConstant || IsReservedScope(tokens[index].Text)))
                {
                    ReportError(string.Format("cannot use constant for variable name, using \"{0}\"", tokens[index].Text), tokens[index]);
                    return index;
                }
            }
            // The input token is changed in place before it is copied, so a later pass over the
            // same token list sees it as a variable.
            tokens[index].Token = eToken.eVariable;
            string resolvedName = null;
            var functionIndex = ResolveFunctionName(tokens[index].Text, out resolvedName);
            // Inside a statement that is not in a script, a name that resolves to a function or
            // script (index >= 0) may not be used as a variable; elsewhere the index is only
            // recorded.
            if (((InStatement == true) && (ParentScriptName == null)) && (functionIndex >= 0))
            {
                ReportError(string.Format("cannot use function/script name for a variable, using \"{0}\"", tokens[index].Text), tokens[index]);
            }
            tokens[index].Token = eToken.eVariable;
            tokens[index].Value.Kind = eKind.eNumber;
            tokens[index].Value.ValueI = functionIndex;
            GMLToken item = new GMLToken(tokens[index]);
            output.Add(item);
            index++;
            index = ParseArrayAccess(tokens, index, item);

            return index;
        }

        /// <summary>
        /// Parses a chain of bracket accessors after a variable, such as a[i][j] or a[i, j],
        /// appending each index expression to target.Children; with no accessor, index is returned
        /// unchanged.
        /// </summary>
        private static int ParseArrayAccess(List<GMLToken> tokens, int index, GMLToken target)
        {
            var token = tokens[index].Token;
            if (index < tokens.Count)
            {
                switch (token)
                {
                    case eToken.eArrayOpen:
                    case eToken.eMapArrayOpen:
                    case eToken.eGridArrayOpen:
                    case eToken.eListArrayOpen:
                    case eToken.eUnsignedByteArrayOpen:
                    case eToken.eUnsignedWordArrayOpen:
                    case eToken.eUnsignedDwordArrayOpen:
                    case eToken.eByteArrayOpen:
                    case eToken.eWordArrayOpen:
                    case eToken.eDwordArrayOpen:
                    case eToken.eFloatArrayOpen:
                    case eToken.eDoubleArrayOpen:
                    case eToken.eBaseArrayOpen:
                    case eToken.eStructArrayOpen:
                        {
                            // The value and ArrayToken take the first accessor's kind; later
                            // accessors in a chain are recorded only on their index expressions.
                            target.Value.Kind = eKind.eNumber;
                            target.Value.ValueI = (int)tokens[index].Token;
                            target.ArrayToken = (int)token;
                            while (index < tokens.Count)
                            {
                                switch (token)
                                {
                                    case eToken.eArrayOpen:
                                    case eToken.eMapArrayOpen:
                                    case eToken.eGridArrayOpen:
                                    case eToken.eListArrayOpen:
                                    case eToken.eUnsignedByteArrayOpen:
                                    case eToken.eUnsignedWordArrayOpen:
                                    case eToken.eUnsignedDwordArrayOpen:
                                    case eToken.eByteArrayOpen:
                                    case eToken.eWordArrayOpen:
                                    case eToken.eDwordArrayOpen:
                                    case eToken.eFloatArrayOpen:
                                    case eToken.eDoubleArrayOpen:
                                    case eToken.eBaseArrayOpen:
                                    case eToken.eStructArrayOpen:
                                        {
                                            // Map and struct accessors may take string keys, so
                                            // only the other accessor kinds are checked for string
                                            // indexes.
                                            var isMap = (tokens[index].Token == eToken.eMapArrayOpen) || (tokens[index].Token == eToken.eStructArrayOpen);
                                            index++;
                                            index = ParseExpression(target.Children, tokens, index);
                                            // The index expression just parsed is the last child,
                                            // so it is tagged with the accessor kind for later
                                            // stages.
                                            var indexToken = target.Children[target.Children.Count - 1];
                                            indexToken.Object = token;
                                            indexToken.ArrayToken = (int)token;
                                            if (!isMap && !HasErrors)
                                            {
                                                CheckStringIndex(indexToken);
                                            }
                                            // A comma gives a second index, as in a[i, j], which
                                            // is parsed into the same children list.
                                            if (tokens[index].Token == eToken.eSepArgument)
                                            {
                                                index++;
                                                index = ParseExpression(target.Children, tokens, index);
                                                if (!isMap && !HasErrors)
                                                {
                                                    CheckStringIndex(target.Children[target.Children.Count - 1]);
                                                }
                                                // For the base accessor both indexes get ArrayToken
                                                // 1026 and the first index's earlier tag is
                                                // overwritten; otherwise only the new second index
                                                // is tagged.
                                                if (token == eToken.eBaseArrayOpen)
                                                {
                                                    target.Children[target.Children.Count - 1].ArrayToken = 1026;
                                                    target.Children[target.Children.Count - 2].ArrayToken = 1026;
                                                }
                                                else
                                                {
                                                    target.Children[target.Children.Count - 1].ArrayToken = (int)token;
                                                }
                                            }
                                            if (tokens[index].Token != eToken.eArrayClose)
                                            {
                                                ReportError(string.Format("got '{0}' expected ',' or ']'", tokens[index].Text), tokens[index]);
                                            }
                                            // At end of input both the ',' or ']' error and this
                                            // ']' error are reported, and the index still
                                            // advances.
                                            if (tokens[index].Token == eToken.eEOF)
                                            {
                                                ReportError(string.Format("got '{0}' expected ']'", tokens[index].Text), tokens[index]);
                                            }
                                            index++;
                                            if (index < tokens.Count)
                                            {
                                                // Reload the current token so that the inner switch
                                                // either continues with a chained accessor or
                                                // returns at the first other token.
                                                token = tokens[index].Token;
                                            }
                                            continue;
                                        }
                                    default:
                                        return index;
                                }
                            }
                            break;
                        }
                }
            }
            return index;
        }

        /// <summary>
        /// Replaces a unary operator applied to a single constant with the resulting constant,
        /// reading the operator kind from token.Id; non-numeric constants such as strings are left
        /// unfolded.
        /// </summary>
        private static void FoldUnaryConstant(ref GMLToken token)
        {
            if ((token.Children.Count == 1) && (token.Children[0].Token == eToken.eConstant))
            {
                var folded = new TokenValue(token.Children[0].Value);
                var canFold = true;
                switch ((eToken)token.Id)
                {
                    case eToken.ePlus:
                        break;

                    case eToken.eMinus:
                        switch (folded.Kind)
                        {
                            case eKind.eInt64:
                                folded.ValueL = -folded.ValueL;
                                break;

                            case eKind.eNumber:
                                // Example: -(3.5) gives ValueI -3.5; an int64 constant is negated
                                // in ValueL instead.
                                folded.ValueI = -folded.ValueI;
                                break;

                            default:
                                canFold = false;
                                break;
                        }
                        break;

                    case eToken.eBitNegate:
                        switch (folded.Kind)
                        {
                            case eKind.eInt64:
                                folded.ValueL = ~folded.ValueL;
                                break;

                            case eKind.eNumber:
                                // The double is truncated to long before the bitwise complement.
                                // Example: ~5.7 becomes ~5, which is -6.
                                folded.ValueI = ~((long) folded.ValueI);
                                break;

                            default:
                                canFold = false;
                                break;
                        }
                        break;

                    case eToken.eNot:
                        switch (folded.Kind)
                        {
                            case eKind.eInt64:
                                folded.ValueL = (folded.ValueL > 0.5) ? 0 : 1;
                                break;

                            case eKind.eNumber:
                                // Values above 0.5 count as true and give 0; anything else gives
                                // 1. Example: !0.3 is 1, !0.7 is 0 and !-1 is 1.
                                folded.ValueI = (folded.ValueI > 0.5) ? 0 : 1;
                                break;

                            default:
                                canFold = false;
                                break;
                        }
                        break;
                    default:
                        ReportError("Unknown unary operator", token);
                        canFold = false;
                        break;
                }
                // On success the token itself becomes the constant and loses its operand child, so
                // callers keep the same object in their tree.
                if (canFold)
                {
                    token.Value = folded;
                    token.Token = eToken.eConstant;
                    token.Children.Clear();
                }
            }
            return;
        }
    }
}
