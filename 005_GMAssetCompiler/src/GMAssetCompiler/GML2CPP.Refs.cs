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
    /// generated code reads and writes through); a store needs no copy back, since it went
    /// through the bound slot. The split files call these under several names.
    /// </summary>
    internal sealed partial class GML2CPP
    {
        /// <summary>Pointer names already declared in the function being generated.</summary>
        private HashSet<string> boundSlots = new HashSet<string>();

        /// <summary>Binds each loaded variable of the statement to its slot; clear empties the list.</summary>
        void EmitLoadRefs(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker)
        {
            foreach (LoadRecord load in loads)
            {
                CPPVarRef vref = load.Load;
                if (load.Kind != LoadKind.Variable || vref == null || vref.Local || vref.BuiltIn || string.IsNullOrEmpty(vref.IndexName))
                    continue;
                string owner = vref.ObjRefExpr != null ? vref.ObjRefExpr.Name : GetInstanceExpression(vref.ObjInd);
                if (boundSlots.Add(vref.Name))
                    sb.AppendFormat("YYRValue* {0} = &((CInstanceBase*){1})->GetYYVarRef(kVARID_{2});", vref.Name, owner, vref.IndexName);
                else
                    sb.AppendFormat("{0} = &((CInstanceBase*){1})->GetYYVarRef(kVARID_{2});", vref.Name, owner, vref.IndexName);
                sb.AppendLine();
            }
            if (clear)
                loads.Clear();
        }

        void AppendLoadRefs(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);
        void AppendTrackedLoads(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);
        void OutputEffectRefs(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);
        void method_87(StringBuilder sb, List<LoadRecord> loads, bool clear, VarTracker tracker) => EmitLoadRefs(sb, loads, clear, tracker);

        /// <summary>
        /// Ends the statement's stores: the values already went through the bound slots, so only
        /// the list is emptied (when clear).
        /// </summary>
        void EmitStoreRefs(StringBuilder sb, List<CPPVarRef> stores, bool clear)
        {
            if (clear)
                stores.Clear();
        }

        void AppendStoreRefs(StringBuilder sb, List<CPPVarRef> stores, bool clear) => EmitStoreRefs(sb, stores, clear);
        void method_85(StringBuilder sb, List<CPPVarRef> stores, bool clear) => EmitStoreRefs(sb, stores, clear);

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

        StringBuilder method_89(GMLToken token) => BuildBlock(token);
        StringBuilder method_90(GMLToken token) => BuildBlock(token);

        /// <summary>Starts a script's translation: its tracked variables and bound slots are new.</summary>
        void method_91(CompiledScript script)
        {
            CPPVars = new Dictionary<string, CPPLocalVar>();
            VarTracking = new Stack<VarTracker>();
            VarTracking.Push(new VarTracker());
            boundSlots = new HashSet<string>();
            ReturnValueUsed = new List<int>();
            ReturnStack = new Stack<int>();
        }

        /// <summary>The C++ type of a declared local (a variant unless its type is known).</summary>
        static string smethod_3(eVM_Type type) => type == eVM_Type.eVMT_Error ? "YYRValue" : GetCppType(type);

        /// <summary>The C++ name of a declared local.</summary>
        static string smethod_6(CPPLocalVar local) => local.Name;

        /// <summary>The C++ type of a prototype argument.</summary>
        static string smethod_5(eVM_Type type) => GetCppType(type);

        /// <summary>
        /// Writes gmlids.h: a kVARID_ number for every global and instance variable the scripts
        /// use (the id the compile gave the name), then the force-inlined sources.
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
                if (!CompiledScript.fixedNameIds.TryGetValue(variable.Value, out id) && !CompiledScript.dynamicNameIds.TryGetValue(variable.Value, out id))
                    id = 100000 + next;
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
