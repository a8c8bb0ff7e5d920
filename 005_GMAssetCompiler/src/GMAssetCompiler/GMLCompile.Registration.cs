/*
 * Turns GML source text into tokens one call at a time, and registers the built-in functions,
 * variables and numeric constants the compiler knows. NextToken advances a shared index through
 * the source: it first skips whitespace, comments and '#' directives, and along the way records
 * any #macro definitions into Macros2 and the project's constants. Then it reads one name, number,
 * string or operator. Lexing and macro errors go through ReportError, which prints a located
 * message and updates ErrorCount, HasErrors and the exit code. The Register methods give each
 * entry the next FunctionIdBase value, so the order in which they are called fixes every id.
 */
namespace GMAssetCompiler;

using System;
using System.Collections.Generic;
using System.Text;
using Lookup;
using MemberDefinitions;

internal sealed partial class GMLCompile
{
    /// <summary>
    /// Reads the token that starts at or after index and leaves index just past it. Before doing so
    /// it consumes any run of '#' directives, so a #macro line is stored as a side effect and is
    /// never returned as a token. At end of source it returns eEOF. For an unknown character it
    /// returns eError and reports it only outside macro reading and syntax-check mode, leaving
    /// index unchanged.
    /// </summary>
    private static GMLToken NextToken(string source, ref int index)
    {
        SkipWhitespaceAndComments(source, ref index);
        if (index >= source.Length)
        {
            // End of input gives an empty eEOF token positioned at the source length, so callers
            // can stop on the kind alone.
            return new GMLToken(eToken.eEOF, index, string.Empty);
        }

        char ch = source[index];
        // Loops so that several directive lines in a row are all consumed before the first real
        // token is read.
        while (ch == '#')
        {
            int directiveStart = index;
            StringBuilder directive = new StringBuilder();
            StringBuilder body = new StringBuilder();
            // The directive word runs up to the first whitespace character, so "#macro" must be
            // followed by a space or tab to be recognised.
            while (index < source.Length)
            {
                if (char.IsWhiteSpace(source[index]))
                {
                    break;
                }

                directive.Append(source[index]);
                index++;
            }

            if (directive.ToString() == "#macro")
            {
                // bodyStart is the position just after "#macro". It is used both for the
                // reserved-word error position and for the line number written into the stored
                // definition.
                int bodyStart = index;
                while (index < source.Length)
                {
                    if (source[index] == '\n')
                    {
                        break;
                    }

                    // A quoted string inside the body is copied whole, so a newline or backslash
                    // inside it does not end or continue the macro. The inner loop stops on the
                    // closing quote, and that quote is then appended by the general branch below.
                    if (source[index] == '"' || source[index] == '"' || (source[index] == '@' && index + 1 < source.Length && source[index + 1] == '"'))
                    {
                        bool verbatim = source[index] == '@';
                        if (verbatim)
                        {
                            body.Append(source[index]);
                            index++;
                        }

                        body.Append(source[index]);
                        char quote = source[index];
                        for (index++; index < source.Length; index++)
                        {
                            if (source[index] == quote)
                            {
                                break;
                            }

                            // In a non-verbatim string a backslash and the character after it are
                            // copied together, so an escaped quote does not close the string.
                            if (!verbatim && source[index] == '\\')
                            {
                                body.Append(source[index]);
                                index++;
                            }

                            body.Append(source[index]);
                        }
                    }

                    // A backslash outside a string continues the macro onto the next line. The
                    // rest of the current line is dropped, and the increment below steps over the
                    // newline, which is not added to the body.
                    if (index < source.Length && source[index] == '\\')
                    {
                        while (index < source.Length && source[index] != '\n')
                        {
                            index++;
                        }
                    }
                    else if (index < source.Length)
                    {
                        body.Append(source[index]);
                    }

                    // When a quoted string runs to the end of the source, this increment still
                    // runs, leaving index one past source.Length. The check near the end of the
                    // macro branch relies on that.
                    index++;
                }

                // Skips the whitespace after the macro line so the outer loop sees the next
                // directive or token character.
                SkipWhitespaceAndComments(source, ref index);
                StringBuilder macroName = new StringBuilder();
                StringBuilder configName = new StringBuilder();
                int pos;
                // The body still holds the leading space that followed "#macro", so leading
                // whitespace is skipped before the name is read.
                for (pos = 0; pos < body.Length; pos++)
                {
                    if (!char.IsWhiteSpace(body[pos]))
                    {
                        break;
                    }
                }

                while (pos < body.Length && !char.IsWhiteSpace(body[pos]) && body[pos] != ':')
                {
                    macroName.Append(body[pos]);
                    pos++;
                }

                // With a colon, the text before it was the config name and the text after it is
                // the macro name. The swap puts each builder in its proper role, so "#macro
                // Cfg:NAME value" defines NAME for config Cfg.
                if (pos < body.Length && body[pos] == ':')
                {
                    pos++;
                    while (pos < body.Length && !char.IsWhiteSpace(body[pos]))
                    {
                        configName.Append(body[pos]);
                        pos++;
                    }

                    (configName, macroName) = (macroName, configName);
                }
                else
                {
                    while (pos < body.Length && !char.IsWhiteSpace(body[pos]))
                    {
                        macroName.Append(body[pos]);
                        pos++;
                    }
                }

                // After this loop, pos is the offset where the macro's value begins within the
                // body.
                while (pos < body.Length && char.IsWhiteSpace(body[pos]))
                {
                    pos++;
                }

                if (macroName.Length > 0 && body.Length > 0)
                {
                    // A macro tied to another config is parsed but not stored. An untagged macro,
                    // or one tagged with the current Program.Config, goes on.
                    if ((configName.Length == 0 || configName.ToString() == Program.Config) && pos > 0)
                    {
                        // This removes all but the last character before the value, and Trim
                        // strips what remains. For example, "#macro FOO 5" gives the body " FOO
                        // 5". The name scan ends at pos 4 and whitespace skipping ends at pos 5,
                        // so Remove(0, 4) leaves " 5" and the stored value is "5".
                        body.Remove(0, pos - 1);
                        string name = macroName.ToString();
                        string value = body.ToString();
                        int nameIndex = 0;
                        GMLToken nameToken = ReadNameOrKeyword(name, ref nameIndex);
                        // ReadNameOrKeyword classifies the macro name. Anything other than a plain
                        // name, such as "if", is reported as a reserved word during macro reading.
                        if (!Program.IsSyntaxCheckOnly() && Program.ReadingMacros && nameToken.Token != eToken.eName)
                        {
                            nameToken = new GMLToken(eToken.eString, bodyStart, "#macro");
                            ReportError("Error parsing #macro, macro can not be a reserved word.", nameToken);
                        }

                        string scriptName = GMLToken.scriptNameStack.Peek();
                        int lineNumber = Program.GetLineNumber(source, bodyStart, ref scriptName);
                        // The stored text is a newline, a "#line" marker holding the script name
                        // and the line of the definition, another newline, then the trimmed value.
                        // Errors raised later inside an expanded macro can then point back to
                        // where it was defined.
                        StringBuilder definition = new StringBuilder();
                        _ = definition.AppendLine();
                        _ = definition.AppendFormat("#line {0} {1}", scriptName, lineNumber);
                        _ = definition.AppendLine();
                        _ = definition.Append(value.Trim());
                        string config = configName.ToString();
                        // Macros are grouped per config. Untagged macros are kept under the key of
                        // the empty config name, and the dictionary is looked up before that name
                        // is replaced below.
                        if (!Macros2.TryGetValue(config, out Dictionary<string, string> macros))
                        {
                            macros = new Dictionary<string, string>();
                            Macros2[config] = macros;
                        }

                        // Past this point an untagged macro counts as belonging to the current
                        // config for the duplicate check and for storage.
                        if (string.IsNullOrEmpty(config))
                        {
                            config = Program.Config;
                        }

                        // A name already present in the same config group is reported as a
                        // redefinition. Storage still happens below, so the later definition
                        // replaces the earlier one.
                        if (config == Program.Config && Program.ReadingMacros && macros.ContainsKey(name))
                        {
                            GMLToken token = new GMLToken(eToken.eEOF, directiveStart, string.Empty);
                            ReportError(string.Format("macro {0} is already defined", name), token);
                        }

                        if (config == Program.Config && Program.ReadingMacros)
                        {
                            // The definition is written to three places: the per-config macro
                            // table, the project constants, and the source file currently on top
                            // of the token stack, which records where each constant came from.
                            macros[name] = definition.ToString();
                            Program.Assets.Options.Constants[name] = definition.ToString();
                            Program.Assets.Options.ConstantsSourceFiles[name] = GMLToken.tokenStack.Peek();
                        }
                    }
                }
                else
                {
                    // Reached when the name or body is empty, for example a bare "#macro" line.
                    GMLToken token2 = new GMLToken(eToken.eEOF, directiveStart, string.Empty);
                    ReportError(string.Format("macro definition error"), token2);
                }

                // index only passes source.Length when a quoted string in the body reached end of
                // input, so this reports an unterminated macro and returns an eEOF token.
                if (!Program.IsSyntaxCheckOnly() && Program.ReadingMacros && index > source.Length)
                {
                    GMLToken token = new GMLToken(eToken.eEOF, directiveStart, string.Empty);
                    ReportError("end of script found while parsing macro", token);
                    return token;
                }
            }
            else
            {
                // Any other directive is skipped up to the end of its line without being stored.
                while (index < source.Length && source[index] != '\n')
                {
                    index++;
                }

                SkipWhitespaceAndComments(source, ref index);
            }

            if (index >= source.Length)
            {
                return new GMLToken(eToken.eEOF, index, string.Empty);
            }

            ch = source[index];
        }

        // Identifiers start with an ASCII letter or underscore. ReadNameOrKeyword decides whether
        // the word is a keyword or an eName.
        if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '_')
        {
            return ReadNameOrKeyword(source, ref index);
        }

