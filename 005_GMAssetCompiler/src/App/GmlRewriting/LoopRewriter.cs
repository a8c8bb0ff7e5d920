/*
 * Rewrites GML syntax trees so that break, continue, exit, return and throw inside the parts of a
 * try statement are turned into flag assignments or preceded by extra tokens. RewriteTry gives
 * each try its own pair of flag variables and pushes a token onto tstack when Flag4 is set. It
 * then rewrites each part either plainly or through Evaluate, which raises WrapDepth so that the
 * Break, Continue, Exit, Return and Throw overrides act. The depth counters, labels and stack are
 * saved and restored around each construct, so these overrides rely on being entered and left in
 * nesting order.
 */
using System.Collections.Generic;
using GMAssetCompiler;
using App.Compiler.Options;
using App.Compiler.Rewriting;
using App.CopyGroups;
using App.Ini.Model;

namespace App.GmlRewriting
{
    class LoopRewriter : GMLTreeRewriter
    {
        /// <summary>
        /// Flag variable names for the current try, e.g. __yy_breakEx0 and __yy_continueEx0;
        /// RewriteTry replaces them per try and restores the outer names afterwards.
        /// </summary>
        public string BreakLabel;

        public string ContinueLabel;

        /// <summary>
        /// Set by a rewritten break or continue; Evaluate clears it beforehand and, if it is set
        /// afterwards, builds the one-pass while loop, then restores the caller's value.
        /// </summary>
        public bool NeedsBlock;

        /// <summary>
        /// Tells RewriteTry that a jump in this try was rewritten and the flags must be declared;
        /// it is reset per try and restored afterwards, so an inner try's jumps do not mark the
        /// outer one.
        /// </summary>
        public bool HasWrapper;

        /// <summary>
        /// True inside a try with Flag4 set, or inside any try nested in one; exit, return and
        /// throw get the tstack copies only then.
        /// </summary>
        public bool InStackScope;

        /// <summary>
        /// Number of open Evaluate calls; every rewrite in this class needs it above zero, and
        /// function declarations reset it to 0.
        /// </summary>
        public int WrapDepth;

        /// <summary>
        /// Switches entered since the nearest loop or Evaluate call; a break is rewritten only at
        /// 0, because inside a switch it leaves the switch.
        /// </summary>
        public int ControlDepth;

        /// <summary>
        /// RewriteTry appends the re-issued continue and break only when this is above zero,
        /// because outside a loop they would have no target.
        /// </summary>
        public int LoopDepth;

        private Stack<GMLToken> tstack = new Stack<GMLToken>();
        /// <summary>
        /// Static and never reset, so label numbers stay distinct across all instances: the first
        /// try gets suffix 0, the next 1.
        /// </summary>
        private static int breaks = 0;

        /// <summary>
        /// True for GameMaker output, which skips the exit, return and throw rewrites; break and
        /// continue are still rewritten.
        /// </summary>
        public bool SkipRewrite;
        public LoopRewriter()
        {
            SkipRewrite = Program.MachineType.OutputType == OutputKind.GameMaker;
        }

        public GMLToken CloneTokenTree(GMLToken t)
        {
            // Builds r from t and then replaces each of r's children with a recursive clone, so
            // each tstack entry can be inserted at several exit points.
            GMLToken r = new GMLToken(t);
            for (int i = 0; i < r.Children.Count; i++)
                r.Children[i] = CloneTokenTree(r.Children[i]);
            return r;
        }

        /// <summary>
        /// Builds the assignment shape used throughout this class: an eAssign token with the
        /// variable, a second "=" token and a number constant as children. For example,
        /// (BreakLabel, 1) yields flag = 1.
        /// </summary>
        protected GMLToken MakeAssignment(string var, double val, int pos)
        {
            GMLToken block = new GMLToken(eToken.eAssign, pos, "=");
            GMLToken aname = new GMLToken(eToken.eVariable, pos, var);
            aname.Value = new TokenValue(-7);
            aname.Id = -7;
            GMLToken bval = new GMLToken(eToken.eConstant, pos, val.ToString());
            bval.Value = new TokenValue();
            bval.Value.Kind = eKind.eNumber;
            bval.Value.ValueI = val;

            block.Children.Add(aname);
            block.Children.Add(new GMLToken(eToken.eAssign, pos, "="));
            block.Children.Add(bval);
            return block;
        }

