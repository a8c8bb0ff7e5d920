/*
 * Wraps a StringBuilder and keeps CurrentLine as a running count of line breaks written, so
 * callers can tell which line the next text lands on.
 */
using System;
using System.Text;

namespace SolbeTec.Core.Utils
{
    public class LineStringBuilder
    {
        readonly StringBuilder m_builder;

        public int CurrentLine { get; set; }
        public int Length
        {
            get { return m_builder.Length; }
        }

        public LineStringBuilder(int _capacity=0)
        {
            CurrentLine = 0;
            m_builder = new StringBuilder(_capacity);
        }

        public void Append(string _append)
        {
            if (_append == null)
            {
                return;
            }

            // Append counts each '\n' in its text.
            m_builder.Append(_append);

            // Count the new lines
            CurrentLine += _append.Split(new char[] {'\n'}).Length-1;
        }

        public void AppendFormat(string _append,params object[] _args)
        {
            if (_append == null)
            {
                return;
            }

            // The format is applied here, and the result goes through Append so its line breaks
            // are counted.
            Append(String.Format(_append, _args));
        }

        public void AppendLine(string _append = null)
        {
            if (_append!=null)
                Append(_append);
            // The one break written here is counted by the increment, not by Append.
            m_builder.AppendLine();
            CurrentLine++;
        }

        public override string ToString()
        {
            return m_builder.ToString();
        }

    }
}
