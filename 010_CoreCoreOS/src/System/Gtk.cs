/*
 * Binds GTK 2, GDK and GLib functions from one shared library for windows, file dialogs, the
 * clipboard and pixbufs, and runs a dedicated thread that pumps the GTK event loop. Initialize
 * calls gtk_init and then starts that thread. Each pass of the thread drains all pending GTK
 * events and then runs every callback that other threads queued through InvokeOnGtkThread, so work
 * can be handed to the loop thread. The callback list, guarded by padLock, is the state shared
 * across threads. gtkMainRunning is set when the thread starts and cleared by Shutdown, and the
 * loop ends after the pass in which it sees it cleared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Core.CoreOS.System
{
    public static class Gtk
    {
        /// <summary>
        /// Every import in this class, including the GDK and GLib entry points, resolves against
        /// this one library name.
        /// </summary>
        const string Lib = "libgtk-x11-2.0.so.0";

        /// <summary>
        /// Cdecl matches how GTK calls C callbacks; the delegate instance handed to GTK must stay
        /// referenced until GTK invokes it, or the garbage collector may reclaim it first.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GtkClipboardImageReceivedFunc(IntPtr clipboard, IntPtr pixbuf, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void GtkClipboardTextReceivedFunc(IntPtr clipboard, string text, IntPtr data);

        /// <summary>
        /// Set during type initialization, so gdk_atom_intern runs the first time any Gtk member is
        /// touched; with onlyIfExists true it returns no atom unless the name is already interned.
        /// </summary>
        public static readonly IntPtr GTK_SELECTION_CLIPBOARD = AtomIntern ("CLIPBOARD", true);

        /// <summary>
        /// Filled by InvokeOnGtkThread from threads other than the loop thread, then run and
        /// cleared by the loop thread on each pass.
        /// </summary>
        private static readonly List<Action> pendingCallbacks = new List<Action> ();
        private static readonly object padLock = new object ();
		/// <summary>
		/// Null until Initialize starts the loop; IsGtkThread compares the current thread against
		/// it.
		/// </summary>
		private static Thread gtkMainThread;
		/// <summary>
		/// The loop thread keeps cycling while this is true; Shutdown clears it.
		/// </summary>
		private static bool gtkMainRunning;

        /// <summary>
        /// Called with both pointers zero, so GTK receives no command-line arguments.
        /// </summary>
        [DllImport(Lib, EntryPoint = "gtk_init")]
		private static extern void Init(
			IntPtr argc,
			IntPtr argv);

		[DllImport(Lib, EntryPoint = "gtk_window_set_keep_above")]
		public static extern void WindowSetKeepAbove(
			IntPtr window,
			int setting);

		[DllImport(Lib, EntryPoint = "gtk_window_set_position")]
		public static extern void WindowSetPosition(
			IntPtr window,
			eGtkWindowPosition setting);

		[DllImport(Lib, EntryPoint = "gtk_widget_grab_focus")]
		public static extern void WidgetGrabFocus(
			IntPtr widget);

		[DllImport(Lib, EntryPoint = "gtk_widget_show_all")]
		public static extern void WidgetShowAll(
			IntPtr window);

		/// <summary>
		/// The loop thread alternates this with DoIteration so that one pass empties the GTK event
		/// queue.
		/// </summary>
		[DllImport(Lib, EntryPoint = "gtk_events_pending")]
		public static extern bool EventsPending();

		[DllImport(Lib, EntryPoint = "gtk_main_iteration")]
		public static extern bool DoIteration();

		[DllImport(Lib, EntryPoint = "gtk_window_present")]
		public static extern void WindowPresent(
			IntPtr window);

        /// <summary>
        /// On failure, GTK stores a GError pointer in error.
        /// </summary>
        [DllImport(Lib, EntryPoint = "gtk_show_uri")]
        internal static extern bool ShowUri (IntPtr _gdkScreen,
                                                 [MarshalAs(UnmanagedType.LPTStr)]string uri,
                                                 uint timestamp,
                                                 ref IntPtr error);

        /// <summary>
        /// The native function takes a variable button list, so finalEntry must be IntPtr.Zero to
        /// end it; cancelValue and okValue are the response ids that RunDialog later returns for
        /// those buttons.
        /// </summary>
        [DllImport(Lib, EntryPoint = "gtk_file_chooser_dialog_new")]
        internal static extern IntPtr FileChooserDialog([MarshalAs (UnmanagedType.LPTStr)]string procName,
                                                    IntPtr parentWindow,
                                                    eGtkFileChooserAction action,
                                                    [MarshalAs (UnmanagedType.LPTStr)]string cancelButtonName,
                                                    int cancelValue,
                                                    [MarshalAs (UnmanagedType.LPTStr)]string okButtonName,
                                                    int okValue,
                                                    IntPtr finalEntry); 

        /// <summary>
        /// Uses the same zero-terminated button list convention as FileChooserDialog, with title
        /// and flags in place of the chooser action.
        /// </summary>
        [DllImport (Lib, EntryPoint = "gtk_dialog_new_with_buttons")]
        internal static extern IntPtr FileChooserDialogWithButtons([MarshalAs (UnmanagedType.LPTStr)] string title,
                                                     IntPtr     parentWindow,
                                                     int flags,
                                                     [MarshalAs (UnmanagedType.LPTStr)]string cancelButtonName,
                                                     int cancelValue,
                                                     [MarshalAs (UnmanagedType.LPTStr)]string okButtonName,
                                                     int okValue,
                                                     IntPtr finalEntry); 

        [DllImport (Lib, EntryPoint = "gtk_file_chooser_set_select_multiple")]
        internal static extern IntPtr FileChooserSelectMultiple(IntPtr dialogPtr,
                                                               bool selectMultiple);
        [DllImport (Lib, EntryPoint = "gtk_file_chooser_set_current_folder")]
        internal static extern bool SetCurrentFolder(IntPtr dialogPtr,
                                                       [MarshalAs (UnmanagedType.LPTStr)]string folder);

        [DllImport (Lib, EntryPoint = "gtk_file_chooser_set_filename")]
        internal static extern bool SetFileName(IntPtr dialogPtr,
                                                     [MarshalAs (UnmanagedType.LPTStr)]string filename);

        [DllImport (Lib, EntryPoint = "gtk_file_chooser_set_current_name")]
        internal static extern void SetCurrentName (IntPtr dialogPtr,
                                                          [MarshalAs (UnmanagedType.LPTStr)] string filename); 

        [DllImport (Lib, EntryPoint = "gtk_file_chooser_set_do_overwrite_confirmation")]
        internal static extern void DoOverwriteConfirmation (IntPtr dialogPtr,
                                                                       bool overwrite);

        [DllImport (Lib, EntryPoint = "gtk_file_filter_new")]
        internal static extern IntPtr NewFileFilter();

        [DllImport (Lib, EntryPoint = "gtk_file_filter_set_name")]
        internal static extern void SetFileFilterName(IntPtr filter,
                                                      [MarshalAs (UnmanagedType.LPTStr)]string filterName);

        [DllImport (Lib, EntryPoint = "gtk_file_filter_add_pattern")]
        internal static extern void AddFileFilterPattern(IntPtr filter,
                                                      [MarshalAs (UnmanagedType.LPTStr)]string filterName);

        [DllImport (Lib, EntryPoint = "gtk_file_filter_get_name")]
        internal static extern IntPtr GetFileFilterName (IntPtr filter);

        [DllImport (Lib, EntryPoint = "gtk_file_chooser_add_filter")]
        internal static extern void AddFileFilter(IntPtr dialogPtr,
                                                      IntPtr filter);

        [DllImport (Lib, EntryPoint = "gtk_file_chooser_get_filter")]
        internal static extern IntPtr GetFileChooserFilter(IntPtr chooser);

        /// <summary>
        /// Blocks in a nested main loop until the dialog responds, then returns the response id
        /// given with the pressed button, for example okValue.
        /// </summary>
        [DllImport (Lib, EntryPoint = "gtk_dialog_run")]
        internal static extern int RunDialog(IntPtr dialogPtr);

        /// <summary>
        /// The returned string is newly allocated and must be released with Free; it is zero when
        /// no file is selected.
        /// </summary>
        [DllImport (Lib, EntryPoint = "gtk_file_chooser_get_filename")]
        internal static extern IntPtr FileChooserGetFileName(IntPtr dialogPtr);

        /// <summary>
        /// Returns a GSList of newly allocated filename strings; walk it with SListLength and
        /// SListGetElement and release each string with Free.
        /// </summary>
        [DllImport (Lib, EntryPoint = "gtk_file_chooser_get_filenames")]
        internal static extern IntPtr FileChooserGetFileNames(IntPtr dialogPtr);

        [DllImport (Lib, EntryPoint = "gtk_widget_hide")]
        internal static extern void HideWidget(IntPtr widgetPtr);

        [DllImport (Lib, EntryPoint = "gtk_widget_destroy")]
        internal static extern void DestroyWidget(IntPtr widgetPtr);

        #region Clipboard


		[DllImport(Lib, EntryPoint = "gdk_screen_get_default")]
		public static extern IntPtr ScreenGetDefault();

        [DllImport (Lib, EntryPoint = "gtk_clipboard_get")]
        public static extern IntPtr ClipboardGet(IntPtr selection);

        [DllImport(Lib, EntryPoint = "gtk_clipboard_request_text")]
        public static extern void ClipboardRequestText(IntPtr clipboard,
            GtkClipboardTextReceivedFunc callback,
            IntPtr userData);

        [DllImport(Lib, EntryPoint = "gtk_clipboard_request_image")]
        public static extern void ClipboardRequestImage(IntPtr clipboard,
            GtkClipboardImageReceivedFunc callback,
            IntPtr userData);

        /// <summary>
        /// Blocks until the clipboard answers; the result is a newly allocated UTF-8 string to
        /// release with Free, or zero when there is no text.
        /// </summary>
        [DllImport(Lib, EntryPoint = "gtk_clipboard_wait_for_text")]
        public static extern IntPtr ClipboardWaitForText (IntPtr clipboard);

        /// <summary>
        /// A length of -1 tells GTK the text is NUL-terminated and to measure it itself.
        /// </summary>
        [DllImport(Lib, EntryPoint = "gtk_clipboard_set_text")]
        public static extern void ClipboardSetText(
            IntPtr clipboard,
            string text,
            int length);

        [DllImport(Lib, EntryPoint = "gtk_clipboard_set_image")]
        public static extern void ClipboardSetImage(
            IntPtr clipboard,
            IntPtr pixbuf);

		/// <summary>
		/// Asks a running clipboard manager to keep the current contents so they survive after this
		/// process exits.
		/// </summary>
		[DllImport(Lib, EntryPoint = "gtk_clipboard_store")]
        public static extern void ClipboardStore (IntPtr clipboard);

		/// <summary>
		/// GDK does not copy data; with a zero destroyFn the caller must keep the buffer alive as
		/// long as the pixbuf. rowStride is the byte distance between row starts, for example 400
		/// for 100 RGBA pixels at 8 bits per sample.
		/// </summary>
		[DllImport(Lib, EntryPoint = "gdk_pixbuf_new_from_data")]
        public static extern IntPtr PixbufNewFromData (IntPtr data,
                                              eGtkColorspace colorSpace,
                                              bool hasAlpha,
                                              int bitsPerSample,
                                              int width,
                                              int height,
                                              int rowStride,
                                              IntPtr destroyFn,
                                              IntPtr destroyFnData);

		[DllImport(Lib, EntryPoint = "gdk_pixbuf_get_width")]
        public static extern int PixbufGetWidth(IntPtr pixbuf);

		[DllImport(Lib, EntryPoint = "gdk_pixbuf_get_height")]
        public static extern int PixbufGetHeight(IntPtr pixbuf);

		[DllImport(Lib, EntryPoint = "gdk_pixbuf_get_byte_length")]
        public static extern long PixbufGetByteLength(IntPtr pixbuf);

		[DllImport(Lib, EntryPoint = "gdk_pixbuf_get_pixels")]
        public static extern IntPtr PixbufGetPixels (IntPtr pixbuf);

        [DllImport (Lib, EntryPoint = "gdk_atom_intern")]
        internal static extern IntPtr AtomIntern(string atomName, bool onlyIfExists);

        #endregion

        [DllImport (Lib, EntryPoint = "g_free")]
        internal static extern void Free(IntPtr ptr);

        [DllImport (Lib, EntryPoint = "g_slist_length")]
        internal static extern uint SListLength(IntPtr list);

        [DllImport (Lib, EntryPoint = "g_slist_nth_data")]
        internal static extern IntPtr SListGetElement(IntPtr list, uint index);

        /// <summary>
        /// False before Initialize, because gtkMainThread is still null and the current thread
        /// never equals null.
        /// </summary>
        public static bool IsGtkThread
		{
			get { return Thread.CurrentThread == gtkMainThread; }
		}

		/// <summary>
		/// gtk_init must run before the loop thread starts pumping events; calling this again while
		/// the thread is alive reruns gtk_init but starts no second thread.
		/// </summary>
		public static void Initialize()
		{
			Init(IntPtr.Zero, IntPtr.Zero);

			EnsureGtkThread();
		}

		/// <summary>
		/// Only clears the flag and does not wait; if the thread never started or has already
		/// ended, nothing happens. Callbacks queued after the final pass stay in the list and never
		/// run.
		/// </summary>
		public static void Shutdown()
		{
			if (gtkMainThread != null && gtkMainThread.IsAlive)
			{
				gtkMainRunning = false;
			}
		}

		/// <summary>
		/// On the loop thread the callback runs at once, before this returns; from any other thread
		/// it is queued and this returns without waiting for it to run.
		/// </summary>
		public static void InvokeOnGtkThread(Action callback)
		{
			if (callback == null)
			{
				throw new ArgumentNullException("callback");
			}

			if (IsGtkThread)
			{
				callback();
			}
			else
			{
				// The lock is needed because the loop thread iterates and clears this same list.
				lock (padLock)
				{
					pendingCallbacks.Add(callback);
				}
			}
		}

		/// <summary>
		/// Starts a thread only when none is alive. The new thread is a foreground thread, so it
		/// keeps the process running until Shutdown lets the loop end.
		/// </summary>
		private static void EnsureGtkThread()
		{
			if (gtkMainThread == null || !gtkMainThread.IsAlive)
			{
				gtkMainRunning = true;
				gtkMainThread = new Thread(() =>
				{
					try
					{
						while (gtkMainRunning)
						{
							// Events are drained before queued callbacks run, so each pass handles
							// input first and marshalled work second.
							while (EventsPending())
							{
								DoIteration();
							}

							// Callbacks run while the lock is held, so other threads calling
							// InvokeOnGtkThread block until the batch finishes. A callback that
							// calls InvokeOnGtkThread runs inline because IsGtkThread is true, so
							// the list is not changed during the foreach.
							lock (padLock)
							{
								foreach (var callback in pendingCallbacks)
								{
									try
									{
										callback();
									}
									catch (Exception ex)
									{
										Console.WriteLine("GTK Callback Exception: {0}", ex);
									}
								}

								// Cleared after the loop; a callback that throws is logged and the
								// remaining callbacks still run.
								pendingCallbacks.Clear();
							}
						}
					}
					catch (Exception ex)
					{
						// An exception from EventsPending or DoIteration ends the loop and the
						// thread, and only its message is logged; IsAlive then reads false, so a
						// later Initialize starts a fresh thread.
						Console.WriteLine("GTK Thread Exception: {0}", ex.Message);
					}
				});

				gtkMainThread.Start();
			}
		}
    }
}