        /// <summary>
        /// Becomes { ContinueLabel = 1; continue; }. In Evaluate's one-pass loop that continue
        /// returns to the loop test, the flag check then breaks out, and RewriteTry continues the
        /// real loop. ControlDepth is not checked here.
        /// </summary>
        protected override GMLToken RewriteContinue(GMLToken token)
        {
            GMLToken block = token;
            if (WrapDepth > 0)
            {
                // Set up the return block
                block = new GMLToken(eToken.eBlock, token.Index, "{");

                // Add the thing we made
                GMLToken assn = MakeAssignment(ContinueLabel, 1, token.Index);
                block.Children.Add(assn);
                block.Children.Add(token);
                NeedsBlock = true;
                HasWrapper = true;
            }
            return block;
        }

        protected override GMLToken RewriteSwitch(GMLToken token)
        {
            ControlDepth++;
            token = base.RewriteSwitch(token);
            ControlDepth--;
            return token;
        }

        /// <summary>
        /// Becomes { BreakLabel = 1; break; }, which leaves Evaluate's one-pass loop; RewriteTry
        /// then breaks the enclosing loop.
        /// </summary>
        protected override GMLToken RewriteBreak(GMLToken token)
        {
            GMLToken block = token;
            if (ControlDepth == 0 && WrapDepth > 0)
            {
                // Set up the return block
                block = new GMLToken(eToken.eBlock, token.Index, "{");

                // Add the thing we made
                GMLToken assn = MakeAssignment(BreakLabel, 1, token.Index);
                block.Children.Add(assn);
                block.Children.Add(token);
                NeedsBlock = true;
                HasWrapper = true;
            }
            return block;
        }

        protected override GMLToken RewriteExit(GMLToken token)
        {
            token = base.RewriteExit(token);

            GMLToken block = token;
            // Result: { clone of each tstack entry; exit }. Stack enumeration starts at the most
            // recent push, so the innermost try's token comes first.
            if (!SkipRewrite && WrapDepth > 0 && InStackScope)
            {
                // Set up the return block
                block = new GMLToken(eToken.eBlock, token.Index, "{");

                foreach (GMLToken child in tstack)
                    block.Children.Add(CloneTokenTree(child));

                // Put originak back inside
                block.Children.Add(token);
            }
            return block;
        }

        protected override GMLToken RewriteReturn(GMLToken token)
        {
            token = base.RewriteReturn(token);

            GMLToken block = token;
            if (!SkipRewrite && WrapDepth > 0 && InStackScope)
            {
                // Set up the return block
                block = new GMLToken(eToken.eBlock, token.Index, "{");

                // Put a copy of the return value on the stack rather then the value at runtime, as the runtime value may change
                GMLToken brkT = new GMLToken(eToken.eReturn, token.Index, "return");
                // The value is assigned to copyVar and evaluated once before the unwind copies
                // run, e.g. return x becomes { copyVar = x; copies; return copyVar; }.
                if (token.Children.Count > 0)
                {
                    // Pass it through
                    GMLToken srcT = token.Children[0];
                    GMLToken newA = new GMLToken(eToken.eAssign, srcT.Index, "=");
                    GMLToken anam = new GMLToken(eToken.eVariable, srcT.Index, "copyVar");
                    anam.Value = new TokenValue(-7);
                    anam.Id = -7;
                    newA.Children.Add(anam);
                    newA.Children.Add(new GMLToken(eToken.eAssign, srcT.Index, "="));
                    newA.Children.Add(srcT);

                    block.Children.Add(newA);
                    brkT.Children.Add(anam);
                }

                // Add the unwind ops
                foreach (var child in tstack)
                    block.Children.Add(CloneTokenTree(child));
                block.Children.Add(brkT);
            }
            return block;
        }

        protected override GMLToken RewriteThrow(GMLToken token)
        {
            token = base.RewriteThrow(token);

            GMLToken block = token;
            // Only the top of tstack is cloned here, while exit and return clone every entry.
            if (!SkipRewrite && WrapDepth > 0 && InStackScope)
            {
                // Set up the return block
                block = new GMLToken(eToken.eBlock, token.Index, "{");

                // Add the unwind op
                block.Children.Add(CloneTokenTree(tstack.Peek()));

                // Put originak back inside
                block.Children.Add(token);
            }
            return block;
        }

