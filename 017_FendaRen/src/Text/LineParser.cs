/*
 * Splits text into spans, one per line, with each span leaving out its line break. \n, \r, \r\n
 * and \n\r each count as a single break. A trailing break adds a final empty default span, and an
 * empty string yields no spans at all.
 */
using System.Collections.Generic;

namespace FendaRen.Text
{
    public class LineParser
    {
        public static IList<Span> GetLineSpans(string _text)
        {
            IList<Span> lines = new List<Span>();

            int max = _text.Length;
            int charIdx = 0;
            int lineStart = 0;
            int lineEnd = -1;
            while (charIdx < max)
            {
                char c = _text[charIdx];

                // Check for line end
                if (c == '\n' || c == '\r')
                {
                    // lineEnd marks the break character, and the next character is consumed too
                    // when it is the other kind of break character.
                    lineEnd = charIdx++;
                    if (charIdx < max)
                    {
                        if (c == '\n')
                        {
                            if (_text[charIdx] == '\r')
                                ++charIdx;
                        }
                        else
                        {
                            if (_text[charIdx] == '\n')
                                ++charIdx;
                        }
                    }

                    Span span = new Span(lineStart, lineEnd - lineStart);
                    lines.Add(span);

                    // Move start onto the next line start
                    lineStart = charIdx;
                    if (charIdx == max)
                    {
                        // The end of file
                        span = new Span();
                        lines.Add(span);
                    }
                }
                else
                {
                    ++charIdx;
                }
            }

            // Account for last span (no EOL, so no span has been created)
            if (lineStart < charIdx && (charIdx - lineStart) > 0)
            {
                Span span = new Span(lineStart, charIdx - lineStart);
                lines.Add(span);
            }
            return lines;
        }
    }
}
