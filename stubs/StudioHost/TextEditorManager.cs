// Stand-in for the studio host's text-editor manager (the host program is not in the tree): it
// keeps the FendaRen documents the host has open, by full path.
using System.Collections.Generic;
using System.IO;
using FendaRen;

namespace SolbeTec.TextEditor
{
    public static partial class TextEditorManager
    {
        private static readonly Dictionary<string, Document> ms_documents = new Dictionary<string, Document>();

        private static string Key(string _path)
        {
            return Path.GetFullPath(_path).Replace('\\', '/');
        }

        /// <summary>The host opened a document on this file.</summary>
        public static void OpenDocument(string _path, Document _document)
        {
            lock (ms_documents)
                ms_documents[Key(_path)] = _document;
        }

        public static void CloseDocument(string _path)
        {
            lock (ms_documents)
                ms_documents.Remove(Key(_path));
        }

        public static Document FindDocument(string _path)
        {
            Document document;
            lock (ms_documents)
                return ms_documents.TryGetValue(Key(_path), out document) ? document : null;
        }
    }
}
