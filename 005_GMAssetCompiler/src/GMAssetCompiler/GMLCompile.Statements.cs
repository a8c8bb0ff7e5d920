/*
 * Parses one statement at a time into tree nodes, starting from the resolved token list and an
 * index. AtEnd, TokenAt and Expect let every parser run on past the end of the list or past a
 * missing token: the error is recorded and parsing goes on. Nested statements all go through
 * ParseSubStatement, so a branch or body is always exactly one node. These parsers share static
 * state. ParseFunctionDeclaration swaps LocalVariableNames and pushes functionStack around a body,
 * and ParseStatic reads them. ParseReturn bumps JumpStatementCount, which ParseTry compares before
 * and after each part. ParseEnum fills BitmaskOptions for CollapseEnums to use later.
 */
using System.Collections.Generic;
using App.CopyGroups;
using CurveHandles;

namespace GMAssetCompiler
{
    /// <summary>
    /// The statement parsers ParseStatement dispatches to. Each takes the resolved token list and
    /// the index of the statement's first token, adds one node to code_output and returns the
    /// index after the statement. The node shapes are the ones GML2VM compiles:
    /// if [cond, then, else?], while [cond, body], do [body, cond], for [init, cond, step, body],
    /// repeat/with [expr, body], switch [expr, case/default/statements...], try [body, catch,
    /// finally (a missing part is an empty statement)], function [name, args, (inherit call), (defaults), body].
    /// </summary>
    internal sealed partial class GMLCompile
    {
        /// <summary>Functions being parsed, innermost on top (for static declarations).</summary>
        private static Stack<FunctionMetadata> functionStack = new Stack<FunctionMetadata>();

        private static bool AtEnd(List<GMLToken> tokens, int index)
        {
            // The list counts as ended either past its last item or on an eEOF token, so callers
            // never index beyond it.
            return index >= tokens.Count || tokens[index].Token == eToken.eEOF;
        }

        private static GMLToken TokenAt(List<GMLToken> tokens, int index)
        {
            // Clamps an index past the end to the last token, so an error found at the end still
            // has a token to point at.
            return tokens[index < tokens.Count ? index : tokens.Count - 1];
        }

        /// <summary>Steps over the expected token, or reports it missing and stays.</summary>
        private static int Expect(List<GMLToken> tokens, int index, eToken expected, string symbol)
        {
            // Matches only the expected kind, never text, and never at the end.
            if (!AtEnd(tokens, index) && tokens[index].Token == expected)
                return index + 1;
            // On a mismatch the index is left where it is, so the caller goes on as if the symbol
            // were there. For example, "for i = 0;" without "(" reports "symbol ( expected" and
            // then parses "i = 0" as the init.
            ReportError(string.Format("symbol {0} expected", symbol), TokenAt(tokens, index));
            return index;
        }

        /// <summary>An empty statement, where a for or try part is left out.</summary>
        private static GMLToken EmptyBlock(GMLToken at)
        {
            return new GMLToken(eToken.eBlock, at, 0);
        }

        /// <summary>Parses one statement into a fresh list and returns it (an empty block if none).</summary>
        private static int ParseSubStatement(List<GMLToken> tokens, int index, GMLToken owner, out GMLToken statement)
        {
            List<GMLToken> list = new List<GMLToken>();
            // At the end of input no statement is attempted; the empty block stands in so the
            // parent node keeps its expected child count.
            if (AtEnd(tokens, index))
            {
                ReportError("unexpected end of file encountered", TokenAt(tokens, index));
                statement = EmptyBlock(owner);
                return index;
            }
            index = ParseStatement(list, tokens, index);
            // One node is returned as it is. If ParseStatement produced none or several, they are
            // wrapped in an empty block positioned at the owner, so the caller always gets exactly
            // one child.
            if (list.Count == 1)
            {
                statement = list[0];
            }
            else
            {
                statement = EmptyBlock(owner);
                statement.Children.AddRange(list);
            }
            return index;
        }

