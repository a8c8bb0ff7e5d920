/*
 * Shows a GTK file or folder chooser on the GTK thread and reports the outcome to the caller's
 * callbacks before ShowDialog returns. The lambda and the calling thread share raiseFor and
 * oncompleteArg: -1 means pending, 0 means accepted and 1 means cancelled. The caller keeps
 * pumping SystemPlatform.Update until raiseFor changes. A single selection is passed on as a
 * string and a multiple selection as a List<string>.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Core.CoreOS.System;


namespace Core.CoreOS.FileAPI
{
	public class OpenFileDialog_Linux : OSOpenFileDialog
	{
		/// <summary>
		/// These match GTK's own response codes; the button pairs below return them from RunDialog.
		/// </summary>
		private const int GTK_RESPONSE_ACCEPT = -3;
		private const int GTK_RESPONSE_CANCEL = -6;

		public override void ShowDialog(
			FileOpCompleteCallback _oncomplete,
			FileOpErrorCallback _onerror
		) {
			int raiseFor = -1;
			object oncompleteArg = null;
			Gtk.InvokeOnGtkThread(() => {

				// First, build the chooser dialog.
				eGtkFileChooserAction actionType = (SelectFolder) ?
					eGtkFileChooserAction.GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER :
					eGtkFileChooserAction.GTK_FILE_CHOOSER_ACTION_OPEN;
				IntPtr FileChooser = Gtk.FileChooserDialog(
					"Open File",
					IntPtr.Zero,
					actionType,
					"gtk-cancel",
					GTK_RESPONSE_CANCEL,
					"gtk-ok",
					GTK_RESPONSE_ACCEPT,
					IntPtr.Zero
				);
				Gtk.WindowSetKeepAbove(FileChooser, 1);
				Gtk.WindowSetPosition(
					FileChooser,
					eGtkWindowPosition.GTK_WIN_POS_CENTER_ALWAYS
				);
				Gtk.WidgetGrabFocus(FileChooser);
				Gtk.FileChooserSelectMultiple(FileChooser, MultiSelect);
				if (!String.IsNullOrEmpty(InitialDirectory))
				{
					Gtk.SetCurrentFolder(FileChooser, InitialDirectory);
				}

				if (!SelectFolder)
				{
					// Each filter is a display name plus semicolon-separated patterns, so
					// "*.png;*.jpg" adds two patterns to one filter.
					foreach (Tuple<string, string> filter in Filters)
					{
						IntPtr fileFilter = Gtk.NewFileFilter();
						Gtk.SetFileFilterName(fileFilter, filter.Item1);
						string[] patterns = filter.Item2.Split(
							new char[] { ';' },
							StringSplitOptions.None
						);
						foreach (string p in patterns)
						{
							Gtk.AddFileFilterPattern(fileFilter, p);
						}
						Gtk.AddFileFilter(FileChooser, fileFilter);
					}
				}

				// Finally, open the dialog.
				if (Gtk.RunDialog(FileChooser) == GTK_RESPONSE_ACCEPT)
				{
					// We are complete!
					if (!MultiSelect)
					{
						IntPtr fileNamePtr = Gtk.FileChooserGetFileName(
							FileChooser
						);
						string fileName = Marshal.PtrToStringAnsi(fileNamePtr);
						// The argument is stored before raiseFor leaves -1, so the polling thread
						// never reads it unset.
						oncompleteArg = fileName;
						raiseFor = 0;
						Gtk.Free(fileNamePtr);
					}
					else /* Multiple! */
					{
						IntPtr GSList = Gtk.FileChooserGetFileNames(
							FileChooser
						);
						uint count = Gtk.SListLength(GSList);
						List<string> strSelection = new List<string>((int) count);
						for (uint i = 0; i < count; i += 1)
						{
							IntPtr fileNamePtr = Gtk.SListGetElement(GSList, i);
							string fileName = Marshal.PtrToStringAnsi(fileNamePtr);
							strSelection.Add(fileName);
						}
						oncompleteArg = strSelection;
						raiseFor = 0;
					}
				}
				else
				{
					// We are cancelled...
					raiseFor = 1;
				}

				// Cleanup time!
				Gtk.DestroyWidget(FileChooser);
			});

			// Wait for complete...
			while (raiseFor == -1)
			{
				// Update keeps the platform's event processing running while this thread waits. A
				// 16 ms sleep limits the loop to about 60 checks per second.
				SystemPlatform.Update();
				Thread.Sleep(16);
			}

			// Now raise for whatever we got.
			if (raiseFor == 0)
			{
				_oncomplete(oncompleteArg, null);
			}
			else if (raiseFor == 1)
			{
				// Any response other than accept, including closing the window, ends up here.
				_onerror(FileError.Cancelled, "", null);
			}
		}
	}
}
