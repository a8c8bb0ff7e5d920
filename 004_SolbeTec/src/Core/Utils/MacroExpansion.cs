using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Lexer that splits a macro string into tokens
    /// </summary>
    public class MELex
    {
        #region ### Private Members ##################################################################
        /// <summary>
        /// Two-character lookahead: m_currCh/m_pChar is the current character, m_nextCh/m_pNextChar
        /// the one after; '\0' marks end of input.
        /// </summary>
        private string LexString { get; set; }
        private int m_pCurrent { get; set; }
        private int m_pChar { get; set; }
        private int m_pNextChar { get; set; }
        private int m_pEnd { get; set; }
        private int m_line { get; set; }
        private int m_column { get; set; }
        private char m_currCh { get; set; }
        private char m_nextCh { get; set; }
        #endregion

        #region ### Public Members ###################################################################

        public bool InsideExpansion { get; set; }
        #endregion
        #region ### Construction / Destruction ########################################################
        public MELex(string _str)
        {
            LexString = _str;
            m_pCurrent = 0;
            m_pEnd = LexString.Length;
            m_line = 0;
            InsideExpansion = false;

            // Called twice to fill both current and lookahead slots.
            getNextCh();
            getNextCh();
        }

        #endregion
        #region ### isWhitespace(int ch) #################################################################
        private bool isWhitespace(int ch)
        {
            return (ch == ' ' || ch == '\t' || ch == '\n' ||
                    ch == '\r' || ch == '\v' || ch == '\xA0' || // '\xA0' = unicode nbsp
                    ch== '\f');
        }
        #endregion
        #region ### _getNextCh() #####################################################################
        void _getNextCh()
        {
            // Store the current values
            if (m_currCh == '\n') { m_line++; m_column = 0; }

            // Cycle the next ch and source position into the current ch and source position
            m_currCh = m_nextCh;
            m_pChar = m_pNextChar;

            // Check if the end of the file hasn't been reached yet
            if (m_pCurrent < m_pEnd)
            {
                // If not then read next the character into pNextChar
                m_pNextChar = m_pCurrent;
                m_nextCh = LexString[m_pCurrent];

                // The characters position wont be valid until we advance pCurrent
                m_pCurrent++;
                // Move past the character in the columns
                m_column++;
            }
            else
            {
                // Otherwise the character is NULL
                m_nextCh = '\0';
            }

            // Now work out what is the current character
            if (m_currCh == '\r')
            {
                // If this is a Windows file then we have a CR+LF
                if (m_nextCh== '\n')
                {
                    // If so then move to the next character
                    getNextCh();
                }
                else
                {
                    // Otherwise the Mac newline is a CR so replace the next char with LF
                     m_currCh = '\n';
                }
            }
        }
        #endregion

        #region ### isNumeric
        private bool isNumeric(int ch)
        {
            return (ch >= '0' && ch <= '9');
        }

        private bool isHexadecimal(int ch)
        {
            return ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'));
        }

        private bool isOctal(int ch)
        {
            return (ch >= '0' && ch <= '7');
        }

        private bool isAlpha(int ch)
        {
            return ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch == '_'));
        }
        #endregion

        private void getNextCh()
        {
            _getNextCh();
        }

        private bool isIdStart(int ch)
        {
            return isAlpha(ch);
        }



        /// This is a little of a bodge for the unicodes, but there are too many to work out manually
        /// so they are matched using Char.IsDigit
        private bool isUnicodeDigit(int ch)
        {
            return Char.IsDigit((char) ch);
        }

        /// <summary>
        /// Skips whitespace-only tokens; "\0" marks end of input and is returned as is.
        /// </summary>
        public string getNextTokenNoWS()
        {
            string t = getNextToken();
            while (t != "\0" && t.Trim().Length == 0)
                t = getNextToken();

            return t;
        }

        /// <summary>
        /// Tokens are identifiers, quoted strings when InsideExpansion, "${", or single characters.
        /// At end of input the token is "\0".
        /// </summary>
        public string getNextToken()
        {
            string str = String.Empty;

            StringBuilder sb = new StringBuilder();

            if (isIdStart(m_currCh))
            {
                // Digits and zero-width (non-)joiners may continue an identifier but not start
                // one.
                while (isIdStart(m_currCh) || (isUnicodeDigit(m_currCh)) || (m_currCh == '\u200c') || (m_currCh == '\u200d'))
                {
                    sb.Append(m_currCh);
                    getNextCh();
                }
                str = sb.ToString();
            }
            else
            {
                if (InsideExpansion)
                {
                    if (m_currCh == '\"' || m_currCh == '\'')
                    {
                        int terminator = m_currCh;
                        _getNextCh();
                        // Single- and double-quoted strings both come out wrapped in double quotes
                        // so callers strip them uniformly.
                        sb.Append("\"");
                        while (m_currCh != '\0' && m_currCh != terminator)
                        {
                            if (m_currCh == '\\')
                            {
                                _getNextCh();
                                switch (m_currCh)
                                {
                                    case '\n': break;
                                    case 'n': sb.Append('\n'); break;
                                    case 'r': sb.Append('\r'); break;
                                    case 'a': sb.Append('\a'); break;
                                    case 'b': sb.Append('\b'); break;
                                    case 'f': sb.Append('\f'); break;
                                    case 't': sb.Append('\t'); break;
                                    case 'v': sb.Append('\v'); break;

                                    case 'u':
                                        {
                                            int c = 0;
                                            int count;
                                            for (count = 0; isHexadecimal(m_nextCh) && (count < 4); count++)
                                            {
                                                c *= 16;
                                                if (isNumeric(m_nextCh))
                                                    c += m_nextCh - '0';
                                                else
                                                    c += char.ToLower(m_nextCh) - 'a' + 0xA;
                                                _getNextCh();
                                            }
                                            sb.Append((char)c);
                                        }
                                        break;

                                    case 'x':
                                        {
                                            _getNextCh();
                                            if (!isHexadecimal(m_currCh)) break;
                                            char[] buf = new char[3];
                                            int count;
                                            buf[0] = m_currCh;
                                            buf[1] = buf[2] = '\0';
                                            for (count = 1; (count < 2) && isHexadecimal(m_nextCh); count++)
                                            {
                                                _getNextCh();
                                                buf[count] = m_currCh;
                                            }
                                            // At most two hex digits; only the digits read are
                                            // passed to the parse.
                                            sb.Append((char)System.Convert.ToInt32(new string(buf, 0, count), 16));
                                        }
                                        break;

                                    default:
                                        if (isOctal(m_currCh))
                                        {
                                            char[] buf = new char[4];
                                            int count;
                                            buf[0] = m_currCh;
                                            // Up to three octal digits, e.g. "\101" parses as 65.
                                            for (count = 1; (count < 3) && isOctal(m_nextCh); count++)
                                            {
                                                _getNextCh();
                                                buf[count] = m_currCh;
                                            }
                                            sb.Append((char)System.Convert.ToInt32(new string(buf, 0, count), 8));
                                        }
                                        else
                                        {
                                            sb.Append(m_currCh);
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                sb.Append(m_currCh);
                            }
                            _getNextCh();
                        }
                        _getNextCh();
                        sb.Append("\"");
                        str = sb.ToString();
                        return str;
                    }
                }
                // A dollar followed by a brace marks the start of a macro
                sb.Append(m_currCh);

                char cur = m_currCh;

                if (m_currCh != '\0') _getNextCh();
                // "${" is one token so expand can find macro starts.
                if (cur == '$' && m_currCh == '{')
                {
                    sb.Append(m_currCh);
                    _getNextCh();
                }

                str = sb.ToString();
            }

            return str;
        }
    }

    // Macro Expansion class - mimics preprocessor in C/C++ its pretty self contained
    public class MacroExpansion
    {
        #region Regular Expressions
        Dictionary<string, string> Lookups;
        Regex rexMacro;
        Regex rexFuncMacro;
        Regex rexFuncMatch;
        Regex rexFuncArgMatch;
        #endregion

        #region Property
        public bool IgnoreUnrecognisedMacros { get; set; }
        #endregion

        #region Construction/Destruction

        public MacroExpansion()
        {
            Lookups = new Dictionary<string, string>();

            rexMacro = new Regex(@"\$\{\%?[A-Za-z0-9_]+\%?\}");
            rexFuncMacro = new Regex(@"\$\{(.*)\}", RegexOptions.RightToLeft);
            rexFuncMatch = new Regex(@"([a-zA-Z_]+)\((.*)\)$", RegexOptions.Singleline);
            rexFuncArgMatch = new Regex(@"(?:[^,()]+((?:\((?>[^()]+|\((?<open>)|\)(?<-open>))*\)))*)+");

            IgnoreUnrecognisedMacros = false;
        }

        #endregion

        #region ### Add and Remove ( ) ##################################################################
        public void add(string _macro, string _def)
        {
            if (String.IsNullOrEmpty(_macro) == false)
            {
                // Adding an existing name overwrites it; null or empty names are ignored.
                Lookups[_macro] = _def;
            }
        }

        internal string get(string _macro)
        {
            string v;
            if (!Lookups.TryGetValue(_macro, out v))
                return null;
            return v;
        }

        public Dictionary<string, string> get_all()
        {
            return new Dictionary<string, string>(Lookups);
        }


        public void remove(string _macro)
        {
            if (_macro == null) return;

            Lookups.Remove(_macro);
        }

        public bool isdefined(string _macro)
        {
            return Lookups.ContainsKey(_macro);
        }
        #endregion

        #region ### Expansion ##########################################################################
        // This does a recursive expansion on all the macros contained in the string.

        // _text - The string to expand
        // _keepCustomMacros - LEAVE THIS FALSE - Used internally to stop custom macros from being expanded during function expansions

        public string expand(string _text, bool _keepCustomMacros = false)
        {
            // Re-lexes until no "${" remains, a pass changes nothing or it has made one pass more
            // than there are macros, so macros producing macros are expanded and a self-referencing
            // one cannot loop forever.
            if (String.IsNullOrEmpty(_text)) return _text;

            string _result = _text;
            string text = _result;
            if (text.Contains(@"${"))
            {
                // Build a string which will be our string with the macros expanded
                StringBuilder sbExpanded = new StringBuilder();
                int passes = 0;
                // Start with the text as the source of the macro text
                do
                {
                    // Set the lexer string to the source to locate the macros
                    MELex me = new MELex(text);
                    // Set the result to the current text, and set the target string to null
                    _result = text;
                    sbExpanded.Clear();

                    // Now go through the string a token at a time until we hit a macro
                    while (true)
                    {
                        string token = me.getNextToken();

                        if (token == "${")
                        {
                            extractMacro(me, sbExpanded, token, _keepCustomMacros);
                        }
                        else if (token == "\0")
                        {
                            // We've finished expanding all the tokens
                            break;
                        }
                        else
                        {
                            sbExpanded.Append(token);
                        }
                    }

                    // Set the resulting text to the new string, and do another round of macro expansion
                    // on the altered string, looking to see if it creates anything new
                    text = sbExpanded.ToString();
                }
                while (text.Contains(@"${") && (text != _result) && ++passes <= Lookups.Count);
            }
            return text;
        }
        #endregion

        

        /// <summary>
        /// When _source holds commas, _check must equal one whole item: "a,b" contains "a" but not
        /// "b,". Otherwise substring match.
        /// </summary>
        bool CheckContains(string _source, string _check)
        {
            bool result = false;
            if (_check != "," && _source.Contains(","))
            {
                // so this array is badly named '_check' but the idea is we have something such as
                // ${ifcontains(foobar, foo, bar)} the values are "foobar", "foo", "bar". We want to check that values[0] has all the items in values[1], e.g. "foo"
                // with the exception of where values[1] is a comma e.g. ${ifcontains(foobar,foo,bar)}

                var checkList = _source.Split(',');

                for (int i = checkList.Length-1; !result && i >= 0; --i)
                    result = checkList[i] == _check;
            }
            else
            {
                result = _source.Contains(_check);
            }

            return result;
        }
        #region ### extractMacro #########################################################################
        /// <summary>
        /// Called after "${" is consumed; reads up to and including the closing '}' and appends the
        /// result. InsideExpansion is set so quoted strings lex as single tokens, and is restored
        /// at the end.
        /// </summary>
        void extractMacro(MELex me, StringBuilder sbMacro, string token, Boolean _keepCustomLookups)
        {
            bool oldExpansion = me.InsideExpansion;

            me.InsideExpansion = true;

            token = me.getNextToken();

            // check if we are doing an eniviroment variable
            bool isEnv = ((token == "%") ? true : false);

            if (isEnv)
            {
                token = me.getNextToken();
            }

            string v = me.getNextToken();

            if (isEnv)
            {
                if (v != "%")
                {
                    // Errors go into the output text, not an exception, so expansion still returns
                    // a string.
                    sbMacro.Append("Error :: environment reference not closed correctly");
                }
                else
                {
                    string var = System.Environment.GetEnvironmentVariable(token);
                    if (var == null)
                    {
                        var = string.Format("Error :: Unable to find environment variable {0}", token);
                    }
                    sbMacro.Append(var);
                }
            }
            else if (v == "}")
            {
                var replacement = string.Empty;
                if (_keepCustomLookups)
                {
                    replacement = "${" + token + "}";
                }
                else
                {
                    if (!Lookups.TryGetValue(token, out replacement))
                    {
                        if (IgnoreUnrecognisedMacros)
                            replacement = "${" + token + "}";
                        else
                            replacement = token;  // just carry on as normal, will make an error in the resultant string but thats about all we can do
                    }
                }

                sbMacro.Append(replacement);
            }
            else if (v == "(")
            {
                // Check for the special macro functions:
                var match = token;

                // First grab all the arguments inside the parenthesis
                List<string> values = new List<string>();

                bool isFirst = true;

                string nextToken = me.getNextTokenNoWS();
                do
                {
                    nextToken = nextToken.Trim();

                    // Empty arguments are dropped, which shifts later positions: ifeq(,x,a,b) sees
                    // only three values.
                    if (nextToken != ")" && nextToken != "") // ignore empty string macro arguments too
                    {
                        if (nextToken.StartsWith("\"") && nextToken.EndsWith("\""))
                        {
                            nextToken = nextToken.Substring(1, nextToken.Length - 2);
                        }

                        // Enable _keepCustomLookups for the first value of if/switch macros so their contents are not expanded!
                        // But only when kept (ie for the project file format writer)...
                        nextToken = expand(nextToken, (_keepCustomLookups && !isFirst));

                        values.Add(nextToken);
                        isFirst = false;
                    }

                    // If we've got a comma skip it
                    nextToken = me.getNextTokenNoWS();
                    if (nextToken == ",") nextToken = me.getNextToken();
                }
                while (nextToken != "\0" && nextToken != ")");

                // Now that we have gone through all the tokens with the lexer we
                // check to see if it is one of our implemented functions
                string replacement = String.Empty;
                switch (match)
                {
                    case "ifeq": /*${ifeq(left,right,true,false)}*/
                        if ((values.Count >= 3) && (values[0] == values[1]))
                            replacement = values[2];
                        else if (values.Count == 4 && values[0] != values[1])
                            replacement = values[3];
                        break;

                    case "ifstartswith":
                        if ((values.Count >= 3) && (values[0].StartsWith(values[1])))
                            replacement = values[2];
                        else if (values.Count == 4 && !values[0].StartsWith(values[1]))
                            replacement = values[3];
                        break;

                    case "ifcontains":
                        if ((values.Count >= 3) && (CheckContains(values[0], values[1])))
                            replacement = values[2];
                        else if (values.Count == 4 && !CheckContains(values[0], values[1]))
                            replacement = values[3];
                        break;

                    case "switch":
                        int i = 0;
                        // values[0] throws when there are no arguments; a non-numeric index parses
                        // as 0. E.g. switch(1,a,b) gives "b".
                        int.TryParse(values[0], out i);
                        if (i + 1 < values.Count)  // everything is offset by one because 0 is the index of the switch
                            replacement = values[i + 1];
                        else
                            replacement = string.Format("switch index '{0}' exceeded argument count '{1}'", i, values.Count);
                        break;
                }
                // Unknown function names yield an empty replacement.
                sbMacro.Append(replacement);

                token = me.getNextTokenNoWS();
                if (token != "}")
                {
                    sbMacro.AppendFormat("expected '}}' but got '{0}'", token);
                }
            }
            else
            {
                // couldn't find a matching variable, so just return what was there IF there was multiple tokens, this case will contain more information than required, but primarily a bodge until the system is more solid
                StringBuilder sbNewMacro = new StringBuilder();
                sbNewMacro.Append(@"${");
                sbNewMacro.Append(token);
                sbNewMacro.Append(v);
                do
                {
                    token = me.getNextToken();
                    if (token == "\0")
                    {
                        break;
                    }

                    if (token == "${")
                    {
                        extractMacro(me, sbNewMacro, token, _keepCustomLookups);
                    }
                    else
                    {
                        sbNewMacro.Append(token);
                    }
                }
                while (token != "}");
                sbMacro.Append(sbNewMacro.ToString());
        }

            me.InsideExpansion = oldExpansion;
        }

        /// <summary>
        /// Inverse of expansion for one macro: replaces every occurrence of its value with ${name}.
        /// Throws when the value is empty.
        /// </summary>
        public string collapse(string _macro, string _source)
        {
            string v = "";
            if (Lookups.TryGetValue(_macro, out v) == true)
            {
                if (_source.Contains(v))
                    return _source.Replace(v, @"${" + _macro + @"}");
            }

            return _source;
        }

        #endregion
        #region ### static member functions ###############################################################
        #region ### Initialise ####################################################################
        static MacroExpansion ms_macros;

        /// <summary>
        /// Seeds a macro for every SpecialFolder by enum name; Linux and macOS override some
        /// afterwards.
        /// </summary>
        public static void Initialise()
        {
            ms_macros = new MacroExpansion();

            foreach (System.Environment.SpecialFolder sf in Enum.GetValues(typeof(System.Environment.SpecialFolder)))
            {
                var folder = System.Environment.GetFolderPath(sf);
                ms_macros.add(sf.ToString(), folder);
            }

            // For IDE_PATHS
            if (global::Core.CoreOS.System.Platform.OSType == 2) // LINUX
            {
                ms_macros.add("TempPath", "/tmp");
                ms_macros.add("CommonApplicationData", "/var/opt");
                // Expand sees the value already added under this name, so it resolves to that
                // folder plus "/Documents".
                ms_macros.add("MyDocuments", Expand("${MyDocuments}/Documents"));
            }
            else // WINDOWS / OS_X
            {
                ms_macros.add("TempPath", MacroPath.GetDirectoryName(MacroPath.GetTempPath()));
            }

            if (global::Core.CoreOS.System.Platform.OSType == 1) // OS_X
            {
                ms_macros.add("CommonApplicationData", "/Users/Shared");

            }

            // exe_path
            Assembly myEntryAssembly = Assembly.GetEntryAssembly();
            if (myEntryAssembly != null)
            {
                var fullpath = MacroPath.GetDirectoryName(myEntryAssembly.Location);
                ms_macros.add("exe_path", fullpath);
            }
        }


        public static void Quit()
        {
            ms_macros = null;
        }
        #endregion

        #region ### Add, IsDefined, Remove, Expand, Collapse ###################################################
        public static void Add(string _text, string _value)
        {
            ms_macros.add(_text, _value);
        }
        public static bool IsDefined(string _macro)
        {
            return ms_macros.isdefined(_macro);
        }

        public static void Remove(string _text)
        {
            ms_macros.remove(_text);
        }

        /// <summary>
        /// Returns text unchanged before Initialise; the other static wrappers throw then.
        /// </summary>
        public static string Expand(string _text)
        {
            if (ms_macros == null)
                return _text;
            return ms_macros.expand(_text);
        }

        public static string Collapse(string _macro, string _source)
        {
            return ms_macros.collapse(_macro, _source);
        }

        public static bool IsReady()
        {
            if (ms_macros != null)
                return true;

            return false;
        }

        public static Dictionary<string, string> GetMacros()
        {
            return new Dictionary<string, string>(ms_macros.Lookups);
        }

        #endregion 
        #endregion
    }
}
