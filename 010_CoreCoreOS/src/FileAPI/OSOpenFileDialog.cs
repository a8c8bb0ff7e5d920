using System;
using System.Collections.Generic;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// Settings shared by the per-OS open dialogs; each OS class only shows the dialog.
    /// </summary>
    public abstract class OSOpenFileDialog : IOpenFileDialog
    {
        public String InitialDirectory { get; set; }
        public bool MultiSelect { get; set; }
        public bool SelectFolder { get; set; }
        public String Title { get; set; }

        public bool AppsAsFolder { get; set; }
        public bool ShowNewFolder { get; set; }

        public List<Tuple<String, String>> Filters { get; set; } = new List<Tuple<String, String>>();

        public abstract void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);
    }
}
