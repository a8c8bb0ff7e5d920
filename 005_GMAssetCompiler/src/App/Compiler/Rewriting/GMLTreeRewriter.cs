/*
 * Walks a parsed GML token tree in place: each visit replaces a child slot with whatever the
 * matching virtual Rewrite method returns, and the base methods return the same token they were
 * given. Subclasses can therefore override a single method to change one kind of node and keep the
 * rest of the traversal. RewriteTopLevel is the entry point, and RewriteStatement and
 * RewriteExpression dispatch on eToken to the per-construct methods, which recurse back into those
 * two dispatchers. Two pieces of state are shared across the walk: the WriteContexts stack, which
 * marks whether an assignment target is being visited, and CurrentSignature, which tracks the
 * enclosing function declaration. Nodes whose child count does not match the expected shape are
 * returned without visiting their children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GMAssetCompiler;
using CurveHandles;

namespace App.Compiler.Rewriting
{
    class GMLTreeRewriter
    {
        /// <summary>
        /// Holds the FunctionMetadata of the innermost function declaration being walked and is
        /// null before any declaration is entered. RewriteFunctionDecl saves the old value and puts
        /// it back, so after a nested declaration the outer one is current again.
        /// </summary>
        public FunctionMetadata CurrentSignature;

        /// <summary>
        /// The top is true while an assignment, compound-assignment or null-coalesce-assignment
        /// target or a declared function name is being rewritten, and false around each statement
        /// of a block. Each push is popped in the same method, so the depth returns to its starting
        /// value after every call that does not throw.
        /// </summary>
        public Stack<bool> WriteContexts = new Stack<bool>();

        /// <summary>
        /// Rewrites every child of a call as an expression, walking from the last child to the
        /// first; for f(a, b) the b child is visited before a.
        /// </summary>
        protected virtual GMLToken RewriteFunction(GMLToken token)
        {
            for (int i = token.Children.Count - 1; i >= 0; i--)
                token.Children[i] = RewriteExpression(token.Children[i]);
            return token;
        }
        protected virtual GMLToken RewriteWith(GMLToken token)
        {
            // Child 0 is visited as an expression and child 1 as a statement.
            if (token.Children.Count != 2) return token;

            var ch = token.Children;
            ch[0] = RewriteExpression(ch[0]);
            ch[1] = RewriteStatement(ch[1]);

            return token;
        }
        protected virtual GMLToken RewriteFor(GMLToken token)
        {
            // Children 0, 2 and 3 are visited as statements and child 1 as an expression; child 3
            // is rewritten before child 2, so an override sees them in that order.
            if (token.Children.Count != 4) return token;

            var ch = token.Children;
            ch[0] = RewriteStatement(ch[0]);
            ch[1] = RewriteExpression(ch[1]);
            ch[3] = RewriteStatement(ch[3]);
            ch[2] = RewriteStatement(ch[2]);

            return token;
        }
        protected virtual GMLToken RewriteDo(GMLToken token)
        {
            // The body (child 0) is visited before the condition (child 1), following their order
            // in the tree.
            if (token.Children.Count != 2) return token;

            var ch = token.Children;
            ch[0] = RewriteStatement(ch[0]);
            ch[1] = RewriteExpression(ch[1]);

            return token;
        }
        protected virtual GMLToken RewriteWhile(GMLToken token)
        {
            if (token.Children.Count != 2) return token;

            var ch = token.Children;
            ch[0] = RewriteExpression(ch[0]);
            ch[1] = RewriteStatement(ch[1]);

            return token;
        }
        protected virtual GMLToken RewriteIf(GMLToken token)
        {
            // The third child is optional, so both two- and three-child nodes are accepted and
            // child 2 is touched only when present.
            if (token.Children.Count != 2 && token.Children.Count != 3) return token;

            var ch = token.Children;
            ch[0] = RewriteExpression(ch[0]);
            ch[1] = RewriteStatement(ch[1]);
            if (token.Children.Count > 2)
                ch[2] = RewriteStatement(ch[2]);

            return token;
        }

        protected virtual GMLToken RewriteRepeat(GMLToken token)
        {
            // Child 0 is visited as an expression, then child 1 as a statement.
            if (token.Children.Count != 2) return token;

            var ch = token.Children;
            ch[0] = RewriteExpression(ch[0]);
            ch[1] = RewriteStatement(ch[1]);

            return token;
        }

        protected virtual GMLToken RewriteGlobalVar(GMLToken token)
        {
            // Returned untouched, so the names in a globalvar statement are never passed to
            // RewriteVariableTarget.
            return token;
        }

        protected virtual GMLToken RewriteSingleChildAccess(GMLToken token, eToken token_, GMLToken token2)
        {
            // Acts only on a node with exactly one child that is an eVariable or eDot with at
            // least two children. It then rewrites that child's first child and every child of its
            // second child as expressions.
            if (token.Children.Count != 1) return token;

            var t = token.Children[0];

            switch (t.Token)
            {
                case eToken.eVariable:
                case eToken.eDot:
                    if (t.Children.Count >= 2)
                    {
                        var t1 = t.Children;
                        t1[0] = RewriteExpression(t1[0]);
                        if (t1[1].Children.Count > 0)
                        {
                            for (int i = 0; i < t1[1].Children.Count; i++)
                                t1[1].Children[i] = RewriteExpression(t1[1].Children[i]);
                        }
                    }
                    break;
            }

            return token;
        }
        /// <summary>
        /// The value (child 2) is rewritten before the target (child 0), and the target is visited
        /// with true on WriteContexts; the operator in child 1 is not visited. For x += y, y is
        /// seen first, then x as a write.
        /// </summary>
        protected virtual GMLToken RewriteCompoundAssign(GMLToken token)
        {
            token.Children[2] = RewriteExpression(token.Children[2]);

            WriteContexts.Push(true);
            token.Children[0] = RewriteVariableTarget(token.Children[0]);
            WriteContexts.Pop();

            return token;
        }
        /// <summary>
        /// Reached from RewriteAssign when the operator child is eNullCoalesceAssign; it uses the
        /// same value-then-target order as a compound assignment.
        /// </summary>
        protected virtual GMLToken RewriteNullCoalesceAssign(GMLToken token)
        {
            token.Children[2] = RewriteExpression(token.Children[2]);

            WriteContexts.Push(true);
            token.Children[0] = RewriteVariableTarget(token.Children[0]);
            WriteContexts.Pop();

            return token;
        }
        protected virtual GMLToken RewriteAssign(GMLToken token)
        {
            // An assignment is expected to have target, operator and value children; any other
            // shape is left as it is.
            if (token.Children.Count != 3)
                return token;

            switch (token.Children[1].Token)
            {
                case eToken.eNullCoalesceAssign:
                    return RewriteNullCoalesceAssign(token);

                case eToken.eAssign:
                    // Here too the right-hand side is walked before the target, so an override
                    // sees the read before the write.
                    token.Children[2] = RewriteExpression(token.Children[2]);

                    WriteContexts.Push(true);
                    token.Children[0] = RewriteVariableTarget(token.Children[0]);
                    WriteContexts.Pop();
                    break;

                case eToken.eAssignPlus: //+=
                case eToken.eAssignMinus: //-=
                case eToken.eAssignTimes: //*=
                case eToken.eAssignDivide: // /=
                case eToken.eAssignOr: //|=
                case eToken.eAssignAnd: //&=
                case eToken.eAssignXor: //^=
                case eToken.eAssignMod: // %=
                    return RewriteCompoundAssign(token);
            }

            // Operator tokens not listed above fall through, so the node's children are not
            // visited.
            return token;
        }
        protected virtual GMLToken RewriteConstant(GMLToken token)
        {
            return token;
        }
        /// <summary>
        /// Does not read WriteContexts itself; callers set it, and overrides can check it. For eDot
        /// the walk goes two levels down and rewrites every grandchild as an expression, while the
        /// dot's direct children keep their slots. eVariable tolerates a null Children list, but
        /// eVariableSimple expects one to exist.
        /// </summary>
        protected virtual GMLToken RewriteVariableTarget(GMLToken token)
        {
            switch (token.Token)
            {
                case eToken.eDot:
                    for (int i = 0; i < token.Children.Count; i++)
                    {
                        var ch = token.Children[i];
                        for (int j = 0; j < ch.Children.Count; j++)
                            ch.Children[j] = RewriteExpression(ch.Children[j]);
                    }
                    break;
                case eToken.eVariable:
                    if ((token.Children != null))
                    {
                        for (int i = 0; i < token.Children.Count; i++)
                            token.Children[i] = RewriteExpression(token.Children[i]);
                    }
                    break;
                case eToken.eVariableSimple:
                    for (int i = 0; i < token.Children.Count; i++)
                        token.Children[i] = RewriteExpression(token.Children[i]);
                    break;

                case eToken.eConstant:
                case eToken.eFunction:
                default:
                    break;
            }

            return token;
        }
        protected virtual GMLToken RewriteUnary(GMLToken token)
        {
            // A unary node carries its single operand in child 0.
            token.Children[0] = RewriteExpression(token.Children[0]);
            return token;
        }
        protected virtual GMLToken RewriteBinary(GMLToken token)
        {
            // Children alternate operand, operator, operand, so only even indices are rewritten
            // and the list is expected to have an odd length. For a + b - c there are five
            // children, and indices 0, 2 and 4 are visited.
            token.Children[0] = RewriteExpression(token.Children[0]);
            for (int i = 1; i < token.Children.Count; i += 2)
                token.Children[i + 1] = RewriteExpression(token.Children[i + 1]);

            return token;
        }
        protected virtual GMLToken RewriteConditional(GMLToken token)
        {
            // The three children are rewritten as expressions in index order.
            token.Children[0] = RewriteExpression(token.Children[0]);
            token.Children[1] = RewriteExpression(token.Children[1]);
            token.Children[2] = RewriteExpression(token.Children[2]);
            return token;
        }
        protected virtual GMLToken RewriteFunctionDecl(GMLToken token)
        {
            // Needs at least the name, a child at index 1 and one more child; shorter nodes are
            // skipped and CurrentSignature is not changed.
            if (token.Children.Count < 3) return token;

            var obj = CurrentSignature;

            CurrentSignature = token.Object as FunctionMetadata;

            // process name
            if (token.Children[0].Text != "undefined")
            {
                WriteContexts.Push(true);
                token.Children[0] = RewriteVariableTarget(token.Children[0]);
                WriteContexts.Pop();
            }
            // RewriteBlock edits the block in place and returns the same token, so dropping its
            // result here loses nothing.
            if (CurrentSignature.NumOptionalArgs > 0) RewriteBlock(token.Children[CurrentSignature.OptionalIndex]);

            // The body follows the children at fixed indices: it starts at 2 and moves down one if
            // child 2 is a label and one more if there are optional arguments. With both present
            // the body is at index 4.
            int i_arg = 2;

            if (token.Children[2].Token == eToken.eLabel)
                i_arg++;

            if (CurrentSignature.NumOptionalArgs > 0)
                i_arg++;

            token.Children[i_arg] = RewriteBlock(token.Children[i_arg]);
            // Restoring the saved value makes the enclosing function's metadata current again
            // after a nested declaration.
            CurrentSignature = obj;

            return token;
        }
        protected virtual GMLToken RewriteComma(GMLToken token)
        {
            // Every operand of the comma operator is rewritten, in order.
            for (int i = 0; i < token.Children.Count; i++)
                token.Children[i] = RewriteExpression(token.Children[i]);
            return token;
        }
        protected virtual GMLToken RewriteArrayRef(GMLToken token)
        {
            // All children of the array reference, whether base or index, are visited as
            // expressions.
            for (int i = 0; i < token.Children.Count; i++)
                token.Children[i] = RewriteExpression(token.Children[i]);

            return token;
        }
        protected virtual GMLToken RewriteNullCoalesce(GMLToken token)
        {
            // The left and right operands are rewritten in that order.
            token.Children[0] = RewriteExpression(token.Children[0]);
            token.Children[1] = RewriteExpression(token.Children[1]);
            return token;
        }

        protected virtual GMLToken RewriteExpression(GMLToken token)
        {
            // Kinds not handled below, including eDup, eStructArrayOpen and any unlisted token,
            // are returned without their children being visited. Prefix and postfix operators
            // arrive here with isExpression set to true.
            switch (token.Token)
            {
                case eToken.eVariable:
                case eToken.eVariableSimple:
                case eToken.eDot:
                    return RewriteVariableTarget(token);
                case eToken.eNew:
                    return RewriteNew(token);
                case eToken.eConstant:
                    return RewriteConstant(token);
                case eToken.eFunction:
                    return RewriteFunction(token);
                case eToken.eDelete:
                    return RewriteDelete(token);
                case eToken.eFunctionDecl:
                    return RewriteFunctionDecl(token);
                case eToken.eConditional:
                    return RewriteConditional(token);
                case eToken.eCommaOperator:
                    return RewriteComma(token);
                case eToken.eArrayRef:
                    return RewriteArrayRef(token);
                case eToken.eDup:
                case eToken.eStructArrayOpen:
                    break;
                case eToken.eNullCoalesce:
                    return RewriteNullCoalesce(token);
                case eToken.eUnary:
                    return RewriteUnary(token);
                case eToken.eBinary:
                    return RewriteBinary(token);
                case eToken.ePre:
                    return RewritePrefix(token, true);
                case eToken.ePost:
                    return RewritePostfix(token, true);
                default:
                    break;
            }
            return token;
        }

        protected virtual GMLToken RewriteSwitch(GMLToken token)
        {
            // Child 0 is the switch subject; a node without cases is left untouched.
            if (token.Children.Count <= 1) return token;

            token.Children[0] = RewriteExpression(token.Children[0]);
            for (int i = 1; i < token.Children.Count; i++)
            {
                var ch = token.Children[i];
                switch (ch.Token)
                {
                    case eToken.eCase:
                        // A case label has its value in its first child.
                        ch.Children[0] = RewriteExpression(ch.Children[0]);
                        break;
                    case eToken.eCaseConstant:
                        ch.Children[0] = RewriteConstant(ch.Children[0]);
                        break;
                    case eToken.eDefault:
                    default:
                        // Body statements and default labels go through RewriteStatement; an
                        // eDefault token has no branch there, so it comes back unchanged.
                        token.Children[i] = RewriteStatement(ch);
                        break;
                }
            }

            return token;
        }
        protected virtual GMLToken RewriteBreak(GMLToken token)
        {
            return token;
        }
        protected virtual GMLToken RewriteContinue(GMLToken token)
        {
            return token;
        }
        protected virtual GMLToken RewriteExit(GMLToken token)
        {
            return token;
        }
        protected virtual GMLToken RewriteReturn(GMLToken token)
        {
            // A bare return with no value has no children and is skipped.
            if (token.Children.Count != 1) return token;

            token.Children[0] = RewriteExpression(token.Children[0]);

            return token;
        }
        protected virtual GMLToken RewritePrefix(GMLToken token, bool isExpression)
        {
            // isExpression is true when reached from RewriteExpression and false from
            // RewriteStatement; this base version handles both the same way.
            token.Children[0] = RewriteVariableTarget(token.Children[0]);
            return token;
        }
        protected virtual GMLToken RewritePostfix(GMLToken token, bool isExpression)
        {
            token.Children[0] = RewriteVariableTarget(token.Children[0]);
            return token;
        }
        protected virtual GMLToken RewriteCatch(GMLToken token)
        {
            // Only an eCatch node is walked: child 0 is the caught variable, visited as a target
            // without pushing a write context, and child 1 is the handler body.
            if (token.Token == eToken.eCatch)
            {
                token.Children[0] = RewriteVariableTarget(token.Children[0]);
                token.Children[1] = RewriteStatement(token.Children[1]);
            }
            return token;
        }
        protected virtual GMLToken RewriteFinally(GMLToken token)
        {
            // A finally node carries its body in child 0.
            if (token.Token == eToken.eFinally) token.Children[0] = RewriteStatement(token.Children[0]);
            return token;
        }
        protected virtual GMLToken RewriteTry(GMLToken token)
        {
            // Children are positional (body, catch, finally), and each is visited only if the list
            // reaches that index. The catch and finally helpers check the token kind themselves.
            if (token.Children.Count > 0) token.Children[0] = RewriteStatement(token.Children[0]);
            if (token.Children.Count > 1) token.Children[1] = RewriteCatch(token.Children[1]);
            if (token.Children.Count > 2) token.Children[2] = RewriteFinally(token.Children[2]);
            return token;
        }
        protected virtual GMLToken RewriteThrow(GMLToken token)
        {
            // A throw without an operand is left unchanged.
            if (token.Children.Count > 0) token.Children[0] = RewriteExpression(token.Children[0]);

            return token;
        }
        protected virtual GMLToken RewriteStatic(GMLToken token)
        {
            // The first child of each declarator goes through RewriteAssign, which skips it unless
            // it has the three-child assignment shape.
            foreach (var child in token.Children)
                if (child.Children.Count > 0) child.Children[0] = RewriteAssign(child.Children[0]);

            return token;
        }
        protected virtual GMLToken RewriteNew(GMLToken token)
        {
            // Every child of the new expression is rewritten as an expression.
            for (int i = 0; i < token.Children.Count; i++)
                token.Children[i] = RewriteExpression(token.Children[i]);

            return token;
        }
        protected virtual GMLToken RewriteDelete(GMLToken token)
        {
            // The operand of delete is in child 0.
            token.Children[0] = RewriteExpression(token.Children[0]);
            return token;
        }
        protected virtual GMLToken RewriteVarDeclaration(GMLToken token)
        {
            // A declarator with no children, as in a plain var x, is skipped. Otherwise its first
            // child is walked either as a block or as an assignment.
            foreach (var child in token.Children)
                if (child.Children.Count > 0)
                    if (child.Children[0].Token == eToken.eBlock)
                        child.Children[0] = RewriteBlock(child.Children[0]);
                    else
                        child.Children[0] = RewriteAssign(child.Children[0]);

            return token;
        }

        protected virtual GMLToken RewriteStatement(GMLToken token)
        {
            // Unlisted kinds, such as a bare expression token, are returned without their children
            // being visited. Prefix and postfix operators arrive here with isExpression set to
            // false.
            switch (token.Token)
            {
                case eToken.eBegin:
                case eToken.eBlock:
                    return RewriteBlock(token);
                case eToken.eAssign:
                    return RewriteAssign(token);
                case eToken.eFunction:
                    return RewriteFunction(token);
                case eToken.eIf:
                    return RewriteIf(token);
                case eToken.eWhile:
                    return RewriteWhile(token);
                case eToken.eDo:
                    return RewriteDo(token);
                case eToken.eFor:
                    return RewriteFor(token);
                case eToken.eRepeat:
                    return RewriteRepeat(token);
                case eToken.eExit:
                    return RewriteExit(token);
                case eToken.eBreak:
                    return RewriteBreak(token);
                case eToken.eContinue:
                    return RewriteContinue(token);
                case eToken.eWith:
                    return RewriteWith(token);
                case eToken.eReturn:
                    return RewriteReturn(token);
                case eToken.eSwitch:
                    return RewriteSwitch(token);
                case eToken.eVar:
                    return RewriteVarDeclaration(token);
                case eToken.eGlobalVar:
                    return RewriteGlobalVar(token);
                case eToken.eTry:
                    return RewriteTry(token);
                case eToken.eThrow:
                    return RewriteThrow(token);
                case eToken.eStatic:
                    return RewriteStatic(token);
                case eToken.eFunctionDecl:
                    return RewriteFunctionDecl(token);
                case eToken.eDot:
                    return RewriteVariableTarget(token);
                case eToken.ePre:
                    return RewritePrefix(token, false);
                case eToken.ePost:
                    return RewritePostfix(token, false);
                case eToken.eArrayRef:
                    return RewriteArrayRef(token);
                default:
                    break;
            }
            return token;
        }

        private GMLToken RewriteBlock(GMLToken token)
        {
            // Private and not virtual, so every block goes through this exact loop. The false
            // pushed around each statement means that, in x = y, y is visited with false on top
            // and x with the true pushed by RewriteAssign.
            for (int i = 0; i < token.Children.Count; i++)
            {
                WriteContexts.Push(false);
                token.Children[i] = RewriteStatement(token.Children[i]);
                WriteContexts.Pop();
            }
            return token;
        }

        public virtual GMLToken RewriteTopLevel(GMLToken token)
        {
            // Only a function declaration or a block is walked. eEOF and any other kind are
            // returned as they are.
            switch (token.Token)
            {
                case eToken.eEOF:
                    break;
                case eToken.eFunctionDecl:
                    return RewriteFunctionDecl(token);
                case eToken.eBlock:
                    return RewriteBlock(token);
            }
            return token;
        }
    }
}
