/*
 * Translates variable references and literal tokens into C++ source text while tracking which
 * variables have been loaded or stored in each nested scope. ResolveVarName turns a GML name and
 * its object index into a C++ identifier and sets flags on the CPPVarRef; TrackVarUsage and
 * TrackVarStore then record that reference against a per-name CPPLocalVar and add load or store
 * records to the tracker on top of VarTracking. Scopes are pushed and popped on that stack around
 * generated blocks, and the emitters share TypeStack: each one pushes the C++ type of the text it
 * returns, and EmitOperandCast rewrites that top entry when it adds a cast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Compiler.Core;
using CurveHandles;
using Bindings;
using MemberDefinitions;
using App.Json;


namespace GMAssetCompiler
{

    internal sealed partial class GML2CPP : GmlTokenRewriter
    {

        /// <summary>
        /// Builds the C++ identifier for a variable from vref.ObjInd, an optional object-reference
        /// expression and the built-in tables, and fills vref with the matching flags. It clears
        /// SelfOrOther first so a reused vref does not keep it. For -6, a name found in LocalNames
        /// is first turned into a local (-7).
        /// </summary>
        string ResolveVarName(string name, CPPVarRef vref, GMLToken tok)
        {
            string str = string.Empty;
            vref.SelfOrOther = false;
            if (vref.ObjInd == -6)
            {
                if (LocalNames.ContainsKey(name))
                {
                    vref.ObjInd = -7;
                }
            }
            switch (vref.ObjInd)
            {
                case -9:
                case -8:
                    // Argument order puts the reference name first, then StoreCount, then the CRC
                    // as eight hex digits. With name "hp", Name "e", StoreCount 2 and Crc 0x1A
                    // this gives "oe20000001A_hp"; with no reference expression it gives
                    // "o000000000_hp".
                    str = string.Format("o{1}{3}{2:X8}_{0}", name, vref.ObjRefExpr?.Name, vref.ObjRefExpr != null ? vref.ObjRefExpr.Crc : 0, vref.ObjRefExpr != null ? vref.ObjRefExpr.StoreCount : 0);
                    var tmpSelfObj = string.Format("self_{0}", name);
                    vref.Var = new BuiltinVariable();
                    BuiltinVariable gmvar;
                    if (GMLCompile.BuiltinVariables.TryGetValue(name, out gmvar) || GMLCompile.FixedVariables.TryGetValue(name, out gmvar))
                    {
                        vref.BuiltIn = true;
                        vref.BuiltInName = name;
                    }
                    else if (GMLCompile.AccessorPropertyTable.TryGetValue(name, out gmvar) ||
                             (GMLCompile.ImplicitVariables.TryGetValue(name, out gmvar)))
                    {
                        vref.BuiltIn = true;
                        vref.BuiltInName = name;
                    }
                    else
                    {
                        // A name in none of the built-in tables is treated as an instance variable
                        // and indexed through its "self_" name, which is registered once in
                        // InstanceVariables.
                        vref.VarInd = tmpSelfObj;
                        vref.IndexName = vref.VarInd;
                        GML2CPP.AddInstVar(vref.IndexName, name);
                    }
                    break;
                case -7:
                    // Locals take only the plain "local_" prefix; the CRC argument is not used by
                    // the format string.
                    str = string.Format("local_{0}", name, vref.ObjRefExpr != null ? vref.ObjRefExpr.Crc : 0);
                    break;
                case -6:
                    // ObjInd is rewritten to -1 here, so a non-built-in name that jumps to case
                    // -16 is formatted with the "s" prefix as a self variable.
                    vref.ObjInd = -1;
                    BuiltinVariable tmpGmv;
                    if (GMLCompile.BuiltinVariables.TryGetValue(name, out tmpGmv) || GMLCompile.FixedVariables.TryGetValue(name, out tmpGmv))
                    {
                        if (vref.ObjRefExpr != null)
                            str = string.Format("global_builtin_{0}_{1:X8}", name, vref.ObjRefExpr.Crc);
                        else
                            str = string.Format("global_builtin_{0}", name);
                        vref.Var = tmpGmv;
                        vref.Volatile = true;
                        vref.BuiltIn = true;
                        vref.BuiltInName = name;
                    }
                    else
                    {
                        goto case -16;
                    }
                    break;
                case -5:
                    // The global_ name is recorded as a global variable and returned.
                    str = string.Format("global_{0}", name, vref.ObjRefExpr != null ? vref.ObjRefExpr.Crc : 0);
                    if (!GlobalVariables.ContainsKey(str))
                        GlobalVariables.Add(str, name);
                    break;
                default:
                    // For any other object index, only the accessor and implicit tables are
                    // checked, not BuiltinVariables or FixedVariables. A user variable gets an "o"
                    // name carrying the numeric index and is flagged as both self-or-other and an
                    // object reference; a built-in name gets an "i" name instead.
                    if (!(GMLCompile.AccessorPropertyTable.TryGetValue(name, out BuiltinVariable gmv5) || GMLCompile.ImplicitVariables.TryGetValue(name, out gmv5)))
                    {
                        str = string.Format("o{1}{3}{2:X8}_{0}", name, vref.ObjInd, vref.ObjRefExpr != null ? vref.ObjRefExpr.Crc : 0, vref.ObjRefExpr != null ? vref.ObjRefExpr.StoreCount : 0);
                        var tmpSelfOrOtherObj = string.Format("self_{0}", name);
                        GML2CPP.AddInstVar(tmpSelfOrOtherObj, name);
                        vref.Var = new BuiltinVariable();
                        vref.VarInd = tmpSelfOrOtherObj;
                        vref.SelfOrOther = true;
                        vref.ObjectRef = true;
                        vref.IndexName = tmpSelfOrOtherObj;
                    }
                    else
                    {
                        str = string.Format("i{1}{3}{2:X8}_{0}", name, vref.ObjInd, vref.ObjRefExpr != null ? vref.ObjRefExpr.Crc : 0, vref.ObjRefExpr != null ? vref.ObjRefExpr.StoreCount : 0);
                        vref.Var = new BuiltinVariable();
                        vref.BuiltIn = true;
                        vref.BuiltInName = name;
                    }
                    break;
                case -16:
                case -2:
                case -1:
                    // The prefix comes from the index: -2 gives "o", -1 gives "s" and -16 gives
                    // "st". For example, a non-accessor name "speed" at -2 with Crc 0xABCD becomes
                    // "oself_speed_0000ABCD". An accessor "x" at -1 with no reference expression
                    // becomes "sbuiltin_x".
                    if (!(GMLCompile.AccessorPropertyTable.TryGetValue(name, out BuiltinVariable gmvar7) || GMLCompile.ImplicitVariables.TryGetValue(name, out gmvar7)))
                    {
                        if (vref.ObjRefExpr != null)
                            str = string.Format("{1}self_{0}_{2:X8}", name, vref.ObjInd == -2 ? "o" : vref.ObjInd == -1 ? "s" : "st", vref.ObjRefExpr.Crc);
                        else
                            str = string.Format("{1}self_{0}", name, vref.ObjInd == -2 ? "o" : vref.ObjInd == -1 ? "s" : "st");
                        vref.SelfOrOther = true;
                        vref.IndexName = string.Format("self_{0}", name);
                        AddInstVar(vref.IndexName, name);
                    }
                    else
                    {
                        // Built-in accessors are marked Volatile, so TrackVarUsage never reuses an
                        // earlier load of them and reloads each time.
                        if (vref.ObjRefExpr != null)
                            str = string.Format("{1}builtin_{0}_{2:X8}", name, vref.ObjInd == -2 ? "o" : vref.ObjInd == -1 ? "s" : "st", vref.ObjRefExpr.Crc);
                        else
                            str = string.Format("{1}builtin_{0}", name, vref.ObjInd == -2 ? "o" : vref.ObjInd == -1 ? "s" : "st");
                        vref.Var = gmvar7;
                        vref.Volatile = true;
                        vref.BuiltIn = true;
                        vref.BuiltInName = name;
                    }
                    break;
            }
            return str;
        }

        /// <summary>
        /// Keeps the first original name recorded for a mangled key. Later calls with the same key
        /// are ignored rather than throwing on the duplicate.
        /// </summary>
        static void AddInstVar(string varname, string originalname)
        {
            if (!InstanceVariables.ContainsKey(varname))
            {
                InstanceVariables.Add(varname, originalname);
            }
        }

        /// <summary>
        /// Compares two string lists element by element. The same reference, including both being
        /// null, counts as equal, and two empty lists are equal. If only one is null or the counts
        /// differ, the result is false.
        /// </summary>
        bool ListsEqual(List<string> A, List<string> B)
        {
            bool flag = object.ReferenceEquals(A, B);
            if (!flag && A != null && B != null && A.Count == B.Count)
            {
                flag = true;
                // Walks from the last element down and stops at the first mismatch, leaving flag
                // false.
                int i = A.Count - 1;
                while (flag)
                {
                    if (i < 0)
                        break;
                    flag = (A[i] == B[i]);
                    i--;
                }
            }
            return flag;
        }

        /// <summary>
        /// Decides whether a read of name can reuse the value already loaded in the current context
        /// or needs a fresh load. When a reload is needed, it writes a C++ comment giving the
        /// reason into sb, makes vref the cached reference and records a load ref on the top
        /// tracker.
        /// </summary>
        void TrackVarUsage(string name, CPPVarRef vref, StringBuilder sb)
        {
            vref.Name = name;
            CPPLocalVar localVar = this.GetOrAddLocalVar(name);

            // Local references are cached but produce no load ref, because locals need no load
            // from an instance.
            if (vref.Local == true)
            {
                localVar.VarRef = vref;
                sb.AppendFormat("/* local */");
                return;
            }

            // Reuse needs a non-volatile cached reference from the same context ID as the top
            // tracker, with equal array indices, ObjInd and VarInd and an assignable kind. The
            // three ObjRefExpr clauses together require that both references have no object
            // expression, or that both have one with the same Name and Crc.
            if (
                ((localVar.VarRef != null && !localVar.VarRef.Volatile && (localVar.VarRef.ContextID == VarTracking.Peek().ID
                      && ListsEqual(localVar.VarRef.ArrInd, vref.ArrInd) && localVar.VarRef.ObjInd == vref.ObjInd && localVar.VarRef.VarInd == vref.VarInd && IsAssignable(localVar.VarRef.Kind, vref.Kind))))
                    && (localVar.VarRef.ObjRefExpr == null || vref.ObjRefExpr == null || (localVar.VarRef.ObjRefExpr.Name == vref.ObjRefExpr.Name && localVar.VarRef.ObjRefExpr.Crc == vref.ObjRefExpr.Crc))
                    && (localVar.VarRef.ObjRefExpr != null || vref.ObjRefExpr == null)
                    && (!(localVar.VarRef.ObjRefExpr != null && vref.ObjRefExpr == null))
                    )
            {
                if (!IsAssignable(localVar.VarRef.Kind, vref.Kind))
                {
                    sb.AppendFormat("/* kind changed from {0:G} to {1:G} */", localVar.VarRef.Kind, vref.Kind);
                }
                // Always update kind.
                localVar.VarRef.Kind = vref.Kind;
                return;
            }
            else
            if (localVar.VarRef == null)
            {
                // The remaining branches only choose which diagnostic comment to emit, checked in
                // this priority order. "unsure" is reached when none of the listed fields differ,
                // as when only the ObjRefExpr comparison failed.
                sb.Append("/* First usage */");
            }
            else
            if (localVar.VarRef.Volatile)
            {
                sb.Append("/* volatile */");
            }
            else
            if (localVar.VarRef.ContextID != VarTracking.Peek().ID)
            {
                sb.AppendFormat("/* context id changed from {0} to {1}*/", localVar.VarRef.ContextID, VarTracking.Peek().ID);
            }
            else
            if (!ListsEqual(localVar.VarRef.ArrInd, vref.ArrInd))
            {
                sb.AppendFormat("/* array index changed from {0} to {1}*/", localVar.VarRef.ArrInd, vref.ArrInd);
            }
            else
            if (localVar.VarRef.ObjInd != vref.ObjInd)
            {
                sb.AppendFormat("/* object index changed from {0} to {1} */", localVar.VarRef.ObjInd, vref.ObjInd);
            }
            else
            if (localVar.VarRef.VarInd != vref.VarInd)
            {
                sb.AppendFormat("/* variable index changed from {0} to {1} */", localVar.VarRef.VarInd, vref.VarInd);
            }
            else
            if (localVar.VarRef.Kind != vref.Kind)
            {
                sb.AppendFormat("/* kind changed from {0:G} to {1:G} */", localVar.VarRef.Kind, vref.Kind);
            }
            else
            {
                sb.AppendFormat("/* unsure */");
            }
            // OriginalContextID is set only on first use, so it keeps the context where the name
            // was first loaded. PushVarScope uses it to decide which entries to invalidate.
            var cid = VarTracking.Peek().ID;
            if (localVar.VarRef == null)
                vref.OriginalContextID = cid;
            localVar.VarRef = vref;
            localVar.VarRef.ContextID = cid;
            this.AddLoadRef(localVar.VarRef);
        }

        /// <summary>
        /// Makes vref the current reference for name, so a later TrackVarUsage compares against the
        /// stored value. The kind held before the store is saved in PrevKind, or eNone if the name
        /// was never seen. StoreCount grows with each store, and only non-local stores are added to
        /// StoreRefs.
        /// </summary>
        void TrackVarStore(string name, CPPVarRef vref)
        {
            vref.Name = name;
            CPPLocalVar localVar = GetOrAddLocalVar(name);
            vref.PrevKind = localVar.VarRef != null ? localVar.VarRef.Kind : eKind.eNone;
            localVar.VarRef = vref;
            localVar.StoreCount++;
            if (!vref.Local)
            {
                AddStoreRef(vref);
            }
        }

        /// <summary>
        /// Opens a nested tracking scope built from the current top tracker. With Invalidate, every
        /// tracker on the stack is walked first, and declared self-or-other variables whose
        /// original context is still active are marked as not Loaded.
        /// </summary>
        void PushVarScope(bool Invalidate = false)
        {

            if (Invalidate == true)
            {
                foreach (var btr in this.VarTracking)
                {
                    foreach (var tr in btr.DeclaredVars)
                    {
                        if (tr.Value.VarRef != null && tr.Value.VarRef.SelfOrOther == true && this.IsContextInUse(tr.Value.VarRef.OriginalContextID))
                        {
                            tr.Value.Loaded = false;
                        }
                    }
                }
            }

            // The new tracker is built from the current top, so the stack must already hold at
            // least one tracker; Peek on an empty stack throws.
            VarTracking.Push(new VarTracker(VarTracking.Peek()));

        }

        // Keep the current variable table, but empty the rest of the load and store refs
        void PushUndeclaredScope()
        {
            Dictionary<string, CPPLocalVar> unDeclaredVars = VarTracking.Peek().UnDeclaredVars;
            Dictionary<string, CPPLocalVar> declaredVars = VarTracking.Peek().DeclaredVars;

            // The two dictionaries are assigned by reference, so variables declared inside this
            // scope stay visible in the outer tracker after the pop.
            VarTracking.Push(new VarTracker());

            VarTracking.Peek().UnDeclaredVars = unDeclaredVars;
            VarTracking.Peek().DeclaredVars = declaredVars;
        }

        /// <summary>
        /// Removes and returns the top tracker so the caller can read its load and store refs.
        /// </summary>
        VarTracker PopVarScope()
        {
            return VarTracking.Pop();
        }

        /// <summary>
        /// Pops in the same way as PopVarScope. EmitShortCircuit calls it and ignores the returned
        /// tracker.
        /// </summary>
        VarTracker DiscardVarScope()
        {
            return VarTracking.Pop();
        }

        /// <summary>
        /// Checks whether any tracker still on the stack has this ID.
        /// </summary>
        bool IsContextInUse(int id)
        {
            return VarTracking.Any(cid => cid.ID == id);
        }

        void AddLoadRef(CPPVarRef vref)
        {
            int totalIndex = vref.ArrInd != null ? vref.ArrInd.Count : 0;
            if (totalIndex == 1 && vref.ArrInd[0] == "ARRAY_INDEX_NO_INDEX")
            {
                totalIndex--;
            }
            // A variable load is recorded once per top tracker for each combination of context ID,
            // object-reference expression (compared with ==) and name.
            if (!VarTracking.Peek().LoadRefs.Any(lr => lr.Type == LoadKind.Variable && (lr.Ref.ContextID == vref.ContextID && lr.Ref.ObjRefExpr == vref.ObjRefExpr && lr.Ref.Name == vref.Name)))
            {
                VarTracking.Peek().LoadRefs.Add(new LoadRecord(LoadKind.Variable, null, vref));
            }
        }

        void AddStoreRef(CPPVarRef vref)
        {
            // Only the first store of a name in a given context is recorded. Later stores of that
            // name with the same ContextID are skipped.
            if (!VarTracking.Peek().StoreRefs.Any(lr => lr.ContextID == vref.ContextID && lr.Name == vref.Name))
            {
                VarTracking.Peek().StoreRefs.Add(vref);
            }
        }

        /// <summary>
        /// Constant loads are de-duplicated by their AssignmentInfo target within the top tracker.
        /// </summary>
        void AddConstLoadRef(AssignmentInfo target)
        {
            if (!VarTracking.Peek().LoadRefs.Any(lr => lr.Type == LoadKind.Constant && lr.RefVariable == target))
            {
                VarTracking.Peek().LoadRefs.Add(new LoadRecord(LoadKind.Constant, target, null));
            }
        }

        /// <summary>
        /// Returns the top tracker's live list rather than a copy, so EmitShortCircuit can append
        /// to it directly.
        /// </summary>
        List<LoadRecord> GetLoadRefs()
        {

            return VarTracking.Peek().LoadRefs;
        }




        /// <summary>
        /// Returns the top tracker's live store list; changes made by the caller affect that
        /// tracker.
        /// </summary>
        List<CPPVarRef> GetStoreRefs()
        {

            return VarTracking.Peek().StoreRefs;
        }


        void EmptyHook()
        {

        }

        /// <summary>
        /// Turns a literal token into C++ text and pushes its result type on TypeStack. eNone and
        /// eConstant tokens report an error, return an empty builder and push nothing.
        /// </summary>
        StringBuilder EmitConstant(GMLToken current)
        {

            StringBuilder copy = new StringBuilder();

            switch (current.Value.Kind)
            {
                case eKind.eNone:
                    this.ReportError("None constant token", current);
                    break;
                case eKind.eNumber:
                    // Truncating to long and widening back to double tests whether the value is
                    // integral. For example, 3.0 survives unchanged, but 2.5 becomes 2.0 and so
                    // takes the floating-point path.
                    double tmp = (long)current.Value.ValueI;
                    if (current.Text == "true" || current.Text == "false")
                    {
                        copy.AppendFormat("YYRValue({0}!=0)", (long)tmp);
                        TypeStack.Push(eVM_Type.eVMT_Bool);
                    }
                    else if (tmp == current.Value.ValueI)
                    {
                        // An integral value that fits in 32 bits is written as a plain int
                        // literal; a larger one is written with an int64 cast and typed Long.
                        var tmpint = (long)tmp;
                        if (tmpint <= Int32.MaxValue && tmpint >= Int32.MinValue)
                        {
                            if (tmpint <= Int16.MaxValue && tmpint >= Int16.MinValue)
                            {
                                copy.AppendFormat("{0}", (int)tmpint);
                                TypeStack.Push(eVM_Type.eVMT_Int);
                            }
                            else
                            {
                                copy.AppendFormat("{0}", (int)tmpint);
                                TypeStack.Push(eVM_Type.eVMT_Int);
                            }
                        }
                        else
                        {
                            copy.AppendFormat("(int64){0}", tmpint);
                            TypeStack.Push(eVM_Type.eVMT_Long);
                        }
                    }
                    else
                    {

                        if (double.IsPositiveInfinity(current.Value.ValueI))
                        {
                            copy.AppendFormat("INFINITY");
                        }
                        else if (double.IsNegativeInfinity(current.Value.ValueI))
                        {
                            copy.AppendFormat("-INFINITY");
                        }
                        else if (double.IsNaN(current.Value.ValueI))
                        {
                            copy.AppendFormat("NAN");
                        }
                        else
                        {
                            // Tries the 16-digit form first and keeps it only if parsing it back
                            // gives the identical bit pattern. 0.1 round-trips as "0.1", but
                            // 0.1+0.2 prints as "0.3", which parses to different bits.
                            var tcheck = current.Value.ValueI.ToString(@"G16", Program.InvariantCulture);
                            var crccheck = BitConverter.DoubleToInt64Bits(Convert.ToDouble(tcheck, Program.InvariantCulture));
                            var fcrccheck = BitConverter.DoubleToInt64Bits(current.Value.ValueI);
                            if (crccheck == fcrccheck)
                            {
                                copy.Append(tcheck);
                            }
                            else
                            {
                                // When 16 digits are not exact, the raw 64-bit pattern is assigned
                                // to a numbered __d temporary and reinterpreted as a double. The
                                // readable text is kept in a trailing comment, and each use takes
                                // the next temporary number.
                                UsesExactFP = true;
                                copy.AppendFormat("*(double*)( __d{2}=0x{0:X16}, &__d{2}) /* {1} */", fcrccheck, tcheck, NumExactFPNeeded);
                                NumExactFPNeeded++;
                            }
                        }
                        TypeStack.Push(eVM_Type.eVMT_Double);
                    }
                    break;
                case eKind.eString:
                    string str = current.Value.ValueS;
                    // The array has one more byte than the UTF-8 encoding needs; that byte stays
                    // zero as the terminator.
                    byte[] by = new byte[Encoding.UTF8.GetByteCount(str) + 1];
                    Encoding.UTF8.GetBytes(str, 0, str.Length, by, 0);

                    string nm = string.Empty;

                    // Equal strings are interned: the first occurrence creates a named byte table,
                    // and later ones reuse the same name through CPPHashStrings.
                    if (CPPHashStrings.TryGetValue(str, out nm) == false)
                    {
                        nm = NewLocalVarName("g_pString{0}_{1:X8}");
                        CPPStrings.Add(nm, by);
                        CPPHashStrings.Add(str, nm);
                    }
                    // A string is left bare only when the token's target type is String; otherwise
                    // it is wrapped in YYRValue and converted.
                    bool boxit = (current.Type != eVM_Type.eVMT_String);

                    if (boxit)
                        copy.Append("YYRValue(");
                    copy.AppendFormat("(const char*){0}", nm);

                    if (boxit)
                    {
                        copy.Append(")");
                        AppendTypeConversion(current.Type, copy);
                        // Put transform for types if needed
                        string tran = string.Empty;
                        // Numeric targets get an extra C cast prefix, so an Int target becomes
                        // "(int)(int64)(...)" around the converted value. Bool is handled inline
                        // as a "> 0.5" test, and tran stays empty so no second wrap is added.
                        switch (current.Type)
                        {
                            case eVM_Type.eVMT_UnsignedInt:
                                tran = "(unsigned int)(int)";
                                break;
                            case eVM_Type.eVMT_Float:
                                tran = "(float)";
                                break;
                            case eVM_Type.eVMT_Int:
                                tran = "(int)(int64)";
                                break;
                            case eVM_Type.eVMT_Long:
                                tran = "(int64)";
                                break;
                            case eVM_Type.eVMT_Bool:
                                StringBuilder newcopy = new StringBuilder();
                                newcopy.Append(tran);
                                newcopy.AppendFormat("(bool)({0} > 0.5)", copy.ToString());
                                copy = newcopy;
                                break;
                        }
                        if (!string.IsNullOrEmpty(tran))
                        {
                            StringBuilder newcopy = new StringBuilder();
                            newcopy.Append(tran);
                            newcopy.AppendFormat("({0})", copy.ToString());
                            copy = newcopy;
                        }
                    }
                    TypeStack.Push(current.Type);

                    break;
                case eKind.eConstant:
                    this.ReportError("constant token", current);
                    break;
                case eKind.eInt64:
                    copy.AppendFormat("(int64){0}", current.Value.ValueL);
                    TypeStack.Push(eVM_Type.eVMT_Long);
                    break;
                case eKind.eScript:
                    // A script reference becomes the ".val" member of its g_Script_ symbol, and
                    // the symbol is recorded in UsedStrings.
                    var scrname = string.Format("g_Script_{0}", current.Value.ValueS);

                    copy.AppendFormat("{0}.val", scrname);
                    UsedStrings.Add(scrname);
                    TypeStack.Push(eVM_Type.eVMT_Int);
                    break;
            }
            return copy;
        }


        /// <summary>
        /// Returns a cast prefix for the operand whose type is on top of TypeStack, chosen by the
        /// operator token at Children[index]. When a cast is added, the top entry is replaced with
        /// the cast type. Operators not listed return an empty prefix and leave the stack
        /// unchanged.
        /// </summary>
        StringBuilder EmitOperandCast(GMLToken current, int index)
        {
            var ret = new StringBuilder();
            var currentType = TypeStack.Peek();
            switch (current.Children[index].Token)
            {
                // "/" forces double division unless the operand is already a double or a variant;
                // integer "div" forces int64.
                case eToken.eDivide:
                    if (currentType != eVM_Type.eVMT_Double && currentType != eVM_Type.eVMT_Variable)
                    {
                        TypeStack.Pop();
                        ret.Append("(double)");
                        TypeStack.Push(eVM_Type.eVMT_Double);
                    }
                    break;
                case eToken.eDiv:
                    if (currentType != eVM_Type.eVMT_Long)
                    {
                        TypeStack.Pop();
                        ret.Append("(int64)");
                        TypeStack.Push(eVM_Type.eVMT_Long);
                    }
                    break;
                // Arithmetic on a bool operand promotes it to int, and logical operators coerce
                // non-bool operands to bool.
                case eToken.ePlus:
                case eToken.eMinus:
                case eToken.eTime:
                case eToken.eMod:
                    if (currentType == eVM_Type.eVMT_Bool)
                    {
                        TypeStack.Pop();
                        ret.Append("(int)");
                        TypeStack.Push(eVM_Type.eVMT_Int);
                    }
                    break;
                case eToken.eAnd:
                case eToken.eOr:
                case eToken.eXor:
                    if (currentType != eVM_Type.eVMT_Bool)
                    {
                        TypeStack.Pop();
                        ret.Append("(bool)");
                        TypeStack.Push(eVM_Type.eVMT_Bool);
                    }
                    break;
                case eToken.eBitOr:
                case eToken.eBitAnd:
                case eToken.eBitXor:
                case eToken.eBitShiftLeft:
                case eToken.eBitShiftRight:
                    if (currentType != eVM_Type.eVMT_Int || currentType != eVM_Type.eVMT_Long)
                    {
                        TypeStack.Pop();
                        ret.Append("(int64)");
                        TypeStack.Push(eVM_Type.eVMT_Long);
                    }
                    break;

            }
            return ret;
        }

        /// <summary>
        /// Gives the byte size used for each VM type: 8 for double and long, 12 for a variant, and
        /// 4 for the other listed types. eVMT_Error and any unlisted type give 0.
        /// </summary>
        int GetTypeSize(eVM_Type type)
        {
            int ret = 0;
            switch (type)
            {
                case eVM_Type.eVMT_Double:
                    ret = 8;
                    break;
                case eVM_Type.eVMT_Float:
                    ret = 4;
                    break;
                case eVM_Type.eVMT_Long:
                    ret = 8;
                    break;
                case eVM_Type.eVMT_Bool:
                    ret = 4;
                    break;
                case eVM_Type.eVMT_Variable:
                    ret = 12;
                    break;
                case eVM_Type.eVMT_String:
                    ret = 4;
                    break;
                case eVM_Type.eVMT_Int:
                case eVM_Type.eVMT_UnsignedInt:
                    ret = 4;
                    break;
                case eVM_Type.eVMT_Error:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Lowers a chain of operands joined by &amp;&amp; or || into statements that set a fresh
        /// bool, so later operands are evaluated only when needed. Children alternate operand,
        /// operator, operand. The statements are queued as a load record, and only the bool's name
        /// is returned.
        /// </summary>
        StringBuilder EmitShortCircuit(GMLToken current, bool returnused, bool first)
        {
            eVM_Type top = eVM_Type.eVMT_Error;

            StringBuilder ret = new StringBuilder();

            // The first operand's cast depends on the operator that follows it at index 1; each
            // later operand is cast using the operator just before it.
            StringBuilder copy = BuildExpression(current.Children[0]);
            StringBuilder cast = EmitOperandCast(current, 1);

            ConditionalCount++;
            string varname = string.Empty;
            varname = NewLocalVarName("sc{0}");

            // The bool starts false, so any branch that skips the final assignment leaves the
            // result false.
            ret.AppendLine(string.Format("bool {0} = false;", varname));

            Stack<Stack<string>> cop = new Stack<Stack<string>>();
            StringBuilder subcopy = new StringBuilder();
            int numsc = 1;
            int cnt = 0;

            // Each pass emits the pending load effects and tests the current operand. For || the
            // true branch sets the result and the else block continues; for && the block simply
            // nests. For a || b this yields "if (a) { sc=true; } else { sc = b; }".
            for (numsc = 1; numsc < current.Children.Count; numsc += 2)
            {
                subcopy.Length = 0;
                subcopy.AppendFormat("{0}{1}", cast, copy);
                top = TypeStack.Pop();
                OutputEffectRefs(ret, GetLoadRefs(), true, VarTracking.Peek());
                // The object context names are saved per opened block, so contexts created inside
                // a branch are flushed at that branch's closing brace and the outer list is
                // restored afterwards.
                cop.Push(ObjectContextName);
                ObjectContextName = new Stack<string>();
                ret.AppendFormat("if ");
                AppendBoolCondition(current, ret, subcopy, top);
                if (current.Children[numsc].Token != eToken.eAnd)
                {
                    ret.AppendFormat(" {{ {0}=true; }} else ", varname);
                    ret.AppendLine();
                }
                ret.AppendLine("{");
                cnt++;
                // Each nested block gets its own tracking scope and return-stack entry, so loads
                // made inside a branch are not treated as available after it.
                PushVarScope(false);
                ReturnStack.Push(ReturnValueUsed.Count);
                copy = BuildExpression(current.Children[numsc + 1]);
                cast = EmitOperandCast(current, numsc);
            }
            // The last operand is assigned directly to the result variable instead of being
            // tested.
            subcopy.Length = 0;
            subcopy.AppendFormat("{0}{1}", cast, copy);
            top = TypeStack.Pop();
            OutputEffectRefs(ret, GetLoadRefs(), true, VarTracking.Peek());
            ret.AppendFormat("{0} = ", varname);
            AppendBoolCondition(current, ret, subcopy, top);
            ret.AppendLine(";");
            // Closes the blocks in reverse order, popping one scope and one return-stack entry for
            // each brace that was opened.
            for (int i = 0; i < cnt; i++)
            {
                DiscardVarScope();
                ReturnStack.Pop();
                ret.Append(" } ");
                FlushContextStack(ret, false);
                ret.Append(";");
                ObjectContextName = cop.Pop();
            }


            ret.AppendLine();
            FlushContextStack(ret, false);
            ret.Append(";");
            // The whole statement block is queued in the enclosing scope's load refs, so it is
            // output before the expression that reads the variable.
            LoadRecord ri = new LoadRecord(ret.ToString());
            GetLoadRefs().Add(ri);

            // Only the bool variable's name is returned, and Bool is pushed after the type of each
            // operand has been popped.
            StringBuilder result = new StringBuilder();
            result.Append(varname);

            TypeStack.Push(eVM_Type.eVMT_Bool);
            return result;
        }
    }
}
