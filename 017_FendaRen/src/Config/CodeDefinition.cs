/*
 * Holds a language's built-in vocabulary for the code editor and answers editor queries from it.
 * AddKeywords, AddSymbols_Basic or AddSymbols parse definition text into FunctionSet and SymbolSet
 * tables, split into unmarked, American and British spellings, plus obsoletes and struct members.
 * BuildSymbolLists then copies those tables into sorted lists that code completion reads, and
 * UpdateFunctionList merges the user function sets back in. Bracket matching and the status-bar
 * signature read the colour spans a Document already holds, so they can skip comments and strings.
 * Documents marked dirty are queued, and they are parsed when the static DoTick reaches each
 * instance after the delay set in preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendaRen.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using System.Collections;
using System.Text;
using SmartAssembly.Attributes;

namespace FendaRen.Config
{
    public class CodeDefinition
    {
        /// <summary>
        /// Parameterless callback type for the shared tick event; each constructed instance adds
        /// its own Tick to it.
        /// </summary>
        private delegate void TickCodeDef();

        /// <summary>
        /// The event is static, so one DoTick call reaches every subscribed instance. The empty
        /// delegate initialiser means raising it never meets a null invocation list, even when no
        /// instance has subscribed.
        /// </summary>
        private static event TickCodeDef OnTickCodeDef = delegate { };

        /// <summary>
        /// Raises the shared event, which runs Tick(false) on every subscribed instance, so each
        /// one flushes its own queues if its delay has passed. Nothing in this class calls it, so
        /// it has to be called periodically from outside.
        /// </summary>
        public static void DoTick()
        {
            OnTickCodeDef();
        }
        
        /// <summary>
        /// Millisecond timestamp of the latest Dirty or MarkAsDirty call. Both queues in Tick
        /// compare against this single value, so an edit to any document postpones parsing of every
        /// queued document.
        /// </summary>
        private long m_lastInsertTime;

        [DoNotObfuscate]
        public WeakEvent<Action<string>> OnDocumentParsed;
        [DoNotObfuscate]
        public WeakEvent<Action> OnReferencesBuilt;
        /// <summary>
        /// GetStatusBarString fires this through Throw, passing the function name, when the name is
        /// in none of the function or keyword tables. The returned object is used as the argument
        /// text only if it is a non-empty string.
        /// </summary>
        [DoNotObfuscate]
        public WeakEvent<Func<string, string>> OnFunctionArgsNotFound;

        #region other classes and enums

        /// <summary>
        /// Pairs a resource reference with the string passed to MarkAsDirty, so Tick can later hand
        /// both to SpawnTask.
        /// </summary>
        public class ParsableDoc
        {
            public IdReference docRef;
            public string docFile;

            public ParsableDoc(IdReference _id, string _contents)
            {
                this.docRef = _id;
                this.docFile = _contents;
            }
        }

        /// <summary>
        /// Plain name set used for constants. It is a HashSet, so adding a name twice keeps one
        /// entry, and lookups are exact and case-sensitive.
        /// </summary>
        public class SymbolSet
        {
            public void Add(string _name)
            {
                m_symbols.Add(_name);
            }

            public bool Find(string _name)
            {
                return m_symbols.Contains(_name);
            }

            public HashSet<string> m_symbols = new HashSet<string>();
        }

        /// <summary>
        /// One name with its argument or range text, for example Name "draw_text" with Args
        /// "(x,y,string)"; Args is empty for entries added without a suffix.
        /// </summary>
        public struct FunctionDef
        {
            public string Name;
            public string Args;

            public FunctionDef(string _name, string _args)
            {
                Name = _name;
                Args = _args;
            }
        }

        /// <summary>
        /// Name-to-suffix table used for functions, keywords, variables and obsoletes. Add writes
        /// through the indexer, so a repeated name overwrites the earlier suffix instead of
        /// throwing.
        /// </summary>
        public class FunctionSet
        {
            public void Add(string _fname)
            {
                // Name-only entries store string.Empty; for keywords, GetStatusBarString treats
                // that as having no description.
                m_functions[_fname] = string.Empty;
            }

            public void Add(string _fname, string _args)
            {
                m_functions[_fname] = _args;
            }

            public bool Find(string _fname)
            {
                return m_functions.ContainsKey(_fname);
            }

            public bool Find(string _fname, out string _args)
            {
                // The out value is null whenever the name is absent, because TryGetValue then
                // yields default(string).
                _args = null;
                return m_functions.TryGetValue(_fname, out _args);
            }

            /// <summary>
            /// Copies every entry into a new list sorted by Name with string.CompareTo, which
            /// compares in the current culture; the dictionary itself is left unchanged.
            /// </summary>
            internal List<FunctionDef> BuildFunctionList()
            {
                List<FunctionDef> l = new List<FunctionDef>(m_functions.Count);
                foreach (KeyValuePair<string, string> kp in m_functions)
                {
                    l.Add(new FunctionDef(kp.Key, kp.Value));
                }
                l.Sort((a, b) => a.Name.CompareTo(b.Name));
                return l;
            }

            public Dictionary<string, string> m_functions = new Dictionary<string, string>();
        }

        /// <summary>
        /// Element type of the list that GetRegionsForScript returns: a tag and a start and end
        /// line.
        /// </summary>
        public class RegionDef
        {
            public int StartLine;
            public int EndLine;
            public string Tag;

            public RegionDef(string _tag, int _startLine, int _endLine)
            {
                Tag = _tag;
                StartLine = _startLine;
                EndLine = _endLine;
            }

            /// <summary>
            /// Orders regions by start line only: the result is negative when this region starts
            /// first and zero for equal starts, whatever their end lines or tags.
            /// </summary>
            public int CompareTo(RegionDef _other)
            {
                return this.StartLine - _other.StartLine;
            }
        }

        /// <summary>
        /// Members of one structure type opened by a "??" line in AddSymbols. They are kept in
        /// separate sets for unmarked, American ('$') and British ('£') spellings.
        /// </summary>
        public class StructDef
        {
            public string Name;
            public FunctionSet Members;
            public FunctionSet MembersAmerican;
            public FunctionSet MembersBritish;

            public StructDef(string _name)
            {
                this.Name = _name;
                this.Members = new FunctionSet();

                this.MembersAmerican = new FunctionSet();
                this.MembersBritish = new FunctionSet();
            }
        }

        /// <summary>
        /// Result of GetSymbolMatch. OFF means no match was attempted: the cursor is past the line
        /// end, in a comment, on an unmatchable character or on a bracket inside a string. FAILED
        /// means the scan ended without finding a partner. SUCCESS means line and col hold the
        /// partner's position.
        /// </summary>
        public enum ESymbolMatchType
        {
            E_MATCH_OFF = 0,
            E_MATCH_FAILED,
            E_MATCH_SUCCESS
        }

        #endregion
        #region member functions
        [DoNotObfuscate]
        public virtual string GetCodeDescription(string _filename)
        {
            return string.Empty;
        }

        /// <summary>
        /// The tables start empty and stay empty until one of the Add methods runs. The sorted
        /// lists stay null until BuildSymbolLists runs, and AddMatchingSymbols passes over null
        /// lists.
        /// </summary>
        public CodeDefinition()
        {
            m_functions = new FunctionSet();
            m_functionsAmerican = new FunctionSet();
            m_functionsUK = new FunctionSet();

            m_variables = new FunctionSet();
            m_variableInstance = new FunctionSet();
            m_constants = new SymbolSet();
            m_variablesAmerican = new FunctionSet();
            m_constantsAmerican = new SymbolSet();
            m_variablesUK = new FunctionSet();
            m_constantsUK = new SymbolSet();

            m_keywords = new FunctionSet();

            m_obsoletes = new FunctionSet();
            m_obsoletesAmerican = new FunctionSet();
            m_obsoletesUK = new FunctionSet();

            m_structs = new Dictionary<string, StructDef>();

            m_functionsUser = new Dictionary<string, FunctionSet>();

            // Default comment markers. Index 0 of the global pair opens a block comment and index
            // 1 closes it, which is what the two properties below return.
            m_lineCommentString = "//";
            m_globalCommentString = new string[] { "/*", "*/" };

            // Both handlers re-read the syntax checking delay so that Tick uses the new value.
            // Until preferences load or change, the field keeps its initial value of 2000 ms.
            PreferencesManager.OnLoaded += () =>
            {
                m_checkDelayMs = PreferencesManager.Get<int>("cloud.Text Editors.SyntaxCheckingDelay");
            };

            PreferencesManager.OnChange += (_changes) =>
            {
                if (_changes.Contains("cloud.Text Editors.SyntaxCheckingDelay"))
                {
                    m_checkDelayMs = PreferencesManager.Get<int>("cloud.Text Editors.SyntaxCheckingDelay");
                }
            };

            // Joins the static tick event; the finalizer below removes the same subscription.
            OnTickCodeDef += this.Tick;
        }

        ~CodeDefinition()
        {
            OnTickCodeDef -= this.Tick;
        }

        public string LineCommentString
        {
            get
            {
                return this.m_lineCommentString;
            }
        }

        public string GlobalCommentStartString
        {
            get
            {
                return this.m_globalCommentString[0];
            }
        }

        public string GlobalCommentEndString
        {
            get
            {
                return this.m_globalCommentString[1];
            }
        }

        /// <summary>
        /// Lazily yields each line of the text without its line terminator, so nothing is read
        /// until the result is enumerated. Empty text yields no lines. A null argument throws from
        /// StringReader once enumeration starts.
        /// </summary>
        protected IEnumerable<string> GetLines(string _text)
        {
            using (StringReader sr = new StringReader(_text))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                    yield return line;
            }
        }

        /// <summary>
        /// Reads one keyword per line, skipping blank lines and lines that begin with "//" before
        /// trimming. If '(' appears after the first character, the text before it is the keyword
        /// and the rest is its argument text: "repeat(count)" stores "repeat" with "(count)". A
        /// line with no '(' or starting with one is stored whole with empty text.
        /// </summary>
        protected virtual void AddKeywords(string _keywords)
        {
            foreach (string line in GetLines(_keywords))
            {
                if (!line.StartsWith("//"))
                {
                    string trimline = line.Trim();
                    if (trimline.Length > 0)
                    {
                        int bra = 0;
                        if ((bra = trimline.IndexOf('(')) > 0)
                        {
                            string kword = trimline.Substring(0, bra);
                            string args = trimline.Substring(bra);
                            this.m_keywords.Add(kword, args);
                        }
                        else
                        {
                            this.m_keywords.Add(trimline);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Simpler symbol-line format. Blank lines, lines starting with '#' or '/' after trimming,
        /// and lines ending in '&amp;' are all skipped. The markers '#', '*', '(' and "[0.." are
        /// tried in that order, each only counting when it sits after the first character, and the
        /// first one found decides the table.
        /// </summary>
        protected virtual void AddSymbols_Basic(string _symbols)
        {
            foreach (string line in GetLines(_symbols))
            {
                string trimline = line.Trim();
                if (trimline.Length > 0)
                {
                    switch (trimline[0])
                    {
                        case '#': continue;
                        case '/': continue;
                    }
                    if (trimline[trimline.Length - 1] != '&')
                    {
                        int bra = 0;
                        // Traced examples: "c_red#" adds constant "c_red", "health*" adds variable
                        // "health", "abs(x)" adds function "abs" with "(x)", and "alarm[0..11]"
                        // adds variable "alarm" with "[0..11]". A bare "score" becomes a variable
                        // with empty text. Because '#' is checked first, "a#(b)" becomes constant
                        // "a".
                        if ((bra = trimline.IndexOf('#')) > 0)
                            this.m_constants.Add(trimline.Substring(0, bra));
                        else if ((bra = trimline.IndexOf('*')) > 0)
                            this.m_variables.Add(trimline.Substring(0, bra));
                        else if ((bra = trimline.IndexOf('(')) > 0)
                        {
                            string keyword = trimline.Substring(0, bra);
                            string args = trimline.Substring(bra);
                            this.m_functions.Add(keyword, args);
                        }
                        else if ((bra = trimline.IndexOf("[0..")) > 0)
                        {
                            string var = trimline.Substring(0, bra);
                            string range = trimline.Substring(bra);
                            this.m_variables.Add(var, range);
                        }
                        else
                        {
                            this.m_variables.Add(trimline);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Full symbol-line format. After blank, '#' and '/' lines are skipped, a line starting
        /// with "??" opens a struct and a trailing '&amp;' marks an obsolete. Otherwise the first
        /// marker found in the order '?', '#', '(', '*', "[0.." picks the table. A '$' or '£' after
        /// the first character sends the entry to the American or British table and is stripped. A
        /// function whose argument text contains '!' is also copied into _notInFree when that set
        /// is given.
        /// </summary>
        protected virtual void AddSymbols(string _symbols, FunctionSet _notInFree = null)
        {
            // Struct that '?' member lines attach to. It stays set until the next "??" line, and
            // member lines that come before any struct are dropped.
            StructDef pctStruct = null;

            foreach (string line in GetLines(_symbols))
            {
                string trimLine = line.Trim();
                if (trimLine.Length > 0)
                {
                    char ch = trimLine[0];
                    switch (ch)
                    {
                        case '#': continue;
                        case '/': continue;
                    }

                    // "??point" creates struct "point" and registers it. Dictionary.Add throws on
                    // a second struct of the same name, unlike the FunctionSet tables, which
                    // overwrite.
                    if (trimLine.Length > 2 && ch == '?' && trimLine[1] == '?')
                    {
                        pctStruct = new StructDef(trimLine.Substring(2));
                        m_structs.Add(pctStruct.Name, pctStruct);
                    }
                    else
                    {
                        // Obsolete lines are recognised before any other marker, so a trailing '&'
                        // always decides the table.
                        bool obs = trimLine[trimLine.Length - 1] == '&';
                        int bra = 0;
                        if (obs)
                        {
                            FunctionSet obsList = this.m_obsoletes;

                            if (trimLine.IndexOf('$') > 0)
                            {
                                // The spelling marker is stripped before the '&' is cut.
                                // "foo$(a)&" becomes "foo(a)&", then "foo(a)", and is stored in
                                // the American obsolete table as "foo" with "(a)".
                                trimLine = trimLine.Replace("$", "");
                                obsList = this.m_obsoletesAmerican;
                            }
                            else if (trimLine.IndexOf('£') > 0)
                            {
                                trimLine = trimLine.Replace("£", "");
                                obsList = this.m_obsoletesUK;
                            }

                            trimLine = trimLine.Substring(0, trimLine.Length - 1);
                            if ((bra = trimLine.IndexOf('(')) > 0)
                            {
                                string kword = trimLine.Substring(0, bra);
                                string args = trimLine.Substring(bra);
                                obsList.Add(kword, args);
                            }
                            else if ((bra = trimLine.IndexOf("[0..")) > 0)
                            {
                                string var = trimLine.Substring(0, bra);
                                string range = trimLine.Substring(bra);
                                obsList.Add(var, range);
                            }
                            else if ((bra = trimLine.IndexOf('#')) > 0)
                            {
                                string con = trimLine.Substring(0, bra);
                                obsList.Add(con, "");
                            }
                            else
                            {
                                obsList.Add(trimLine);
                            }
                        }
                        else if ((bra = trimLine.IndexOf('?')) > 0)
                        {
                            if (trimLine.IndexOf('$') > 0)
                            {
                                if (pctStruct != null)
                                {
                                    pctStruct.MembersAmerican.Add(trimLine.Substring(0, bra).Replace("$", ""));
                                }
                            }
                            else if (trimLine.IndexOf('£') > 0)
                            {
                                if (pctStruct != null)
                                {
                                    pctStruct.MembersBritish.Add(trimLine.Substring(0, bra).Replace("£", ""));
                                }
                            }
                            else
                            {
                                if (pctStruct != null)
                                {
                                    pctStruct.Members.Add(trimLine.Substring(0, bra));
                                }
                            }
                        }
                        else if ((bra = trimLine.IndexOf('#')) > 0)
                        {
                            // The spelling marker is looked for anywhere after the first
                            // character, not only before the '#', and is removed from the name:
                            // "c_gray£#" gives British constant "c_gray".
                            if (trimLine.IndexOf('$') > 0)
                            {
                                this.m_constantsAmerican.Add(trimLine.Substring(0, bra).Replace("$", ""));
                            }
                            else if (trimLine.IndexOf('£') > 0)
                            {
                                this.m_constantsUK.Add(trimLine.Substring(0, bra).Replace("£", ""));
                            }
                            else
                            {
                                this.m_constants.Add(trimLine.Substring(0, bra));
                            }
                        }
                        else if ((bra = trimLine.IndexOf('(')) > 0)
                        {
                            string keyword = trimLine.Substring(0, bra);
                            string args = trimLine.Substring(bra);
                            // A '!' in the argument text flags the function for _notInFree, and it
                            // is removed from the text stored in every table.
                            bool isFreeUnlegal = args.Contains('!');
                            args = args.Replace("!", "");
                            if (isFreeUnlegal && _notInFree != null)
                            {
                                _notInFree.Add(keyword, args);
                            }
                            // Only the argument text has '$' or '£' removed; the name is the text
                            // before '(' exactly as written.
                            if (trimLine.IndexOf('$') > 0)
                            {
                                this.m_functionsAmerican.Add(keyword, args.Replace("$", ""));
                            }
                            else if (trimLine.IndexOf('£') > 0)
                            {
                                this.m_functionsUK.Add(keyword, args.Replace("£", ""));
                            }
                            else
                            {
                                this.m_functions.Add(keyword, args);
                            }
                        }
                        else if (trimLine.Contains('*'))
                        {
                            bra = trimLine.LastIndexOf('*');
                            if (trimLine.IndexOf('$') > 0)
                            {
                                this.m_variablesAmerican.Add(trimLine.Substring(0, bra).Replace("$", ""));
                            }
                            else if (trimLine.IndexOf('£') > 0)
                            {
                                this.m_variablesUK.Add(trimLine.Substring(0, bra).Replace("£", ""));
                            }
                            else if (trimLine.IndexOf('@') > 0)
                            {
                                this.m_variableInstance.Add(trimLine.Substring(0, bra).Replace("@", ""));
                            }
                            else
                            {
                                this.m_variables.Add(trimLine.Substring(0, bra));
                            }
                        }
                        else if ((bra = trimLine.IndexOf("[0..")) > 0)
                        {
                            string var = trimLine.Substring(0, bra);
                            string range = trimLine.Substring(bra);
                            if (trimLine.IndexOf('$') > 0)
                            {
                                this.m_variablesAmerican.Add(var, range.Replace("$", ""));
                            }
                            else if (trimLine.IndexOf('£') > 0)
                            {
                                this.m_variablesUK.Add(var, range.Replace("£", ""));
                            }
                            else if (trimLine.IndexOf('@') > 0)//Instance variable
                            {
                                this.m_variableInstance.Add(trimLine.Substring(0, bra).Replace("@", ""));
                            }
                            else
                            {
                                this.m_variables.Add(var, range);
                            }
                        }
                        else if (trimLine.IndexOf('$') > 0)
                        {
                            this.m_variablesAmerican.Add(trimLine.Replace("$", ""));
                        }
                        else if (trimLine.IndexOf('£') > 0)
                        {
                            this.m_variablesUK.Add(trimLine.Replace("£", ""));
                        }
                        else if (trimLine.IndexOf('@') > 0)//Instance variable
                        {
                            this.m_variableInstance.Add(trimLine.Replace("@", ""));
                        }
                        else
                        {
                            this.m_variables.Add(trimLine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The base does nothing here; a derived definition can override it.
        /// </summary>
        public virtual void CloseProject()
        {

        }

        /// <summary>
        /// Checks tables in a fixed order and returns the first hit: keywords, then constants, then
        /// variables, then the three function spellings, then each user function set. A name held
        /// in several tables is reported by the earliest, so a keyword that is also a function
        /// reads as eKeyword. The American and British variable and constant tables, instance
        /// variables and struct members are not consulted.
        /// </summary>
        public virtual eSymbolType GetSymbolType(String _name, string _context, Document _doc, int _indexStart, int _lineNum)
        {
            if (this.m_keywords.Find(_name))
            {
                return eSymbolType.eKeyword;
            }
            if (this.m_constants.Find(_name))
            {
                return eSymbolType.eConstant;
            }
            if (this.m_variables.Find(_name))
            {
                return eSymbolType.eBuiltInVariable;
            }

            string args;
            if (this.m_functions.Find(_name, out args) ||
                this.m_functionsAmerican.Find(_name, out args) ||
                    this.m_functionsUK.Find(_name, out args))
            {
                return eSymbolType.eFunction;
            }

            foreach (KeyValuePair<string, FunctionSet> kp in this.m_functionsUser)
            {
                if (kp.Value.Find(_name, out args))
                {
                    return eSymbolType.eFunction;
                }
            }

            return eSymbolType.eNone;
        }

        /// <summary>
        /// The base resolves no resource: the outputs are zero or empty and the result is null.
        /// </summary>
        public virtual object GetResourceForSymbol(eSymbolType _type, string _word, string _context,
                                                     out String _script, out int _line, out int _column)
        {
            _line = 0;
            _column = 0;
            _script = "";
            return null;
        }

        /// <summary>
        /// Copies a symbol set into a new list sorted with the default string comparer, so the
        /// order is alphabetical in the current culture and doesn't depend on HashSet order.
        /// </summary>
        protected List<String> BuildSymbolList(SymbolSet _source)
        {
            List<String> l = new List<String>(_source.m_symbols.Count);
            foreach (String s in _source.m_symbols)
            {
                l.Add(s);
            }
            l.Sort();
            return l;
        }

        /// <summary>
        /// Copies every table into the sorted lists that code completion reads. It must run after
        /// the Add methods, and later Add calls are not reflected until it runs again.
        /// m_builtinFunctionList is a separate copy of the function list so that UpdateFunctionList
        /// can reset to it.
        /// </summary>
        protected void BuildSymbolLists()
        {
            this.m_varList = this.m_variables.BuildFunctionList();
            this.m_varInstanceList = this.m_variableInstance.BuildFunctionList();
            this.m_varAmericanList = this.m_variablesAmerican.BuildFunctionList();
            this.m_varUKList = this.m_variablesUK.BuildFunctionList();

            this.m_constantList = BuildSymbolList(this.m_constants);
            this.m_constantAmericanList = BuildSymbolList(this.m_constantsAmerican);
            this.m_constantUKList = BuildSymbolList(this.m_constantsUK);

            this.m_keywordList = this.m_keywords.BuildFunctionList();
            this.m_functionList = this.m_functions.BuildFunctionList();
            this.m_builtinFunctionList = new List<FunctionDef>(m_functionList);
            this.m_functionAmericanList = this.m_functionsAmerican.BuildFunctionList();
            this.m_functionUKList = this.m_functionsUK.BuildFunctionList();

            this.m_obsoleteList = this.m_obsoletes.BuildFunctionList();
            this.m_obsoleteUKList = this.m_obsoletesUK.BuildFunctionList();
            this.m_obsoleteAmericanList = this.m_obsoletesAmerican.BuildFunctionList();
        }

        /// <summary>
        /// Rebuilds m_functionList from the built-in copy plus each non-empty user set, so repeated
        /// calls don't pile up duplicates. Each user set is sorted on its own and appended after
        /// the built-ins, so the combined list is not sorted as a whole. BuildSymbolLists must have
        /// run first, since copying a null list throws.
        /// </summary>
        protected void UpdateFunctionList()
        {
            this.m_functionList = new List<FunctionDef>(m_builtinFunctionList);

            foreach (KeyValuePair<string, FunctionSet> kp in m_functionsUser)
            {
                if (kp.Value.m_functions.Count > 0)
                {
                    List<FunctionDef> userFuncs = kp.Value.BuildFunctionList();
                    m_functionList.AddRange(userFuncs);
                }
            }
        }

        /// <summary>
        /// Case-sensitive prefix filter: with "dr", "draw" matches but "Draw" and "redraw" do not.
        /// </summary>
        protected List<string> FindMatchingSymbols(List<string> _source, String _candidate)
        {
            List<String> l = new List<String>();
            foreach (String s in _source)
            {
                if (s.StartsWith(_candidate))
                {
                    l.Add(s);
                }
            }
            return l;
        }

        /// <summary>
        /// Searches the combined function list, so user functions merged by UpdateFunctionList are
        /// included. With _matchWholeName the name must equal the candidate exactly; otherwise a
        /// case-sensitive prefix is enough.
        /// </summary>
        public List<FunctionDef> FindMatchingFunctions(String _candidate, bool _matchWholeName)
        {
            List<FunctionDef> l = new List<FunctionDef>();
            foreach (FunctionDef fd in m_functionList)
            {
                if (_matchWholeName)
                {
                    if (fd.Name.Equals(_candidate))
                    {
                        l.Add(fd);
                    }
                }
                else
                {
                    if (fd.Name.StartsWith(_candidate))
                    {
                        l.Add(fd);
                    }
                }
            }
            return l;
        }        
       
        /// <summary>
        /// Identifier characters are any Unicode letter or digit, plus underscore.
        /// </summary>
        private bool IsWordChar(char ch)
        {
            return char.IsLetterOrDigit(ch) || ch == '_';
        }

        /// <summary>
        /// Returns the index of the first character of the word containing pos by walking left over
        /// word characters. If pos is not a word character, or is at or past the end, pos comes
        /// back unchanged. In "x = abc" with pos 6 the result is 4.
        /// </summary>
        private int WordStart(string str, int pos)
        {
            if (pos >= str.Length)
            {
                return pos;
            }
            for (int i = pos; i >= 0 && IsWordChar(str[i]); --i)
            {
                pos = i;
            }
            return pos;
        }

        /// <summary>
        /// Like WordStart, but it first steps left over non-word characters, so starting from a '('
        /// it finds the identifier before it. In "foo (" from pos 4 it skips the '(' and the space
        /// and returns 0. If the walk reaches index 0 on a non-word character, it returns 0.
        /// </summary>
        private int WordStartLeft(string str, int pos)
        {
            if (pos >= str.Length)
            {
                return pos;
            }
            while (pos > 0 && !IsWordChar(str[pos]))
            {
                --pos;
            }
            for (int i = pos; i >= 0 && IsWordChar(str[i]); --i)
            {
                pos = i;
            }
            return pos;
        }

        /// <summary>
        /// Returns the index of the last word character reached, inclusive rather than one past it,
        /// so callers add 1 to get a length. If pos is not a word character it comes back
        /// unchanged.
        /// </summary>
        private int WordEnd(string str, int pos)
        {
            if (pos >= str.Length)
            {
                return pos;
            }
            for (int i = pos; i < str.Length && IsWordChar(str[i]); ++i)
            {
                pos = i;
            }
            return pos;
        }

        /// <summary>
        /// The colour spans stored on the line decide the answer, so the result is only as current
        /// as the document's last colouring. A line with no data counts as outside, and folded
        /// region tags count as comments.
        /// </summary>
        public virtual bool DocumentIsInsideComment(Document _doc, int row, int col)
        {
            LineData ld = _doc.GetDataForLine(row);
            if (ld == null)
            {
                return false;
            }
            else
            {
                ColourSpan cs;
                return (ld.GetSpanForPos(col, out cs) && (cs.type == eColourType.Comment || cs.type == eColourType.GlobalComment || cs.type == eColourType.FoldedRegionTag));
            }
        }

        public virtual bool DocumentIsInsideSingleQuotedString(Document _doc, FendaRen.Text.TextPos tp)
        {
            return DocumentIsInsideSingleQuotedString(_doc, tp.Line, tp.Column);
        }

        /// <summary>
        /// Only single-quoted spans count; a generic String span or a double-quoted one returns
        /// false.
        /// </summary>
        public virtual bool DocumentIsInsideSingleQuotedString(Document _doc, int row, int col)
        {
            LineData ld = _doc.GetDataForLine(row);
            if (ld == null)
            {
                return false;
            }
            else
            {
                ColourSpan cs;
                return (ld.GetSpanForPos(col, out cs) && cs.type == eColourType.SingleQuotedString);
            }
        }

        public virtual bool DocumentIsInsideDoubleQuotedString(Document _doc, FendaRen.Text.TextPos tp)
        {
            return DocumentIsInsideDoubleQuotedString(_doc, tp.Line, tp.Column);
        }

        /// <summary>
        /// Only double-quoted spans count here; single-quoted and generic String spans return
        /// false.
        /// </summary>
        public virtual bool DocumentIsInsideDoubleQuotedString(Document _doc, int row, int col)
        {
            LineData ld = _doc.GetDataForLine(row);
            if (ld == null)
            {
                return false;
            }
            else
            {
                ColourSpan cs;
                return (ld.GetSpanForPos(col, out cs) && cs.type == eColourType.DoubleQuotedString);
            }
        }

        /// <summary>
        /// Any of the three string span kinds counts.
        /// </summary>
        public virtual bool DocumentIsInsideString(Document _doc, int row, int col)
        {
            LineData ld = _doc.GetDataForLine(row);
            if (ld == null)
            {
                return false;
            }
            else
            {
                ColourSpan cs;
                return (ld.GetSpanForPos(col, out cs) && (cs.type == eColourType.String || cs.type == eColourType.SingleQuotedString || cs.type == eColourType.DoubleQuotedString));
            }
        }

        /// <summary>
        /// True for any string or comment span kind, folded region tags included. GetSymbolMatch
        /// and GetStatusBarString use it to ignore brackets and separators written in such text.
        /// </summary>
        public virtual bool DocumentIsInsideCommentOrString(Document _doc, int row, int col)
        {
            LineData ld = _doc.GetDataForLine(row);
            if (ld == null)
            {
                return false;
            }
            else
            {
                ColourSpan cs;
                return (ld.GetSpanForPos(col, out cs)
                    && (cs.type == eColourType.String
                    || cs.type == eColourType.SingleQuotedString
                    || cs.type == eColourType.DoubleQuotedString
                    || cs.type == eColourType.GlobalComment
                    || cs.type == eColourType.Comment
                    || cs.type == eColourType.FoldedRegionTag));
            }
        }

        /// <summary>
        /// Adds every name that contains the candidate anywhere, ignoring case, so "RAW" matches
        /// "draw". Unlike the FunctionDef overload it doesn't check for names already in _dest.
        /// Each add is made under a lock on _dest, and a null source list is ignored.
        /// </summary>
        protected void AddMatchingSymbols(List<CodeCompItem> _dest, eSymbolType _type, List<String> _source, String _candidate)
        {
            if (_source != null)
            {
                foreach (String s in _source)
                {
                    if (s.IndexOf(_candidate, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lock (_dest)
                        {
                            _dest.Add(new CodeCompItem(_type, s, string.Empty, null));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear, case-sensitive scan for an exact name, made under the same lock on the list that
        /// AddMatchingSymbols takes when adding.
        /// </summary>
        public static bool CheckCCList(List<CodeCompItem> _cc, string _value)
        {
            bool found = false;
            lock (_cc)
            {
                foreach (CodeCompItem cc in _cc)
                {
                    if (cc.Name == _value)
                    {
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Same case-insensitive substring match, but a name already in _dest under any type is
        /// skipped, so the first type added for a name wins. The argument text is stored in the
        /// item.
        /// </summary>
        protected void AddMatchingSymbols(List<CodeCompItem> _dest, eSymbolType _type, List<FunctionDef> _source, String _candidate)
        {
            if (_source != null)
            {
                foreach (FunctionDef fd in _source)
                {
                    if (fd.Name.IndexOf(_candidate, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!CheckCCList(_dest, fd.Name))
                        {
                            lock (_dest)
                            {
                                _dest.Add(new CodeCompItem(_type, fd.Name, fd.Args, null));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds items in a fixed order: keywords, functions (merged user functions included),
        /// variables, instance variables, constants, and obsoletes only when asked. The base
        /// includes no American or British lists. Only the FunctionDef lists are checked for
        /// duplicates, against everything added before them; constants are added without that
        /// check.
        /// </summary>
        public virtual List<CodeCompItem> GetCodeCompletionList(Document _doc,
                                                                    String _candidate, string _context, TextPos _wordPos, bool _bShowObsoletes = false)
        {
            List<CodeCompItem> list = new List<CodeCompItem>();

            AddMatchingSymbols(list, eSymbolType.eKeyword, this.m_keywordList, _candidate);
            AddMatchingSymbols(list, eSymbolType.eFunction, this.m_functionList, _candidate);
            AddMatchingSymbols(list, eSymbolType.eBuiltInVariable, this.m_varList, _candidate);
            AddMatchingSymbols(list, eSymbolType.eBuiltInVariable, this.m_varInstanceList, _candidate);
            AddMatchingSymbols(list, eSymbolType.eConstant, this.m_constantList, _candidate);

            if (_bShowObsoletes)
            {
                AddMatchingSymbols(list, eSymbolType.eObsolete, this.m_obsoleteList, _candidate);
            }

            return list;
        }

        /// <summary>
        /// When _userFunctionsOnly is false, returns the functions in the combined list that match
        /// the candidate. When it is true, every function of every user set is listed, sorted
        /// within each set, and _candidate is not applied.
        /// </summary>
        public virtual List<CodeCompItem> GetFunctionsCodeCompletionList(String _candidate, bool _userFunctionsOnly)
        {
            List<CodeCompItem> list = new List<CodeCompItem>();


            if (!_userFunctionsOnly)
            {
                AddMatchingSymbols(list, eSymbolType.eFunction, this.m_functionList, _candidate);
            }
            else
            {
                foreach (KeyValuePair<string, FunctionSet> kp in m_functionsUser)
                {
                    List<FunctionDef> userFuncs = kp.Value.BuildFunctionList();
                    foreach (FunctionDef fd in userFuncs)
                    {
                        list.Add(new CodeCompItem(eSymbolType.eFunction, fd.Name, fd.Args, null));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The base offers resources in every context; a derived definition can restrict this by
        /// context.
        /// </summary>
        public virtual bool ShouldCodeCompleteOfferResources(string _context)
        {
            return true;
        }

        /// <summary>
        /// The base offers scripts in every context as well.
        /// </summary>
        public virtual bool ShouldCodeCompleteOfferScripts(string _context)
        {
            return true;
        }

        /// <summary>
        /// Finds the partner of the bracket or quote under the cursor. Brackets scan forward from
        /// an opener and backward from a closer, tracking nesting and ignoring characters inside
        /// comments or strings. Quotes choose their direction from whether the neighbouring
        /// character is inside a string of the same kind, and their scan skips only comments. On
        /// success line and col give the partner's position; otherwise both stay 0.
        /// </summary>
        public virtual ESymbolMatchType GetSymbolMatch(Document doc, CursorPos _cp, out int line, out int col)
        {
            TextPos cp = _cp.GetPos();

            string txt = doc.GetTextForLine(cp.Line);
            Document.TextSnapshotIterator iter = doc.GetIterator(cp);
            line = 0;
            col = 0;

            // A cursor at or past the end of the line, including any position on an empty line,
            // has no character under it.
            if (cp.Column >= txt.Length)
            {
                return ESymbolMatchType.E_MATCH_OFF;
            }

            if (txt.Length > 0)
            {
                // Clamps the column to the line; after the check above this only matters for a
                // negative column, which becomes 0.
                int start = Math.Max(cp.Column, 0);
                start = Math.Min(start, txt.Length - 1);

                TextPos pos;

                char c0 = '\0';
                char c1 = '\0';

                // find direction to match
                int matchDir = 0;
                bool breakForString = true;

                // Nothing is matched from inside a comment.
                if (DocumentIsInsideComment(doc, cp.Line, cp.Column))
                {
                    return ESymbolMatchType.E_MATCH_OFF;
                }

                char matchChar = txt[start];
                switch (matchChar)
                {
                    case '"':
                        // A double quote inside a single-quoted string is plain text, so there is
                        // nothing to match.
                        if (DocumentIsInsideSingleQuotedString(doc, cp))
                        {
                            return ESymbolMatchType.E_MATCH_OFF;
                        }
                        c0 = '\0';
                        c1 = '"';
                        TextPos nextPos;
                        iter.QueryNext(out nextPos);
                        TextPos prevPos;
                        iter.QueryPrev(out prevPos);
                        // With string text on both sides, the quote lies inside a string rather
                        // than bounding it. If only the next position is inside the string, this
                        // quote opens it and the scan runs forward; otherwise it closes one and
                        // the scan runs backward.
                        if (DocumentIsInsideDoubleQuotedString(doc, nextPos) && DocumentIsInsideDoubleQuotedString(doc, prevPos))
                        {
                            return ESymbolMatchType.E_MATCH_OFF;
                        }
                        if (DocumentIsInsideDoubleQuotedString(doc, nextPos))
                        {
                            matchDir = 1;
                        }
                        else
                        {
                            matchDir = -1;
                        }
                        // A quote scan has to walk through string text to reach the other end, so
                        // only comments are skipped for it.
                        breakForString = false;
                        break;

                    case '\'':
                        if (DocumentIsInsideDoubleQuotedString(doc, cp))
                        {
                            return ESymbolMatchType.E_MATCH_OFF;
                        }
                        c0 = '\0';
                        c1 = '\'';
                        TextPos nextSQPos;
                        iter.QueryNext(out nextSQPos);
                        TextPos prevSQPos;
                        iter.QueryPrev(out prevSQPos);
                        if (DocumentIsInsideSingleQuotedString(doc, nextSQPos) && DocumentIsInsideSingleQuotedString(doc, prevSQPos))
                        {
                            return ESymbolMatchType.E_MATCH_OFF;
                        }
                        if (DocumentIsInsideSingleQuotedString(doc, nextSQPos))
                        {
                            matchDir = 1;
                        }
                        else
                        {
                            matchDir = -1;
                        }
                        breakForString = false;
                        break;

                    case '(':       // match forwards
                        c0 = '(';
                        c1 = ')';
                        matchDir = 1;
                        break;

                    case ')':       // match backwards
                        c0 = ')';
                        c1 = '(';
                        matchDir = -1;
                        break;

                    case '[':       // match forwards
                        c0 = '[';
                        c1 = ']';
                        matchDir = 1;
                        break;

                    case ']':       // match backwards
                        c0 = ']';
                        c1 = '[';
                        matchDir = -1;
                        break;

                    case '{':       // match forwards
                        c0 = '{';
                        c1 = '}';
                        matchDir = 1;
                        break;

                    case '}':       // match backwards
                        c0 = '}';
                        c1 = '{';
                        matchDir = -1;
                        break;

                    default:
                        return ESymbolMatchType.E_MATCH_OFF;        // not matchable
                }

                // Brackets written inside a string are not matched.
                if (breakForString && DocumentIsInsideString(doc, cp.Line, cp.Column))
                {
                    return ESymbolMatchType.E_MATCH_OFF;
                }

                if ((c1 != '\0') && (matchDir != 0))
                {
                    // now match
                    int level = 1;
                    // level starts at 1 for the character under the cursor; each c1 lowers it and
                    // each c0 raises it. In "f(a(b))", starting from the first '(', the inner pair
                    // takes it to 2 and back to 1, and the final ')' brings it to 0. For quotes c0
                    // is '\0', so the first quote counted ends the scan. A '\0' from the iterator
                    // also ends it.
                    char c = (matchDir == 1 ? iter.GetNext(out pos) : iter.GetPrev(out pos));
                    while ((c != '\0') && (level > 0))
                    {
                        TextPos cPos = iter.GetTextPos();
                        // Brackets count only outside comments and strings; quote characters count
                        // anywhere except comments.
                        if ((breakForString && !DocumentIsInsideCommentOrString(doc, cPos.Line, cPos.Column)) || (!breakForString && !DocumentIsInsideComment(doc, cPos.Line, cPos.Column)))
                        {
                            if (c == c1)
                            {
                                level--;
                            }
                            if (c == c0)
                            {
                                level++;
                            }

                            if (level == 0)
                            {
                                break;
                            }
                        }
                        c = (matchDir == 1 ? iter.GetNext(out pos) : iter.GetPrev(out pos));
                    }

                    // c equals c1 only when the loop broke at level 0. Running out of text leaves
                    // '\0' in c and the result is a failure.
                    if (c == c1)
                    {
                        col = pos.Column;
                        line = pos.Line;
                    }
                    else
                    {
                        return ESymbolMatchType.E_MATCH_FAILED;
                    }

                    return ESymbolMatchType.E_MATCH_SUCCESS;
                }
            }

            return ESymbolMatchType.E_MATCH_FAILED;
        }

        /// <summary>
        /// Builds the status-bar hint for the cursor. A function, or a keyword with argument text,
        /// under the cursor is shown as name plus arguments. Otherwise it walks back to the
        /// unmatched '(' of the enclosing call, looks up that function and counts top-level commas
        /// up to the cursor. It returns the signature with the current argument wrapped in "$c"
        /// colour markers, or " " when nothing applies.
        /// </summary>
        public virtual string GetStatusBarString(Document _doc, int row, int column)
        {
            string description;
            string arg = "";
            string txt = _doc.GetTextForLine(row);

            //fix for clicking on the last char in a line
            if (column > txt.Length)
            {
                column = txt.Length;
            }

            //if the currently clicked thing is a keyword or function, then just display that.
            if (txt.Length > 0)
            {
                // start and end are inclusive bounds of the word at the column. A one-character
                // word gives end equal to start, so it is not looked up here and falls through to
                // the call search.
                int start = WordStart(txt, column);
                int end = WordEnd(txt, column);

                if (end - start > 0 && !DocumentIsInsideCommentOrString(_doc, row, start))
                {
                    // Clicking in "draw_text(" at column 3 gives start 0 and end 8, so arg is the
                    // 9 characters "draw_text".
                    arg = txt.Substring(start, end - start + 1);

                    // A keyword is shown only if it has argument text; a function is shown even
                    // with empty text.
                    if (m_keywords.Find(arg, out description) &&
                        !string.IsNullOrEmpty(description))
                    {
                        return arg + description;
                    }

                    if (m_functions.Find(arg, out description) ||
                        m_functionsAmerican.Find(arg, out description) ||
                            m_functionsUK.Find(arg, out description))
                    {
                        return arg + description;
                    }

                    foreach (KeyValuePair<string, FunctionSet> kp in m_functionsUser)
                    {
                        if (kp.Value.Find(arg, out description))
                        {
                            return arg + description;
                        }
                    }
                }
            }

            //otherwise go search for stuff
            int bracketLevel = 0;
            // Walks left one character at a time, wrapping to the end of the previous line. Empty
            // lines are passed over by the inner loop, and moving back past the first line means
            // there is no enclosing call.
            int tempColumn = column;
            int tempRow = row;
            while (true)
            {
                tempColumn--;
                while (tempColumn < 0)
                {
                    if (tempRow == 0)
                    {
                        return " ";
                    }
                    else
                    {
                        tempRow--;
                        tempColumn = _doc.GetTextForLine(tempRow).Length - 1;
                    }
                }

                string tempString = _doc.GetTextForLine(tempRow);
                // Characters in comments or strings are ignored, and a ';' ends the search. Each
                // ')' met going left has to be cancelled by a '(' before another '(' can count as
                // the enclosing one.
                if (!DocumentIsInsideCommentOrString(_doc, tempRow, tempColumn))
                {
                    if (tempString[tempColumn] == ';')
                        return " ";

                    if (tempString[tempColumn] == ')')
                        bracketLevel++;

                    if (tempString[tempColumn] == '(')
                    {
                        bracketLevel--;
                        // An unmatched '(' has been found. The text from the start of the nearest
                        // word on its left up to the '(' must end in a word character to count as
                        // a call name. In "g(1 + (2" the inner '(' gives "1 + ", which fails, so
                        // the count resets and the walk goes on to the '(' after g, giving "g".
                        if (bracketLevel < 0)
                        {
                            int tempIndex = WordStartLeft(tempString, tempColumn);
                            arg = tempString.Substring(tempIndex, tempColumn - tempIndex);

                            if (arg.Length > 0 && IsWordChar(arg[arg.Length - 1]))
                            {
                                break;
                            }
                            bracketLevel = 0;
                        }
                    }
                }
            }

            //see if it's a function with arguments
            bool bMatched = (m_functions.Find(arg, out description) ||
                                m_functionsAmerican.Find(arg, out description) ||
                                    m_functionsUK.Find(arg, out description) ||
                                        (m_keywords.Find(arg, out description) && !string.IsNullOrEmpty(description)));

            // Functions match in any spelling table, but keywords only with non-empty text. The
            // user sets are tried next, then the OnFunctionArgsNotFound handler as the last source
            // of argument text.
            if (!bMatched)
            {
                foreach (KeyValuePair<string, FunctionSet> kp in m_functionsUser)
                {
                    if (kp.Value.Find(arg, out description))
                    {
                        bMatched = true;
                        break;
                    }
                }
            }

            if (!bMatched)
            {
                if (OnFunctionArgsNotFound != null)
                {
                    description = OnFunctionArgsNotFound.Throw(arg) as string;
                    if (string.IsNullOrEmpty(description))
                    {
                        return " ";
                    }
                }
                else
                {
                    return " ";
                }
            }

            // arg now holds the full signature, for example "draw_text(x,y,string)".
            arg = arg + description;

            //if we got here then we have a function, so see where the cursor is (which argument number)...
            bracketLevel = 0;
            // Counts commas at bracket depth 0 between the call's '(' and the cursor, which gives
            // the zero-based argument index. ')' and ']' raise the level while '(' and '[' lower
            // it, so commas inside nested calls or indexes sit at a negative level and are not
            // counted. For "f(a, g(b, c), d" with the cursor at the end, argNum is 2.
            int argNum = 0;

            while (true)
            {
                tempColumn++;
                // The count stops on reaching the cursor position; this check runs before the wrap
                // to the next line.
                if (tempRow > row || (tempRow == row && tempColumn >= column))
                {
                    break;
                }
                while (tempRow < _doc.GetLineCount() && tempColumn >= _doc.GetTextForLine(tempRow).Length)
                {
                    tempRow++;
                    tempColumn = 0;
                }
                // Running past the last line ends the count with whatever has been seen so far.
                if (tempRow >= _doc.GetLineCount())
                    break;
                if (!DocumentIsInsideCommentOrString(_doc, tempRow, tempColumn))
                {
                    txt = _doc.GetTextForLine(tempRow);
                    if (txt[tempColumn] == ')')
                        bracketLevel++;

                    if (txt[tempColumn] == '(')
                        bracketLevel--;

                    if (txt[tempColumn] == ']')
                        bracketLevel++;

                    if (txt[tempColumn] == '[')
                        bracketLevel--;

                    if (txt[tempColumn] == ',')
                    {
                        if (bracketLevel == 0)
                            argNum++;
                    }
                }
            }

            // Copies the signature up to and including the separator that starts argument argNum:
            // '(' opens argument 0 and each ',' opens the next. For "draw_text(x,y,string)" with
            // argNum 1 the copy is "draw_text(x," and tempColumn is left on 'y'. If argNum exceeds
            // the argument count, the whole signature is copied and the markers below enclose
            // nothing.
            int thisArgNum = -1;
            tempColumn = 0;
            StringBuilder tempStringBuilder = new StringBuilder();

            while (tempColumn < arg.Length)
            {
                tempStringBuilder.Append(arg[tempColumn]);
                if (arg[tempColumn] == ',' || arg[tempColumn] == '(')
                {
                    thisArgNum++;
                    if (thisArgNum == argNum)
                    {
                        tempColumn++;
                        break;
                    }
                }
                tempColumn++;
            }

            //build & return strings
            Colour argColour = PreferencesManager.Get<Colour>("cloud.Text Editors.Code Editor.Colours.StatusBarTextSelected");
            // Both colours are read from preferences on every call, and each one's ToString text
            // is written after a "$c" marker.
            Colour otherColour = PreferencesManager.Get<Colour>("cloud.Text Editors.Code Editor.Colours.StatusBarTextLeft");

            string argString = argColour.ToString();
            string otherText = otherColour.ToString();

            // The selected argument runs from here to the next ',' or ')', so the example gives
            // "draw_text(x,", the first marker, "y", the second marker, then ",string)".
            tempStringBuilder.Append("$c" + argString); //the argument names

            while (tempColumn < arg.Length)
            {
                if (arg[tempColumn] == ',' || arg[tempColumn] == ')')
                {
                    break;
                }
                tempStringBuilder.Append(arg[tempColumn]);
                tempColumn++;
            }

            // The rest of the signature, closing bracket included, follows after the second
            // marker.
            tempStringBuilder.Append("$c" + otherText); //the remaining argument names

            for (; tempColumn < arg.Length; ++tempColumn)
            {
                tempStringBuilder.Append(arg[tempColumn]);
            }

            return tempStringBuilder.ToString();
        }

        /// <summary>
        /// The base reports every document as compiling.
        /// </summary>
        public virtual bool CurrentlyCompiles(Document doc)
        {
            return true;
        }

        //function takes a text document and parses it for syntax errors
        public virtual void ParseSyntax(Document doc) { }

        //function takes a ResourceBase and parses it for syntax errors
        public virtual void SpawnTask(ResourceBase _resource, string filename, bool _suppressSyntaxError = false) { }

        /// <summary>
        /// Mark a Document as requiring a new check for syntax problems
        /// </summary>
        /// <param name="_doc">Document to check syntax on</param>
        public void Dirty(Document _doc)
        {
            // Null documents and documents that don't allow syntax checks are ignored. Each
            // accepted call resets the shared timestamp, so continued typing keeps pushing the
            // next parse back by the full delay. A document already queued is not added twice.
            if (_doc == null || !_doc.AllowSyntaxCheck)
                return;
            m_lastInsertTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            if (!m_docsToCheck.Contains(_doc))
                m_docsToCheck.Add(_doc);
        }

        public void ParseIfDirty(Document _doc)
        {
            // Parses at once, but only if the document was queued; removing it first means the
            // next Tick won't parse it again.
            if (m_docsToCheck.Remove(_doc))
            {
                Console.WriteLine("parsing: {0}", _doc.SourceFile);
                ParseSyntax(_doc);
            }
        }

        /// <summary>
        /// Queues a resource for SpawnTask, keyed by its reference. A reference already in the
        /// queue keeps the string from its first call until the queue is flushed, although the
        /// timestamp still moves.
        /// </summary>
        public void MarkAsDirty(IdReference _sender, string _docFile)
        {
            m_lastInsertTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            if (!docsToParse.ContainsKey(_sender))
            {
                docsToParse.Add(_sender, new ParsableDoc(_sender, _docFile));
            }
        }

        /// <summary>
        /// Handler for the static tick event; it never forces an update.
        /// </summary>
        private void Tick()
        {
            Tick(false);
        }

        /// <summary>
        /// Flushes both queues once the delay has passed since the latest Dirty or MarkAsDirty
        /// call, or at once when forced. With a 2000 ms delay and the last edit at 10000 ms, a tick
        /// at 11500 does nothing and a tick at 12000 parses. A queue is cleared only when it is
        /// flushed.
        /// </summary>
        public void Tick(bool _bForceUpdate)
        {
            if (m_docsToCheck.Count > 0)
            {
                long checkTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                if (_bForceUpdate || checkTime >= m_lastInsertTime + m_checkDelayMs)
                {
                    // Callback functions other than ParseSyntax can edit the container, so use an iterator instead

                    for (int i = 0; i < m_docsToCheck.Count; i++)
                    {
                        // Each document is parsed by its own CodeDef, which can be a different
                        // definition from this one. Count is re-read on every pass, so documents
                        // added during parsing are parsed too before Clear runs.
                        Document d = m_docsToCheck[i];
                        if (d != null)
                            d.CodeDef.ParseSyntax(d);
                    }

                    m_docsToCheck.Clear();
                }
            }

            if (docsToParse.Count > 0)
            {
                long checkTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                if (_bForceUpdate || checkTime >= m_lastInsertTime + m_checkDelayMs)
                {
                    foreach (KeyValuePair<IdReference, ParsableDoc> kvp in docsToParse)
                    {
                        // Hands each queued resource and its stored string to SpawnTask, and the
                        // queue is emptied afterwards.
                        SpawnTask(kvp.Value.docRef.resource, kvp.Value.docFile);
                    }
                    docsToParse.Clear();
                }
            }
        }

        /// <summary>
        /// This and the lookups below are base defaults that return null, zero, empty or false; a
        /// derived definition can override them.
        /// </summary>
        public virtual object GetInfoForScript(String _name)
        {
            return null;
        }

        public virtual object GetParsedScriptResource(String _name)
        {
            return null;
        }

        public virtual object GetParsedCodeInfo(string _filename)
        {
            return null;
        }

        public virtual int GetNumArgsForScript(String _name)
        {
            return 0;
        }

        public virtual string GetFunctionArgs(string _name)
        {
            return string.Empty;
        }

        public virtual bool IsBuiltinFunction(String _name)
        {
            return false;
        }

        public virtual bool IsBuiltinConstant(String _name)
        {
            return false;
        }

        public virtual bool IsBuiltinVariable(String _name)
        {
            return false;
        }

        //ok enough with the indirection - let's output our resource type directly
        public virtual ResourceBase FindUserFunction(String word, ref String filename, out int line, out int column, out string dndHash)
        {
            // Reports no match: line and column are -1 and there is no hash. A non-null filename
            // is cleared to empty, and a null one stays null.
            line = column = -1;
            dndHash = null;
            if (filename != null)
                filename = string.Empty;
            return null;
        }

        /// <summary>
        /// The base returns null, not an empty sequence.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, FunctionSet>> GetUserFunctions()
        {
            return null;
        }

        /// <summary>
        /// Code folding is allowed by default.
        /// </summary>
        public virtual bool AllowCodeFolding()
        {
            return true;
        }

        public virtual List<RegionDef> GetRegionsForScript(String _name, out int _numErrors, out int _numRegionErrors)
        {
            // The base reports no regions (null) and zero errors of each kind.
            _numErrors = _numRegionErrors = 0;
            return null;
        }

        public virtual bool IsParsed(string _scriptFile)
        {
            return false;
        }

        public virtual bool ManualRegionParse()
        {
            return false;
        }

        #endregion

        #region data

        protected bool m_USSpelling = false;

        /// <summary>
        /// User function sets keyed by string. GetSymbolType and GetStatusBarString search them,
        /// and UpdateFunctionList merges them into m_functionList.
        /// </summary>
        protected Dictionary<String, FunctionSet> m_functionsUser;
        /// <summary>
        /// Filled from unmarked function lines; the American and UK tables below come from lines
        /// carrying '$' or '£'.
        /// </summary>
        protected FunctionSet m_functions; //global functions
        protected FunctionSet m_functionsAmerican; //global functions
        protected FunctionSet m_functionsUK; //global functions

        /// <summary>
        /// Entries hold empty text or an array-range suffix such as "[0..11]"; instance variables
        /// always have empty text.
        /// </summary>
        protected FunctionSet m_variables; //built in variables (language specific)
        protected FunctionSet m_variableInstance; //built in variables (language specific)
        protected SymbolSet m_constants; //constants
        protected FunctionSet m_variablesAmerican;
        protected SymbolSet m_constantsAmerican;
        protected FunctionSet m_variablesUK;
        protected SymbolSet m_constantsUK;

        protected FunctionSet m_keywords; //language keywords

        protected FunctionSet m_obsoletes;
        protected FunctionSet m_obsoletesUK;
        protected FunctionSet m_obsoletesAmerican;

        /// <summary>
        /// Struct definitions keyed by name, added by "??" lines in AddSymbols.
        /// </summary>
        protected Dictionary<string, StructDef> m_structs;

        /// <summary>
        /// Sorted lists built by BuildSymbolLists; they stay null until it runs.
        /// </summary>
        protected List<FunctionDef> m_varList;
        protected List<FunctionDef> m_varInstanceList;
        protected List<FunctionDef> m_varAmericanList;
        protected List<FunctionDef> m_varUKList;
        protected List<String> m_constantList;
        protected List<String> m_constantAmericanList;
        protected List<String> m_constantUKList;
        protected List<FunctionDef> m_keywordList;
        /// <summary>
        /// Holds the built-in functions, plus the user functions once UpdateFunctionList has run;
        /// m_builtinFunctionList keeps the built-ins alone.
        /// </summary>
        protected List<FunctionDef> m_functionList;
        protected List<FunctionDef> m_builtinFunctionList;
        protected List<FunctionDef> m_functionAmericanList;
        protected List<FunctionDef> m_functionUKList;
        protected List<FunctionDef> m_obsoleteList;
        protected List<FunctionDef> m_obsoleteUKList;
        protected List<FunctionDef> m_obsoleteAmericanList;

        protected string m_lineCommentString;
        protected string[] m_globalCommentString;

        public string m_extension;

        /// <summary>
        /// List of documents scheduled to be next parsed for syntax problems
        /// </summary>
        private List<Document> m_docsToCheck = new List<Document>();

        /// <summary>
        /// Resources queued by MarkAsDirty for SpawnTask, one entry per reference.
        /// </summary>
        private Dictionary<IdReference, ParsableDoc> docsToParse = new Dictionary<IdReference, ParsableDoc>();
        /// <summary>
        /// Delay in milliseconds that Tick waits after the latest edit; it is replaced from
        /// preferences when they load or change.
        /// </summary>
        private int m_checkDelayMs = 2000;
        #endregion
    }
}
