/*
 * Gives Linux its file dialogs and file-browser calls: the dialog factories return the GTK-backed
 * dialog classes, and the explorer and open-file calls go straight to FileExplorer_Linux.
 * SaveFileDialog_Linux builds and runs its GTK chooser inside a closure handed to
 * Gtk.InvokeOnGtkThread, while the calling thread waits on an event until the closure ends. It
 * then calls exactly one of the two callbacks, with the chosen path or with FileError.Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Core.CoreOS.System;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// INativeFileAPI for Linux: GTK file dialogs and the desktop's file browser. Volume events
    /// carry Windows drive letters, which Linux does not have, so they are never raised here.
    /// </summary>
    public class NativeFileAPI_Linux : INativeFileAPI
    {
        /// <summary>
        /// The empty accessors drop every handler, so a subscriber is stored nowhere and is never
        /// called.
        /// </summary>
        public event OnVolumeDeviceChanged VolumeDeviceAdded { add { } remove { } }
        public event OnVolumeDeviceChanged VolumeDeviceRemoved { add { } remove { } }

        public IOpenFileDialog CreateOpenFileDialog()
        {
            return new OpenFileDialog_Linux();
        }

        public ISaveFileDialog CreateSaveFileDialog()
        {
            return new SaveFileDialog_Linux();
        }

        public void OpenFileExplorerAtLocation(string _filename)
        {
            FileExplorer_Linux.OpenLocation(_filename);
        }

        public void OpenFile(string _filename)
        {
            FileExplorer_Linux.OpenFile(_filename);
        }
    }

    /// <summary>
    /// GTK save chooser; like OpenFileDialog_Linux it blocks the caller until the dialog closes,
    /// then reports the chosen path, or FileError.Cancelled.
    /// </summary>
    public class SaveFileDialog_Linux : ISaveFileDialog
    {
        /// <summary>
        /// These match GTK's own response codes. RunDialog returns one of them for the buttons made
        /// below, and only ACCEPT counts as a choice.
        /// </summary>
        private const int GTK_RESPONSE_ACCEPT = -3;
        private const int GTK_RESPONSE_CANCEL = -6;

        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public List<Tuple<string, string>> Filters { get; set; } = new List<Tuple<string, string>>();
        public string MessageString { get; set; }

        public void ShowDialog(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // chosen is written on the GTK side and read here only after closed is set.
            string chosen = null;
            ManualResetEventSlim closed = new ManualResetEventSlim(false);
            Gtk.InvokeOnGtkThread(() =>
            {
                try
                {
                    IntPtr chooser = Gtk.FileChooserDialog(MessageString ?? "Save File", IntPtr.Zero,
                        eGtkFileChooserAction.GTK_FILE_CHOOSER_ACTION_SAVE, "gtk-cancel", GTK_RESPONSE_CANCEL,
                        "gtk-save", GTK_RESPONSE_ACCEPT, IntPtr.Zero);
                    Gtk.WindowSetKeepAbove(chooser, 1);
                    Gtk.WindowSetPosition(chooser, eGtkWindowPosition.GTK_WIN_POS_CENTER_ALWAYS);
                    // GTK asks the user before the dialog returns an existing file's name.
                    Gtk.DoOverwriteConfirmation(chooser, true);
                    if (!String.IsNullOrEmpty(InitialDirectory))
                        Gtk.SetCurrentFolder(chooser, InitialDirectory);
                    if (!String.IsNullOrEmpty(FileName))
                        Gtk.SetCurrentName(chooser, FileName);
                    // A null Filters adds no filter. Item1 is the name shown and Item2 holds
                    // patterns split on ';', so "*.png;*.jpg" adds two patterns to one filter.
                    foreach (Tuple<string, string> filter in Filters ?? new List<Tuple<string, string>>())
                    {
                        IntPtr fileFilter = Gtk.NewFileFilter();
                        Gtk.SetFileFilterName(fileFilter, filter.Item1);
                        foreach (string p in filter.Item2.Split(';'))
                            Gtk.AddFileFilterPattern(fileFilter, p);
                        Gtk.AddFileFilter(chooser, fileFilter);
                    }
                    if (Gtk.RunDialog(chooser) == GTK_RESPONSE_ACCEPT)
                    {
                        // The name GTK returns is copied into a managed string before it is freed.
                        IntPtr namePtr = Gtk.FileChooserGetFileName(chooser);
                        chosen = Marshal.PtrToStringAnsi(namePtr);
                        Gtk.Free(namePtr);
                    }
                    Gtk.DestroyWidget(chooser);
                }
                finally
                {
                    // closed is set in finally, so the Wait below is released even when a GTK call
                    // inside the try throws.
                    closed.Set();
                }
            });

            // Cancel, closing the window, or any result other than ACCEPT leaves chosen null and
            // is reported as Cancelled.
            closed.Wait();
            if (chosen != null)
                _oncomplete(chosen, null);
            else
                _onerror(FileError.Cancelled, "", null);
        }
    }
}
