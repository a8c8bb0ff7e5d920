/*
 * Holds the editor's own copy buffer, a list of text lines plus a column-selection flag, and
 * mirrors it to the system clipboard through the client. Each copy joins the lines with newlines,
 * sends the result out and remembers that string. GetClipBuffer first reads the system clipboard
 * and rebuilds the buffer only when that text is non-empty and differs from the remembered copy,
 * so pasting the editor's own copy keeps the original lines and column flag. With no client set,
 * nothing is sent or read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SolbeTec.Core.Utils;
using FendaRen.Text;
using FendaRen.Commands;

namespace FendaRen
{
    class Clipboard
    {
        private IEditorClient m_client;
        /// <summary>
        /// Compared in CopyFromSystemClipboard to tell the editor's own copy apart from text placed
        /// there by another program.
        /// </summary>
        private string m_copiedText;    // the text copied to the system clipboard

        private ClipBuffer m_clipBuffer = new ClipBuffer();

        public class ClipBuffer
        {
            public bool ColumnSelection;

            public List<string> TextLines = new List<string>();
        }

        public ClipBuffer GetClipBuffer()
        {
            CopyFromSystemClipboard();
            return m_clipBuffer;
        }

        public void SetClient(IEditorClient _client)
        {
            m_client = _client;
        }

        private void CopyToSystemCliboard(ClipBuffer _cb)
        {
            Log.WriteLine(eLog.Editor, "Clipboard.CopyToSystemClipboard");

            if (m_client != null)
            {
                StringBuilder sb = new StringBuilder();
                for (int line = 0; line < _cb.TextLines.Count; ++line)
                {
                    string textLine = _cb.TextLines[line];
                    // A newline goes only between lines, so ["abc", ""] becomes "abc" plus one
                    // trailing newline, and a single line gets none.
                    if (line != 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append(textLine);
                }

                string textToCopy = sb.ToString();
                m_client.SetSystemClipboardText(textToCopy);
                m_copiedText = textToCopy;
            }
        }

        public void CopyLine(string _textLine)
        {
            ClipBuffer cb = m_clipBuffer;

            cb.TextLines.Clear();
            cb.TextLines.Add(_textLine);
            cb.TextLines.Add(string.Empty);     // as we're copying a line, include the carriage return implicitly
            cb.ColumnSelection = false;

            CopyToSystemCliboard(cb);
        }

        public void Copy(List<string> _textLines, bool _bColumnSelection)
        {
            ClipBuffer cb = m_clipBuffer;

            cb.TextLines = _textLines;
            cb.ColumnSelection = _bColumnSelection;

            CopyToSystemCliboard(cb);
        }

        private void SetText(string _text)
        {
            IList<Text.Span> lines = LineParser.GetLineSpans(_text);

            ClipBuffer cb = m_clipBuffer;

            cb.TextLines.Clear();
            foreach (Text.Span span in lines)
            {
                string line = _text.Substring(span.Start, span.Length);
                cb.TextLines.Add(line);
            }
            // Text from outside carries no column information, so it is treated as a normal
            // selection.
            cb.ColumnSelection = false;
        }

        private void CopyFromSystemClipboard()
        {
            Log.WriteLine(eLog.Editor, "Clipboard.CopyFromSystemClipboard");

            if (m_client != null)
            {
                string systemClipText = m_client.GetSystemClipboardText();
                if (!string.IsNullOrEmpty(systemClipText) && !systemClipText.Equals(m_copiedText))
                {
                    SetText(systemClipText);
                }
            }
        }
    }
}
