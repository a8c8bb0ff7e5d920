// Stand-in for the studio host's text-editor manager (the host program is not in the tree): the
// documents the host has open on files. The headless host opens no document on a file.
using FendaRen;

namespace SolbeTec.TextEditor
{
    public static partial class TextEditorManager
    {
        /// <summary>The document open on the file (none in the headless host).</summary>
        public static Document FindDocument(string _path)
        {
            return null;
        }
    }
}
