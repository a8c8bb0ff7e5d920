/*
 * Defines the data records that a script compiler passes between its stages. GMLToken is a node in
 * a token tree that holds its kind, source position, text, VM type, value and children, and it can
 * dump the tree as indented text or as a Graphviz DOT graph. The GMLToken constructors fill in the
 * owning script from the static scriptStack and scriptNameStack, so callers push onto those stacks
 * before building tokens. CompileError ties an error category and message to a token.
 * FunctionMetadata collects what is known about one function, TokenValue is a tagged value whose
 * Kind selects the field that applies, and BuiltinFunction and BuiltinVariable describe built-in
 * entries as plain property bags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.InteropServices;

namespace GMAssetCompiler
{
    #region GMLToken

    /// <summary> The main token that is used to hold data about a script </summary>
    public sealed class GMLToken
    {
        /// <summary>The basic classification of the token.</summary>
        public eToken Token
        {
            set { m_Token = value; }
            get { return m_Token; }
        }
        eToken m_Token;

        /// <summary>Index relating to where in the text from the gml file this token comes from.</summary>
        public int Index
        {
            get { return m_Index; }
            set { m_Index = value; }
        }
        int m_Index;

        /// <summary>The actual text for the token.</summary>
        public string Text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }
        string m_Text;
        
        /// <summary>Type of the token</summary>
        public eVM_Type Type
        {
            get { return m_type; }
            set { m_type = value; }
        }
        eVM_Type m_type;

        /// <summary>Original type of the token.</summary>
        public eVM_Type OriginalType
        {
            get { return m_origtype; }
            set { m_origtype = value; }
        }
        eVM_Type m_origtype;
        
        /// <summary>Name of the script the token belongs to, otherwise an empty string.</summary>
        public string Script
        {
            get { return m_Script; }
            set { m_Script = value; }
        }
        string m_Script;

        /// <summary>Name of the target script, otherwise an empty string.</summary>
        public string ScriptName
        {
            get { return m_ScriptName; }
            set { m_ScriptName = value; }
        }
        string m_ScriptName;

        /// <summary>The value we use to identify the token.</summary>
        public int Id
        {
            get { return m_Id; }
            set { m_Id = value;  }
        }
        int m_Id;
        
        /// <summary>
        /// Both the DOT label and the text dump show this only when it is nonzero, as ", array=N".
        /// </summary>
        public int ArrayToken
        {
            get { return m_ArrayToken; }
            set { m_ArrayToken = value;  }
        }
        int m_ArrayToken;

        /// <summary>Value contained within the token in eNone, eNumber, eString, eInt64, and script formats.</summary>
        public App.CopyGroups.TokenValue Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
        App.CopyGroups.TokenValue m_value;
        
        /// <summary>
        /// Untyped payload attached to the token. The copy constructor does not carry it over.
        /// </summary>
        public object Object
        {
            get { return m_Object; }
            set { m_Object = value; }
        }
        object m_Object;

        /// <summary>
        /// The two constructors that take a source token and the copy constructor carry this flag
        /// over. The text-based constructor leaves it false.
        /// </summary>
        public bool CodeConstant
        {
            get { return m_CodeConstant; }
            set { m_CodeConstant = value; }
        }
        bool m_CodeConstant;

        /// <summary>List for holding the children of the token</summary>
        public List<GMLToken> Children
        {
            get { return m_Children; }
            set { m_Children = value; }
        }
        List<GMLToken> m_Children;

        /// <summary>Stack holding the current script, used to fill in Script</summary>
        public static Stack<string> scriptStack = new Stack<string>();
        /// <summary>Stack holding the current script name, used to fill in ScriptName</summary>
        public static Stack<string> scriptNameStack = new Stack<string>();
        public static Stack<string> tokenStack = new Stack<string>();

        /// <summary>
        /// Constructor for token
        /// </summary>
        /// <param name="_tok">Token type to be assigned to the type.</param>
        /// <param name="_index">Index of the location within the .gml file.</param>
        /// <param name="_text">Actual text as it is from the .gml file.</param>
        public GMLToken(eToken _tok, int _index, string _text)
        {
            // This constructor leaves Id at 0 and Value at null, and the dumps print a null Value
            // as "null". If a stack is empty, Script and ScriptName fall back to "" instead of
            // calling Peek.
            Token           = _tok;
            Index           = _index;
            Text            = _text;
            Children        = new List<GMLToken>();
            Type            = eVM_Type.eVMT_Error;
            Script          = scriptStack.Count > 0 ? scriptStack.Peek() : "";
            ScriptName      = scriptNameStack.Count > 0 ? scriptNameStack.Peek() : "";
        }

        /// <summary>
        /// Constructor for token
        /// </summary>
        /// <param name="_tok">Token type to be assigned to the type.</param>
        /// <param name="_pass1">Original gml token to copy the source info</param>
        /// <param name="_id">Id to assign to the token</param>
        public GMLToken(eToken _tok, GMLToken _pass1, int _id)
        {
            // Unlike the text-based constructor, this calls Peek with no Count check. Both stacks
            // must therefore hold at least one entry, or Stack.Peek throws
            // InvalidOperationException. Value starts as a fresh eNone TokenValue, and Type and
            // Children are not taken from _pass1.
            Token           = _tok;
            Index           = _pass1.Index;
            Text            = _pass1.Text;
            Id              = _id;
            Value           = new App.CopyGroups.TokenValue();            
            Children        = new List<GMLToken>();
            Type            = eVM_Type.eVMT_Error;
            Script          = scriptStack.Peek();
            ScriptName      = scriptNameStack.Peek();
            CodeConstant    = _pass1.CodeConstant;
        }
        
        /// <summary>
        /// Constructor for token
        /// </summary>
        /// <param name="_tok">Token type to be assigned to the type.</param>
        /// <param name="_pass1">Original gml token to copy the source info</param>
        /// <param name="_id">Id to assign to the token</param>
        /// <param name="_value">Value to assign to the token</param>
        public GMLToken(eToken _tok, GMLToken _pass1, int _id, App.CopyGroups.TokenValue _value)
        {
            Token           = _tok;
            Index           = _pass1.Index;
            Text            = _pass1.Text;
            Id              = _id;
            // The value is copied through the TokenValue copy constructor, so later changes to
            // _value do not reach this token. A null _value produces kind eNone.
            Value           = new App.CopyGroups.TokenValue(_value);
            Children        = new List<GMLToken>();
            Type            = eVM_Type.eVMT_Error;
            Script          = scriptStack.Peek();
            ScriptName      = scriptNameStack.Peek();
            CodeConstant    = _pass1.CodeConstant;
        }

        /// <summary>
        /// Copy Constructor for token
        /// </summary>
        /// <param name="_tok">Token to copy.</param>
        /// <see cref="Value"/>
        public GMLToken(GMLToken _tok)
        {
            // Children is a new list that holds the same child objects, so adding or removing
            // children affects only this copy, but editing a child affects both trees. Type goes
            // back to eVMT_Error, and neither OriginalType nor Object is copied.
            Token           = _tok.Token;
            Index           = _tok.Index;
            Text            = _tok.Text;
            Id              = _tok.Id;
            ArrayToken      = _tok.ArrayToken;
            Value           = new App.CopyGroups.TokenValue(_tok.Value);
            Children        = new List<GMLToken>(_tok.Children);
            Type            = eVM_Type.eVMT_Error;
            Script          = _tok.Script;
            ScriptName      = _tok.ScriptName;
            CodeConstant    = _tok.CodeConstant;
        }

        /// <summary>
        /// Writes the DOT node declarations of this token and its children.
        /// Function declarations are wrapped in their own cluster together with their edges.
        /// </summary>
        /// <param name="stringBuilder">Built string.</param>
        /// <param name="name">Name of the token.</param>
        void PrintToDOT(System.Text.StringBuilder stringBuilder, string name)
        {
            // Function declarations each get their own subgraph, so their subtree is drawn inside
            // a box.
            bool isFunction = Token == eToken.eFunctionDecl;
            if (isFunction)
            {
                // The running clusterCount gives every subgraph its own id. The "cluster" prefix
                // is the Graphviz convention for drawing a subgraph as a box, and the doubled
                // braces stand for a literal "{" in AppendFormat.
                stringBuilder.AppendFormat("subgraph cluster{0} {{", clusterCount++);
                stringBuilder.AppendLine();
                stringBuilder.AppendLine("node [style=filled];");
                stringBuilder.AppendLine("color=black;");
            }

            // Node ids follow the path from the root: the root is "nd" and child i of node X is
            // "X_i". For example, the third child of the root's first child is "nd_0_2". This
            // keeps every id unique and lets PrintChildEdges rebuild the same ids.
            stringBuilder.AppendFormat("{0}[label = \"", name);
            // The "\\n" sequences put a literal backslash-n into the output, which DOT reads as a
            // line break inside the label.
            stringBuilder.AppendFormat("< tok={0:G}, type={5:G},\\nid={3}, text='{2}',\\nvalue={4}, otype={6:G}{7} >", new object[] { Token, Index, Text, Id, Value != null ? Value.ToString() : "null", Type, OriginalType, ArrayToken == 0 ? "" : string.Format(",  array={0}", ArrayToken) });
            stringBuilder.AppendLine("\"];");

            var n = 0;
            foreach (var child in Children)
            {
                // Each child is emitted recursively with its own path name. A nested function
                // declaration therefore opens a subgraph inside the current one.
                child.PrintToDOT(stringBuilder, string.Format("{0}_{1}", name, n));
                n++;
            }

            // A function's edges are written here, inside its cluster, so the cluster contains
            // both its nodes and its edges. PrintEdgesToDOT then skips this node so those edges
            // are not written a second time.
            if (isFunction)
            {
                PrintChildEdges(stringBuilder, name);
                stringBuilder.AppendLine("}");
            }
        }

        /// <summary>
        /// Writes the DOT edges of this token and its children, skipping function declarations
        /// whose edges were already written inside their cluster.
        /// </summary>
        /// <param name="stringBuilder">Built string.</param>
        /// <param name="name">Name of the token.</param>
        void PrintEdgesToDOT(System.Text.StringBuilder stringBuilder, string name)
        {
            // Return early because PrintToDOT already wrote this subtree's edges inside the
            // function's cluster.
            if (Token == eToken.eFunctionDecl)
                return;
            PrintChildEdges(stringBuilder, name);
        }

        /// <summary>
        /// Works in two passes. First it writes an edge from this node to each direct child, then
        /// it recurses into each child through PrintEdgesToDOT, using the same "name_i" scheme as
        /// PrintToDOT so every edge points to a declared node. Example: for function F with a
        /// nested function G, F's pass writes F-&gt;G and then stops at G, because G already wrote
        /// its own edges in its cluster. Each edge therefore appears exactly once.
        /// </summary>
        void PrintChildEdges(System.Text.StringBuilder stringBuilder, string name)
        {
            var n = 0;
            foreach (var child in Children)
            {
                stringBuilder.AppendFormat("{0} -> {1};", name, string.Format("{0}_{1}", name, n));
                stringBuilder.AppendLine();
                n++;
            }
            n = 0;
            foreach (var child in Children)
            {
                child.PrintEdgesToDOT(stringBuilder, string.Format("{0}_{1}", name, n));
                n++;
            }
        }

        /// <summary> Dumps the token to a DOT/GraphViz style output </summary>
        /// <returns>DOT string output</returns>
        /// <seealso cref="https://en.wikipedia.org/wiki/DOT_(graph_description_language)"/>
        public string ToDotString()
        {
            var stringBuilder = new StringBuilder();
            // clusterCount is static and shared by all tokens, so resetting it here makes each
            // dump number its clusters from 0.
            clusterCount = 0;
            stringBuilder.AppendLine("digraph {");
            // All node declarations come first, then all edges outside the clusters, all wrapped
            // in a single digraph block. The root node is named "nd".
            PrintToDOT(stringBuilder, "nd");
            PrintEdgesToDOT(stringBuilder, "nd");
            stringBuilder.AppendLine("}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Basic to string operator over-ride
        /// </summary>
        /// <returns>The string representation of the token.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // When the DOTOutput flag is set, ToString returns the whole DOT graph instead of the
            // text form. Because child dumps also go through ToString, each child's text would
            // then be a complete graph.
            if (Program.DOTOutput == true)
                return ToDotString();
            // Unlike the DOT label, the text form includes the source index.
            sb.AppendFormat("< tok={0:G}, type={5:G} index={1}, id={3}, text=\"{2}\", value={4}, otype={6:G}{7} ", new object[] { Token, Index, Text, Id, Value != null ? Value.ToString() : "null", Type, OriginalType, ArrayToken == 0 ? "" : string.Format(",  array={0}", ArrayToken) });
            if (Children.Count > 0)
            {
                sb.Append("Children=[ \n");
                // padding is a static depth counter. It goes up while children are printed and
                // back down afterwards, and each level adds two spaces. Example: grandchildren are
                // printed at padding 2, so their lines start with four spaces, and the closing
                // bracket of a child list is indented to the parent's depth.
                ++padding;
                foreach (var child in Children)
                {
                    for (int i = 0; i < padding; i++)
                        sb.AppendFormat("  ");
                    sb.Append(child.ToString());
                    sb.Append(",\n");
                }
                --padding;
                for (int i = 0; i < padding; i++)
                    sb.AppendFormat("  ");
                sb.Append("]");
            }
            sb.Append('>');
            return sb.ToString();
        }
        /// <summary>
        /// These are static, so every token in the process shares them. A dump counts its clusters
        /// and nesting depth through them.
        /// </summary>
        static int clusterCount = 0;
        static int padding = 0;
    }

    #endregion

}
namespace App.CopyGroups {
    using System.Collections.Generic;

    /// <summary>
    /// Records one compile diagnostic: its category, message, the token it points at, and any extra
    /// values to go with the message.
    /// </summary>
    public sealed class CompileError
    {
        private ArrayAccess.ErrorCategory m_Kind;
        private string m_Error;
        private List<object> m_Params;
        private GMAssetCompiler.GMLToken m_Token;

        public ArrayAccess.ErrorCategory Kind
        {
            get
            {
                return m_Kind;
            }
            set
            {
                m_Kind = value;
            }
        }

        public string Error
        {
            get
            {
                return m_Error;
            }
            set
            {
                m_Error = value;
            }
        }

        public List<object> Params
        {
            get
            {
                return m_Params;
            }
            set
            {
                m_Params = value;
            }
        }

        public GMAssetCompiler.GMLToken Token
        {
            get
            {
                return m_Token;
            }
            set
            {
                m_Token = value;
            }
        }

        public CompileError(ArrayAccess.ErrorCategory kind, string error, GMAssetCompiler.GMLToken token, params object[] parameters)
        {
            Kind = kind;
            Error = error;
            Token = token;
            // The params array is copied into a new list, so changing the caller's array later
            // does not affect the error. With no extra arguments, the list is empty. An explicit
            // null array makes the List constructor throw ArgumentNullException.
            Params = new List<object>(parameters);
        }
    }
}

namespace CurveHandles {
    using System.Collections.Generic;

/// <summary>
/// Holds per-function facts gathered during compilation. LocalVars, StaticVars, Constructor,
/// NumArguments, ArgumentNames and VarArgs have private setters, so only the constructor and
/// EnableVarArgs can set them. The other members are freely settable.
/// </summary>
internal sealed class FunctionMetadata
    {
        private Dictionary<string, string> m_LocalVars;
        private Dictionary<string, string> m_StaticVars;
        private bool m_Constructor;
        private int m_NumArguments;
        private List<string> m_ArgumentNames;
        private bool m_VarArgs;
        private List<GMAssetCompiler.GMLToken> m_SubFunctions;
        private List<GMAssetCompiler.GMLToken> m_Pragmas;
        private bool m_ForceInline;
        private GMAssetCompiler.SubFunctionInfo m_MyFunctionInfo;
        private int m_NumOptionalArgs;
        private int m_OptionalIndex;

        public Dictionary<string, string> LocalVars
        {
            get
            {
                return m_LocalVars;
            }
            private set
            {
                m_LocalVars = value;
            }
        }

        public Dictionary<string, string> StaticVars
        {
            get
            {
                return m_StaticVars;
            }
            private set
            {
                m_StaticVars = value;
            }
        }

        public bool Constructor
        {
            get
            {
                return m_Constructor;
            }
            private set
            {
                m_Constructor = value;
            }
        }

        public int NumArguments
        {
            get
            {
                return m_NumArguments;
            }
            private set
            {
                m_NumArguments = value;
            }
        }

        public List<string> ArgumentNames
        {
            get
            {
                return m_ArgumentNames;
            }
            private set
            {
                m_ArgumentNames = value;
            }
        }

        public bool VarArgs
        {
            get
            {
                return m_VarArgs;
            }
            private set
            {
                m_VarArgs = value;
            }
        }

        public List<GMAssetCompiler.GMLToken> SubFunctions
        {
            get
            {
                return m_SubFunctions;
            }
            set
            {
                m_SubFunctions = value;
            }
        }

        public List<GMAssetCompiler.GMLToken> Pragmas
        {
            get
            {
                return m_Pragmas;
            }
            set
            {
                m_Pragmas = value;
            }
        }

        public bool ForceInline
        {
            get
            {
                return m_ForceInline;
            }
            set
            {
                m_ForceInline = value;
            }
        }

        public GMAssetCompiler.SubFunctionInfo MyFunctionInfo
        {
            get
            {
                return m_MyFunctionInfo;
            }
            set
            {
                m_MyFunctionInfo = value;
            }
        }

        public int NumOptionalArgs
        {
            get
            {
                return m_NumOptionalArgs;
            }
            set
            {
                m_NumOptionalArgs = value;
            }
        }

        public int OptionalIndex
        {
            get
            {
                return m_OptionalIndex;
            }
            set
            {
                m_OptionalIndex = value;
            }
        }

        public FunctionMetadata(Dictionary<string, string> localVars, Dictionary<string, string> staticVars, bool constructor, int numArguments, List<string> argumentNames)
        {
            LocalVars = localVars;
            StaticVars = staticVars;
            Constructor = constructor;
            NumArguments = numArguments;
            ArgumentNames = argumentNames;
            VarArgs = false;
            SubFunctions = new List<GMAssetCompiler.GMLToken>();
            Pragmas = new List<GMAssetCompiler.GMLToken>();
            // OptionalIndex starts at -1 instead of the default 0.
            OptionalIndex = -1;
        }

        /// <summary>
        /// This is the only way to set VarArgs after construction. Nothing shown here sets it back
        /// to false.
        /// </summary>
        public void EnableVarArgs()
        {
            VarArgs = true;
        }
    }
}

namespace App.CopyGroups {
    /// <summary>
    /// Tagged value: Kind says which of ValueI, ValueS or ValueL holds the value, and the other
    /// fields keep whatever they happened to hold. eScript also keeps its data in ValueS.
    /// </summary>
    public sealed class TokenValue
    {
        private GMAssetCompiler.eKind m_Kind;
        private bool m_IsBool;
        private double m_ValueI;
        private string m_ValueS;
        private long m_ValueL;
        public GMAssetCompiler.eKind Kind
        {
            get
            {
                return m_Kind;
            }
            set
            {
                m_Kind = value;
            }
        }

        public bool IsBool
        {
            get
            {
                return m_IsBool;
            }
            set
            {
                m_IsBool = value;
            }
        }

        public double ValueI
        {
            get
            {
                return m_ValueI;
            }
            set
            {
                m_ValueI = value;
            }
        }

        public string ValueS
        {
            get
            {
                return m_ValueS;
            }
            set
            {
                m_ValueS = value;
            }
        }

        public long ValueL
        {
            get
            {
                return m_ValueL;
            }
            set
            {
                m_ValueL = value;
            }
        }

        /// <summary>
        /// The default is kind eNone with zeroed numbers and a null ValueS.
        /// </summary>
        public TokenValue()
        {
            Kind = GMAssetCompiler.eKind.eNone;
        }

        /// <summary>
        /// The number goes in ValueI and Kind becomes eNumber.
        /// </summary>
        public TokenValue(double value)
        {
            ValueI = value;
            Kind = GMAssetCompiler.eKind.eNumber;
        }

        /// <summary>
        /// The string goes in ValueS and Kind becomes eString. A null string is stored as it is.
        /// </summary>
        public TokenValue(string value)
        {
            Kind = GMAssetCompiler.eKind.eString;
            ValueS = value;
        }

        /// <summary>
        /// The 64-bit integer goes in ValueL and Kind becomes eInt64.
        /// </summary>
        public TokenValue(long value)
        {
            Kind = GMAssetCompiler.eKind.eInt64;
            ValueL = value;
        }

        /// <summary>
        /// Copies all three value fields whatever the kind, but not IsBool, which starts false in
        /// the copy. A null source gives an eNone value, so constructors can pass a possibly null
        /// Value straight in.
        /// </summary>
        public TokenValue(TokenValue other)
        {
            if (other != null)
            {
                Kind = other.Kind;
                ValueI = other.ValueI;
                ValueS = other.ValueS;
                ValueL = other.ValueL;
            }
            else
            {
                Kind = GMAssetCompiler.eKind.eNone;
            }
        }

        /// <summary>
        /// Builds text such as "[ kind=eNumber, val=3.5]". The number is formatted with the current
        /// culture, so its decimal separator can differ between machines. For eString and eScript,
        /// ValueS must not be null, because its ToString is called directly. Any kind not listed in
        /// the switch prints an empty val.
        /// </summary>
        public override string ToString()
        {
            string text = string.Empty;
            switch (Kind)
            {
                case GMAssetCompiler.eKind.eNone:
                    text = "none";
                    break;
                case GMAssetCompiler.eKind.eNumber:
                    text = ValueI.ToString();
                    break;
                case GMAssetCompiler.eKind.eString:
                    text = ValueS.ToString();
                    break;
                case GMAssetCompiler.eKind.eInt64:
                    text = ValueL.ToString();
                    break;
                case GMAssetCompiler.eKind.eScript:
                    text = ValueS.ToString();
                    break;
            }

            return string.Format("[ kind={0:G}, val={1}]", Kind, text);
        }
    }
}

namespace Lookup {
    /// <summary>
    /// Describes one built-in function: its name, a second name in JSName, its id, the argument
    /// counts NumArgs7 and NumArgs8, flags for IsPro and for instance and other parameters, a usage
    /// Count, a category and a Feature string. Every member is a plain get/set property with no
    /// checks.
    /// </summary>
    internal sealed class BuiltinFunction
    {
        private string m_Name;
        private string m_JSName;
        private int m_Id;
        private int m_NumArgs7;
        private int m_NumArgs8;
        private bool m_IsPro;
        private bool m_InstanceFirstParam;
        private bool m_OtherSecondParam;
        private int m_Count;
        private MemberDefinitions.BuiltinCategory m_Classification;
        private string m_Feature;

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        public string JSName
        {
            get
            {
                return m_JSName;
            }
            set
            {
                m_JSName = value;
            }
        }

        public int Id
        {
            get
            {
                return m_Id;
            }
            set
            {
                m_Id = value;
            }
        }

        public int NumArgs7
        {
            get
            {
                return m_NumArgs7;
            }
            set
            {
                m_NumArgs7 = value;
            }
        }

        public int NumArgs8
        {
            get
            {
                return m_NumArgs8;
            }
            set
            {
                m_NumArgs8 = value;
            }
        }

        public bool IsPro
        {
            get
            {
                return m_IsPro;
            }
            set
            {
                m_IsPro = value;
            }
        }

        public bool InstanceFirstParam
        {
            get
            {
                return m_InstanceFirstParam;
            }
            set
            {
                m_InstanceFirstParam = value;
            }
        }

        public bool OtherSecondParam
        {
            get
            {
                return m_OtherSecondParam;
            }
            set
            {
                m_OtherSecondParam = value;
            }
        }

        public int Count
        {
            get
            {
                return m_Count;
            }
            set
            {
                m_Count = value;
            }
        }

        public MemberDefinitions.BuiltinCategory Classification
        {
            get
            {
                return m_Classification;
            }
            set
            {
                m_Classification = value;
            }
        }

        public string Feature
        {
            get
            {
                return m_Feature;
            }
            set
            {
                m_Feature = value;
            }
        }
    }
}

namespace MemberDefinitions {
    /// <summary>
    /// Describes one built-in variable: its name, the names of its setter and getter functions, its
    /// id, Get and Set flags, and IsPro. The properties are plain get/set with no checks, and
    /// nothing shown here ties the Get and Set flags to whether getFunction and setFunction are
    /// filled in.
    /// </summary>
    internal sealed class BuiltinVariable
    {
        private string m_Name;
        private string m_SetFunction;
        private string m_GetFunction;
        private int m_Id;
        private bool m_Get;
        private bool m_Set;
        private bool m_IsPro;

        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        public string setFunction
        {
            get
            {
                return m_SetFunction;
            }
            set
            {
                m_SetFunction = value;
            }
        }

        public string getFunction
        {
            get
            {
                return m_GetFunction;
            }
            set
            {
                m_GetFunction = value;
            }
        }

        public int Id
        {
            get
            {
                return m_Id;
            }
            set
            {
                m_Id = value;
            }
        }

        public bool Get
        {
            get
            {
                return m_Get;
            }
            set
            {
                m_Get = value;
            }
        }

        public bool Set
        {
            get
            {
                return m_Set;
            }
            set
            {
                m_Set = value;
            }
        }

        public bool IsPro
        {
            get
            {
                return m_IsPro;
            }
            set
            {
                m_IsPro = value;
            }
        }
    }
}
