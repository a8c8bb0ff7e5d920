/*
 * Parses GML expressions from a flat token list into trees of GMLToken nodes by recursive descent.
 * Every Parse method takes an output list, the token list and a start index, appends the nodes it
 * builds to output, and returns the index of the first token it did not consume. ParseExpression
 * descends through conditional, optional null-coalescing (only when the "nullish" feature is on),
 * ||, &&, xor, comparison, bitwise, shift, additive and multiplicative levels down to ParsePostfix
 * and ParseOperand. ParseFunctionCall and ParseAssignment handle calls and statement-level
 * assignments. Parsing shares the static HasErrors flag, which ends loops once ReportError has
 * fired, and the InStatement flag, which is saved and restored around nested parses.
 */
using System.Collections.Generic;
using System.Linq;
using App.CopyGroups;
using Lookup;
using MemberDefinitions;

namespace GMAssetCompiler
{
    sealed partial class GMLCompile
    {
        /// <summary>
        /// Parses a call that starts at a function-name token and returns the index after
        /// everything it consumed. Arguments become the call node's Children, and the callee is
        /// appended as the last child. After the argument list it keeps wrapping the result in dot,
        /// array-index and further "(" call nodes. allowDot set to false stops dot chaining. parent
        /// is the dot node handed in by ParsePostfix; it is moved inside the first array reference
        /// that follows the call.
        /// </summary>
        private static int ParseFunctionCall(List<GMLToken> output, List<GMLToken> tokens, int index, bool allowDot = true, GMLToken parent = null)
        {
            // result is the running cursor. list holds the node built so far, and each suffix
            // replaces it with a single wrapper node.
            int result = index;
            List<GMLToken> list = new List<GMLToken>();
            // The error is only reported and the token is used anyway, so later loops depend on
            // HasErrors to stop.
            if (result < tokens.Count && tokens[result].Token != eToken.eFunction)
            {
                ReportError("Function name expected", tokens[result]);
            }
            // Arguments are added to this new node's Children, not to the token in the input list.
            GMLToken function = new GMLToken(tokens[result]);
            // start records where the current call began. Comparing it with index later tells
            // whether the callee is the function name (first pass) or an expression called through
            // a chained "(".
            int start = result;
            string text = function.Text;
            // gml_pragma takes its own path: it is recorded, its arguments are parsed, and the
            // method returns early with no suffix handling and without adding anything to output.
            if (!(text == "gml_pragma"))
            {
                // Calling self or other is reported, but the token is still kept so that parsing
                // can go on.
                if (text == "self" || text == "other")
                {
                    ReportError(string.Format("unable to call {0}", function.Text), function);
                }
                list.Add(function);
                result++;
            }
            else
            {
                // The node is recorded before its arguments are filled in. Because it is the same
                // object, the recorded entry later holds all of its children.
                PragmaTokens.Add(function);
                result++;
                // The cursor steps past this token even when it is not the expected '(' and the
                // error fires.
                if (result < tokens.Count && tokens[result].Token != eToken.eOpen)
                {
                    ReportError(string.Format("got '{0}' expected ')'", tokens[result].Text), tokens[result]);
                }
                result++;
                while (result < tokens.Count)
                {
                    if (HasErrors || tokens[result].Token == eToken.eEOF)
                    {
                        break;
                    }
                    if (tokens[result].Token == eToken.eClose)
                    {
                        break;
                    }
                    // ParseExpression returns the index just after the argument, which should be
                    // ',' or ')'.
                    result = ParseExpression(function.Children, tokens, result);
                    if (result < tokens.Count && tokens[result].Token == eToken.eSepArgument)
                    {
                        result++;
                    }
                    else if (result < tokens.Count && tokens[result].Token != eToken.eClose)
                    {
                        ReportError(string.Format("got '{0}' expected ',' or ')'", tokens[result].Text), tokens[result]);
                    }
                }
                // A missing ')' is reported and the cursor is left in place. Otherwise the ')' is
                // consumed.
                if (result < tokens.Count && tokens[result].Token != eToken.eClose)
                {
                    ReportError(string.Format("got '{0}' expected ')'", tokens[result].Text), tokens[result]);
                }
                else
                {
                    result++;
                }
                GMLToken pragmaName = new GMLToken(function);
                pragmaName.Token = eToken.eVariable;
                function.Children.Add(pragmaName);
                return result;
            }
            // Each pass parses one argument list and then the suffixes after it. The loop repeats
            // only when another '(' follows directly, so f(1)(2) takes a second pass for "(2)".
            while (true)
            {
                if (result < tokens.Count && tokens[result].Token != eToken.eOpen)
                {
                    ReportError(string.Format("got '{0}' expected ')'", tokens[result].Text), tokens[result]);
                }
                result++;
                // InStatement is false while the arguments are parsed and is put back afterwards.
                // Nested expressions therefore see the flag off even when the call itself is a
                // statement.
                bool inStatement = InStatement;
                InStatement = false;
                while (result < tokens.Count)
                {
                    if (HasErrors || tokens[result].Token == eToken.eEOF)
                    {
                        break;
                    }
                    if (tokens[result].Token == eToken.eClose)
                    {
                        break;
                    }
                    // With "nullish" on, an empty argument slot (a ',' where an expression would
                    // start) gets a placeholder "undefined" variable token with a fixed Id and
                    // Value. The ',' is then consumed by the check below, so f(,1) yields argument
                    // children [undefined, 1].
                    if (result < tokens.Count && Program.IsFeatureEnabled("nullish") && tokens[result].Token == eToken.eSepArgument)
                    {
                        GMLToken undefinedArg = new GMLToken(eToken.eVariable, tokens[result].Index, "undefined");
                        undefinedArg.Id = 2419;
                        undefinedArg.Value = new TokenValue(-6L);
                        function.Children.Add(undefinedArg);
                    }
                    else
                    {
                        result = ParseExpression(function.Children, tokens, result);
                    }
                    if (result < tokens.Count && tokens[result].Token == eToken.eSepArgument)
                    {
                        result++;
                    }
                    else if (result < tokens.Count && tokens[result].Token != eToken.eClose)
                    {
                        ReportError(string.Format("got '{0}' expected ',' or ')'", tokens[result].Text), tokens[result]);
                    }
                }
                // The outer InStatement value is restored before the closing ')' is checked.
                InStatement = inStatement;
                if (result < tokens.Count && tokens[result].Token != eToken.eClose)
                {
                    ReportError(string.Format("got '{0}' expected ')'", tokens[result].Text), tokens[result]);
                }
                else
                {
                    result++;
                }
                // Arity is checked only for built-ins whose NumArgs8 is zero or more; a negative
                // count turns the check off. The callee has not been appended yet, so
                // Children.Count here counts arguments only. A built-in with NumArgs8 of 2 called
                // as f(1) is reported.
                if (BuiltinFunctions.TryGetValue(function.Text, out var value) && value.NumArgs8 >= 0 && function.Children.Count != value.NumArgs8)
                {
                    ReportError(string.Format("wrong number of arguments for function {0}", function.Text), tokens[result]);
                }
                // On the first pass list[0] is the name token. It is turned into a variable with
                // no children, so the call's last child is just the name. On later passes list[0]
                // is the previous chain node and keeps its kind and subtree.
                GMLToken callee = new GMLToken(list[0]);
                if (start == index)
                {
                    callee.Token = eToken.eVariable;
                    callee.Children.Clear();
                }
                function.Children.Add(callee);
                // From here list holds only the finished call, and every suffix below wraps
                // whatever list holds into a new node.
                list = new List<GMLToken>();
                list.Add(function);
                // Suffix chaining is skipped once an error has been reported.
                if (!HasErrors)
                {
                    bool more = true;
                    while (more)
                    {
                        // next tracks the token after the current node. In the indexing branch it
                        // moves to the token after each ']'.
                        eToken next = tokens[result].Token;
                        // A '.' wraps the current node in a dot node as its first child. Then
                        // every ".name" that follows is parsed into that dot's Children, so
                        // f().a.b gives dot[f(), a, b].
                        if (allowDot && result < tokens.Count && tokens[result].Token == eToken.eDot)
                        {
                            GMLToken dot = new GMLToken(eToken.eDot, tokens[result], 0);
                            dot.Children.AddRange(list);
                            list = new List<GMLToken>();
                            list.Add(dot);
                            while (result < tokens.Count && tokens[result].Token == eToken.eDot)
                            {
                                result = ParseVariableReference(dot.Children, tokens, result + 1);
                            }
                        }
                        else if (result < tokens.Count)
                        {
                            // Any of the array-open kinds below starts indexing of the current
                            // node.
                            switch (next)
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
                                        // The new array-ref node keeps the opening bracket's kind
                                        // twice: as a numeric Value and as ArrayToken. The nodes
                                        // being indexed are tagged with the same kind.
                                        GMLToken arrayRef = new GMLToken(eToken.eArrayRef, tokens[result], 0);
                                        foreach (GMLToken current in list)
                                        {
                                            current.ArrayToken = (int)next;
                                        }
                                        // From ParsePostfix, the call is placed under the parent
                                        // dot and that dot becomes the indexed node. For
                                        // obj.f()[0], the array ref's first child is dot[obj,
                                        // f()]. parent is cleared so this happens only once.
                                        if (parent != null)
                                        {
                                            parent.ArrayToken = (int)next;
                                            parent.Children.AddRange(list);
                                            arrayRef.Children.Add(parent);
                                            parent = null;
                                        }
                                        else
                                        {
                                            arrayRef.Children.AddRange(list);
                                        }
                                        arrayRef.Value.Kind = eKind.eNumber;
                                        arrayRef.Value.ValueI = (int)tokens[result].Token;
                                        arrayRef.ArrayToken = (int)next;
                                        list = new List<GMLToken>();
                                        list.Add(arrayRef);
                                        // Consecutive brackets such as f()[1][2] go into this same
                                        // array-ref node, with each index appended to its
                                        // Children. The loop ends at the first token after a ']'
                                        // that is not an array-open.
                                        bool inArray = true;
                                        while (inArray && result < tokens.Count)
                                        {
                                            switch (next)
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
                                                        // Map and struct brackets take keys, so their
                                                        // indexes skip CheckStringIndex. Indexes of every
                                                        // other bracket kind are passed to it when no error
                                                        // has occurred.
                                                        bool keyed = tokens[result].Token == eToken.eMapArrayOpen || tokens[result].Token == eToken.eStructArrayOpen;
                                                        result++;
                                                        result = ParseExpression(arrayRef.Children, tokens, result);
                                                        // The index just parsed is the array ref's last
                                                        // child, and it is tagged with the bracket kind in
                                                        // both Object and ArrayToken.
                                                        GMLToken indexToken = arrayRef.Children[arrayRef.Children.Count - 1];
                                                        indexToken.Object = next;
                                                        indexToken.ArrayToken = (int)next;
                                                        if (!keyed && !HasErrors)
                                                        {
                                                            CheckStringIndex(indexToken);
                                                        }
                                                        // A ',' inside the brackets adds a second index, as
                                                        // in a[i, j]. For base-array brackets both indexes
                                                        // get ArrayToken 1026. For other kinds only the
                                                        // second index is retagged, with the bracket kind.
                                                        if (tokens[result].Token == eToken.eSepArgument)
                                                        {
                                                            result++;
                                                            result = ParseExpression(arrayRef.Children, tokens, result);
                                                            if (!keyed && !HasErrors)
                                                            {
                                                                CheckStringIndex(arrayRef.Children[arrayRef.Children.Count - 1]);
                                                            }
                                                            if (next == eToken.eBaseArrayOpen)
                                                            {
                                                                arrayRef.Children[arrayRef.Children.Count - 1].ArrayToken = 1026;
                                                                arrayRef.Children[arrayRef.Children.Count - 2].ArrayToken = 1026;
                                                            }
                                                            else
                                                            {
                                                                arrayRef.Children[arrayRef.Children.Count - 1].ArrayToken = (int)next;
                                                            }
                                                        }
                                                        // Both checks look at the same token, so an
                                                        // end-of-input token is reported twice. The cursor
                                                        // steps past this token whatever it is.
                                                        if (tokens[result].Token != eToken.eArrayClose)
                                                        {
                                                            ReportError(string.Format("got '{0}' expected ',' or ']'", tokens[result].Text), tokens[result]);
                                                        }
                                                        if (tokens[result].Token == eToken.eEOF)
                                                        {
                                                            ReportError(string.Format("got '{0}' expected ']'", tokens[result].Text), tokens[result]);
                                                        }
                                                        result++;
                                                        if (result < tokens.Count)
                                                        {
                                                            next = tokens[result].Token;
                                                        }
                                                        break;
                                                    }
                                                default:
                                                    inArray = false;
                                                    break;
                                            }
                                        }
                                        // The function's children at this point are its arguments
                                        // plus the callee appended above. So any indexed call
                                        // named argument that has at least one argument is
                                        // reported.
                                        if (function.Text == "argument" && function.Children.Count > 1)
                                        {
                                            ReportError("argument array is only 1 dimensional", function);
                                        }
                                        break;
                                    }
                            }
                        }
                        // A '(' after a suffix calls the resulting value. A new "(" function node
                        // takes the arguments, and the previous chain node is appended as its last
                        // child, the same layout as a named call. start moves to this '(' so later
                        // passes treat the callee as an expression.
                        if (result < tokens.Count && tokens[result].Token == eToken.eOpen)
                        {
                            GMLToken call = new GMLToken(eToken.eFunction, tokens[result], (int)tokens[result].Token);
                            call.Text = "(";
                            start = result;
                            if (result < tokens.Count && tokens[result].Token != eToken.eOpen)
                            {
                                ReportError(string.Format("got '{0}' expected ')'", tokens[result].Text), tokens[result]);
                            }
                            result++;
                            while (result < tokens.Count)
                            {
                                if (HasErrors || tokens[result].Token == eToken.eEOF)
                                {
                                    break;
                                }
                                if (tokens[result].Token == eToken.eClose)
                                {
                                    break;
                                }
                                result = ParseExpression(call.Children, tokens, result);
                                if (result < tokens.Count && tokens[result].Token == eToken.eSepArgument)
                                {
                                    result++;
                                }
                                else if (result < tokens.Count && tokens[result].Token != eToken.eClose)
                                {
                                    ReportError(string.Format("got '{0}' expected ',' or ')'", tokens[result].Text), tokens[result]);
                                }
                            }
                            if (result < tokens.Count && tokens[result].Token != eToken.eClose)
                            {
                                ReportError(string.Format("got '{0}' expected ')'", tokens[result].Text), tokens[result]);
                            }
                            else
                            {
                                result++;
                            }
                            // The chain built so far becomes the callee and comes after the
                            // arguments.
                            call.Children.AddRange(list);
                            list = new List<GMLToken>();
                            list.Add(call);
                        }
                        // next is refreshed after any call so that the continuation test below
                        // sees the current token.
                        if (result < tokens.Count)
                        {
                            next = tokens[result].Token;
                        }
                        // The inner loop continues on '.' (only when allowDot) or on any
                        // array-open. A '(' ends it and is picked up by the outer loop's test just
                        // below.
                        more = allowDot && next == eToken.eDot;
                        switch (next)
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
                                more = true;
                                break;
                        }
                    }
                }
                // The outer loop repeats only when a '(' follows. Anything else ends the call
                // chain.
                if (result >= tokens.Count || tokens[result].Token != eToken.eOpen)
                {
                    break;
                }
                // A fresh "(" function node is created only when the pass ended in a chained call.
                // Otherwise the same function node is reused for the next argument list.
                if (start != index)
                {
                    function = new GMLToken(eToken.eFunction, tokens[result], (int)tokens[result].Token);
                    function.Text = "(";
                    start = result;
                }
            }
            // Each top-level function node whose last child (its callee) is a variable named in
            // ReservedNames copies the call's Id into that callee, as both its Id and its numeric
            // Value.
            if (list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    GMLToken entry = list[i];
                    if (entry.Token == eToken.eFunction)
                    {
                        GMLToken last = entry.Children[entry.Children.Count - 1];
                        if (last.Token == eToken.eVariable && ReservedNames.Contains(last.Text))
                        {
                            last.Id = entry.Id;
                            last.Value.Kind = eKind.eNumber;
                            last.Value.ValueI = entry.Id;
                        }
                    }
                }
                output.AddRange(list);
            }
            return result;
        }

        /// <summary>
        /// Parses a statement that starts with a call or an assignable expression. If an assignment
        /// operator follows, the target, the operator token and the right-hand expression are
        /// wrapped in an eAssign node. Pre and post operations and calls are emitted unchanged. It
        /// returns the index after the statement.
        /// </summary>
        private static int ParseAssignment(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            List<GMLToken> list = new List<GMLToken>();
            bool inStatement = InStatement;
            // The target is parsed with InStatement set to true, and the caller's value is
            // restored straight after.
            InStatement = true;
            bool isCall;
            if (tokens[num].Token == eToken.eFunction)
            {
                num = ParseFunctionCall(list, tokens, num, true, null);
                isCall = true;
            }
            else
            {
                num = ParsePostfix(list, tokens, num, true);
                isCall = false;
            }
            InStatement = inStatement;
            if (list.Count > 0)
            {
                // A top-level pre, post or call node is already a complete statement, so it is
                // emitted without looking for an operator.
                if (list[0].Token != eToken.ePre && list[0].Token != eToken.ePost && list[0].Token != eToken.eFunction)
                {
                    BuiltinVariable value = null;
                    // The read-only test applies only to non-call targets and looks up
                    // list[0].Text among built-in, then fixed, variables. A match whose Set is
                    // false is reported but still parsed.
                    if (!isCall && (BuiltinVariables.TryGetValue(list[0].Text, out value) || FixedVariables.TryGetValue(list[0].Text, out value)))
                    {
                        if (!value.Set)
                        {
                            ReportError(string.Format("\"{0}\" is read-only", list[0].Text), list[0]);
                        }
                    }
                    eToken token = tokens[num].Token;
                    // The unsigned subtraction is a range test. (uint)(token - AssignCopyTokenId)
                    // > 4 holds when token lies outside the five ids starting at
                    // AssignCopyTokenId, because lower ids wrap to large values. The CharStateC
                    // test covers four ids. ??= counts only with "nullish". The whole condition
                    // means no assignment operator is present.
                    if ((uint)((int)token - AssignCopyTokenId) > 4u && (uint)((int)token - CharStateC) > 3u && (token != eToken.eNullCoalesceAssign || !Program.IsFeatureEnabled("nullish")))
                    {
                        // Without an operator, a call or a top-level array-ref node is kept as an
                        // expression statement, while anything else, such as a bare variable, is
                        // an error. Only top-level nodes of list are checked for eArrayRef.
                        if (!isCall && !list.Any((GMLToken item) => item.Token == eToken.eArrayRef))
                        {
                            ReportError("Assignment operator expected", tokens[num]);
                        }
                        else
                        {
                            output.Add(list[0]);
                        }
                    }
                    else
                    {
                        // The eAssign children are the target node(s), then the operator token,
                        // then the value expression, so x += 1 becomes [x, +=, 1].
                        GMLToken assign = new GMLToken(eToken.eAssign, tokens[num], 0);
                        output.Add(assign);
                        assign.Children.AddRange(list);
                        assign.Children.Add(tokens[num]);
                        num = ParseExpression(assign.Children, tokens, num + 1);
                    }
                }
                else
                {
                    output.Add(list[0]);
                }
            }
            else if (!isCall)
            {
                // An empty parse of a non-call is reported at the current token, or at the last
                // token when the cursor has run past the end.
                ReportError("malformed assignment", (num < tokens.Count) ? tokens[num] : tokens[tokens.Count - 1]);
            }
            return num;
        }

        /// <summary>
        /// This is the entry point for a full expression. Argument lists, indexes and array
        /// literals use it.
        /// </summary>
        private static int ParseExpression(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            return ParseConditional(output, tokens, index);
        }

        /// <summary>
        /// Parses the level below and then checks for '?'. If one follows, the last node in output
        /// is replaced by an eConditional node with children [condition, then, else]. Both branches
        /// are parsed from ParseLogicalOr, so a branch has no ?: or ?? of its own at this level.
        /// </summary>
        private static int ParseConditional(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            if (Program.IsFeatureEnabled("nullish"))
            {
                // The null-coalescing level is inserted between the conditional and || only when
                // the "nullish" feature is on.
                num = ParseNullCoalesce(output, tokens, index);
            }
            else
            {
                num = ParseLogicalOr(output, tokens, index);
            }
            if (!HasErrors && num < tokens.Count && tokens[num].Token == eToken.eConditional)
            {
                // The node takes its position from the token at index, the first token of the
                // condition.
                GMLToken conditional = new GMLToken(eToken.eConditional, tokens[index], tokens[index].Id, tokens[index].Value);
                conditional.Children.Add(output[output.Count - 1]);
                output[output.Count - 1] = conditional;
                num = ParseLogicalOr(conditional.Children, tokens, num + 1);
                // ':' separates the branches. A missing ':' is reported and no else branch is
                // parsed.
                if (tokens[num].Token == eToken.eLabel)
                {
                    num = ParseLogicalOr(conditional.Children, tokens, num + 1);
                }
                else
                {
                    ReportError(string.Format("got '{0}' expected ':'", tokens[num].Text), tokens[num]);
                }
            }
            return num;
        }

        /// <summary>
        /// Handles at most one ?? here. The left operand, the last node in output, is replaced by
        /// an eNullCoalesce node with children [left, right], and the right side is parsed from the
        /// || level. For a ?? b the children are [a, b].
        /// </summary>
        private static int ParseNullCoalesce(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            num = ParseLogicalOr(output, tokens, index);
            if (!HasErrors && num < tokens.Count && tokens[num].Token == eToken.eNullCoalesce)
            {
                GMLToken coalesce = new GMLToken(eToken.eNullCoalesce, tokens[index], tokens[index].Id, tokens[index].Value);
                coalesce.Children.Add(output[output.Count - 1]);
                output[output.Count - 1] = coalesce;
                num = ParseLogicalOr(coalesce.Children, tokens, num + 1);
            }
            return num;
        }

        /// <summary>
        /// This is the pattern shared by every binary level down to multiplication. Operands from
        /// the next tighter level and the operator tokens are interleaved in a single flat eBinary
        /// node: a || b || c becomes [a, ||, b, ||, c], not nested pairs. With no operator the
        /// operand nodes go straight to output and the eBinary node is dropped. After an error
        /// nothing is added.
        /// </summary>
        private static int ParseLogicalOr(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseLogicalAnd(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count && tokens[num].Token == eToken.eOr)
                {
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseLogicalAnd(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// This is the &amp;&amp; level, built the same flat way over xor-level operands.
        /// </summary>
        private static int ParseLogicalAnd(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseLogicalXor(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count && tokens[num].Token == eToken.eAnd)
                {
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseLogicalXor(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// This is the eXor level, built over comparison-level operands.
        /// </summary>
        private static int ParseLogicalXor(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseComparison(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count && tokens[num].Token == eToken.eXor)
                {
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseComparison(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// Seven operator kinds share this level, including eAssign, so a single '=' inside an
        /// expression becomes a comparison operator: a = b gives [a, =, b]. Mixed comparisons chain
        /// flat, so a &lt; b == c is one node with five children.
        /// </summary>
        private static int ParseComparison(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseBitwise(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count)
                {
                    eToken token = tokens[num].Token;
                    if (token != eToken.eLess && token != eToken.eLessEqual && token != eToken.eEqual && token != eToken.eNotEqual && token != eToken.eAssign && token != eToken.eGreater && token != eToken.eGreaterEqual)
                    {
                        break;
                    }
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseBitwise(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// eBitOr, eBitAnd and eBitXor share one level. a &amp; b | c becomes the flat node [a,
        /// &amp;, b, |, c], and order among them is kept only by child position.
        /// </summary>
        private static int ParseBitwise(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseShift(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count)
                {
                    eToken token = tokens[num].Token;
                    if (token != eToken.eBitOr && token != eToken.eBitAnd && token != eToken.eBitXor)
                    {
                        break;
                    }
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseShift(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// This is the shift level, over additive operands, with both shift directions at the same
        /// precedence.
        /// </summary>
        private static int ParseShift(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseAdditive(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count)
                {
                    eToken token = tokens[num].Token;
                    if (token != eToken.eBitShiftLeft && token != eToken.eBitShiftRight)
                    {
                        break;
                    }
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseAdditive(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// + and - share a level. a - b + c becomes [a, -, b, +, c], with left-to-right order kept
        /// in the child order.
        /// </summary>
        private static int ParseAdditive(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParseMultiplicative(binary.Children, tokens, index);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count)
                {
                    eToken token = tokens[num].Token;
                    if (token != eToken.ePlus && token != eToken.eMinus)
                    {
                        break;
                    }
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParseMultiplicative(binary.Children, tokens, num + 1);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// eTime, eDivide, eDiv and eMod share the tightest binary level. Its operands come from
        /// ParsePostfix with calls allowed.
        /// </summary>
        private static int ParseMultiplicative(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int num = index;
            GMLToken binary = new GMLToken(eToken.eBinary, tokens[index], tokens[index].Id, tokens[index].Value);
            num = ParsePostfix(binary.Children, tokens, index, true);
            if (!HasErrors)
            {
                bool single = true;
                while (num < tokens.Count)
                {
                    eToken token = tokens[num].Token;
                    if (token != eToken.eTime && token != eToken.eDivide && token != eToken.eDiv && token != eToken.eMod)
                    {
                        break;
                    }
                    single = false;
                    binary.Children.Add(tokens[num]);
                    num = ParsePostfix(binary.Children, tokens, num + 1, true);
                }
                if (single)
                {
                    output.AddRange(binary.Children);
                }
                else
                {
                    output.Add(binary);
                }
            }
            return num;
        }

        /// <summary>
        /// Parses an operand followed by dotted names only, with no calls, indexing or postfix
        /// operators. Each run of ".name" pairs wraps the operand in one dot node whose first child
        /// is the operand.
        /// </summary>
        private static int ParseMemberAccessChain(List<GMLToken> output, List<GMLToken> tokens, int index, bool allowCall = true)
        {
            int num = index;
            List<GMLToken> list = new List<GMLToken>();
            num = ParseOperand(list, tokens, index);
            if (!HasErrors)
            {
                while (tokens[num].Token == eToken.eDot)
                {
                    GMLToken dot = new GMLToken(eToken.eDot, tokens[num], 0);
                    dot.Children.AddRange(list);
                    list = new List<GMLToken>();
                    list.Add(dot);
                    // All consecutive ".name" pairs go into the same dot node, so a.b.c gives
                    // dot[a, b, c].
                    while (num < tokens.Count && tokens[num].Token == eToken.eDot)
                    {
                        num = ParseVariableReference(dot.Children, tokens, num + 1);
                    }
                }
                output.AddRange(list);
            }
            return num;
        }

        /// <summary>
        /// Parses an operand followed by any mix of member access, post operations and, with
        /// allowCall, calls. Each suffix wraps the node built so far, in the same way as in
        /// ParseFunctionCall.
        /// </summary>
        private static int ParsePostfix(List<GMLToken> output, List<GMLToken> tokens, int index, bool allowCall = true)
        {
            int num = index;
            List<GMLToken> list = new List<GMLToken>();
            num = ParseOperand(list, tokens, index);
            if (!HasErrors)
            {
                do
                {
                    while (num < tokens.Count && tokens[num].Token == eToken.eDot)
                    {
                        GMLToken dot = new GMLToken(eToken.eDot, tokens[num], 0);
                        dot.Children.AddRange(list);
                        list = new List<GMLToken>();
                        list.Add(dot);
                        // A member that is a function name is parsed by ParseFunctionCall, with
                        // dots off and this dot as parent. If the result holds an array ref
                        // outside function bodies, the call was indexed and already contains the
                        // dot, so it replaces the dot: obj.f()[0]. Otherwise the call becomes the
                        // dot's next child: dot[obj, f()].
                        if (tokens[num + 1].Token == eToken.eFunction)
                        {
                            List<GMLToken> callList = new List<GMLToken>();
                            num = ParseFunctionCall(callList, tokens, num + 1, false, dot);
                            if (ContainsArrayRef(callList[0]))
                            {
                                list.Clear();
                                list.Add(callList[0]);
                            }
                            else
                            {
                                dot.Children.Add(callList[0]);
                            }
                        }
                        else
                        {
                            num = ParseVariableReference(dot.Children, tokens, num + 1);
                            // The member just parsed is the dot's last child, and its Value.ValueI
                            // is overwritten with this fixed number whatever
                            // ParseVariableReference stored.
                            dot.Children[dot.Children.Count - 1].Value.ValueI = -6.0;
                        }
                    }
                    if (num < tokens.Count)
                    {
                        eToken token = tokens[num].Token;
                        if (token != eToken.eOpen)
                        {
                            // The unsigned subtraction is true only for token ids 223 and 224.
                            // Such a token wraps the current node in an ePost node and is
                            // consumed.
                            if ((uint)((int)token - 223) <= 1u)
                            {
                                GMLToken post = new GMLToken(eToken.ePost, tokens[num], (int)tokens[num].Token);
                                post.Children.AddRange(list);
                                num++;
                                list.Clear();
                                list.Add(post);
                            }
                        }
                        else if (allowCall)
                        {
                            GMLToken call = new GMLToken(eToken.eFunction, tokens[num], (int)tokens[num].Token);
                            if (num < tokens.Count && tokens[num].Token != eToken.eOpen)
                            {
                                ReportError(string.Format("got '{0}' expected ')'", tokens[num].Text), tokens[num]);
                            }
                            num++;
                            while (num < tokens.Count)
                            {
                                if (HasErrors || tokens[num].Token == eToken.eEOF)
                                {
                                    break;
                                }
                                if (tokens[num].Token == eToken.eClose)
                                {
                                    break;
                                }
                                num = ParseExpression(call.Children, tokens, num);
                                if (num < tokens.Count && tokens[num].Token == eToken.eSepArgument)
                                {
                                    num++;
                                }
                                else if (num < tokens.Count && tokens[num].Token != eToken.eClose)
                                {
                                    ReportError(string.Format("got '{0}' expected ',' or ')'", tokens[num].Text), tokens[num]);
                                }
                            }
                            if (num < tokens.Count && tokens[num].Token != eToken.eClose)
                            {
                                ReportError(string.Format("got '{0}' expected ')'", tokens[num].Text), tokens[num]);
                            }
                            else
                            {
                                num++;
                            }
                            call.Children.AddRange(list);
                            list.Clear();
                            list.Add(call);
                        }
                    }
                }
                while (tokens[num].Token == eToken.eDot);
                output.AddRange(list);
            }
            return num;
        }

        /// <summary>
        /// Depth-first pre-order search. It returns the root if it is an eFunction, otherwise the
        /// first eFunction found among its descendants, otherwise null.
        /// </summary>
        private static GMLToken FindFunctionToken(GMLToken token)
        {
            GMLToken found = null;
            if (token.Token == eToken.eFunction)
            {
                found = token;
            }
            if (found == null)
            {
                foreach (GMLToken current in token.Children)
                {
                    found = FindFunctionToken(current);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Returns true when the token or any descendant has the given kind, and stops searching at
        /// the first match.
        /// </summary>
        private static bool ContainsToken(GMLToken token, eToken tokenType)
        {
            bool flag = token.Token == tokenType;
            if (!flag)
            {
                foreach (GMLToken current in token.Children)
                {
                    flag = ContainsToken(current, tokenType);
                    if (flag)
                    {
                        break;
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Like ContainsToken, but it does not descend into eFunction or eFunctionDecl nodes,
        /// although their own kind is still compared. So f(a[0]) yields false for eArrayRef, while
        /// an array ref wrapping a call, as in f()[0], yields true.
        /// </summary>
        private static bool ContainsTokenOutsideFunctions(GMLToken token, eToken tokenType)
        {
            bool flag = token.Token == tokenType;
            if (!flag)
            {
                switch (token.Token)
                {
                    case eToken.eFunction:
                    case eToken.eFunctionDecl:
                        break;
                    default:
                        {
                            using (List<GMLToken>.Enumerator enumerator = token.Children.GetEnumerator())
                            {
                                while (enumerator.MoveNext())
                                {
                                    if (flag = ContainsTokenOutsideFunctions(enumerator.Current, tokenType))
                                    {
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                }
            }
            return flag;
        }

        /// <summary>
        /// ParsePostfix uses this to tell whether a dotted call was followed by indexing.
        /// </summary>
        private static bool ContainsArrayRef(GMLToken token)
        {
            return ContainsTokenOutsideFunctions(token, eToken.eArrayRef);
        }

        private static int ParseArrayLiteral(List<GMLToken> output, List<GMLToken> tokens, int index)
        {
            int result = index;
            if (tokens[result].Token != eToken.eArrayOpen)
            {
                ReportError("[ expected", tokens[result]);
            }
            GMLToken arrayCall = new GMLToken(tokens[result]);
            arrayCall.Token = eToken.eFunction;
            arrayCall.Text = "@@NewGMLArray@@";
            // The node is added to output before its elements are parsed, so it stays in output
            // even when an element fails.
            output.Add(arrayCall);
            result++;
            // The loop ends on an error, at end of input, or at the closing ']'.
            while (!HasErrors)
            {
                if (tokens[result].Token == eToken.eEOF)
                {
                    break;
                }
                if (tokens[result].Token == eToken.eArrayClose)
                {
                    break;
                }
                result = ParseExpression(arrayCall.Children, tokens, result);
                if (tokens[result].Token == eToken.eSepArgument)
                {
                    result++;
                }
                else if (tokens[result].Token != eToken.eArrayClose)
                {
                    ReportError(string.Format("got '{0}' expected ',' or ']'", tokens[result].Text), tokens[result]);
                }
            }
            // A missing ']' is reported and the cursor stays. Otherwise the ']' is consumed.
            if (tokens[result].Token != eToken.eArrayClose)
            {
                ReportError(string.Format("got '{0}' expected ']'", tokens[result].Text), tokens[result]);
            }
            else
            {
                result++;
            }
            GMLToken arrayName = new GMLToken(tokens[index]);
            arrayName.Token = eToken.eVariable;
            arrayCall.Children.Add(arrayName);
            return result;
        }
    }
}