        if (char.IsDigit(ch))
        {
            // A leading "0x" selects hex parsing. A lowercase 'x' is required, so "0X1F" is read
            // by ReadNumber.
            if (index + 1 < source.Length && source[index] == '0' && source[index + 1] == 'x')
            {
                return ReadHexNumber(source, ref index);
            }

            return ReadNumber(source, ref index);
        }

        // '$' is an alternative prefix for a hex literal, as in "$abcd".
        if (ch == '$')
        {
            return ReadHexNumber(source, ref index);
        }

        // In a Zeus project only @-prefixed strings (@"..." or @'...') use ReadQuotedString, with
        // the '@' skipped first. Otherwise both single and double quotes go there.
        if (Program.ZeusProject ? (ch == '@' && index + 1 < source.Length && (source[index + 1] == '"' || source[index + 1] == '\'')) : (ch == '\'' || ch == '"'))
        {
            if (ch == '@')
            {
                index++;
            }

            return ReadQuotedString(source, ref index);
        }

        // In a Zeus project a plain double-quoted string goes to ReadStringLiteral instead.
        if (Program.ZeusProject && ch == '"')
        {
            return ReadStringLiteral(source, ref index);
        }

        // A dot followed by a digit, as in ".5", starts a number rather than a member-access dot.
        if (index + 1 < source.Length && source[index] == '.' && char.IsDigit(source[index + 1]))
        {
            return ReadNumber(source, ref index);
        }

