using System.Collections.Generic;
using App.Json;
using App.ProjectFiles;

using GMAssetCompiler;

namespace GMAssetCompiler
{
    /// <summary>
    /// A code host WADSaver compiles through. What holds one code entry is the same for both
    /// back ends (GML2VM, GML2CPP).
    /// </summary>
    public interface ICodeHost
    {
        CompiledScript Code { get; set; }

        void CompileCode(GMAssets assets, CompiledScript script);

        void CompileJavaScript(GMAssets assets, CompiledScript script);
    }
}

namespace Compiler.Core
{
    /// <summary>
    /// Base of the back ends: holds the code entry and its assets, and runs the array-ownership
    /// pass over a token tree before a back end emits it. CompileCode starts Initialize (GML) and
    /// CompileJavaScript starts Cleanup (JavaScript).
    /// </summary>
    internal class GmlTokenRewriter : ICodeHost
    {
        public CompiledScript Code { get; set; }

        public GMAssets Assets { get; set; }

        /// <summary>The code being emitted (bytecode; GML2CPP keeps it for positions only).</summary>
        public ByteBuffer VMB { get; set; } = new ByteBuffer();

        /// <summary>Names of the arguments in scope: the source name to its argumentN name.</summary>
        public Dictionary<string, string> ArgumentNames { get; set; } = new Dictionary<string, string>();

        /// <summary>Set while a continue may not appear (inside a switch that is not in a loop).</summary>
        public bool ContinueIllegal { get; set; }

        // Per-function emit state, saved and reset around a nested function body.
        protected Stack<eVM_Type> typeStack = new Stack<eVM_Type>();
        protected Stack<char> charStack = new Stack<char>();
        protected int nestingDepth;
        protected int tempCounter;
        protected int pendingCount;

        public void ReportError(string message, GMLToken token)
        {
            GMLCompile.ReportError(message, token);
        }

        public void ReportWarning(string message, GMLToken token)
        {
            GMLCompile.ReportWarning(message, token);
        }

        /// <summary>
        /// A function declared in the code being compiled (by its source name), else a script
        /// function of an entry compiled so far; null when neither holds it.
        /// </summary>
        public SubFunctionInfo FindSubFunction<T>(string name) where T : ICodeHost, new()
        {
            if (Code != null && Code.SubFunctions != null)
            {
                foreach (KeyValuePair<string, SubFunctionInfo> kvp in Code.SubFunctions)
                {
                    if (kvp.Value != null && kvp.Value.Undecorated == name)
                        return kvp.Value;
                }
            }
            string global = "gml_Script_" + name;
            foreach (T host in WADSaver<T>.CompiledCodes)
            {
                if (host.Code == null || host.Code.SubFunctions == null)
                    continue;
                foreach (KeyValuePair<string, SubFunctionInfo> kvp in host.Code.SubFunctions)
                {
                    if (kvp.Key == global)
                        return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>Compiles a GML code entry (each back end emits its own form).</summary>
        public virtual void Initialize(GMAssets assets, CompiledScript script)
        {
            Code = script;
            Assets = assets;
        }

        public virtual void Cleanup(GMAssets assets, CompiledScript script)
        {
        }

        public void CompileCode(GMAssets assets, CompiledScript script)
        {
            // The tokens a back end makes from the tree take their script from the stacks, as
            // the front end's do while it reads the script.
            GMLToken.scriptStack.Push(script.Code);
            GMLToken.scriptNameStack.Push(script.Name);
            try
            {
                Initialize(assets, script);
            }
            finally
            {
                GMLToken.scriptStack.Pop();
                GMLToken.scriptNameStack.Pop();
            }
        }

        public void CompileJavaScript(GMAssets assets, CompiledScript script)
        {
            Cleanup(assets, script);
        }

        /// <summary>
        /// Puts the variables of a tree into the form the back ends emit: a plain name becomes
        /// eVariableSimple whose Id is its scope: -7 local or argument, -16 static, -1 (self) for
        /// an instance variable, -6 for a built-in one; an indexed name becomes eVariable holding the
        /// scope constant and the name with its indices. Function declarations are left for
        /// the back end, which rewrites their bodies with the function's own names in scope.
        /// The tree is changed in place and also returned.
        /// </summary>
        public GMLToken RewriteToken(GMLToken token)
        {
            if (token == null)
                return null;
            switch (token.Token)
            {
                case eToken.eFunctionDecl:
                    return token;
                case eToken.eVariable:
                    return RewriteVariable(token);
                case eToken.eDot:
                    token.Children[0] = RewriteToken(token.Children[0]);
                    for (int i = 1; i < token.Children.Count; i++)
                        RewriteIndices(token.Children[i]);
                    return token;
                default:
                    for (int i = 0; i < token.Children.Count; i++)
                        token.Children[i] = RewriteToken(token.Children[i]);
                    return token;
            }
        }

        private void RewriteIndices(GMLToken variable)
        {
            for (int i = 0; i < variable.Children.Count; i++)
                variable.Children[i] = RewriteToken(variable.Children[i]);
        }

        private int ScopeOf(GMLToken variable)
        {
            string name = variable.Text;
            if (ArgumentNames.ContainsKey(name))
                return -7;
            Dictionary<string, string> locals = (this is GML2VM vm && vm.LocalNames != null && vm.LocalNames.Count > 0) ? vm.LocalNames : Code?.LocalVars;
            if ((locals != null && locals.ContainsKey(name)) || (Code?.LocalVars != null && Code.LocalVars.ContainsKey(name)))
                return -7;
            if (Code?.StaticVars != null && Code.StaticVars.ContainsKey(name))
                return -16;
            return 0;
        }

        private GMLToken RewriteVariable(GMLToken variable)
        {
            int scope = ScopeOf(variable);
            if (variable.Children.Count == 0)
            {
                variable.Token = eToken.eVariableSimple;
                if (scope != 0)
                    variable.Id = scope;
                else
                    variable.Id = variable.Id >= 100000 ? -1 : -6;
                variable.Value = new App.CopyGroups.TokenValue((double)variable.Id);
                return variable;
            }
            RewriteIndices(variable);
            int owner = scope != 0 ? scope : -1;
            GMLToken node = new GMLToken(eToken.eVariable, variable, variable.Id);
            GMLToken ownerToken = new GMLToken(eToken.eConstant, variable, 0, new App.CopyGroups.TokenValue((double)owner));
            GMLToken target = new GMLToken(variable);
            target.Value = new App.CopyGroups.TokenValue((double)owner);
            node.Children.Add(ownerToken);
            node.Children.Add(target);
            return node;
        }
    }
}