        protected override GMLToken RewriteFunctionDecl(GMLToken token)
        {
            // A function body starts afresh: the stack, InStackScope, WrapDepth and LoopDepth are
            // reset so nothing inside it is rewritten for an enclosing try or loop. ControlDepth
            // and the labels are kept.
            Stack<GMLToken> savedStack = tstack;
            bool savedInStackScope = InStackScope;
            int savedWrapDepth = WrapDepth;
            InStackScope = false;
            WrapDepth = 0;
            
            tstack = new Stack<GMLToken>();
            int savedLoopDepth = LoopDepth;
            LoopDepth = 0;

            token = base.RewriteFunctionDecl(token);

            LoopDepth = savedLoopDepth;
            tstack = savedStack;
            WrapDepth = savedWrapDepth;
            InStackScope = savedInStackScope;

            return token;
        }

        protected override GMLToken RewriteWhile(GMLToken token)
        {
            // Resetting ControlDepth makes a break directly in the loop body ignore switches
            // outside the loop; LoopDepth tells RewriteTry that a loop encloses it. Do, for,
            // repeat and with below do the same.
            int savedControlDepth = ControlDepth;
            ControlDepth = 0;
            LoopDepth++;
            token = base.RewriteWhile(token);
            LoopDepth--;
            ControlDepth = savedControlDepth;
            return token;
        }

        protected override GMLToken RewriteDo(GMLToken token)
        {
            int savedControlDepth = ControlDepth;
            ControlDepth = 0;
            LoopDepth++;
            token = base.RewriteDo(token);
            LoopDepth--;
            ControlDepth = savedControlDepth;
            return token;

        }

        protected override GMLToken RewriteFor(GMLToken token)
        {
            int savedControlDepth = ControlDepth;
            ControlDepth = 0;
            LoopDepth++;
            token = base.RewriteFor(token);
            LoopDepth--;
            ControlDepth = savedControlDepth;
            return token;
        }

        protected override GMLToken RewriteRepeat(GMLToken token)
        {
            int savedControlDepth = ControlDepth;
            ControlDepth = 0;
            LoopDepth++;
            token = base.RewriteRepeat(token);
            LoopDepth--;
            ControlDepth = savedControlDepth;
            return token;
        }

        protected override GMLToken RewriteWith(GMLToken token)
        {
            int savedControlDepth = ControlDepth;
            ControlDepth = 0;
            LoopDepth++;
            token = base.RewriteWith(token);
            LoopDepth--;
            ControlDepth = savedControlDepth;
            return token;
        }

