/*
 * Rewrites a GML syntax tree so that writes into arrays, assignments whose value creates an array,
 * and array_set-style calls run after a call to @@array_set_owner@@ that carries a numeric owner
 * key. The key combines the written variable's Id with the number of the enclosing function
 * declaration. The rewriter remembers the last key it emitted in currentOwner and emits no new
 * call when the next write has the same key. Branches, loops, switch, try and binary expressions
 * compare the owner before and after their parts. When paths can disagree, or break and continue
 * can leave early, they reset the owner to -1, meaning unknown. Function declarations save and
 * restore this state around their bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Compiler.Rewriting;
using App.CopyGroups;
using GMAssetCompiler;

namespace GMArrayOwnership {
    /// <summary>
    /// Overrides hooks of GMLTreeRewriter. Each override returns the token that replaces the
    /// visited one, which may be a new block or comma node wrapping it.
    /// </summary>
    internal sealed class ArrayOwnerRewriter : GMLTreeRewriter {
        /// <summary>
        /// Searches stop at function calls and declarations, because arrays used only inside them
        /// do not belong to the enclosing write.
        /// </summary>
        private bool HasArrayIndex(GMLToken token) {
            bool result = false;
            switch (token.Token) {
                case eToken.eFunctionDecl:
                case eToken.eFunction:
                    return result;
            }

            // A token counts when its own ArrayToken is eArrayOpen. Otherwise the children are
            // searched depth first, and the search stops at the first hit.
            result = token.ArrayToken == (int)eToken.eArrayOpen;
            if (result)
                return result;
            foreach (GMLToken child in token.Children) {
                result = HasArrayIndex(child);
                if (result)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Asks AccessesArray of each direct child, so the two methods recurse into each other. A
        /// function call or declaration answers false without looking inside.
        /// </summary>
        private bool ChildAccessesArray(GMLToken token) {
            bool result = false;
            switch (token.Token) {
                case eToken.eFunctionDecl:
                case eToken.eFunction:
                    return result;
            }
            foreach (GMLToken child in token.Children) {
                result = AccessesArray(child);
                if (result)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true in two cases. The first is when
        /// the token itself is an eVariable with children, a numeric value kind and an array index
        /// below it. The second is when any descendant meets that test, searched through
        /// ChildAccessesArray.
        /// </summary>
        private bool AccessesArray(GMLToken token) => token.Token == eToken.eVariable && token.Children.Count > 0 && token.Value.Kind == eKind.eNumber && HasArrayIndex(token) || ChildAccessesArray(
            token);

        private bool IsArrayFunction(GMLToken token) {
            // True in three cases. The first is an eFunction named array_set, array_set_pre,
            // array_set_post or one of the 2D variants. The second is any token whose Text is
            // array_create or @@NewGMLArray@@, whatever its Token kind. The third is when a direct
            // child holds an @@NewGMLArray@@ call, found as CreatesArray finds it.
            return (token.Token == eToken.eFunction && (token.Text == "array_set" ||
                                                        token.Text == "array_set_pre" ||
                                                        token.Text == "array_set_post" ||
                                                        token.Text == "array_set_2D" ||
                                                        token.Text == "array_set_2D_pre" ||
                                                        token.Text == "array_set_2D_post")) ||
                   (token.Text == "array_create" ||
                    token.Text == "@@NewGMLArray@@") ||
                   token.Children.Any(IsArrayCreation);
        }

        private bool ChildCreatesArray(GMLToken token) {
            bool result = false;
            switch (token.Token) {
                case eToken.eFunctionDecl:
                case eToken.eFunction:
                    return result;
            }
            foreach (GMLToken child in token.Children) {
                result = CreatesArray(child);
                if (result)
                    break;
            }
            return result;
        }

        private bool CreatesArray(GMLToken token) => token.Token == eToken.eFunction && token.Text ==
        "@@NewGMLArray@@" || ChildCreatesArray(token);

        /// <summary>
        /// A variable gives its own Id, and a dot expression starts from the full key computed for
        /// its right-hand child. Any other token, a function call included, contributes 0. Then
        /// functionId shifted left by 16 is added. Example: Id 5 in top-level code, where
        /// functionId is 1, gives 5 + 65536 = 65541. The same Id inside the first declared
        /// function, where functionId is 2, gives 131077.
        /// </summary>
        private long GetOwnerKey(GMLToken token) {
            long key = 0L;
            switch (token.Token) {
                case eToken.eVariable:
                case eToken.eVariableSimple:
                    key = token.Id;
                    break;
                case eToken.eDot:
                    key = GetOwnerKey(token.Children[1]);
                    break;
            }

            return key + (functionId << 16);
        }

        /// <summary>
        /// Children[0] is the target and Children[2] the assigned value. Assignments that touch no
        /// array go to the base rewrite. Otherwise the owner call is built before the value is
        /// rewritten, so currentOwner already holds the target's key while the value is visited. A
        /// value that creates an array is left as it is.
        /// </summary>
        protected override GMLToken RewriteAssign(GMLToken token) {
            if (!AccessesArray(token.Children[0]) && !CreatesArray(token.Children[2]) &&
                !IsArrayFunction(token.Children[0]))
                token = base.RewriteAssign(token);
            else {
                var ownerCall = CreateOwnerCall(token.Children[0]);
                if (!CreatesArray(token.Children[2]))
                    token.Children[2] = RewriteExpression(token.Children[2]);
                // CreateOwnerCall hands back the target itself when the owner is unchanged. Only a
                // newly built call makes the assignment wrap into a block that runs the call
                // first.
                if (!ReferenceEquals(ownerCall, token.Children[0])) {
                    var block = new GMLToken(token);
                    block.Children.Clear();
                    block.Token = eToken.eBlock;
                    block.Text = "{";
                    block.Children.Add(ownerCall);
                    block.Children.Add(token);
                    token = block;
                }
            }
            return token;
        }

        private GMLToken CreateOwnerCall(GMLToken token) {
            var key = GetOwnerKey(token);
            if (key != currentOwner) {
                currentOwner = key;
                var constant = new GMLToken(token);
                constant.Children.Clear();
                constant.Token = eToken.eConstant;
                constant.Text = key.ToString();
                constant.Value.Kind = eKind.eNumber;
                constant.Value.ValueI = key;
                var call = new GMLToken(token);
                call.Token = eToken.eFunction;
                call.Value = new TokenValue();
                call.ArrayToken = 0;
                call.Children = new List<GMLToken> { constant };
                call.Text = "@@array_set_owner@@";
                // The call's Id is taken from the builtin function table entry for its name.
                call.Id = GMLCompile.BuiltinFunctions[call.Text].Id;
                var item = new GMLToken(call);
                item.Token = eToken.eVariable;
                call.Children.Add(item);
                token = call;
            }
            return token;
        }

        /// <summary>
        /// Each declaration takes the next number from the static counter, so keys inside it use
        /// their own function number. The outer functionId, jumpCount and currentOwner are restored
        /// afterwards, leaving the enclosing code's tracking as it was. The body itself starts from
        /// the outer currentOwner value.
        /// </summary>
        protected override GMLToken RewriteFunctionDecl(GMLToken token) {
            functionCounter += 1L;
            var savedFunctionId = functionId;
            var savedJumpCount = jumpCount;
            var savedOwner = currentOwner;
            functionId = functionCounter;
            var result = base.RewriteFunctionDecl(token);
            functionId = savedFunctionId;
            currentOwner = savedOwner;
            jumpCount = savedJumpCount;
            return result;
        }
        protected override GMLToken RewriteFunction(GMLToken token) {
            // The base rewrite runs on the call first. Its return value is not kept, so the test
            // and wrapping below use the original token.
            base.RewriteFunction(token);
            if (IsArrayFunction(token)) {
                // A function token falls to the default case of GetOwnerKey. Every array-function
                // call in one function therefore shares the key functionId << 16, for example
                // 65536 in top-level code.
                var key = GetOwnerKey(token);
                if (key != currentOwner) {
                    currentOwner = key;
                    var constant = new GMLToken(token);
                    constant.Children.Clear();
                    constant.Token = eToken.eConstant;
                    constant.Text = key.ToString();
                    constant.Value.Kind = eKind.eNumber;
                    constant.Value.ValueI = key;
                    var call = new GMLToken(token);
                    call.Token = eToken.eFunction;
                    call.Value = new TokenValue();
                    call.ArrayToken = 0;
                    call.Children = new List<GMLToken> { constant };
                    call.Text = "@@array_set_owner@@";
                    call.Id = GMLCompile.BuiltinFunctions[call.Text].Id;
                    var item = new GMLToken(call);
                    item.Token = eToken.eVariable;
                    call.Children.Add(item);
                    // A comma node keeps the result an expression. The owner call comes first and
                    // the original call second, and the node takes the call's Type.
                    var comma = new GMLToken(token);
                    comma.Children.Clear();
                    comma.Token = eToken.eCommaOperator;
                    comma.Text = ",";
                    comma.Type = token.Type;
                    comma.Children.Add(call);
                    comma.Children.Add(token);
                    token = comma;
                }
            }
            return token;
        }

        /// <summary>
        /// Uses the same test as RewriteAssign, minus the value check. In the array case the base
        /// rewrite is skipped, and the owner call and operation are joined by a comma node. A comma
        /// node fits where the operation sits inside a larger expression and a block would not.
        /// </summary>
        protected override GMLToken RewritePrefix(GMLToken token, bool flag) {
            if (!AccessesArray(token.Children[0]) && !IsArrayFunction(token.Children[0]))
                token = base.RewritePrefix(token, flag);
            else {
                var ownerCall = CreateOwnerCall(token.Children[0]);
                var comma = new GMLToken(token);
                comma.Children.Clear();
                comma.Token = eToken.eCommaOperator;
                comma.Text = ",";
                comma.Children.Add(ownerCall);
                comma.Children.Add(token);
                token = comma;
            }
            return token;
        }

        /// <summary>
        /// Mirrors RewritePrefix for postfix operations.
        /// </summary>
        protected override GMLToken RewritePostfix(GMLToken token, bool flag) {
            if (!AccessesArray(token.Children[0]) && !IsArrayFunction(token.Children[0]))
                token = base.RewritePostfix(token, flag);
            else {
                var ownerCall = CreateOwnerCall(token.Children[0]);
                var comma = new GMLToken(token);
                comma.Children.Clear();
                comma.Token = eToken.eCommaOperator;
                comma.Text = ",";
                comma.Children.Add(ownerCall);
                comma.Children.Add(token);
                token = comma;
            }
            return token;
        }

        /// <summary>
        /// For dot and ordinary variables the base rewrite is not called. Only the arguments of
        /// direct children that are function calls are rewritten as expressions. Simple variables
        /// go to the base rewrite, and any other kind comes back unchanged.
        /// </summary>
        protected override GMLToken RewriteVariableTarget(GMLToken token) {
            switch (token.Token) {
                case eToken.eDot:
                case eToken.eVariable:
                    if (token.Children != null)
                        for (var i = 0; i < token.Children.Count; i++)
                            if (token.Children[i].Token == eToken.eFunction) {
                                var function = token.Children[i];
                                for (var j = 0; j < function.Children.Count; j++)
                                    function.Children[j] = RewriteExpression(function.Children[j]);
                            }
                    break;
                case eToken.eVariableSimple:
                    return base.RewriteVariableTarget(token);
            }
            return token;
        }

        protected override GMLToken RewriteIf(GMLToken token) {
            // Only an if with or without an else is handled. Any other child count is returned
            // without rewriting.
            if (token.Children.Count != 3 && token.Children.Count != 2)
                return token;
            token.Children[0] = RewriteExpression(token.Children[0]);
            // Both branches start from the owner before the if. With no else, the false path keeps
            // the saved owner. Example: the owner is 65541 before, the then branch sets 65542 and
            // there is no else. 65542 differs from 65541, so currentOwner becomes -1.
            var savedOwner = currentOwner;
            token.Children[1] = RewriteStatement(token.Children[1]);
            var thenOwner = currentOwner;
            currentOwner = savedOwner;
            if (token.Children.Count > 2) {
                token.Children[2] = RewriteStatement(token.Children[2]);
            }
            if (thenOwner != currentOwner)
                currentOwner = -1L;
            return token;
        }

        protected override GMLToken RewriteConditional(GMLToken token) {
            token.Children[0] = RewriteExpression(token.Children[0]);
            // Both arms start from the owner that held before them; if they end with different
            // owners, the owner is unknown afterwards.
            var savedOwner = currentOwner;
            token.Children[1] = RewriteExpression(token.Children[1]);
            var trueOwner = currentOwner;
            currentOwner = savedOwner;
            token.Children[2] = RewriteExpression(token.Children[2]);
            if (trueOwner != currentOwner)
                currentOwner = -1L;
            return token;
        }

        protected override GMLToken RewriteSwitch(GMLToken token) {
            if (token.Children.Count <= 1)
                return token;
            token.Children[0] = RewriteExpression(token.Children[0]);
            // Each label can be entered directly, so currentOwner goes back to the owner before
            // the switch at every case or default. First the code notes whether the segment since
            // the last label changed it. Statements between labels are rewritten in order and
            // carry the owner forward.
            var savedOwner = currentOwner;
            var savedJumpCount = jumpCount;
            var changed = false;
            for (var i = 1; i < token.Children.Count; i++)
                switch (token.Children[i].Token) {
                    case eToken.eCase:
                        changed = changed || currentOwner != savedOwner;
                        currentOwner = savedOwner;
                        token.Children[i].Children[0] = RewriteExpression(token.Children[i].Children[0]);
                        break;
                    case eToken.eDefault:
                        changed = changed || currentOwner != savedOwner;
                        currentOwner = savedOwner;
                        token.Children[i] = RewriteStatement(token.Children[i]);
                        break;
                    case eToken.eCaseConstant:
                        changed = changed || currentOwner != savedOwner;
                        currentOwner = savedOwner;
                        token.Children[i].Children[0] = RewriteConstant(token.Children[i].Children[0]);
                        break;
                    default:
                        token.Children[i] = RewriteStatement(token.Children[i]);
                        break;
                }
            // This checks the last segment. A change in any segment leaves the owner unknown after
            // the switch.
            changed = changed || currentOwner != savedOwner;
            if (changed)
                currentOwner = -1L;
            // Restoring the count hides jumps inside the switch from an enclosing loop's check.
            jumpCount = savedJumpCount;
            return token;
        }

        protected override GMLToken RewriteWhile(GMLToken token) {
            if (token.Children.Count != 2)
                return token;
            token.Children[0] = RewriteExpression(token.Children[0]);
            var savedOwner = currentOwner;
            var savedJumpCount = jumpCount;
            token.Children[1] = RewriteStatement(token.Children[1]);
            // The body may run again, not at all, or be left by break or continue. So any owner
            // change or jump inside it makes the owner unknown after the loop. The condition is
            // rewritten before the owner is saved. Restoring jumpCount keeps this loop's jumps out
            // of an enclosing loop's check.
            if (savedOwner != currentOwner || savedJumpCount != jumpCount)
                currentOwner = -1L;
            jumpCount = savedJumpCount;
            return token;
        }

        protected override GMLToken RewriteFor(GMLToken token) {
            if (token.Children.Count != 4)
                return token;
            // Children hold init, condition, step and body, in that order. The body is rewritten
            // before the step, matching the order they run in, and both count toward the change
            // check.
            token.Children[0] = RewriteStatement(token.Children[0]);
            token.Children[1] = RewriteExpression(token.Children[1]);
            var savedOwner = currentOwner;
            var savedJumpCount = jumpCount;
            token.Children[3] = RewriteStatement(token.Children[3]);
            token.Children[2] = RewriteStatement(token.Children[2]);
            if (savedOwner != currentOwner || savedJumpCount != jumpCount)
                currentOwner = -1L;
            jumpCount = savedJumpCount;
            return token;
        }

        protected override GMLToken RewriteWith(GMLToken token) {
            if (token.Children.Count != 2)
                return token;
            // Handled like a while loop: the body is checked for owner changes and jumps, and the
            // count is restored.
            token.Children[0] = RewriteExpression(token.Children[0]);
            var savedOwner = currentOwner;
            var savedJumpCount = jumpCount;
            token.Children[1] = RewriteStatement(token.Children[1]);
            if (savedOwner != currentOwner || savedJumpCount != jumpCount)
                currentOwner = -1L;
            jumpCount = savedJumpCount;
            return token;
        }

        protected override GMLToken RewriteRepeat(GMLToken token) {
            if (token.Children.Count != 2)
                return token;
            // Same pattern as while: the count expression is rewritten first, then the body is
            // checked.
            token.Children[0] = RewriteExpression(token.Children[0]);
            var savedOwner = currentOwner;
            var savedJumpCount = jumpCount;
            token.Children[1] = RewriteStatement(token.Children[1]);
            if (savedOwner != currentOwner || savedJumpCount != jumpCount)
                currentOwner = -1L;
            jumpCount = savedJumpCount;
            return token;
        }

        /// <summary>
        /// Children alternate operand, operator, operand, so only even indices are rewritten. For
        /// [a, +, b, +, c] the loop visits indices 2 and 4. The owner after the first operand is
        /// the reference, and a change in any later operand makes it unknown.
        /// </summary>
        protected override GMLToken RewriteBinary(GMLToken token) {
            token.Children[0] = RewriteExpression(token.Children[0]);
            var savedOwner = currentOwner;
            var changed = false;
            for (var i = 1; i < token.Children.Count; i += 2) {
                token.Children[i + 1] = RewriteExpression(token.Children[i + 1]);
                changed = changed || savedOwner != currentOwner;
            }
            if (changed)
                currentOwner = -1L;
            return token;
        }

        protected override GMLToken RewriteTry(GMLToken token) {
            // The catch and finally parts may start after any point of the try body. So the owner
            // is made unknown before each of them, and after the whole statement as well.
            token.Children[0] = RewriteStatement(token.Children[0]);
            currentOwner = -1L;
            token.Children[1] = RewriteCatch(token.Children[1]);
            currentOwner = -1L;
            token.Children[2] = RewriteFinally(token.Children[2]);
            currentOwner = -1L;
            return token;
        }

        /// <summary>
        /// Unlike the other loops, only jumps are checked here. An owner change in the body without
        /// break or continue stays as the current owner after the loop.
        /// </summary>
        protected override GMLToken RewriteDo(GMLToken token) {
            if (token.Children.Count != 2)
                return token;
            var savedJumpCount = jumpCount;
            token.Children[0] = RewriteStatement(token.Children[0]);
            token.Children[1] = RewriteExpression(token.Children[1]);
            if (savedJumpCount != jumpCount)
                currentOwner = -1L;
            jumpCount = savedJumpCount;
            return token;
        }

        /// <summary>
        /// Counted so that loop rewrites can tell whether their body can leave or restart early.
        /// </summary>
        protected override GMLToken RewriteBreak(GMLToken token) {
            jumpCount += 1L;
            return base.RewriteBreak(token);
        }

        protected override GMLToken RewriteContinue(GMLToken token) {
            jumpCount += 1L;
            return base.RewriteContinue(token);
        }

        /// <summary>
        /// Static, so function numbers keep growing across all instances of the rewriter. Top-level
        /// code uses 1, so the first declaration gets 2.
        /// </summary>
        private static long functionCounter = 1L;
        /// <summary>
        /// -1 stands for an unknown owner, so the next array write emits an owner call.
        /// </summary>
        private long currentOwner = -1L;
        /// <summary>
        /// Counts the break and continue statements seen; loops and switch compare it and restore
        /// it.
        /// </summary>
        private long jumpCount;
        /// <summary>
        /// Number of the function being rewritten, shifted into owner keys; it is 1 outside any
        /// declaration.
        /// </summary>
        private long functionId = 1L;
        /// <summary>
        /// Method-group form of CreatesArray, used by the Any check in IsArrayFunction.
        /// </summary>
        private bool IsArrayCreation(GMLToken token) => CreatesArray(token);
    }
}