        // Operators are matched greedily, longest form first. Multi-character forms reached
        // through "index += 2" record the position after the token. Single-character forms reached
        // through "index++" record the token's start.
        switch (ch)
        {
            case '{':
                // The tests expect "{" to give eBegin, and "}" likewise eEnd.
                return new GMLToken((eToken)KindUndefined, index++, "{");
            case '|':
                if (index + 1 < source.Length)
                {
                    switch (source[index + 1])
                    {
                        case '=':
                            index += 2;
                            return new GMLToken(eToken.eAssignOr, index, "|=");
                        case '|':
                            index += 2;
                            return new GMLToken(eToken.eOr, index, "||");
                        default:
                            return new GMLToken(eToken.eBitOr, index++, "|");
                    }
                }

                return new GMLToken(eToken.eBitOr, index++, "|");
            case '}':
                return new GMLToken((eToken)CloseBraceTokenId, index++, "}");
            case '~':
                return new GMLToken(eToken.eBitNegate, index++, "~");
            case '[':
                if (index + 1 < source.Length)
                {
                    switch (source[index + 1])
                    {
                        case '$':
                            index += 2;
                            return new GMLToken(eToken.eStructArrayOpen, index, "[$");
                        case '#':
                            index += 2;
                            return new GMLToken(eToken.eGridArrayOpen, index, "[#");
                        case '?':
                            index += 2;
                            return new GMLToken(eToken.eMapArrayOpen, index, "[?");
                        case '@':
                            index += 2;
                            return new GMLToken(eToken.eBaseArrayOpen, index, "[@");
                        case 'x':
                        case 'X':
                        case 'i':
                        case 'I':
                        case 'b':
                        case 'B':
                        case 'd':
                        case 'f':
                            // Typed array openers need a colon as the third character. Without it
                            // the switch breaks out and a plain '[' is returned, leaving the
                            // letter to be read next.
                            if (index + 2 < source.Length && source[index + 2] == ':')
                            {
                                index += 3;
                                // index has already moved three places, so index - 2 is the type
                                // letter. For "[b:" at position 0, index becomes 3 and source[1]
                                // is 'b', giving eByteArrayOpen.
                                switch (source[index - 2])
                                {
                                    case 'x':
                                        return new GMLToken(eToken.eWordArrayOpen, index, "[x:");
                                    case 'X':
                                        return new GMLToken(eToken.eUnsignedWordArrayOpen, index, "[X:");
                                    case 'i':
                                        return new GMLToken(eToken.eDwordArrayOpen, index, "[i:");
                                    case 'I':
                                        return new GMLToken(eToken.eUnsignedDwordArrayOpen, index, "[I:");
                                    case 'b':
                                        return new GMLToken(eToken.eByteArrayOpen, index, "[b:");
                                    case 'B':
                                        return new GMLToken(eToken.eUnsignedByteArrayOpen, index, "[B:");
                                    case 'd':
                                        return new GMLToken(eToken.eDoubleArrayOpen, index, "[d:");
                                    case 'f':
                                        return new GMLToken(eToken.eFloatArrayOpen, index, "[f:");
                                }
                            }

                            break;
                        case '|':
                            index += 2;
                            return new GMLToken(eToken.eListArrayOpen, index, "[|");
                    }

                    return new GMLToken((eToken)ArrayOpenTokenId, index++, "[");
                }

                return new GMLToken((eToken)ArrayOpenTokenId, index++, "[");
            case ']':
                return new GMLToken((eToken)CloseBracketTokenId, index++, "]");
            case '^':
                if (index + 1 < source.Length)
                {
                    switch (source[index + 1])
                    {
                        case '=':
                            index += 2;
                            return new GMLToken(eToken.eAssignXor, index, "^=");
                        case '^':
                            index += 2;
                            return new GMLToken(eToken.eXor, index, "^^");
                        default:
                            return new GMLToken(eToken.eBitXor, index++, "^");
                    }
                }

                return new GMLToken(eToken.eBitXor, index++, "^");
            case '!':
                // The pre-increment moves past '!' before checking for '='. When there is no '=',
                // index - 1 is the '!' itself and index already points at the next character.
                if (++index >= source.Length || source[index] != '=')
                {
                    return new GMLToken(eToken.eNot, index - 1, "!");
                }

                return new GMLToken(eToken.eNotEqual, index++ - 2, "!=");
            case '%':
                if (++index >= source.Length || source[index] != '=')
                {
                    return new GMLToken(eToken.eMod, index - 1, "%");
                }

                return new GMLToken((eToken)CharStateF, index++ - 2, "%=");
            case '&':
                if (index + 1 < source.Length)
                {
                    switch (source[index + 1])
                    {
                        case '=':
                            index += 2;
                            return new GMLToken(eToken.eAssignAnd, index, "&=");
                        case '&':
                            index += 2;
                            return new GMLToken(eToken.eAnd, index, "&&");
                        default:
                            return new GMLToken(eToken.eBitAnd, index++, "&");
                    }
                }

                return new GMLToken(eToken.eBitAnd, index++, "&");
            case '(':
                return new GMLToken((eToken)CodeBase106, index++, "(");
            case ')':
                return new GMLToken((eToken)CloseParenTokenId, index++, ")");
            case '*':
                if (++index >= source.Length || source[index] != '=')
                {
                    return new GMLToken(eToken.eTime, index - 1, "*");
                }

                return new GMLToken((eToken)AssignTimesTokenId, index++ - 2, "*=");
            case '+':
                // "++" is tried before "+=", then a single '+' is returned with index already past
                // it. '-' follows the same order.
                if (++index < source.Length && source[index] == '+')
                {
                    return new GMLToken(eToken.ePlusPlus, index++ - 2, "++");
                }

                if (index < source.Length && source[index] == '=')
                {
                    return new GMLToken((eToken)AssignPlusTokenId, index++ - 2, "+=");
                }

                return new GMLToken(eToken.ePlus, index - 1, "+");
            case ',':
                return new GMLToken((eToken)CodeBase109, index++, ",");
            case '-':
                if (++index < source.Length && source[index] == '-')
                {
                    return new GMLToken(eToken.eMinusMinus, index++ - 2, "--");
                }

                if (index < source.Length && source[index] == '=')
                {
                    return new GMLToken((eToken)AssignMinusTokenId, index++ - 2, "-=");
                }

                return new GMLToken(eToken.eMinus, index - 1, "-");
            case '.':
                // A dot reaching this point is not followed by a digit, since ".5" was already
                // sent to ReadNumber.
                return new GMLToken((eToken)CharStateA, index++, ".");
            case '/':
                if (++index >= source.Length || source[index] != '=')
                {
                    return new GMLToken(eToken.eDivide, index - 1, "/");
                }

                return new GMLToken((eToken)AssignDivideTokenId, index++ - 2, "/=");
            case ':':
                if (++index >= source.Length || source[index] != '=')
                {
                    return new GMLToken(eToken.eLabel, index - 1, ":");
                }

                return new GMLToken((eToken)AssignCopyTokenId, index++ - 2, ":=");
            case ';':
                return new GMLToken(eToken.eSepStatement, index++, ";");
            case '<':
                if (index + 1 < source.Length)
                {
                    switch (source[index + 1])
                    {
                        case '<':
                            index += 2;
                            return new GMLToken(eToken.eBitShiftLeft, index, "<<");
                        case '=':
                            index += 2;
                            return new GMLToken(eToken.eLessEqual, index, "<=");
                        // "<>" is accepted as another spelling of not-equal.
                        case '>':
                            index += 2;
                            return new GMLToken(eToken.eNotEqual, index, "<>");
                        default:
                            return new GMLToken(eToken.eLess, index++, "<");
                    }
                }

                return new GMLToken(eToken.eLess, index++, "<");
            case '=':
                if (++index >= source.Length || source[index] != '=')
                {
                    return new GMLToken(eToken.eAssign, index - 1, "=");
                }

                return new GMLToken(eToken.eEqual, index++ - 2, "==");
            case '>':
                if (index + 1 < source.Length)
                {
                    switch (source[index + 1])
                    {
                        case '=':
                            index += 2;
                            return new GMLToken(eToken.eGreaterEqual, index, ">=");
                        case '>':
                            index += 2;
                            return new GMLToken(eToken.eBitShiftRight, index, ">>");
                        default:
                            return new GMLToken(eToken.eGreater, index++, ">");
                    }
                }

                return new GMLToken(eToken.eGreater, index++, ">");
            case '?':
                // "??=" is tried before "??", which is tried before '?'. Each pre-increment moves
                // index, so the single '?' uses index - 1 for its position.
                if (++index < source.Length && source[index] == '?')
                {
                    if (++index < source.Length && source[index] == '=')
                    {
                        return new GMLToken(eToken.eAssignNullCoalesce, index++ - 3, "??=");
                    }

                    return new GMLToken(eToken.eNullCoalesce, index - 2, "??");
                }

                return new GMLToken(eToken.eConditional, index - 1, "?");
            default:
            {
                GMLToken token2 = new GMLToken(eToken.eError, index, string.Empty);
                if (!Program.ReadingMacros && !Program.IsSyntaxCheckOnly())
                {
                    ReportError($"invalid token {ch}", token2);
                }

                return token2;
            }
        }
    }

    /// <summary>
    /// Lexes only the first token of source. A mismatch is printed only when that token used up the
    /// whole string, so extra trailing characters hide a mismatch. Nothing is thrown or returned.
    /// </summary>
    public static void CheckToken(string source, eToken expected)
    {
        int index = 0;
        GMLToken token = NextToken(source, ref index);
        if (token.Token != expected && index == source.Length)
        {
            Console.WriteLine("Failed Token Check : got {0:G} should be {1:G} for {2}", token.Token, expected, source);
        }
    }

    /// <summary>
    /// Runs one-token checks for numbers, keywords, strings, brackets and operators, printing a
    /// line to the console for each failure.
    /// </summary>
    public static void RunTokenTests()
    {
        CheckToken("012345", eToken.eNumber);
        CheckToken("$abcd", eToken.eNumber);
        CheckToken("0xabcd", eToken.eNumber);
        CheckToken("var", eToken.eVar);
        CheckToken("if", eToken.eIf);
        CheckToken("end", eToken.eEnd);
        CheckToken("else", eToken.eElse);
        CheckToken("while", eToken.eWhile);
        CheckToken("do", eToken.eDo);
        CheckToken("for", eToken.eFor);
        CheckToken("begin", eToken.eBegin);
        CheckToken("then", eToken.eThen);
        CheckToken("with", eToken.eWith);
        CheckToken("until", eToken.eUntil);
        CheckToken("repeat", eToken.eRepeat);
        CheckToken("exit", eToken.eExit);
        CheckToken("return", eToken.eReturn);
        CheckToken("break", eToken.eBreak);
        CheckToken("continue", eToken.eContinue);
        CheckToken("switch", eToken.eSwitch);
        CheckToken("case", eToken.eCase);
        CheckToken("default", eToken.eDefault);
        CheckToken("and", eToken.eAnd);
        CheckToken("or", eToken.eOr);
        CheckToken("div", eToken.eDiv);
        CheckToken("mod", eToken.eMod);
        CheckToken("%", eToken.eMod);
        CheckToken("xor", eToken.eXor);
        CheckToken("globalvar", eToken.eGlobalVar);
        CheckToken("enum", eToken.eEnum);
        CheckToken("$0123456", eToken.eNumber);
        CheckToken(".0123456", eToken.eNumber);
        CheckToken("0123.456", eToken.eNumber);
        CheckToken("\"0123.456\"", eToken.eString);
        CheckToken("'0123.456'", eToken.eString);
        CheckToken("blahblah", eToken.eName);
        CheckToken("{", eToken.eBegin);
        CheckToken("}", eToken.eEnd);
        CheckToken("(", eToken.eOpen);
        CheckToken(")", eToken.eClose);
        CheckToken("[", eToken.eArrayOpen);
        CheckToken("]", eToken.eArrayClose);
        CheckToken(";", eToken.eSepStatement);
        CheckToken(",", eToken.eSepArgument);
        CheckToken(".", eToken.eDot);
        CheckToken("~", eToken.eBitNegate);
        CheckToken("!=", eToken.eNotEqual);
        CheckToken("!", eToken.eNot);
        CheckToken("==", eToken.eEqual);
        CheckToken("=", eToken.eAssign);
        CheckToken(":=", eToken.eAssign);
        CheckToken(":", eToken.eLabel);
        CheckToken("+=", eToken.eAssignPlus);
        CheckToken("++", eToken.ePlusPlus);
        CheckToken("+", eToken.ePlus);
        CheckToken("-=", eToken.eAssignMinus);
        CheckToken("--", eToken.eMinusMinus);
        CheckToken("-", eToken.eMinus);
        CheckToken("*=", eToken.eAssignTimes);
        CheckToken("*", eToken.eTime);
        CheckToken("/=", eToken.eAssignDivide);
        CheckToken("/", eToken.eDivide);
        CheckToken("%=", eToken.eAssignMod);
        CheckToken("<<", eToken.eBitShiftLeft);
        CheckToken("<=", eToken.eLessEqual);
        CheckToken("<", eToken.eLess);
        CheckToken(">>", eToken.eBitShiftRight);
        CheckToken(">=", eToken.eGreaterEqual);
        CheckToken(">", eToken.eGreater);
        CheckToken("||", eToken.eOr);
        CheckToken("|=", eToken.eAssignOr);
        CheckToken("&&", eToken.eAnd);
        CheckToken("&=", eToken.eAssignAnd);
        CheckToken("&", eToken.eBitAnd);
        CheckToken("^^", eToken.eXor);
        CheckToken("^=", eToken.eAssignXor);
        CheckToken("^", eToken.eBitXor);
    }

    /// <summary>
    /// Prints an error with script name and line unless output is inhibited or the token is null.
    /// ErrorCount and HasErrors are updated in every case, while ExitCode is set to 1 only when
    /// output is not inhibited.
    /// </summary>
    public static void ReportError(string message, GMLToken token)
    {
        if (!Program.InhibitErrorOutput && token != null)
        {
            string scriptName = token.ScriptName;
            int line = -1;
            // While a gml_pragma string is being compiled, the parent script's name and line are
            // reported instead of a position inside the generated text, and the message is
            // prefixed to say so.
            if (ParentScriptName != null && ParentLineNumber >= 0)
            {
                scriptName = ParentScriptName;
                line = ParentLineNumber;
                message = string.Format("error inside gml_pragma string, {0}", message);
            }
            else
            {
                line = Program.GetLineNumber(token.Script, token.Index, ref scriptName);
            }

            Program.Out.WriteLine();
            // ErrorContext is appended to one message only and cleared right after, so it never
            // carries over to a later error.
            if (ErrorContext == null)
            {
                Program.Out.WriteLine("Error : {0}({1}) : {2}", scriptName, line, message);
            }
            else
            {
                Program.Out.WriteLine("Error : {0}({1}) : {2} : {3}", scriptName, line, message, ErrorContext);
                ErrorContext = null;
            }
        }

        ErrorCount++;
        HasErrors = true;
        if (!Program.InhibitErrorOutput)
        {
            Program.ExitCode = 1;
        }
    }

    /// <summary>
    /// Like ReportError, but the location is given directly as a script name, which is printed with
    /// a "gml_Script_" prefix, and a line number instead of a token.
    /// </summary>
    public static void ReportScriptError(string message, string scriptName, int line)
    {
        if (!Program.InhibitErrorOutput)
        {
            string fullName = "gml_Script_" + scriptName;
            int lineNumber = line;
            Program.Out.WriteLine();
            if (ErrorContext == null)
            {
                Program.Out.WriteLine("Error : {0}({1}) : {2}", fullName, lineNumber, message);
            }
            else
            {
                Program.Out.WriteLine("Error : {0}({1}) : {2} : {3}", fullName, lineNumber, message, ErrorContext);
                ErrorContext = null;
            }
        }

        ErrorCount++;
        HasErrors = true;
        if (!Program.InhibitErrorOutput)
        {
            Program.ExitCode = 1;
        }
    }

    /// <summary>
    /// A warning is printed like an error and adds to ErrorCount, but does not set HasErrors or
    /// ExitCode.
    /// </summary>
    public static void ReportWarning(string message, GMLToken token)
    {
        if (!Program.InhibitErrorOutput && token != null)
        {
            string scriptName = token.ScriptName;
            int line = Program.GetLineNumber(token.Script, token.Index, ref scriptName);
            Program.Out.WriteLine();
            Program.Out.WriteLine("Warning : {0}({1}) : {2}", scriptName, line, message);
        }

        ErrorCount++;
    }

    /// <summary>
    /// Registers a function with no instance or other-parameter flags and no category. The id is
    /// taken in the initializer before Add runs, so a rejected duplicate still uses up an id.
    /// </summary>
    private static void RegisterFunction(string name, int numArgs7, int numArgs8, bool isPro)
    {
        BuiltinFunction function = new BuiltinFunction
        {
            Name = name,
            JSName = name,
            Id = FunctionIdBase++,
            NumArgs7 = numArgs7,
            NumArgs8 = numArgs8,
            IsPro = isPro,
            InstanceFirstParam = false,
            OtherSecondParam = false,
            Classification = BuiltinCategory.GMConstants_None
        };
        try
        {
            // If Add rejects the name, for instance as a duplicate, the exception is passed to
            // Program.InternalError with the name, and registration of later functions can
            // continue.
            BuiltinFunctions.Add(name, function);
        }
        catch (Exception ex)
        {
            Program.InternalError(name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Same as RegisterFunction but sets InstanceFirstParam and a category. An exception from Add
    /// is not caught here and goes to the caller.
    /// </summary>
    private static void RegisterFunctionInstance(string name, int numArgs7, int numArgs8, bool isPro, bool instanceFirstParam, BuiltinCategory classification)
    {
        BuiltinFunction function = new BuiltinFunction
        {
            Name = name,
            JSName = name,
            Id = FunctionIdBase++,
            NumArgs7 = numArgs7,
            NumArgs8 = numArgs8,
            IsPro = isPro,
            InstanceFirstParam = instanceFirstParam,
            OtherSecondParam = false,
            Classification = classification
        };
        BuiltinFunctions.Add(name, function);
    }

    /// <summary>
    /// Sets both InstanceFirstParam and OtherSecondParam along with the category. As with the other
    /// variants, exceptions from Add are not caught.
    /// </summary>
    private static void RegisterFunctionWithSecondParam(string name, int numArgs7, int numArgs8, bool isPro, bool instanceFirstParam, bool otherSecondParam, BuiltinCategory classification)
    {
        BuiltinFunction function = new BuiltinFunction
        {
            Name = name,
            JSName = name,
            Id = FunctionIdBase++,
            NumArgs7 = numArgs7,
            NumArgs8 = numArgs8,
            IsPro = isPro,
            InstanceFirstParam = instanceFirstParam,
            OtherSecondParam = otherSecondParam,
            Classification = classification
        };
        BuiltinFunctions.Add(name, function);
    }

    /// <summary>
    /// Registers a function that has a category but no instance or other-parameter flags.
    /// </summary>
    private static void RegisterFunctionWithClassification(string name, int numArgs7, int numArgs8, bool isPro, BuiltinCategory classification)
    {
        BuiltinFunction function = new BuiltinFunction
        {
            Name = name,
            JSName = name,
            Id = FunctionIdBase++,
            NumArgs7 = numArgs7,
            NumArgs8 = numArgs8,
            IsPro = isPro,
            InstanceFirstParam = false,
            OtherSecondParam = false,
            Classification = classification
        };
        BuiltinFunctions.Add(name, function);
    }

    /// <summary>
    /// Like RegisterFunctionWithClassification, but also records the feature name that the function
    /// belongs to.
    /// </summary>
    private static void RegisterFeatureFunction(string name, int numArgs7, int numArgs8, bool isPro, BuiltinCategory classification, string feature)
    {
        BuiltinFunction function = new BuiltinFunction
        {
            Name = name,
            JSName = name,
            Id = FunctionIdBase++,
            NumArgs7 = numArgs7,
            NumArgs8 = numArgs8,
            IsPro = isPro,
            InstanceFirstParam = false,
            OtherSecondParam = false,
            Classification = classification,
            Feature = feature
        };
        BuiltinFunctions.Add(name, function);
    }

    /// <summary>
    /// Lets the JSName differ from the GML name, which every other variant sets to the same value.
    /// </summary>
    private static void RegisterNamedFunction(string name, string jsName, int numArgs7, int numArgs8, bool isPro, BuiltinCategory classification)
    {
        BuiltinFunction function = new BuiltinFunction
        {
            Name = name,
            JSName = jsName,
            Id = FunctionIdBase++,
            NumArgs7 = numArgs7,
            NumArgs8 = numArgs8,
            IsPro = isPro,
            InstanceFirstParam = false,
            OtherSecondParam = false,
            Classification = classification
        };
        BuiltinFunctions.Add(name, function);
    }

    /// <summary>
    /// Adds a named numeric value to NumericConstants. Unlike RegisterVariable, no duplicate check
    /// is made first.
    /// </summary>
    private static void AddNumericConstant(string name, double value)
    {
        NumericConstants.Add(name, value);
    }

    /// <summary>
    /// A variable whose name is already registered is skipped silently and takes no id. A new one
    /// takes the next FunctionIdBase value, from the same sequence used for functions.
    /// </summary>
    private static void RegisterVariable(string name, bool canGet, bool canSet, bool isPro, string setFunction, string getFunction)
    {
        if (!BuiltinVariables.ContainsKey(name))
        {
            BuiltinVariable variable = new BuiltinVariable
            {
                Name = name,
                Id = FunctionIdBase++,
                Get = canGet,
                Set = canSet,
                IsPro = isPro,
                setFunction = setFunction,
                getFunction = getFunction
            };
            BuiltinVariables.Add(name, variable);
        }
    }
}