        protected override GMLToken RewriteTry(GMLToken token)
        {
            // Each try gets fresh flag names, and the outer names and HasWrapper are restored at
            // the end, so nested tries keep separate flags.
            string savedBreakLabel = BreakLabel;
            string savedContinueLabel = ContinueLabel;
            BreakLabel = string.Format("__yy_breakEx{0}", breaks);
            ContinueLabel = string.Format("__yy_continueEx{0}", breaks);
            breaks++;
            bool savedHasWrapper = HasWrapper;
            HasWrapper = false;

            // token.Object must be a CompileOptions, otherwise c is null and reading c.Flag4
            // throws.
            CompileOptions c = token.Object as CompileOptions;
            bool savedInStackScope = InStackScope;
            InStackScope = savedInStackScope || c.Flag4;
            // Pushed before any part is rewritten, so exits in all three parts receive a clone; it
            // is popped at the end.
            if (c.Flag4)
                tstack.Push(token.Children[2].Children[0]);
            // Flag1, or Flag4 with Flag6 but not Flag5, sends the first part through Evaluate,
            // otherwise it gets a plain rewrite. Flag2 and Flag3 choose the same way for the parts
            // guarded by Flag5 and Flag4, and a part whose guard is off is not rewritten.
            if (c.Flag1 || (c.Flag4 && c.Flag6 && !c.Flag5))
                token.Children[0] = Evaluate(token.Children[0]);
            else
                token.Children[0] = base.RewriteStatement(token.Children[0]);
            if (c.Flag5)
                if (c.Flag2)
                    token.Children[1].Children[1] = Evaluate(token.Children[1].Children[1]);
                else
                    token.Children[1].Children[1] = base.RewriteStatement(token.Children[1].Children[1]);
            if (c.Flag4) { 
                if (c.Flag3)
                    token.Children[2].Children[0] = Evaluate(token.Children[2].Children[0]);
                else
                    token.Children[2].Children[0] = base.RewriteStatement(token.Children[2].Children[0]);
            }
            InStackScope = savedInStackScope;

            GMLToken block = token;
            // Result: { var BreakLabel = 0, ContinueLabel = 0; try; if (ContinueLabel) continue;
            // if (BreakLabel) break; }, where the two ifs are added only inside a loop and the
            // zeroing clears flags from an earlier pass.
            if (HasWrapper)
            {
                block = new GMLToken(eToken.eBlock, block.Index, "{");
                GMLToken brk = new GMLToken(eToken.eVar, token.Index, "var");
                GMLToken btok = new GMLToken(eToken.eConstant, token.Index, BreakLabel);
                btok.Value = new TokenValue();

                GMLToken assn = MakeAssignment(BreakLabel, 0, token.Index);

                btok.Children.Add(assn);
                GMLToken rtok = new GMLToken(eToken.eConstant, token.Index, ContinueLabel);
                rtok.Value = new TokenValue();
                GMLToken reset = MakeAssignment(ContinueLabel, 0, token.Index);
                rtok.Children.Add(reset);
                brk.Children.Add(btok);
                brk.Children.Add(rtok);

                block.Children.Add(brk);
                block.Children.Add(token);

                if (LoopDepth > 0)
                {
                    // Wrap in an if to pop out the continue
                    GMLToken  ifg = new GMLToken (eToken.eIf, token.Index, "if");
                    block.Children.Add(ifg);
                    GMLToken  test = new GMLToken(eToken.eVariable, token.Index, ContinueLabel);
                    test.Value = new TokenValue(-7);
                    test.Id = -7;
                    GMLToken cont = new GMLToken  (eToken.eContinue, token.Index, "continue");
                    ifg.Children.Add(test);
                    ifg.Children.Add(cont);


                    GMLToken if2 = new GMLToken(eToken.eIf, token.Index, "if");
                    block.Children.Add(if2);
                    GMLToken test2 = new GMLToken(eToken.eVariable, token.Index, BreakLabel);
                    test2.Value = new TokenValue(-7);
                    test2.Id = -7;
                    GMLToken dobr = new GMLToken(eToken.eBreak, token.Index, "break");
                    if2.Children.Add(test2);
                    if2.Children.Add(dobr);

                }
            }
            BreakLabel = savedBreakLabel;
            HasWrapper = savedHasWrapper;
            ContinueLabel = savedContinueLabel;

            // Pops this try's entry, keeping tstack balanced for the enclosing try.
            if (c.Flag4)
                tstack.Pop();

            return block;
        }

        /// <summary>
        /// Rewrites a part with WrapDepth raised and ControlDepth at 0. If a jump was rewritten, it
        /// returns { while (1) { if (ContinueLabel) break; part; break; } }, where the trailing
        /// break makes the loop run only once.
        /// </summary>
        private GMLToken Evaluate(GMLToken token)
        {
            bool savedNeedsBlock = NeedsBlock;
            NeedsBlock = false;
            int savedControlDepth = ControlDepth;
            ControlDepth = 0;
            WrapDepth++;
            GMLToken block = RewriteStatement(token);
            WrapDepth--;
            ControlDepth = savedControlDepth;
            if (NeedsBlock)
            {
                // Set up the return block
                GMLToken fblock = new GMLToken(eToken.eBlock, token.Index, "{");
                GMLToken whileS = new GMLToken(eToken.eWhile, token.Index, "while");
                fblock.Children.Add(whileS); 
                GMLToken cval = new GMLToken(eToken.eConstant, token.Index, "true");
                cval.Value = new TokenValue();
                cval.Value.Kind = eKind.eNumber;
                cval.Value.ValueI = 1;
                whileS.Children.Add(cval);

                // Set up the body of the true loop
                GMLToken lblock = new GMLToken(eToken.eBlock, token.Index, "{");
                whileS.Children.Add(lblock);
                GMLToken ifC = new GMLToken(eToken.eIf, token.Index, "if");
                lblock.Children.Add(ifC);
                GMLToken test2 = new GMLToken(eToken.eVariable, token.Index, ContinueLabel);
                test2.Value = new TokenValue(-7);
                test2.Id = -7;
                GMLToken contB = new GMLToken(eToken.eBreak, token.Index, "break");
                ifC.Children.Add(test2);
                ifC.Children.Add(contB);

                lblock.Children.Add(block);
                GMLToken breakL = new GMLToken(eToken.eBreak, token.Index, "break");
                lblock.Children.Add(breakL);
                block = fblock;
            }
            NeedsBlock = savedNeedsBlock;
            return block;
        }
    }
}
