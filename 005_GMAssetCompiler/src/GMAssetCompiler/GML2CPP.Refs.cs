using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Json;
using CurveHandles;

namespace GMAssetCompiler
{
    /// <summary>
    /// The variable tracking output of the C++ back end. A statement's tracked instance
    /// variables are bound, before the statement, to the instance's slot (a YYRValue pointer the
    /// generated code reads and writes through, declared at the top of the function); a global is
    /// a function-local copy, read from the global instance before the statement and written back
    /// after it. The split files call these under several names.
    /// </summary>
    internal sealed partial class GML2CPP
    {
        /// <summary>
        /// Writes the statement's load records in order (slot bindings, global reads, argument
        /// assignments, prepared blocks), then binds the slots its stores write through (a slot an
        /// argument assignment writes through is bound just before it); clear empties the load list.
        /// </summary>
        void EmitLoadRefs(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker)
        {
            HashSet<string> bound = new HashSet<string>();
            foreach (LoadRecord load in loads)
            {
                if (load.Kind == LoadKind.Constant && load.Assignment != null)
                {
                    foreach (CPPVarRef store in tracker.StoreRefs)
                        if (store.SelfOrOther && load.Assignment.Expression.Contains("(*" + store.Name + ")"))
                            EmitSlotRef(sb, store, bound, false);
                    sb.AppendFormat("{0} = {1};", load.Assignment.Name, load.Assignment.Expression).AppendLine();
                }
                else if (load.Kind == LoadKind.String)
                    sb.Append(load.String).AppendLine();
                else if (load.Kind == LoadKind.Variable)
                    EmitSlotRef(sb, load.Load, bound, true);
            }
            foreach (CPPVarRef store in tracker.StoreRefs)
                if (store.SelfOrOther)
                    EmitSlotRef(sb, store, bound, false);
            if (clear)
                loads.Clear();
        }

        /// <summary>Binds an instance variable's slot pointer, or (read) copies a global in.</summary>
        void EmitSlotRef(StringBuilder sb, CPPVarRef vref, HashSet<string> bound, bool read)
        {
            if (vref == null || vref.Local || vref.BuiltIn || !bound.Add(vref.Name))
                return;
            if (vref.SelfOrOther && !string.IsNullOrEmpty(vref.IndexName))
            {
                string owner = vref.ObjRefExpr != null && !string.IsNullOrEmpty(vref.ObjRefExpr.Name) ? vref.ObjRefExpr.Name : GetInstanceExpression(vref.ObjInd);
                sb.AppendFormat("{0} = &((CInstanceBase*){1})->GetYYVarRef(kVARID_{2});", vref.Name, owner, vref.IndexName).AppendLine();
            }
            else if (vref.ObjInd == -5 && read)
                sb.AppendFormat("{0} = ((CInstanceBase*)g_pGlobal)->GetYYVarRef(kVARID_{0});", vref.Name).AppendLine();
        }

        void AppendLoadRefs(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);
        void AppendTrackedLoads(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);
        void OutputEffectRefs(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);

        /// <summary>
        /// Ends the statement's stores: a global's copy is written back to the global instance
        /// (instance variables went through their bound slots); clear empties the list.
        /// </summary>
        void EmitStoreRefs(StringBuilder sb, List<CPPVarRef> stores, bool clear)
        {
            foreach (CPPVarRef store in stores)
                if (store.ObjInd == -5 && !store.BuiltIn)
                    sb.AppendFormat("((CInstanceBase*)g_pGlobal)->GetYYVarRef(kVARID_{0}) = {0};", store.Name).AppendLine();
            if (clear)
                stores.Clear();
        }

        void AppendStoreRefs(StringBuilder sb, List<CPPVarRef> stores, bool clear) => EmitStoreRefs(sb, stores, clear);

        /// <summary>The statements of a block (a block opens no variable scope in GML).</summary>
        StringBuilder BuildBlock(GMLToken token)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            foreach (GMLToken child in token.Children)
                sb.Append(GenerateStatement(child));
            sb.AppendLine("}");
            return sb;
        }

        /// <summary>Starts a script's translation: its tracked variables and bound slots are new.</summary>
        void BeginScript(CompiledScript script)
        {
            CPPVars = new Dictionary<string, CPPLocalVar>();
            VarTracking = new Stack<VarTracker>();
            VarTracking.Push(new VarTracker());
            ReturnValueUsed = new List<int>();
            ReturnStack = new Stack<int>();
        }

        /// <summary>The C++ type of a declared local (a variant unless its type is known).</summary>
        static string GetLocalCppType(eVM_Type type) => type == eVM_Type.eVMT_Error ? "YYRValue" : GetCppType(type);

        /// <summary>
        /// Writes gmlids.h: a kVARID_ number for every global and instance variable the scripts
        /// use (the id the compile gave the name, dynamic ids numbered after the fixed ones),
        /// then the force-inlined sources.
        /// </summary>
        public static void WriteIdsHeader(string fileName, List<string> inlineFiles)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("#pragma once");
            int next = 0;
            HashSet<string> written = new HashSet<string>();
            foreach (KeyValuePair<string, string> variable in GlobalVariables.Concat(InstanceVariables))
            {
                if (!written.Add(variable.Key))
                    continue;
                int id;
                if (!CompiledScript.fixedNameIds.TryGetValue(variable.Value, out id))
                    id = CompiledScript.dynamicNameIds.TryGetValue(variable.Value, out id) ? CompiledScript.nextFixedNameId + id : 100000 + next;
                next++;
                sb.AppendFormat("#define kVARID_{0} {1}", variable.Key, id);
                sb.AppendLine();
            }
            foreach (string inline in inlineFiles)
            {
                sb.AppendFormat("#include \"{0}\"", Path.GetFileName(inline));
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, sb.ToString());
        }
    }

    /// <summary>A variable reference looked up among the references a scope already declared.</summary>
    internal sealed class CppVarRefHolder
    {
        public CPPVarRef VarRef;

        /// <summary>The declared references of the same name.</summary>
        public IEnumerable<CPPVarRef> GetDeclaredRefsByName(VarTracker tracker)
        {
            return tracker.DeclaredVars.Values.Where(v => v.VarRef != null && v.VarRef.Name == VarRef.Name).Select(v => v.VarRef);
        }

        /// <summary>The declared references of the same name on the same instance.</summary>
        public IEnumerable<CPPVarRef> GetDeclaredRefs(VarTracker tracker)
        {
            return tracker.DeclaredVars.Values.Where(v => v.VarRef != null && v.VarRef.Name == VarRef.Name && v.VarRef.ObjInd == VarRef.ObjInd && v.VarRef.ObjRefExpr == VarRef.ObjRefExpr).Select(v => v.VarRef);
        }
    }

    /// <summary>A tracked reference checked against the object references a with block rebinds.</summary>
    internal sealed class CapturedVarRef
    {
        public CPPVarRef VarRef;

        public bool MatchesObjRef(Tuple<string, int, int, CPPVarRef> rebound)
        {
            return VarRef.ObjRefExpr != null && (rebound.Item1 == VarRef.ObjRefExpr.Name || rebound.Item4 == VarRef.ObjRefExpr.VarRef);
        }
    }
}
