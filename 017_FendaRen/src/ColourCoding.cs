/*
 * Splits one line of source text into coloured spans for syntax highlighting and carries
 * multi-line state from one line to the next. GetSpansForText scans left to right and classifies
 * each token as a comment, string, hex or decimal number, identifier, brace or other character. It
 * merges neighbouring tokens of the same colour into one ColourSpan. Identifiers are coloured by
 * SymbolFinder from the word and the dotted or scoped token before it. A line starts in the colour
 * the previous line reported through _endCol, and reports a colour of its own when it ends inside
 * an unclosed block comment or verbatim string.
 */
using System.Collections.Generic;
using FendaRen.Config;

namespace FendaRen
{
    /// <summary>
    /// ASCII-only tests: unlike char.IsDigit, IsDigit accepts only '0' to '9', and IsHex adds only
    /// 'a' to 'f' and 'A' to 'F'.
    /// </summary>
    public static class CharExtensions
    {
        public static bool IsHex(this char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        public static bool IsDigit(this char c)
        {
            return c >= '0' && c <= '9';
        }
    }

    public class ColourCoding
    {

        // Returns true if matchStr occurs in the text at pos
        public static bool MatchStringAt(string _text, int _pos, string _matchStr)
        {
            for (int i = 0; i < _matchStr.Length; ++i)
            {
                int index = _pos + i;
                if (index >= _text.Length || _text[index] != _matchStr[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static int StringEndIndexOf(string _text, string _matchStr)
        {
            int pos = _text.IndexOf(_matchStr);
            if (pos >= 0)
            {
                pos += _matchStr.Length;
            }
            return pos;
        }

        public static bool isHexadecimal(int ch)
        {
            return (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
        }
        

        /// <summary>
        /// _startCol is the colour the previous line ended in, and _endCol receives the colour to
        /// carry into the next line, or Invalid when this line closes everything. The spans cover
        /// the line from index 0 with no gaps. Example with no carried state, where x yields
        /// eInvalid: x = "hi"; gives PlainText (0,4), DoubleQuotedString (4,4) and PlainText (8,1).
        /// </summary>
        public static IList<ColourSpan> GetSpansForText(string _text, eColourType _startCol, Document _doc, out eColourType _endCol, int _lineNum)
        {
            List<ColourSpan> spans = new List<ColourSpan>();

            int start = 0;
            int blockEnd = -1;
            CodeDefinition codeDef = _doc.CodeDef;
            
            eColourType thisSpan = eColourType.None;
            int spanStart = 0;

            bool foundBlockEnd = false;

            string lineCommentStr = codeDef.LineCommentString;
            string sectionCommentStartStr = codeDef.GlobalCommentStartString;
            string sectionCommentEndStr = codeDef.GlobalCommentEndString;
            // Colours from GlobalComment upward in eColourType are the carried states; only quoted
            // strings and block comments search for a closing delimiter, and any other such colour
            // leaves blockEnd at -1.
            if (_startCol >= eColourType.GlobalComment)
            {
                thisSpan = _startCol;
                // The whole line is assumed to stay in the carried colour unless a closing
                // delimiter is found below.
                foundBlockEnd = true;

                switch (_startCol)
                {
                    case eColourType.DoubleQuotedString:
                        blockEnd = StringEndIndexOf(_text, "\"");
                        break;
                    case eColourType.SingleQuotedString:
                        blockEnd = StringEndIndexOf(_text, "'");
                        break;
                    case eColourType.GlobalComment:
                        blockEnd = StringEndIndexOf(_text, sectionCommentEndStr);
                        break;
                }
            }

            if (thisSpan != eColourType.None)
            {
                // If we're continuing a comment section, search for the comment end.
                if (blockEnd >= 0)
                {
                    // Scanning resumes just past the delimiter, and the carried colour becomes the
                    // first span, which ends where the next differently coloured token starts.
                    start = blockEnd;
                    foundBlockEnd = false;
                }
                else
                {
                    // With no delimiter the whole line is one span of the carried colour, and
                    // foundBlockEnd stays true so _endCol passes that colour on.
                    start = _text.Length;
                }
            }

            eColourType currColor = eColourType.PlainText;
            int startPos, length = _text.Length;
            // Set once a region keyword is coloured; after that, the rest of the line becomes a
            // single Comment token.
            bool insideRegion = false;

            while (start < _text.Length)
            {
                startPos = start;
                char c = _text[start];
                // nextc is '\0' at the last character, so two-character tests such as "0x" need no
                // bounds check.
                char nextc = (start < _text.Length - 1) ? _text[start + 1] : '\0';
                
                // If we're inside a region definition line, everything is grey until the end of the line.
                if (insideRegion)
                {
                    currColor = eColourType.Comment;
                    start = _text.Length;
                }
                else
                // If we're in a single-line comment, skip over everything until after the line end.
                if (MatchStringAt(_text, start, lineCommentStr))
                {
                    currColor = eColourType.Comment;
                    start = _text.Length;
                }
                else
                // Same for the start of a multi-line comment section.
                if (MatchStringAt(_text, start, sectionCommentStartStr))
                {
                    currColor = eColourType.GlobalComment;
                    int commentEnd = start + sectionCommentStartStr.Length;
                    // The end delimiter is only searched for after the start delimiter; if the
                    // line ends first, foundBlockEnd marks the comment as continuing onto the next
                    // line.
                    int commentSectionEnd = (commentEnd < length) ? _text.IndexOf(sectionCommentEndStr, commentEnd) : -1;
                    if (commentSectionEnd >= 0)
                    {
                        start = commentSectionEnd + sectionCommentEndStr.Length;
                    }
                    else
                    {
                        start = _text.Length;
                        foundBlockEnd = true;
                    }
                }
                // Check for verbatim strings
                else if (c == '@' && (nextc == '"' || nextc == '\''))
                {
                    // The string ends at the next matching quote after the opening one, with no
                    // escape handling; if it is not closed, it carries over to the next line the
                    // way a block comment does.
                    currColor = (nextc == '"') ? eColourType.AtString : eColourType.AtSingleQuotedString;

                    int stringEnd = (start + 2 < length) ? _text.IndexOf(nextc, start + 2) : -1;
                    if (stringEnd >= 0)
                    {
                        start = stringEnd + 1;
                    }
                    else
                    {
                        start = _text.Length;
                        foundBlockEnd = true;
                    }
                }
                else
                if (c == '"')
                {
                    // In a regular quoted string, escapes are skipped so that an escaped quote
                    // does not end it. When the string is not closed it stops at the line end and,
                    // unlike block comments, does not set foundBlockEnd.
                    currColor = eColourType.DoubleQuotedString;
                    int i = start + 1;
                    bool endOfString = false;

                    while (!endOfString && i < length)
                    {
                        char cch = _text[i];

                        switch (cch)
                        {
                            case '"':
                                endOfString = true;
                                break;
                            // Every escaped character is consumed by the ++i below, whether or not
                            // it is in the listed set.
                            case '\\':
                                i++;

                                if (i < length)
                                {
                                    cch = _text[i];

                                    switch (cch)
                                    {
                                        case 'a':
                                        case 'b':
                                        case 'f':
                                        case 'n':
                                        case 'o':
                                        case 'p':
                                        case 'q':
                                        case 'r':
                                        case 's':
                                        case 't':
                                        case 'v':
                                        case 'w':
                                            break;

                                        case 'u':
                                            i++;
                                            if (i < length)
                                            {
                                                for (int ii = 0; ii < 4 && i < length; ++ii, i += 1)
                                                {
                                                    if (!isHexadecimal(_text[i]))
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            continue;
                                        case 'x':
                                            i++;
                                            if (i < length)
                                            {
                                                for (int ii = 0; ii < 2 && i < length; ++ii, i += 1)
                                                {
                                                    if (!isHexadecimal(_text[i]))
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            continue;
                                    }

                                    ++i;
                                }
                                break;
                            default:
                                ++i;
                                break;
                        }
                    }

                    // i is on the closing quote here, so scanning resumes just after it.
                    if (i < length)
                    {
                        start = i + 1;
                    }
                    else
                    {
                        start = _text.Length;
                    }
                }
                else if ((c == '$') || (c == '0' && nextc == 'x'))
                {
                    if (c != '$')
                    {
                        start++;
                    }
                    start++;

                    while (start < _text.Length && _text[start].IsHex())
                    {
                        start++;
                    }
                    currColor = eColourType.Number;
                }
                // Numeric constants. Written this way so it can be done in one pass.
                else if (c.IsDigit() || (c == '.' && nextc.IsDigit()))
                {
                    start++;

                    while (start < _text.Length && (_text[start].IsDigit() || _text[start] == '.'))
                    {
                        start++;
                    }

                    currColor = eColourType.Number;
                }
                else if (char.IsLetter(c) || c == '#' || c == '_')
                {
                    // An identifier may start with a letter, '#' or '_', but only letters, digits
                    // or '_' can continue it.
                    start++;

                    while (start < _text.Length && (char.IsLetter(_text[start]) || _text[start] == '_' || char.IsNumber(_text[start])))
                    {
                        start++;
                    }

                    // Keywords and functions
                    string word = _text.Substring(startPos, start - startPos);

                    // Walks back from the character before the word over letters, digits, '_', '.'
                    // and ':' to find a qualifier; in a.b the word b at index 2 gets the
                    // precedingToken "a.".
                    int precedeStart = ((startPos - 1) > 0) ? startPos - 1 : 0;

                    // Find the start of the contiguous token
                    while (precedeStart > 0)
                    {
                        char prec = _text[precedeStart];
                        bool isSeparator = char.IsWhiteSpace(prec) || !(char.IsLetterOrDigit(prec) || prec == '_' || prec == '.' || prec == ':');
                        if (isSeparator)
                        {
                            precedeStart++;
                            break;
                        }
                        precedeStart--;
                    }

                    // The loop stops at index 0 without testing it, so the first character is
                    // checked here.
                    if (precedeStart == 0 && _text.Length > 1)
                    {
                        char prec = _text[precedeStart];
                        bool isSeparator = char.IsWhiteSpace(prec) || !(char.IsLetterOrDigit(prec) || prec == '_' || prec == '.' || prec == ':');
                        if (isSeparator)
                        {
                            precedeStart++;
                        }
                    }

                    int precedeLength = startPos - precedeStart;

                    // Clamped because a line starting with '#' moves precedeStart to 1, past a
                    // startPos of 0.
                    if (precedeLength < 0)
                        precedeLength = 0;

                    // When precedeStart lands on a character outside the token set, there is no
                    // qualifier.
                    if (!char.IsLetterOrDigit(_text[precedeStart]) && _text[precedeStart] != '_' && _text[precedeStart] != '.' && _text[precedeStart] != ':')
                    {
                        precedeLength = 0;
                    }

                    string precedingToken = precedeLength > 0 ? _text.Substring(precedeStart, precedeLength).Trim() : string.Empty;

                    // eInvalid from SymbolFinder leaves the word as PlainText, and a region
                    // keyword also turns the rest of the line into a comment.
                    eSymbolType st = SymbolFinder.GetSymbolType(word, precedingToken, _doc, startPos, _lineNum);
                    currColor = eColourType.PlainText;
                    if (st != eSymbolType.eInvalid)
                    {
                        currColor = st.GetColourType();

                        if (st == eSymbolType.eRegionKeyword)
                        {
                            insideRegion = true;
                        }
                    }
                }
                else if (c == '{' || c == '}')
                {
                    currColor = eColourType.Braces;
                    start++;
                }
                else
                {
                    currColor = eColourType.PlainText;
                    start++;
                }

                // A colour change closes the current span at this token's start; on a line with no
                // carried state, the first token only sets the span colour.
                if (currColor != thisSpan)
                {
                    if (thisSpan == eColourType.None)
                    {
                        thisSpan = currColor;
                    }
                    else
                    {
                        // Start a new span
                        spans.Add(new ColourSpan(spanStart, startPos - spanStart, thisSpan));
                        spanStart = startPos;
                        thisSpan = currColor;
                    }
                }
            }

            // Closes the last span at the line end; an empty line produces no spans.
            if (length - spanStart > 0)
            {
                spans.Add(new ColourSpan(spanStart, length - spanStart, thisSpan));
            }

            // foundBlockEnd is true only when a block comment or verbatim string is left open, or
            // when a carried colour finds no closing delimiter; that token is then the last one,
            // so thisSpan holds its colour.
            _endCol = foundBlockEnd ? thisSpan : eColourType.Invalid;

            return spans;
        }
    }
}