        private static int ParseBlock(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            // The eBegin node takes the position of the "{" token it starts at; callers only enter
            // here on that token.
            GMLToken block = new GMLToken(eToken.eBegin, token_input[index], 0);
            int off = index + 1;
            // Stops at "}", at the end of input, or once HasErrors is set, so one error ends the
            // block early rather than cascading.
            while (!AtEnd(token_input, off) && token_input[off].Token != eToken.eEnd && !HasErrors)
                off = ParseStatement(block.Children, token_input, off);
            // Records the position of the closing token (or of the clamped last token when "}" is
            // missing) in the block's value.
            block.Value.ValueI = TokenAt(token_input, off).Index;
            // A missing "}" is reported without moving, and the block is still added with what was
            // parsed.
            off = Expect(token_input, off, eToken.eEnd, "}");
            code_output.Add(block);
            return off;
        }

        private static int ParseIf(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eIf, token_input[index], 0);
            int off = ParseExpression(node.Children, token_input, index + 1);
            // The "then" keyword is optional and skipped if present.
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eThen)
                off++;
            off = ParseSubStatement(token_input, off, node, out GMLToken then);
            node.Children.Add(then);
            // The else is checked right after the inner statement. In "if a if b x else y", the
            // inner if takes the else, so it binds to the nearest if.
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eElse)
            {
                off = ParseSubStatement(token_input, off + 1, node, out GMLToken otherwise);
                node.Children.Add(otherwise);
            }
            code_output.Add(node);
            return off;
        }

        private static int ParseWhile(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eWhile, token_input[index], 0);
            int off = ParseExpression(node.Children, token_input, index + 1);
            // An optional "do" after the condition is skipped, as for repeat and with.
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eDo)
                off++;
            off = ParseSubStatement(token_input, off, node, out GMLToken body);
            node.Children.Add(body);
            code_output.Add(node);
            return off;
        }

        private static int ParseDo(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eDo, token_input[index], 0);
            // The body comes first and the condition second, matching the do [body, cond] shape;
            // "until" is required between them.
            int off = ParseSubStatement(token_input, index + 1, node, out GMLToken body);
            node.Children.Add(body);
            off = Expect(token_input, off, eToken.eUntil, "until");
            off = ParseExpression(node.Children, token_input, off);
            code_output.Add(node);
            return off;
        }

        private static int ParseFor(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eFor, token_input[index], 0);
            int off = Expect(token_input, index + 1, eToken.eOpen, "(");
            // init
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eSepStatement)
            {
                node.Children.Add(EmptyBlock(node));
                off++;
            }
            else
            {
                off = ParseSubStatement(token_input, off, node, out GMLToken init);
                node.Children.Add(init);
            }
            // condition (a missing one is true)
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eSepStatement)
            {
                node.Children.Add(new GMLToken(eToken.eConstant, token_input[off], 0, new TokenValue(1.0)));
            }
            else
            {
                off = ParseExpression(node.Children, token_input, off);
            }
            off = Expect(token_input, off, eToken.eSepStatement, ";");
            // step
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eClose)
            {
                node.Children.Add(EmptyBlock(node));
            }
            else
            {
                List<GMLToken> step = new List<GMLToken>();
                // The step is parsed as an assignment, not a full statement, so it takes no
                // trailing ";". If it yields anything but one node, an empty block keeps the
                // four-child shape.
                off = ParseAssignment(step, token_input, off);
                node.Children.Add(step.Count == 1 ? step[0] : EmptyBlock(node));
            }
            off = Expect(token_input, off, eToken.eClose, ")");
            off = ParseSubStatement(token_input, off, node, out GMLToken body);
            node.Children.Add(body);
            code_output.Add(node);
            return off;
        }

        private static int ParseRepeat(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            return ParseExpressionAndBody(eToken.eRepeat, code_output, token_input, index);
        }

        private static int ParseWith(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            return ParseExpressionAndBody(eToken.eWith, code_output, token_input, index);
        }

        private static int ParseExpressionAndBody(eToken kind, List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            // repeat and with share the [expr, body] shape and differ only in the node kind passed
            // in.
            GMLToken node = new GMLToken(kind, token_input[index], 0);
            int off = ParseExpression(node.Children, token_input, index + 1);
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eDo)
                off++;
            off = ParseSubStatement(token_input, off, node, out GMLToken body);
            node.Children.Add(body);
            code_output.Add(node);
            return off;
        }

        private static int ParseReturn(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eReturn, token_input[index], 0);
            int off = index + 1;
            // An expression is read only if the next token is not ";", "}" or the end, so
            // "return;" and "return }" give a node with no children.
            if (!AtEnd(token_input, off) && token_input[off].Token != eToken.eSepStatement && token_input[off].Token != eToken.eEnd)
                off = ParseExpression(node.Children, token_input, off);
            // Counted so that ParseTry can tell whether a try, catch or finally part contains a
            // jump, by comparing the count before and after that part.
            JumpStatementCount++;
            code_output.Add(node);
            return off;
        }

        private static int ParseThrow(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eThrow, token_input[index], 0);
            // The thrown value is required: whatever follows "throw" is parsed as an expression.
            int off = ParseExpression(node.Children, token_input, index + 1);
            code_output.Add(node);
            return off;
        }

        private static int ParseDelete(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eDelete, token_input[index], 0);
            // The operand is a full expression; what it may be is left to later passes.
            int off = ParseExpression(node.Children, token_input, index + 1);
            code_output.Add(node);
            return off;
        }

        /// <summary>switch expr { ... }: the cases, defaults and statements follow the value flat.</summary>
        private static int ParseSwitch(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eSwitch, token_input[index], 0);
            // Cases, defaults and plain statements are all parsed by ParseStatement into the
            // switch node's own children. A case is therefore a marker followed by sibling
            // statements, not a container.
            int off = ParseExpression(node.Children, token_input, index + 1);
            off = Expect(token_input, off, eToken.eBegin, "{");
            // The same loop stop conditions as a block: "}", the end, or HasErrors.
            while (!AtEnd(token_input, off) && token_input[off].Token != eToken.eEnd && !HasErrors)
                off = ParseStatement(node.Children, token_input, off);
            off = Expect(token_input, off, eToken.eEnd, "}");
            code_output.Add(node);
            return off;
        }

        private static int ParseCase(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eCase, token_input[index], 0);
            // The case holds only its value; the ":" after it is required, and a missing one is
            // reported without moving.
            int off = ParseExpression(node.Children, token_input, index + 1);
            off = Expect(token_input, off, eToken.eLabel, ":");
            code_output.Add(node);
            return off;
        }

        private static int ParseDefault(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eDefault, token_input[index], 0);
            int off = Expect(token_input, index + 1, eToken.eLabel, ":");
            code_output.Add(node);
            return off;
        }

        /// <summary>globalvar a, b; the names become globals (nothing is emitted for it).</summary>
        private static int ParseGlobalVar(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eGlobalVar, token_input[index], 0);
            int off = index + 1;
            // Each name becomes an eConstant node carrying the variable's Id. The loop stops at
            // the first name not followed by a comma. So "globalvar a, b;" gives two children and
            // leaves the ";" unconsumed, while "globalvar a b" stops after a.
            while (!AtEnd(token_input, off) && token_input[off].Token == eToken.eVariable)
            {
                node.Children.Add(new GMLToken(eToken.eConstant, token_input[off], token_input[off].Id));
                off++;
                if (AtEnd(token_input, off) || token_input[off].Token != eToken.eSepArgument)
                    break;
                off++;
            }
            code_output.Add(node);
            return off;
        }

        /// <summary>try stmt [catch (name) stmt] [finally stmt]; a missing part is an empty statement (';').</summary>
        private static int ParseTry(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            GMLToken node = new GMLToken(eToken.eTry, token_input[index], 0);
            // The options on the node say which parts there are and which of them jump out
            // (break, continue, exit, return), for the back ends to lay the handlers out.
            App.Compiler.Options.CompileOptions options = new App.Compiler.Options.CompileOptions();
            // The options object is attached before any part is parsed and filled in as each part
            // is read. Its flags describe the parts: Flag1 means the body jumps, Flag6 means the
            // body has a return or exit, Flag5 means there is a catch, Flag2 means the catch
            // jumps, Flag4 means there is a finally, and Flag3 means the finally jumps.
            node.Object = options;
            // A snapshot of the jump counter; any return parsed inside the body raises
            // JumpStatementCount above it.
            int jumps = JumpStatementCount;
            int off = ParseSubStatement(token_input, index + 1, node, out GMLToken body);
            options.Flag1 = JumpStatementCount > jumps;
            // Set when ContainsToken finds an eReturn or eExit in the body tree.
            options.Flag6 = ContainsToken(body, eToken.eReturn) || ContainsToken(body, eToken.eExit);
            node.Children.Add(body);
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eCatch)
            {
                GMLToken catchNode = new GMLToken(eToken.eCatch, token_input[off], 0);
                off = Expect(token_input, off + 1, eToken.eOpen, "(");
                if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eVariable)
                {
                    // The catch variable is recorded in LocalVariableNames, which inside a
                    // function body is that function's own table, so it is local to the enclosing
                    // function or script.
                    LocalVariableNames[token_input[off].Text] = token_input[off].Text;
                    catchNode.Children.Add(new GMLToken(token_input[off]));
                    off++;
                }
                else
                {
                    // Without a name the catch node has no variable child; its handler is still
                    // parsed and added.
                    ReportError("catch needs a variable name", TokenAt(token_input, off));
                }
                off = Expect(token_input, off, eToken.eClose, ")");
                jumps = JumpStatementCount;
                off = ParseSubStatement(token_input, off, catchNode, out GMLToken handler);
                options.Flag2 = JumpStatementCount > jumps;
                options.Flag5 = true;
                catchNode.Children.Add(handler);
                node.Children.Add(catchNode);
            }
            else
            {
                // A missing catch is an eSepStatement placeholder, so the finally always sits at
                // child index 2 and a try node always has three children.
                node.Children.Add(new GMLToken(eToken.eSepStatement, node, 0));
            }
            if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eFinally)
            {
                GMLToken finallyNode = new GMLToken(eToken.eFinally, token_input[off], 0);
                // Raised only while the finally part is parsed, so code inside it can see that it
                // is within a finally; lowered again before any further parsing.
                FinallyDepth++;
                jumps = JumpStatementCount;
                off = ParseSubStatement(token_input, off + 1, finallyNode, out GMLToken final);
                options.Flag3 = JumpStatementCount > jumps;
                options.Flag4 = true;
                FinallyDepth--;
                finallyNode.Children.Add(final);
                node.Children.Add(finallyNode);
            }
            else
            {
                node.Children.Add(new GMLToken(eToken.eSepStatement, node, 0));
            }
            code_output.Add(node);
            return off;
        }

        /// <summary>
        /// static a = expr, b; built like a var declaration. The names are the statics of the
        /// function being parsed (DeclaredNames at the top level of a script).
        /// </summary>
        private static int ParseStatic(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            List<GMLToken> declaration = new List<GMLToken>();
            // The declaration is parsed exactly like a var; its first node is the result and is
            // only retagged as eStatic.
            int off = ParseVarDeclaration(declaration, token_input, index);
            GMLToken node = declaration[0];
            node.Token = eToken.eStatic;
            // Inside a function the names go to the innermost function's StaticVars, which
            // ParseFunctionDeclaration pushed; outside any function they go to DeclaredNames.
            Dictionary<string, string> statics = functionStack.Count > 0 ? functionStack.Peek().StaticVars : DeclaredNames;
            foreach (GMLToken name in node.Children)
            {
                // ParseVarDeclaration recorded the name as a local; a static is not one.
                LocalVariableNames.Remove(name.Text);
                if (statics != null)
                    statics[name.Text] = name.Text;
            }
            code_output.Add(node);
            return off;
        }

        private static int ParseFunction(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            // The statement form and the expression form share one parser.
            return ParseFunctionDeclaration(code_output, token_input, index);
        }

        /// <summary>
        /// function [name] (args) [: Parent(args)] [constructor] { body }. The arguments and the
        /// var declarations of the body are the function's own (FunctionMetadata on the node);
        /// the node is also listed in pendingTokens for the script's sub-functions.
        /// </summary>
        private static int ParseFunctionDeclaration(List<GMLToken> output, List<GMLToken> tokens, int start)
        {
            GMLToken node = new GMLToken(eToken.eFunctionDecl, tokens[start], 0);
            int off = start + 1;
            GMLToken name;
            // Any token other than "(" after the keyword is taken as the name. An anonymous
            // function gets the name "undefined" at the keyword's position.
            if (!AtEnd(tokens, off) && tokens[off].Token != eToken.eOpen)
            {
                name = new GMLToken(tokens[off]);
                name.Token = eToken.eVariable;
                off++;
            }
            else
            {
                name = new GMLToken(eToken.eVariable, tokens[start], 0);
                name.Text = "undefined";
            }
            node.Children.Add(name);

            GMLToken args = new GMLToken(eToken.eBlock, TokenAt(tokens, off), 0);
            List<string> argNames = new List<string>();
            off = Expect(tokens, off, eToken.eOpen, "(");
            while (!AtEnd(tokens, off) && tokens[off].Token != eToken.eClose && !HasErrors)
            {
                // ResolveTokens may already have turned a name into a constant or a function call,
                // such as an argument named pi. Such tokens are accepted here and retagged as
                // variables.
                if (tokens[off].Token == eToken.eVariable || tokens[off].Token == eToken.eConstant || tokens[off].Token == eToken.eFunction)
                {
                    GMLToken arg = new GMLToken(tokens[off]);
                    arg.Token = eToken.eVariable;
                    args.Children.Add(arg);
                    argNames.Add(arg.Text);
                    off++;
                }
                else
                {
                    // Any other token is reported and skipped one at a time, so the loop always
                    // advances.
                    ReportError("argument name expected", tokens[off]);
                    off++;
                }
                if (!AtEnd(tokens, off) && tokens[off].Token == eToken.eAssign)
                {
                    // A default value is reported, then parsed into a list that is thrown away,
                    // only to step past it so the argument list can go on.
                    ReportError("default argument values are not supported", tokens[off]);
                    List<GMLToken> ignored = new List<GMLToken>();
                    off = ParseExpression(ignored, tokens, off + 1);
                }
                // The comma is optional here, so "(a b)" is read as two arguments.
                if (!AtEnd(tokens, off) && tokens[off].Token == eToken.eSepArgument)
                    off++;
            }
            off = Expect(tokens, off, eToken.eClose, ")");
            node.Children.Add(args);

            // Each function gets fresh local and static tables and its argument count and names.
            // These tables are what the body's declarations fill.
            FunctionMetadata metadata = new FunctionMetadata(new Dictionary<string, string>(), new Dictionary<string, string>(), false, argNames.Count, argNames);
            node.Object = metadata;

            // Inheritance: ": Parent(args)" is a call to the parent constructor, as a label node.
            if (!AtEnd(tokens, off) && tokens[off].Token == eToken.eLabel)
            {
                List<GMLToken> call = new List<GMLToken>();
                // After ":" the parent call is parsed as an ordinary call. Its arguments become
                // the label node's first children, followed by a copy of the call node itself as
                // the last child.
                off = ParseFunctionCall(call, tokens, off + 1, false, null);
                if (call.Count > 0)
                {
                    GMLToken inherit = new GMLToken(eToken.eLabel, call[0], call[0].Id);
                    inherit.Children.AddRange(call[0].Children);
                    inherit.Children.Add(new GMLToken(call[0]));
                    node.Children.Add(inherit);
                }
            }
            // "constructor" is matched by text, not token kind. The metadata is rebuilt with the
            // same local and static tables and the constructor flag set, before the body is
            // parsed.
            bool constructor = !AtEnd(tokens, off) && tokens[off].Text == "constructor";
            if (constructor)
            {
                off++;
                metadata = new FunctionMetadata(metadata.LocalVars, metadata.StaticVars, true, argNames.Count, argNames);
                node.Object = metadata;
            }

            // While the body is parsed, var declarations record into this function's LocalVars,
            // and the push lets ParseStatic find this function's statics. Both are undone right
            // after, so the enclosing scope is unchanged.
            Dictionary<string, string> savedLocals = LocalVariableNames;
            LocalVariableNames = metadata.LocalVars;
            functionStack.Push(metadata);
            List<GMLToken> body = new List<GMLToken>();
            if (!AtEnd(tokens, off) && tokens[off].Token == eToken.eBegin)
                off = ParseBlock(body, tokens, off);
            else
                ReportError("symbol { expected", TokenAt(tokens, off));
            functionStack.Pop();
            LocalVariableNames = savedLocals;
            GMLToken bodyBlock = EmptyBlock(node);
            // ParseBlock yields one eBegin node; its children are moved into an eBlock, so the
            // body is not wrapped twice. Without a "{" the body stays empty.
            if (body.Count == 1)
                bodyBlock.Children.AddRange(body[0].Children);
            node.Children.Add(bodyBlock);

            // The node is listed in pendingTokens only when a list exists; it is added to the
            // output either way.
            if (pendingTokens != null)
                pendingTokens.Add(node);
            output.Add(node);
            return off;
        }

        /// <summary>new Name(args): a call node under an eNew node.</summary>
        private static int ParseNewExpression(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            GMLToken node = new GMLToken(eToken.eNew, tokens[index], 0);
            int off = index + 1;
            // Only a token already resolved as a function call is accepted after new. Otherwise
            // the error is reported and an eNew node with no children is still added.
            if (!AtEnd(tokens, off) && tokens[off].Token == eToken.eFunction)
            {
                off = ParseFunctionCall(node.Children, tokens, off, false, null);
            }
            else
            {
                ReportError("constructor call expected after new", TokenAt(tokens, off));
            }
            output.Add(node);
            return off;
        }

        /// <summary>
        /// enum Name { A, B = 5, C }: records the members (A 0, B 5, C 6) in BitmaskOptions; the
        /// statement itself emits nothing.
        /// </summary>
        private static int ParseEnum(List<GMLToken> code_output, List<GMLToken> token_input, int index)
        {
            int off = index + 1;
            if (AtEnd(token_input, off))
            {
                ReportError("enum name expected", TokenAt(token_input, off));
                return off;
            }
            // The token's text is taken as the enum name whatever its kind.
            string enumName = token_input[off].Text;
            off++;
            Dictionary<string, long?> members = new Dictionary<string, long?>();
            // A second enum with the same name is reported, and then its members replace the
            // earlier ones.
            if (BitmaskOptions.ContainsKey(enumName))
                ReportError(string.Format("enum {0} is already defined", enumName), token_input[off - 1]);
            BitmaskOptions[enumName] = members;
            off = Expect(token_input, off, eToken.eBegin, "{");
            // Values count up from 0. An explicit value resets the counter, and each member then
            // takes the counter and advances it.
            long next = 0;
            while (!AtEnd(token_input, off) && token_input[off].Token != eToken.eEnd && !HasErrors)
            {
                string member = token_input[off].Text;
                GMLToken memberToken = token_input[off];
                off++;
                if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eAssign)
                {
                    List<GMLToken> value = new List<GMLToken>();
                    off = ParseExpression(value, token_input, off + 1);
                    GMLToken folded = value.Count == 1 ? value[0] : null;
                    // A leading sign arrives as a unary node and is folded first. So "B = -2"
                    // gives -2, and the next member gets -1.
                    if (folded != null && folded.Token == eToken.eUnary)
                        FoldUnaryConstant(ref folded);
                    // A number value is truncated toward zero: "B = 2.7" stores 2, and the next
                    // member gets 3.
                    if (folded != null && folded.Token == eToken.eConstant && folded.Value.Kind == eKind.eNumber)
                        next = (long)folded.Value.ValueI;
                    else if (folded != null && folded.Token == eToken.eConstant && folded.Value.Kind == eKind.eInt64)
                        next = folded.Value.ValueL;
                    else
                        ReportError(string.Format("enum {0}.{1} needs a constant value", enumName, member), memberToken);
                }
                // A repeated member is reported; the later value overwrites the earlier one.
                if (members.ContainsKey(member))
                    ReportError(string.Format("enum {0} has {1} twice", enumName, member), memberToken);
                members[member] = next;
                next++;
                if (!AtEnd(token_input, off) && token_input[off].Token == eToken.eSepArgument)
                    off++;
            }
            // Nothing is added to code_output. The members matter only through BitmaskOptions,
            // where CollapseEnums turns Name.Member references into constants once every script
            // has been parsed.
            off = Expect(token_input, off, eToken.eEnd, "}");
            return off;
        }
    }
}
