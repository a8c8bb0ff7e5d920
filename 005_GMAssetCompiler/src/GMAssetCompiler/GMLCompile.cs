/*
 * Turns GML source text into tokens and decodes literals, with shared static state for the rest of
 * the compiler. Every reader takes the source string and a position passed by ref, consumes one
 * piece of text starting at that position, moves the position past it, and returns a GMLToken
 * holding the token kind, the start offset and the text. The caller picks the reader by looking at
 * the current character; the readers do not check that their first character fits, they only
 * decide where the token ends. SkipWhitespaceAndComments runs between tokens and leaves the
 * position on the first character that is neither whitespace nor part of a comment. Problems are
 * reported through the shared messages list or ReportError, so that list must exist before
 * tokenising. In Zeus projects, a "/// @DnDHash : " line also updates ErrorContext as a side
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Compiler.Rewriting;
using App.CopyGroups;
using App.Ini.Model;
using App.Json;
using App.ProjectFiles;
using ArrayAccess;
using CurveHandles;
using Lookup;
using MemberDefinitions;

namespace GMAssetCompiler
{
    internal sealed partial class GMLCompile
    {
        /// <summary>
        /// The error codes are not declared in value order: -7 comes before -6, and the values jump
        /// from -9 to -15. Go by the names, not by the order of declaration.
        /// </summary>
        public const int ErrorUnknown = -1;
        public const int ErrorUnexpected = -2;
        public const int ErrorMissing = -3;
        public const int ErrorInvalid = -4;
        public const int ErrorOverflow = -5;
        public const int ErrorUnclosed = -7;
        public const int ErrorDuplicate = -6;
        public const int ErrorReserved = -8;
        public const int ErrorRange = -9;
        public const int ErrorLimit = -15;
        public const int ErrorFatal = -16;
        public const int MaxColourLimit = 65536;
        public const int ValueZero = 0;
        public const int ValueOne = 1;
        public const int ValueTwo = 2;
        public const int ValueThree = 3;
        public const int ValueFour = 4;
        public const int ValueFive = 5;
        public const int ValueSix = 6;
        /// <summary>
        /// ColourSilverAlt and ColourGreyAlt have the same values as ColourSilver and ColourGrey,
        /// so mapping a value back to a name does not give a single answer.
        /// </summary>
        private const int ColourBlack = 0;
        private const int ColourMaroon = 128;
        private const int ColourGreen = 32768;
        private const int ColourOlive = 32896;
        private const int ColourNavy = 8388608;
        private const int ColourPurple = 8388736;
        private const int ColourTeal = 8421376;
        private const int ColourGrey = 8421504;
        private const int ColourSilver = 12632256;
        private const int ColourRed = 255;
        private const int ColourLime = 65280;
        private const int ColourYellowGreen = 65535;
        private const int ColourBlue = 16711680;
        private const int ColourMagenta = 16711935;
        private const int ColourCyan = 16776960;
        private const int ColourSilverAlt = 12632256;
        private const int ColourGreyAlt = 8421504;
        private const int ColourWhite = 16777215;
        private const int ColourLightBlue = 12639424;
        private const int ColourMintCream = 15780518;
        private const int ColourIvory = 15793151;
        private const int ColourSteel = 10789024;
        /// <summary>
        /// The kind values run from 0 to 14 with no gaps, but 12 in that run is taken by
        /// CloseBraceTokenId, and 13 is also the value of OpPrecedenceLow.
        /// </summary>
        internal const int KindNone = 0;
        internal const int KindNumber = 1;
        internal const int KindString = 2;
        internal const int KindBool = 3;
        internal const int KindArray = 4;
        internal const int KindStruct = 5;
        internal const int KindMethod = 6;
        internal const int KindPointer = 7;
        internal const int KindEntity = 8;
        internal const int KindResource = 9;
        internal const int KindHexBase = 10;
        internal const int KindUndefined = 11;
        internal const int CloseBraceTokenId = 12;
        internal const int KindInstance = 13;
        internal const int KindObject = 14;
        private const int OpPrecedenceLow = 13;
        private const int HexRadix = 16;
        private const int OpPrecedenceLogical = 17;
        private const int OpPrecedenceCompare = 18;
        private const int OpPrecedenceShift = 27;
        private const int OpPrecedenceAdd = 32;
        private const int OpPrecedenceBitwise = 8;
        private const int OpPrecedenceMultiply = 9;
        private const int OpPrecedenceUnary = 19;
        private const int OpPrecedencePostfix = 44;
        private const int LowOperatorLimit = 37;
        private const int TokenCompareOp = 39;
        private const int TokenShiftOp = 38;
        private const int TokenAddOp = 40;
        private const int TokenBitwiseOp = 36;
        private const int TokenMultiplyOp = 35;
        private const int TokenIncrementOp = 46;
        private const int TokenDecrementOp = 45;
        private const int TokenLessOp = 33;
        private const int TokenGreaterOp = 34;
        private const int CharStateA = 112;
        private const int CharStateB = 113;
        private const int CharStateC = 114;
        private const int CharStateD = 115;
        private const int CharStateE = 116;
        private const int CharStateF = 117;
        private const int CharStateG = 118;
        private const int CharStateH = 119;
        private const int CharStateI = 120;
        private const int CharStateJ = 121;
        private const int CharStateK = 122;
        private const int CharStateL = 123;
        private const int CodeBase96 = 96;
        private const int CodeBase97 = 97;
        private const int CodeBase98 = 98;
        private const int CodeBase99 = 99;
        private const int CodeBase100 = 100;
        private const int AssignCopyTokenId = 101;
        private const int AssignPlusTokenId = 102;
        private const int AssignMinusTokenId = 103;
        private const int AssignTimesTokenId = 104;
        private const int AssignDivideTokenId = 105;
        private const int CloseBracketTokenId = 111;
        private const int CodeBase106 = 106;
        private const int CodeBase109 = 109;
        private const int CloseParenTokenId = 107;
        private const int ArrayOpenTokenId = 110;
        private const int FlagState160 = 160;
        private const int FlagState161 = 161;
        private const int FlagState162 = 162;
        private const int FlagState163 = 163;
        private const int FlagState164 = 164;
        private const int FlagState165 = 165;

        private static string ErrorContext;
        private static string parentScriptName;
        private static int parentLineNumber;
        /// <summary>
        /// These tables are static and public, so every compilation in the process shares them.
        /// Their contents stay until some code reassigns or clears them.
        /// </summary>
        public static Dictionary<string, FunctionMetadata> variablesByName;
        public static Dictionary<string, double> NumericConstants;
        public static Dictionary<string, int> ReferenceCounts;
        public static Dictionary<string, BuiltinFunction> BuiltinFunctions;
        public static Dictionary<string, BuiltinVariable> BuiltinVariables;
        public static Dictionary<string, BuiltinVariable> FixedVariables;
        public static Dictionary<string, BuiltinVariable> AccessorPropertyTable;
        public static Dictionary<string, BuiltinVariable> AccessorFieldTable;
        public static Dictionary<string, BuiltinVariable> ImplicitVariables;
        public static Dictionary<string, BuiltinVariable> DynamicVariables;
        public static Dictionary<string, CompiledScript> Macros;
        public static Dictionary<string, int> ResourceIds;
        public static Dictionary<string, string> ScriptNames;
        public static Dictionary<string, List<GMLToken>> ConstantTokenUses;
        public static Dictionary<int, Dictionary<int, Dictionary<int, int>>> SlotIndexTable;
        public static List<GMLToken> PragmaTokens;
        public static FunctionSlot[] FunctionSlots;
        public static int FunctionIdBase;
        private static GMAssets CurrentAssets;
        /// <summary>
        /// SkipWhitespaceAndComments adds to this list without a null check, so it must be assigned
        /// before any source is tokenised, or the language throws NullReferenceException on an
        /// unclosed block comment.
        /// </summary>
        private static List<CompileError> messages;
        public static Dictionary<string, string> LocalVariableNames;
        public static Dictionary<string, string> DeclaredNames;
        public static Dictionary<string, Dictionary<string, long?>> BitmaskOptions;
        public static Dictionary<string, GMLToken> tokenLookup;
        public static List<string> ExtensionFilesToBundle;
        public static List<GMLToken> pendingTokens;
        public static List<string> ReservedNames;
        private static bool HasErrors;
        private static bool hasErrors;
        public static int ErrorCount;
        private static int ResourceIdStart;
        private static int ResourceIdEnd;
        private static int argumentSpecialId;
        public static int HighestBitUsed;
        public static int UsedBitMask;
        public static bool InStatement;
        public static int JumpStatementCount;
        public static int endIndex;
        public static int FinallyDepth;
        public static GMLToken currentToken;
        public static int tokenIndex;
        private static Dictionary<string, Dictionary<string, string>> Macros2;
        private static Dictionary<string, int> IndexCache;
        private static Dictionary<string, List<Tuple<GMExtension, GMExtensionInclude, ExtensionFunction, bool>>> ExtensionFunctionTable;
        public static Dictionary<string, int> SpriteIndexes;
        public static Dictionary<string, string> ResolvedResourceNames;
        private static Dictionary<string, Tuple<GMExtension, GMExtensionInclude, ExtensionConstant>> ExtensionConstantTable;
        private static int extensionIndex;
        private static int extensionCount;

        public static string ParentScriptName
        {
            get { return parentScriptName; }
            set { parentScriptName = value; }
        }

        public static int ParentLineNumber
        {
            get { return parentLineNumber; }
            set { parentLineNumber = value; }
        }

        private static void SkipWhitespaceAndComments(string data, ref int pos)
        {
            bool done = false;
            while (!done)
            {
                // char.IsWhiteSpace also matches '\n' and '\r', so the line ending left behind by
                // a line comment is eaten here on the next pass.
                while (pos < data.Length && char.IsWhiteSpace(data[pos]))
                {
                    pos++;
                }

                if (pos < data.Length && data[pos] == '/')
                {
                    // A '/' as the very last character has no second character to check, so
                    // scanning stops with pos on that slash.
                    if (pos + 1 < data.Length)
                    {
                        switch (data[pos + 1])
                        {
                            case '/':
                                {
                                    pos += 2;
                                    StringBuilder builder = new StringBuilder();
                                    // A third slash only counts as a doc comment when
                                    // Program.ZeusProject is set. The slash is consumed here and
                                    // "///" is added to the builder, so the builder holds the
                                    // whole comment text for the prefix test.
                                    bool isDocComment = Program.ZeusProject && pos < data.Length && data[pos] == '/';
                                    if (isDocComment)
                                    {
                                        builder.Append("///");
                                        pos++;
                                    }

                                    // Stops before the line ending without consuming it.
                                    // Characters are only collected for doc comments; ordinary
                                    // line comments are just skipped.
                                    while (pos < data.Length && data[pos] != '\n' && data[pos] != '\r')
                                    {
                                        if (isDocComment)
                                        {
                                            builder.Append(data[pos]);
                                        }

                                        pos++;
                                    }

                                    if (isDocComment)
                                    {
                                        string text = builder.ToString();
                                        // The prefix must match exactly, spaces included. For
                                        // example, "/// @DnDHash : AB12 " stores "AB12" after the
                                        // prefix is removed and the rest is trimmed.
                                        if (text.StartsWith("/// @DnDHash : "))
                                        {
                                            text = text.Remove(0, "/// @DnDHash : ".Length);
                                            ErrorContext = text.Trim();
                                        }
                                    }

                                    break;
                                }
                            case '*':
                                {
                                    pos += 2;
                                    while (pos < data.Length - 1 && (data[pos] != '*' || data[pos + 1] != '/'))
                                    {
                                        pos++;
                                    }

                                    if (pos < data.Length - 1)
                                    {
                                        pos += 2;
                                    }
                                    else
                                    {
                                        pos = data.Length;
                                        messages.Add(new CompileError(ErrorCategory.Error, "unclosed comment (/*) at tend of script", null, new object[] { pos }));
                                    }

                                    break;
                                }
                            // A '/' followed by any other character is division or another
                            // operator, so pos stays on the slash.
                            default:
                                done = true;
                                break;
                        }
                    }
                    else
                    {
                        done = true;
                    }
                }
                else
                {
                    done = true;
                }
            }
        }

        /// <summary>
        /// Accepts only ASCII letters and digits. Underscore is not included, so ReadNameOrKeyword
        /// allows '_' separately, and non-ASCII letters end a name.
        /// </summary>
        private static bool IsIdentifierChar(char ch)
        {
            if (!((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z')))
            {
                if (ch >= '0')
                {
                    return ch <= '9';
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// The first character is taken without any check, so the caller decides what may start a
        /// name. After that, letters, digits and underscores are consumed, and the result is
        /// matched case-sensitively against the keyword list. "if" becomes eIf, but "If" is an
        /// eName.
        /// </summary>
        private static GMLToken ReadNameOrKeyword(string source, ref int pos)
        {
            StringBuilder builder = new StringBuilder();
            int start = pos;
            builder.Append(source[pos]);
            pos++;
            while (pos < source.Length && (IsIdentifierChar(source[pos]) || source[pos] == '_'))
            {
                builder.Append(source[pos]);
                pos++;
            }

            string text = builder.ToString();
            // Word forms such as and, or, not, xor, mod, div, begin, end and then get their own
            // token kinds here, so the parser sees the same token kind as for their symbol forms
            // only if it maps them itself.
            switch (text)
            {
                case "new":
                    return new GMLToken(eToken.eNew, start, text);
                case "with":
                    return new GMLToken(eToken.eWith, start, text);
                case "while":
                    return new GMLToken(eToken.eWhile, start, text);
                case "and":
                    return new GMLToken(eToken.eAnd, start, text);
                case "if":
                    return new GMLToken(eToken.eIf, start, text);
                case "not":
                    return new GMLToken(eToken.eNot, start, text);
                case "or":
                    return new GMLToken(eToken.eOr, start, text);
                case "end":
                    return new GMLToken(eToken.eEnd, start, text);
                case "catch":
                    return new GMLToken(eToken.eCatch, start, text);
                case "delete":
                    return new GMLToken(eToken.eDelete, start, text);
                case "do":
                    return new GMLToken(eToken.eDo, start, text);
                case "begin":
                    return new GMLToken(eToken.eBegin, start, text);
                case "throw":
                    return new GMLToken(eToken.eThrow, start, text);
                case "enum":
                    return new GMLToken(eToken.eEnum, start, text);
                case "var":
                    return new GMLToken(eToken.eVar, start, text);
                case "return":
                    return new GMLToken(eToken.eReturn, start, text);
                case "default":
                    return new GMLToken(eToken.eDefault, start, text);
                case "switch":
                    return new GMLToken(eToken.eSwitch, start, text);
                case "finally":
                    return new GMLToken(eToken.eFinally, start, text);
                case "case":
                    return new GMLToken(eToken.eCase, start, text);
                case "function":
                    return new GMLToken(eToken.eFunctionDecl, start, text);
                case "try":
                    return new GMLToken(eToken.eTry, start, text);
                case "for":
                    return new GMLToken(eToken.eFor, start, text);
                case "continue":
                    return new GMLToken(eToken.eContinue, start, text);
                case "break":
                    return new GMLToken(eToken.eBreak, start, text);
                case "until":
                    return new GMLToken(eToken.eUntil, start, text);
                case "else":
                    return new GMLToken(eToken.eElse, start, text);
                case "xor":
                    return new GMLToken(eToken.eXor, start, text);
                case "exit":
                    return new GMLToken(eToken.eExit, start, text);
                case "repeat":
                    return new GMLToken(eToken.eRepeat, start, text);
                case "static":
                    return new GMLToken(eToken.eStatic, start, text);
                case "mod":
                    return new GMLToken(eToken.eMod, start, text);
                case "then":
                    return new GMLToken(eToken.eThen, start, text);
                case "div":
                    return new GMLToken(eToken.eDiv, start, text);
                case "globalvar":
                    return new GMLToken(eToken.eGlobalVar, start, text);
                default:
                    break;
            }

            // Any word not in the list, including words other languages treat as keywords, falls
            // through as a plain name token.
            return new GMLToken(eToken.eName, start, text);
        }

        /// <summary>
        /// Consumes digits and dots with no checking of the shape. "1.2.3" becomes a single token,
        /// and an exponent such as "1e5" stops at the 'e'. Any check on whether the text is a valid
        /// number happens wherever the token text is converted.
        /// </summary>
        private static GMLToken ReadNumber(string source, ref int pos)
        {
            StringBuilder builder = new StringBuilder();
            int start = pos;
            builder.Append(source[pos]);
            pos++;
            while (pos < source.Length && (char.IsDigit(source[pos]) || source[pos] == '.'))
            {
                builder.Append(source[pos]);
                pos++;
            }

            return new GMLToken(eToken.eNumber, start, builder.ToString());
        }

        /// <summary>
        /// The first character is kept as it is, and an 'x' right after it is consumed; only a
        /// lower-case 'x' is accepted there. After that, hex digits of either case are consumed.
        /// For example, "0x1Fg" gives the text "0x1F" with pos on 'g', and the prefix stays in the
        /// token text.
        /// </summary>
        private static GMLToken ReadHexNumber(string source, ref int pos)
        {
            StringBuilder builder = new StringBuilder();
            int start = pos;
            builder.Append(source[pos]);
            pos++;
            if (source[pos] == 'x')
            {
                builder.Append(source[pos]);
                pos++;
            }

            while (pos < source.Length && (char.IsDigit(source[pos]) || (char.ToLower(source[pos]) >= 'a' && char.ToLower(source[pos]) <= 'f')))
            {
                builder.Append(source[pos]);
                pos++;
            }

            return new GMLToken(eToken.eNumber, start, builder.ToString());
        }

        /// <summary>
        /// The delimiter is whatever character sits at pos, so the same code handles either quote
        /// style. No escapes are processed, and newlines are kept as they are. The returned text
        /// excludes both quotes.
        /// </summary>
        private static GMLToken ReadQuotedString(string source, ref int pos)
        {
            StringBuilder builder = new StringBuilder();
            int start = pos;
            char c = source[pos];
            pos++;
            while (pos < source.Length && c != source[pos])
            {
                if (pos < source.Length)
                {
                    builder.Append(source[pos]);
                    pos++;
                }
            }

            // The closing delimiter is skipped only if it exists. An unterminated string silently
            // takes the rest of the source, with no error reported.
            if (pos < source.Length)
            {
                pos++;
            }

            return new GMLToken(eToken.eString, start, builder.ToString());
        }

        /// <summary>
        /// 48 to 57 are the ASCII codes of '0' to '9'.
        /// </summary>
        public static bool IsDecimalDigit(int ch)
        {
            if (ch >= 48)
            {
                return ch <= 57;
            }

            return false;
        }

        /// <summary>
        /// Accepts '0' to '9', 'a' to 'f' and 'A' to 'F' by ASCII code.
        /// </summary>
        public static bool IsHexDigit(int ch)
        {
            if ((ch >= 48 && ch <= 57) || (ch >= 97 && ch <= 102))
            {
                return true;
            }

            if (ch >= 65)
            {
                return ch <= 70;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 to 7 for '0' to '7' and -1 for anything else. The escape decoder uses the -1
        /// to stop reading digits.
        /// </summary>
        public static int OctalDigitValue(int ch)
        {
            int result = -1;
            if (ch >= 48 && ch <= 55)
            {
                result = ch - 48;
            }

            return result;
        }

        public static int HexDigitValue(int ch)
        {
            int result = -1;
            if (ch >= 48 && ch <= 57)
            {
                result = ch - 48;
            }
            else if (ch >= 97 && ch <= 102)
            {
                result = 10 + ch - 97;
            }
            else if (ch >= 65 && ch <= 70)
            {
                result = 10 + ch - 65;
            }

            return result;
        }

        public static bool IsOctalDigit(int ch)
        {
            if (ch >= 48)
            {
                return ch <= 55;
            }

            return false;
        }

        /// <summary>
        /// The opening quote at pos is skipped without being checked. Each loop pass ends with
        /// pos++ at the bottom, so every escape handler must leave pos on the last character it
        /// consumed. That is why the multi-character escapes step back with pos--.
        /// </summary>
        private static GMLToken ReadStringLiteral(string source, ref int pos)
        {
            StringBuilder builder = new StringBuilder();
            int start = pos;
            pos++;
            // c is re-read from pos at the start of every pass. Past the end it becomes '\0', but
            // the pos < source.Length condition ends the loop first.
            for (char c = ((pos < source.Length) ? source[pos] : '\0'); pos < source.Length; c = ((pos < source.Length) ? source[pos] : '\0'))
            {
                if (c == '"')
                {
                    break;
                }

                // A raw newline is reported, but scanning carries on. The newline is not added to
                // the text, because this branch does not append.
                if (c == '\n')
                {
                    GMLToken errorToken = new GMLToken(eToken.eString, start, builder.ToString());
                    ReportError("Error parsing string - found newline within string", errorToken);
                }
                else if (c == '\\')
                {
                    // Moves to the character after the backslash. If the backslash is the last
                    // character, c becomes '\0', which goes to the default branch and is appended.
                    pos++;
                    c = ((pos < source.Length) ? source[pos] : '\0');
                    switch (c)
                    {
                        // A backslash right before '\n' joins the lines: nothing is added, and the
                        // newline is consumed by the pos++ at the bottom.
                        case '\n':
                            break;
                        case 'a':
                            builder.Append('\a');
                            break;
                        case 'n':
                            builder.Append('\n');
                            break;
                        case 'r':
                            builder.Append('\r');
                            break;
                        case 't':
                            builder.Append('\t');
                            break;
                        case 'u':
                            {
                                pos++;
                                long codePoint = 0L;
                                int digitsStart = pos;
                                int digitCount = 0;
                                while (pos < source.Length && digitCount < 6)
                                {
                                    c = source[pos];
                                    int digit = HexDigitValue(c);
                                    if (digit < 0)
                                    {
                                        break;
                                    }

                                    codePoint = (codePoint << 4) + digit;
                                    pos++;
                                    digitCount++;
                                }

                                if (digitsStart != pos)
                                {
                                    // Values above 0x10FFFF or in the surrogate range cannot be
                                    // converted and are reported in every mode.
                                    if (codePoint > 0x10FFFFL || (codePoint >= 0xD800L && codePoint <= 0xDFFFL))
                                    {
                                        GMLToken errorToken = new GMLToken(eToken.eString, start, builder.ToString());
                                        ReportError("Error parsing \\u value. Unicode value too large. 0x10FFFF max.", errorToken);
                                        // The early return keeps only the text decoded so far. pos
                                        // is left just after the digits instead of past the
                                        // closing quote, so the caller continues from inside the
                                        // string.
                                        return errorToken;
                                    }

                                    builder.Append(char.ConvertFromUtf32((int)codePoint));
                                }

                                // Steps back onto the last digit, or onto 'u' if there were none,
                                // so the shared pos++ lands on the next unread character.
                                pos--;
                                break;
                            }
                        case 'v':
                            builder.Append('\v');
                            break;
                        case 'x':
                            {
                                // Exactly two hex digits are needed. i counts down from 2 and
                                // reaches 0 only when both were read. Tracing "\x4g": one digit is
                                // read, i is 1, and outside export and publish mode that is an
                                // error.
                                pos++;
                                long hexValue = 0L;
                                int i = 2;
                                for (; i != 0; i--)
                                {
                                    if (pos >= source.Length)
                                    {
                                        break;
                                    }

                                    c = source[pos];
                                    int digit = HexDigitValue(c);
                                    if (digit < 0)
                                    {
                                        break;
                                    }

                                    hexValue = (hexValue << 4) + digit;
                                    pos++;
                                }

                                // In export or publish mode, a short \x adds nothing: "\x4g"
                                // yields just "g", because the single digit is consumed and
                                // dropped.
                                pos--;
                                if (i == 0)
                                {
                                    // Two hex digits give at most 0xFF, so the value fits in one
                                    // char.
                                    char value = (char)hexValue;
                                    builder.Append(value);
                                }
                                else if (!Program.IsExportMode() && !Program.IsPublishMode)
                                {
                                    GMLToken errorToken = new GMLToken(eToken.eString, start, builder.ToString());
                                    ReportError("Error parsing \\x HEX value. 2 digits required.", errorToken);
                                    return errorToken;
                                }

                                break;
                            }
                        case 'f':
                            builder.Append('\f');
                            break;
                        case 'b':
                            builder.Append('\b');
                            break;
                        default:
                            // Octal escapes start at c itself, because pos was not advanced past
                            // the first digit, and take up to three digits. For example, "\101"
                            // gives 1*64 + 0*8 + 1 = 65.
                            if (IsOctalDigit(c))
                            {
                                long octalValue = 0L;
                                for (int remaining = 3; remaining > 0; remaining--)
                                {
                                    if (pos >= source.Length)
                                    {
                                        break;
                                    }

                                    c = source[pos];
                                    int digit = OctalDigitValue(c);
                                    if (digit < 0)
                                    {
                                        break;
                                    }

                                    octalValue = octalValue * 8 + digit;
                                    pos++;
                                }

                                // Three octal digits can reach "\777" = 511. Outside export and
                                // publish mode that is reported and the partial text is returned.
                                // In those modes, (char)511 is added as it is.
                                if (octalValue > 255 && !Program.IsExportMode() && !Program.IsPublishMode)
                                {
                                    GMLToken errorToken = new GMLToken(eToken.eString, start, builder.ToString());
                                    ReportError("Error parsing \\??? OCTAL value. Value must be less than 255.", errorToken);
                                    return errorToken;
                                }

                                // Moves back onto the last octal digit read, for the shared pos++
                                // at the end of the loop pass.
                                pos--;
                                char value = (char)octalValue;
                                builder.Append(value);
                            }
                            else
                            {
                                // Any other escaped character is added as itself. This is how \"
                                // puts a quote inside the string without ending it, and how \\
                                // gives one backslash.
                                builder.Append(c);
                            }

                            break;
                    }
                }
                else
                {
                    builder.Append(c);
                }

                pos++;
            }

            // Skips the closing quote. When no closing quote was found, the loop has already
            // stopped at source.Length, and this step moves pos one past the end.
            pos++;
            return new GMLToken(eToken.eString, start, builder.ToString());
        }
    }
}
