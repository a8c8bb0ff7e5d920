/*
 * Holds the state of a translator that rewrites tokens into generated source text. The state is
 * split into static members shared by every instance and instance members for the one unit being
 * compiled. The static side builds one string table, sorted maps of global and instance variables,
 * a record of legacy functions used and a map of unique numbers, so every instance adds to the
 * same tables. The instance side tracks the current unit: a type stack, loop label stacks, local
 * variable scopes, concat and exact-FP counters, return bookkeeping and the emitted code. Small
 * helpers intern strings, record used string names, build global variable references, fetch or
 * create local variables, and test kind compatibility.
 */
using App.Ini;
using FileTransfer;
using CurveHandles;
using Compiler.Core;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GMAssetCompiler
{
    internal sealed partial class GML2CPP : GmlTokenRewriter
    {
        public const int MaxChunkSize = 32000;

        /// <summary>
        /// Static, so a single asset reference is shared by every instance; neither constructor
        /// sets it, so it stays null until something assigns it.
        /// </summary>
        private static GMAssets gameAssets;
        private long outputBase;
        private Stack<bool> variableExpressionStack;
        /// <summary>
        /// Backing store for the TypeStack property; the field and property names differ.
        /// </summary>
        private Stack<eVM_Type> typeStack2;
        /// <summary>
        /// Separate stacks for loop start labels and loop end labels; both start empty on each new
        /// instance.
        /// </summary>
        private Stack<JumpLabel> loopEnv;
        private Stack<JumpLabel> loopEndEnv;
        private string continueVarName;
        private string breakVarName;
        private int continueCount;
        private Dictionary<string, string> localNames;
        private Dictionary<int, List<long>> varPatches;
        private Dictionary<string, CPPLocalVar> cppVarsByName;
        /// <summary>
        /// Backing store for the CPPStrings property, which maps a name to its raw bytes.
        /// </summary>
        private Dictionary<string, byte[]> binaryByName;
        /// <summary>
        /// Backing store for the CPPHashStrings property, whatever the field name suggests.
        /// </summary>
        private Dictionary<string, string> builtinStringValues;
        private string fileName;
        private List<string> usedStrings;
        /// <summary>
        /// Backing store for UsedStringDict, which RegisterUsedString uses as a set of the base
        /// names already added to UsedStrings.
        /// </summary>
        private Dictionary<string, string> builtinNameMap;
        private List<FunctionSignature> scriptsUsed;
        private bool isScript;
        private bool isStatic;
        private string returnPreAmble;
        /// <summary>
        /// Backing store for the UsesArgs property, which has no field of its own under that name.
        /// </summary>
        private bool isHoisted;
        private bool usesConcat;
        private bool forceInline;
        private bool insideExpression;
        private bool usesConcatThisExpression;
        private bool usesExactFP;
        /// <summary>
        /// Exposed by NumExactFPNeeded; the setters store values as given, so maxNumExactFPNeeded
        /// is not raised automatically when this count grows.
        /// </summary>
        private int numExactFPNeeded;
        private int maxNumExactFPNeeded;
        private int numConcats;
        private int maxNumConcats;
        private int argsCount;
        private int maxArgsThisFunc;
        private string returnLabel;
        private bool returnLabelUsed;
        private bool isArgumentExpression;
        private FunctionSignature funcSignature;
        /// <summary>
        /// Stack of declaration scopes with the innermost on top; GetOrAddLocalVar checks every
        /// scope on it for a declaration.
        /// </summary>
        private Stack<VarTracker> varTracking;
        private Stack<int> returnStack;
        private List<int> returnValueUsed;
        /// <summary>
        /// Static, so one count is shared by all instances; the static constructor does not set it,
        /// so it starts at zero.
        /// </summary>
        private static int numberReturnValues;
        private bool generateArgumentCount;
        private Dictionary<string, double> constantDefs;
        /// <summary>
        /// Backing store for ConstantLongDefs, the integer-valued counterpart of ConstantDefs.
        /// </summary>
        private Dictionary<string, long> builtinIntegerValues;
        private int constantCount;
        /// <summary>
        /// Per-instance counterpart of the static legacyUsed map, which is shared by every
        /// instance.
        /// </summary>
        private Dictionary<string, FunctionSignature> localLegacyUsed;
        private List<int> argumentStoredTo;
        /// <summary>
        /// A public field rather than a property; each new instance starts it at zero.
        /// </summary>
        public int CurrentIndex;
        private int conditionalCount;
        private Stack<string> objectContextName;
        /// <summary>
        /// Neither constructor creates this builder, so it stays null until CompiledCode is
        /// assigned.
        /// </summary>
        private StringBuilder compiledCode;
        /// <summary>
        /// Strings and StringsDict together form one string table shared by all instances: the list
        /// maps index to text and the dictionary maps text to index, and InternString keeps the two
        /// in step.
        /// </summary>
        private static List<string> strings;
        /// <summary>
        /// Static and not reset by the instance constructor, so its value carries over from one
        /// instance to the next.
        /// </summary>
        private static int localVarNumber;
        /// <summary>
        /// Static and not set by the static constructor, so it starts at zero and is shared by all
        /// instances.
        /// </summary>
        private static int uniqueNumber;
        private static Dictionary<int, string> allUniqueNumbers;
        /// <summary>
        /// Sorted dictionaries, so enumerating them yields variable names in key order under the
        /// default string comparer.
        /// </summary>
        private static SortedDictionary<string, string> globalVariables;
        private static SortedDictionary<string, string> instanceVariables;
        private static Dictionary<string, FunctionSignature> legacyUsed;
        private static Dictionary<string, int> stringsDict;
        private static bool unityBuild;
        private static int resetCount;
        private static int noneIndex;
        private static int lastIndex;

        /// <summary>
        /// Runs once, before the type is first used, and creates the shared collections. Every
        /// instance reads and writes these same objects, so reassigning one through its static
        /// setter changes it for all instances.
        /// </summary>
        static GML2CPP()
        {
            resetCount = 0;
            noneIndex = -1;
            lastIndex = -1;
            Strings = new List<string>();
            StringsDict = new Dictionary<string, int>();
            GlobalVariables = new SortedDictionary<string, string>();
            InstanceVariables = new SortedDictionary<string, string>();
            LegacyUsed = new Dictionary<string, FunctionSignature>();
            AllUniqueNumbers = new Dictionary<int, string>();
            LocalVarNumber = 0;
            UnityBuild = false;
        }

        /// <summary>
        /// Gives each instance fresh, empty per-unit collections, so that no tracking state leaks
        /// between units compiled by different instances. CompiledCode, FuncSignature, ReturnLabel
        /// and the name strings stay null until they are assigned.
        /// </summary>
        public GML2CPP()
        {
            IsArgumentExpression = false;
            TypeStack = new Stack<eVM_Type>();
            LoopEnv = new Stack<JumpLabel>();
            LoopEndEnv = new Stack<JumpLabel>();
            VariableExpressionStack = new Stack<bool>();
            CPPVars = new Dictionary<string, CPPLocalVar>();
            CPPStrings = new Dictionary<string, byte[]>();
            CPPHashStrings = new Dictionary<string, string>();
            VarPatches = new Dictionary<int, List<long>>();
            UsedStrings = new List<string>();
            UsedStringDict = new Dictionary<string, string>();
            ScriptsUsed = new List<FunctionSignature>();
            VarTracking = new Stack<VarTracker>();
            // Pushes the base scope. GetOrAddLocalVar peeks this stack, and without this push its
            // first call would throw InvalidOperationException on an empty stack.
            VarTracking.Push(new VarTracker());
            ReturnStack = new Stack<int>();
            ReturnValueUsed = new List<int>();
            ConstantDefs = new Dictionary<string, double>();
            ConstantLongDefs = new Dictionary<string, long>();
            LocalLegacyUsed = new Dictionary<string, FunctionSignature>();
            ArgumentStoredTo = new List<int>();
            ArgumentNames = new Dictionary<string, string>();
            LocalNames = new Dictionary<string, string>();
            ObjectContextName = new Stack<string>();
            CurrentIndex = 0;
        }

        public int MaxArgsThisFunc
        {
            get
            {
                return maxArgsThisFunc;
            }
            set
            {
                maxArgsThisFunc = value;
            }
        }

        public bool ReturnLabelUsed
        {
            get
            {
                return returnLabelUsed;
            }
            set
            {
                returnLabelUsed = value;
            }
        }

        /// <summary>
        /// Static, so setting it affects every instance; it is false until set.
        /// </summary>
        public static bool UnityBuild
        {
            get
            {
                return unityBuild;
            }
            set
            {
                unityBuild = value;
            }
        }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        public bool IsScript
        {
            get
            {
                return isScript;
            }
            set
            {
                isScript = value;
            }
        }

        public bool IsStatic
        {
            get
            {
                return isStatic;
            }
            set
            {
                isStatic = value;
            }
        }

        /// <summary>
        /// Reads and writes the isHoisted field.
        /// </summary>
        public bool UsesArgs
        {
            get
            {
                return isHoisted;
            }
            set
            {
                isHoisted = value;
            }
        }

        public bool UsesConcat
        {
            get
            {
                return usesConcat;
            }
            set
            {
                usesConcat = value;
            }
        }

        public Stack<bool> VariableExpressionStack
        {
            get
            {
                return variableExpressionStack;
            }
            set
            {
                variableExpressionStack = value;
            }
        }

        public Stack<eVM_Type> TypeStack
        {
            get
            {
                return typeStack2;
            }
            set
            {
                typeStack2 = value;
            }
        }

        public static int NumberReturnValues
        {
            get
            {
                return numberReturnValues;
            }
            set
            {
                numberReturnValues = value;
            }
        }

        /// <summary>
        /// The setter replaces the map shared by every instance, not just this one's view of it.
        /// </summary>
        public static SortedDictionary<string, string> GlobalVariables
        {
            get
            {
                return globalVariables;
            }
            set
            {
                globalVariables = value;
            }
        }

        public static SortedDictionary<string, string> InstanceVariables
        {
            get
            {
                return instanceVariables;
            }
            set
            {
                instanceVariables = value;
            }
        }

        public FunctionSignature FuncSignature
        {
            get
            {
                return funcSignature;
            }
            set
            {
                funcSignature = value;
            }
        }

        public bool GenerateArgumentCount
        {
            get
            {
                return generateArgumentCount;
            }
            set
            {
                generateArgumentCount = value;
            }
        }

        public int NumConcats
        {
            get
            {
                return numConcats;
            }
            set
            {
                numConcats = value;
            }
        }

        public int MaxNumConcats
        {
            get
            {
                return maxNumConcats;
            }
            set
            {
                maxNumConcats = value;
            }
        }

        public int ConstantCount
        {
            get
            {
                return constantCount;
            }
            set
            {
                constantCount = value;
            }
        }

        public Dictionary<string, FunctionSignature> LocalLegacyUsed
        {
            get
            {
                return localLegacyUsed;
            }
            set
            {
                localLegacyUsed = value;
            }
        }

        public long OutputBase
        {
            get
            {
                return outputBase;
            }
            set
            {
                outputBase = value;
            }
        }

        public Stack<JumpLabel> LoopEnv
        {
            get
            {
                return loopEnv;
            }
            set
            {
                loopEnv = value;
            }
        }

        public Stack<JumpLabel> LoopEndEnv
        {
            get
            {
                return loopEndEnv;
            }
            set
            {
                loopEndEnv = value;
            }
        }

        public string ContinueVarName
        {
            get
            {
                return continueVarName;
            }
            set
            {
                continueVarName = value;
            }
        }

        public string BreakVarName
        {
            get
            {
                return breakVarName;
            }
            set
            {
                breakVarName = value;
            }
        }

        public int ContinueCount
        {
            get
            {
                return continueCount;
            }
            set
            {
                continueCount = value;
            }
        }

        public static int LocalVarNumber
        {
            get
            {
                return localVarNumber;
            }
            set
            {
                localVarNumber = value;
            }
        }

        public Dictionary<string, string> LocalNames
        {
            get
            {
                return localNames;
            }
            set
            {
                localNames = value;
            }
        }

        public Dictionary<int, List<long>> VarPatches
        {
            get
            {
                return varPatches;
            }
            set
            {
                varPatches = value;
            }
        }

        public Dictionary<string, CPPLocalVar> CPPVars
        {
            get
            {
                return cppVarsByName;
            }
            set
            {
                cppVarsByName = value;
            }
        }

        /// <summary>
        /// Backed by the binaryByName field.
        /// </summary>
        public Dictionary<string, byte[]> CPPStrings
        {
            get
            {
                return binaryByName;
            }
            set
            {
                binaryByName = value;
            }
        }

        /// <summary>
        /// Backed by the builtinStringValues field.
        /// </summary>
        public Dictionary<string, string> CPPHashStrings
        {
            get
            {
                return builtinStringValues;
            }
            set
            {
                builtinStringValues = value;
            }
        }

        public List<string> UsedStrings
        {
            get
            {
                return usedStrings;
            }
            set
            {
                usedStrings = value;
            }
        }

        /// <summary>
        /// Backed by the builtinNameMap field.
        /// </summary>
        public Dictionary<string, string> UsedStringDict
        {
            get
            {
                return builtinNameMap;
            }
            set
            {
                builtinNameMap = value;
            }
        }

        public List<FunctionSignature> ScriptsUsed
        {
            get
            {
                return scriptsUsed;
            }
            set
            {
                scriptsUsed = value;
            }
        }

        public static Dictionary<string, FunctionSignature> LegacyUsed
        {
            get
            {
                return legacyUsed;
            }
            set
            {
                legacyUsed = value;
            }
        }

        public static Dictionary<string, int> StringsDict
        {
            get
            {
                return stringsDict;
            }
            set
            {
                stringsDict = value;
            }
        }

        /// <summary>
        /// Replacing Strings without also replacing StringsDict would make InternString return
        /// indices that no longer match the list.
        /// </summary>
        public static List<string> Strings
        {
            get
            {
                return strings;
            }
            set
            {
                strings = value;
            }
        }

        public string ReturnPreAmble
        {
            get
            {
                return returnPreAmble;
            }
            set
            {
                returnPreAmble = value;
            }
        }

        public bool ForceInline
        {
            get
            {
                return forceInline;
            }
            set
            {
                forceInline = value;
            }
        }

        public bool InsideExpression
        {
            get
            {
                return insideExpression;
            }
            set
            {
                insideExpression = value;
            }
        }

        public bool UsesConcatThisExpression
        {
            get
            {
                return usesConcatThisExpression;
            }
            set
            {
                usesConcatThisExpression = value;
            }
        }

        public Stack<VarTracker> VarTracking
        {
            get
            {
                return varTracking;
            }
            set
            {
                varTracking = value;
            }
        }

        public Stack<int> ReturnStack
        {
            get
            {
                return returnStack;
            }
            set
            {
                returnStack = value;
            }
        }

        public List<int> ReturnValueUsed
        {
            get
            {
                return returnValueUsed;
            }
            set
            {
                returnValueUsed = value;
            }
        }

        public string ReturnLabel
        {
            get
            {
                return returnLabel;
            }
            set
            {
                returnLabel = value;
            }
        }

        public static int UniqueNumber
        {
            get
            {
                return uniqueNumber;
            }
            set
            {
                uniqueNumber = value;
            }
        }

        public static Dictionary<int, string> AllUniqueNumbers
        {
            get
            {
                return allUniqueNumbers;
            }
            set
            {
                allUniqueNumbers = value;
            }
        }

        public Dictionary<string, double> ConstantDefs
        {
            get
            {
                return constantDefs;
            }
            set
            {
                constantDefs = value;
            }
        }

        /// <summary>
        /// Backed by the builtinIntegerValues field.
        /// </summary>
        public Dictionary<string, long> ConstantLongDefs
        {
            get
            {
                return builtinIntegerValues;
            }
            set
            {
                builtinIntegerValues = value;
            }
        }

        public bool UsesExactFP
        {
            get
            {
                return usesExactFP;
            }
            set
            {
                usesExactFP = value;
            }
        }

        public int NumExactFPNeeded
        {
            get
            {
                return numExactFPNeeded;
            }
            set
            {
                numExactFPNeeded = value;
            }
        }

        public int MaxNumExactFPNeeded
        {
            get
            {
                return maxNumExactFPNeeded;
            }
            set
            {
                maxNumExactFPNeeded = value;
            }
        }

        public int ArgsCount
        {
            get
            {
                return argsCount;
            }
            set
            {
                argsCount = value;
            }
        }

        public List<int> ArgumentStoredTo
        {
            get
            {
                return argumentStoredTo;
            }
            set
            {
                argumentStoredTo = value;
            }
        }

        public int ConditionalCount
        {
            get
            {
                return conditionalCount;
            }
            set
            {
                conditionalCount = value;
            }
        }

        public Stack<string> ObjectContextName
        {
            get
            {
                return objectContextName;
            }
            set
            {
                objectContextName = value;
            }
        }

        public StringBuilder CompiledCode
        {
            get
            {
                return compiledCode;
            }
            set
            {
                compiledCode = value;
            }
        }

        private bool IsArgumentExpression
        {
            get
            {
                return isArgumentExpression;
            }
            set
            {
                isArgumentExpression = value;
            }
        }

        /// <summary>
        /// Returns the index of value in the shared string table and appends it on first sight.
        /// Example: on an empty table, "a" gives 0, "b" gives 1, and "a" again gives 0 without
        /// growing the list. A null value throws ArgumentNullException from the dictionary lookup.
        /// </summary>
        private int InternString(string value)
        {
            int val;
            if (!StringsDict.TryGetValue(value, out val))
            {
                // The new index equals the list count before the add, so Strings[val] is the added
                // text.
                val = Strings.Count;
                Strings.Add(value);
                StringsDict.Add(value, val);
            }

            return val;
        }

        /// <summary>
        /// Drops the last four characters of id to get a base name and records that name once, in
        /// first-seen order. It returns id unchanged, so the call can sit inline where the id is
        /// emitted. Example: "hello1234" records "hello" and returns "hello1234". An id shorter
        /// than four characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private string RegisterUsedString(string id)
        {
            string str1 = id.Substring(0, id.Length - 4);
            // The dictionary check keeps UsedStrings free of duplicates; the list and the
            // dictionary must be updated together.
            if (!UsedStringDict.ContainsKey(str1))
            {
                UsedStrings.Add(str1);
                UsedStringDict.Add(str1, str1);
            }

            return id;
        }

        /// <summary>
        /// Turns a global variable name into a reference to its val member and interns the name in
        /// the shared string table. Example: "score" returns "g_VAR_score.val" and adds "score" to
        /// Strings if it is absent. The index InternString returns is not used here; only the
        /// registration matters.
        /// </summary>
        private string WrapGlobalVar(string strRef)
        {
            string stringVarName = string.Format("g_VAR_{0}", strRef);
            InternString(strRef);
            return string.Format("{0}.val", stringVarName);
        }

        /// <summary>
        /// Returns the single CPPLocalVar this instance keeps for a name, creating and caching it
        /// on the first request. It also records the variable as undeclared when no scope on
        /// VarTracking declares it.
        /// </summary>
        private CPPLocalVar GetOrAddLocalVar(string localVarName)
        {
            if (!CPPVars.TryGetValue(localVarName, out var cppLocalVar))
            {
                cppLocalVar = new CPPLocalVar(localVarName);
                CPPVars.Add(localVarName, cppLocalVar);
            }
            VarTracker localVariableTracking = VarTracking.Peek();
            // A name counts as undeclared only if no scope on the whole stack declares it; in that
            // case it is noted (once) in the innermost scope.
            if(!VarTracking.Any(vt => vt.DeclaredVars.ContainsKey(cppLocalVar.Name)))
                localVariableTracking.UnDeclaredVars[cppLocalVar.Name] = cppLocalVar;

            // Cleared on every request, including for a variable that already existed and had been
            // marked loaded, so callers must not rely on an earlier load state.
            cppLocalVar.Loaded = false;
            return cppLocalVar;
        }

        /// <summary>
        /// Decides from the kind on top of the type stack whether an instruction kind is accepted.
        /// eNone on the stack accepts any kind, and eString accepts only eNone or eString. eNumber,
        /// eInt64 and eScript accept eNone, eNumber, eConstant, eInt64 and eScript.
        /// </summary>
        private bool IsAssignable(eKind stackTopKind, eKind instrKind)
        {
            switch (stackTopKind)
            {
                case eKind.eNone:
                    return true;
                case eKind.eString:
                    switch (instrKind)
                    {
                        // eNone as the instruction kind is accepted by every stack-top kind
                        // handled in this switch.
                        case eKind.eNone:
                        case eKind.eString:
                            return true;
                        default:
                            return false;
                    }

                case eKind.eNumber:
                case eKind.eInt64:
                case eKind.eScript:
                    switch (instrKind)
                    {
                        case eKind.eNone:
                        case eKind.eNumber:
                        case eKind.eConstant:
                        case eKind.eInt64:
                        case eKind.eScript:
                            return true;
                        case eKind.eString:
                        default:
                            return false;
                    }
            }
            // Reached for stack-top kinds with no case in the outer switch, such as eConstant, so
            // those kinds accept nothing.
            return false;
        }
    }
}
