// Stand-in for the studio's file dialogs (the host program is not in the tree, and the GTK dialogs
// need a desktop): headless, a dialog takes the user's answer from FileDialogs.Answer (a path, or
// null for Cancel) and hands it to the caller's callback as the real dialog does.
using System;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;

namespace SolbeTec.FileAPI
{
    public static class FileDialogs
    {
        private static readonly Queue<string> ms_answers = new Queue<string>();

        /// <summary>Titles/filters of the dialogs shown, in order.</summary>
        public static readonly List<string> Shown = new List<string>();

        /// <summary>The user will pick this path (null: cancel) in the next dialog shown.</summary>
        public static void Answer(string _path)
        {
            lock (ms_answers)
                ms_answers.Enqueue(_path);
        }

        /// <summary>Puts the headless dialogs in place of the desktop ones.</summary>
        public static void Install()
        {
            FileSystem.Initialise(new HeadlessFileSystem());
        }

        internal static void Show(string _what, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            string answer = null;
            bool answered;
            lock (ms_answers)
            {
                answered = ms_answers.Count > 0;
                if (answered)
                    answer = ms_answers.Dequeue();
            }
            lock (Shown)
                Shown.Add(_what);
            if (answer != null)
                _oncomplete?.Invoke(answer, null);
            else
                _onerror?.Invoke(FileError.Cancelled, answered ? "cancelled" : "no answer", null);
        }

        private class HeadlessFileSystem : FileSystem_Local
        {
            public HeadlessFileSystem()
                : base(new AsyncQueue(MAX_CONCURRENT_REQUESTS), new NativeFileAPI_Linux())
            {
            }

            public override IOpenFileDialog OpenFileDialog()
            {
                return new OpenDialog();
            }

            public override ISaveFileDialog SaveFileDialog()
            {
                return new SaveDialog();
            }
        }

        private class OpenDialog : IOpenFileDialog
        {
            public string InitialDirectory { get; set; }
            public bool MultiSelect { get; set; }
            public bool SelectFolder { get; set; }
            public string Title { get; set; }
            public bool AppsAsFolder { get; set; }
            public bool ShowNewFolder { get; set; }
            public List<Tuple<string, string>> Filters { get; set; } = new List<Tuple<string, string>>();

            public void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
            {
                Show("open " + string.Join(";", Filters.ConvertAll(f => f.Item2)), _oncomplete, _onerror);
            }
        }

        private class SaveDialog : ISaveFileDialog
        {
            public string InitialDirectory { get; set; }
            public string FileName { get; set; }
            public List<Tuple<string, string>> Filters { get; set; } = new List<Tuple<string, string>>();
            public string MessageString { get; set; }

            public void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
            {
                Show("save " + string.Join(";", Filters.ConvertAll(f => f.Item2)), _oncomplete, _onerror);
            }
        }
    }
}
