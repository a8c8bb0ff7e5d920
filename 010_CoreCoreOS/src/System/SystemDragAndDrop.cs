/*
 * Routes the operating system's drag-and-drop notifications for an SDL window into
 * SystemPlatformSDL2.OnDragDrop as OSDndEventArgs. Register picks a target for the current OS, and
 * only the Windows target does any work: it initialises OLE and registers a COM drop target on the
 * native window handle it gets from SDL. That target reads the dropped file list once on enter,
 * reuses it for every move and drop event, and clears it on leave or drop. Mouse positions arrive
 * in screen coordinates and are converted to window-client coordinates before each broadcast.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Collections.Generic;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Core.CoreOS.System
{
    /// <summary>
    /// Provides a way to obtain native dragging/dropping mouse messages on Windows.
    /// These come in as unicode, unlike SDL2's ANSI-encoded dragging hooks.
    /// </summary>
    internal static class SystemDragAndDrop
    {
        // This is a ghastly mechanism, but the System.Windows.Forms assembly needs to get the native events before SDL
        // This needs to suppress the SDL drag/drop events if the drag/drop was done using native events
        public static bool SuppressNativeEvents { get; set; }

        /// <summary>
        /// Expects a live SDL window handle. OS types other than the three handled here throw
        /// IndexOutOfRangeException. The macOS and Unix targets have empty Register methods.
        /// </summary>
        public static void Register(nint sdlWindow)
        {
            switch (Platform.OSType)
            {
                case GMS2_OS_TYPE.Windows:
                    Win32DropTarget.Register(sdlWindow);
                    break;
                case GMS2_OS_TYPE.MacOSX:
                    MacOSXDropTarget.Register(sdlWindow);
                    break;
                case GMS2_OS_TYPE.Unix:
                    UnixDropTarget.Register(sdlWindow);
                    break;
                default: throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Implements the COM drop-target callbacks. Each Register call creates one instance, which
        /// holds that window's SDL id and native handle.
        /// </summary>
        private sealed class Win32DropTarget : IOleDropTarget
        {
            // Can't get file names from a null/wait-for-release memory stream, so cache this per drag operation
            IReadOnlyList<string> oleFileList;

            /// <summary>
            /// SDL window id passed as the first argument of every OnDragDrop broadcast from this
            /// target.
            /// </summary>
            readonly int windowId;
            /// <summary>
            /// Native window handle taken from SDL, used both to register the drop target and to
            /// convert screen points to client points.
            /// </summary>
            readonly IntPtr hWnd;

            /// <summary>
            /// Holds two 32-bit ints in declaration order, which is the layout ScreenToClient reads
            /// and rewrites in place.
            /// </summary>
            [Serializable, ComVisible(true)]
            public struct Point
            {
                public int x;
                public int y;
                public Point(int x, int y) { this.x = x; this.y = y; }
            }

            #region DLL Imports

            [DllImport("ole32.dll")]
            static extern int OleInitialize(IntPtr reserved);

            [DllImport("ole32.dll",  CharSet=CharSet.Auto)]
            [SecurityCritical]
            [SuppressUnmanagedCodeSecurity]
            static extern int RegisterDragDrop(HandleRef hwnd, IOleDropTarget target);

            [DllImport("ole32.dll")]
            static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM medium);

            /// <summary>
            /// With iFile = -1 this returns the file count; with a null buffer it returns the
            /// length of file iFile without its terminator.
            /// </summary>
            [DllImport("shell32.dll", CharSet=CharSet.Auto)]
            static extern int DragQueryFile(HandleRef hDrop, int iFile, global::System.Text.StringBuilder lpszFile, int cch);

            [DllImport("user32.dll", SetLastError=true)]
            [SuppressUnmanagedCodeSecurity]
            static extern bool ScreenToClient(IntPtr hWnd, ref Point point);

            #endregion

            /// <summary>
            /// Throws ArgumentNullException for a zero handle; otherwise reads SDL's native window
            /// info for that handle.
            /// </summary>
            Win32DropTarget(IntPtr sdlWindow)
            {
                if (sdlWindow == IntPtr.Zero)
                    throw new ArgumentNullException("sdlWindow");

                // Get the window manager info about SDL
                SDL2.SDL.SDL_SysWMinfo wmInfo = new SDL2.SDL.SDL_SysWMinfo();
                // SDL fills the window info only after its version field has been set, so this
                // must run before SDL_GetWindowWMInfo.
                SDL2.SDL.SDL_VERSION(out wmInfo.version);
                SDL2.SDL.SDL_GetWindowWMInfo(sdlWindow, ref wmInfo);

                // Grab the window IDs
                windowId = (int)SDL2.SDL.SDL_GetWindowID(sdlWindow);
                // Reads the Win32 member of the info union, which holds a window handle only on
                // Windows; Register reaches this constructor only on Windows.
                hWnd = wmInfo.info.win.window;
            }

            // This needs to initialise OLE then hook up an IDropTarget interface to SDL
            // From MSDN - OleInitialize(0) can be called instead of CoInitialize(0) but not vice-versa
            public static void Register(IntPtr sdlWindow)
            {
                int hr = OleInitialize(IntPtr.Zero);
                // A result of 1 means OLE was already initialised on this thread, which is still
                // usable. Any other result skips registration and leaves SuppressNativeEvents
                // unchanged.
                if (hr == 0 || hr == 1) //= S_OK || S_FALSE
                {
                    Win32DropTarget iDropTarget = new Win32DropTarget(sdlWindow);
                    // The HandleRef keeps the target object reachable for the duration of the
                    // native call.
                    RegisterDragDrop(new HandleRef(iDropTarget, iDropTarget.hWnd), iDropTarget);
                    SuppressNativeEvents = true;
                }
            }

            #region IOleDropTarget Methods

            /// <summary>
            /// Caches the dropped files before broadcasting Enter so that later Move and Drop
            /// events carry the same list. The cache is null if the data holds no file list.
            /// pdwEffect is returned as it was supplied.
            /// </summary>
            [PreserveSig]
            public int OleDragEnter([ In, MarshalAs( UnmanagedType.Interface ) ] ComTypes.IDataObject dataObject, [ In, MarshalAs( UnmanagedType.U4 ) ] int grfKeyState, [ In, MarshalAs( UnmanagedType.U8 )] long pt, [ In, Out ] ref int pdwEffect)
            {
                oleFileList = UpdateOleFileList(dataObject);

                // Get the mouse position when entering and broadcast it
                int mouseX, mouseY;
                GetOleMousePos(pt, out mouseX, out mouseY);
                var args = new OSDndEventArgs(eOSDndEventType.Enter, mouseX, mouseY, oleFileList);
                SystemPlatformSDL2.OnDragDrop?.Invoke(windowId, args);

                return 0; // S_OK
            }

            [PreserveSig]
            public int OleDragOver([ In, MarshalAs( UnmanagedType.U4)] int grfKeyState, [ In, MarshalAs( UnmanagedType.U8 )] long pt, [ In, Out ] ref int pdwEffect)
            {
                // Move events reuse the list cached on enter, because no data object is passed
                // here.
                int mouseX, mouseY;
                GetOleMousePos(pt, out mouseX, out mouseY);
                var args = new OSDndEventArgs(eOSDndEventType.Move, mouseX, mouseY, oleFileList);
                SystemPlatformSDL2.OnDragDrop?.Invoke(windowId, args);

                return 0; // S_OK
            }

            [PreserveSig]
            public int OleDragLeave()
            {
                // Broadcast a DndEvent_Leave without mouse coordinates
                var args = new OSDndEventArgs(eOSDndEventType.Leave, 0.0f, 0.0f, oleFileList);
                SystemPlatformSDL2.OnDragDrop?.Invoke(windowId, args);
                // Cleared so the next drag does not see this drag's files; OleDragEnter rebuilds
                // it.
                oleFileList = null;

                return 0; // S_OK
            }

            /// <summary>
            /// Ignores its own dataObject and broadcasts the list cached by OleDragEnter.
            /// </summary>
            [PreserveSig]
            public int OleDrop( [ In, MarshalAs( UnmanagedType.Interface ) ] ComTypes.IDataObject dataObject, [ In, MarshalAs( UnmanagedType.U4 ) ] int grfKeyState, [ In, MarshalAs( UnmanagedType.U8 ) ] long pt, [ In, Out ] ref int pdwEffect )
            {
                int mouseX, mouseY;
                GetOleMousePos(pt, out mouseX, out mouseY);
                var args = new OSDndEventArgs(eOSDndEventType.Drop, mouseX, mouseY, oleFileList);
                SystemPlatformSDL2.OnDragDrop?.Invoke(windowId, args);
                // Clearing the field leaves args untouched, because args still references the
                // list.
                oleFileList = null;

                return 0; // S_OK
            }

            #endregion

            /// <summary>
            /// pt packs x into the low 32 bits and y into the high 32 bits. Each half is
            /// reinterpreted as a signed int, so points left of or above the primary screen stay
            /// negative. For example, pt = 0x00000064FFFFFFF6 gives x = -10 and y = 100 before
            /// client conversion.
            /// </summary>
            void GetOleMousePos(long _pt, out int _mx, out int _my)
            {
                // IDropTarget gives the mouse coordinates in the screen
                // all SDL functions all return the mouse coordinates relative to the current window
                Point point = new Point((int)(unchecked((uint)(_pt&0xffffffff))), (int)(unchecked((uint)((_pt>>32)&0xffffffff))));
                ScreenToClient(hWnd, ref point);
                _mx = point.x;
                _my = point.y;
            }

            /// <summary>
            /// Returns null when the data object cannot supply a CF_HDROP handle. Otherwise it
            /// returns a list, possibly empty, with one entry per file whose name could be read.
            /// </summary>
            IReadOnlyList<string> UpdateOleFileList(ComTypes.IDataObject dataObject)
            {
                ComTypes.STGMEDIUM medium;
                try
                {
                    ComTypes.FORMATETC format = new ComTypes.FORMATETC
                    {
                        cfFormat = 15, //CF_HDROP
                        dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT, //DVASPECT_CONTENT
                        tymed = ComTypes.TYMED.TYMED_HGLOBAL
                    };
                    // GetData reports failure by throwing, and the catch below turns that into a
                    // null result, as when the drag carries no file list.
                    dataObject.GetData(ref format, out medium);
                }
                catch
                {
                    // Nothing to do here
                    return null;
                }
                // Once GetData has succeeded, the finally releases the medium on every path,
                // including an exception while names are being read.
                try
                {
                    HandleRef hDrop = new HandleRef(this, medium.unionmember);
                    // The index -1 asks for the number of files rather than a name.
                    int numFiles = DragQueryFile(hDrop, -1, null, 0);

                    List<string> fileList = new List<string>(numFiles);
                    for (int i = 0; i < numFiles; i++)
                    {
                        // A null buffer makes the call return the name length in characters,
                        // without the terminating null.
                        int charsRequired = DragQueryFile(hDrop, i, null, 0);
                        if (charsRequired > 0)
                        {
                            // The +1 leaves room for the terminating null that DragQueryFile
                            // writes.
                            global::System.Text.StringBuilder filename = new global::System.Text.StringBuilder(charsRequired+1);
                            // Files with a zero name length, or whose second query fails, are
                            // skipped, so the list can be shorter than numFiles.
                            if (DragQueryFile(hDrop, i, filename, filename.Capacity) > 0)
                                fileList.Add(filename.ToString());
                        }
                    }
                    return fileList;
                }
                finally
                {
                    ReleaseStgMedium(ref medium);
                }
            }
        }
        /// <summary>
        /// Register is empty, so on macOS no native drop events are produced here.
        /// </summary>
        private sealed class MacOSXDropTarget
        {
            public static void Register(IntPtr sdlWindow) { }
        }
        private sealed class UnixDropTarget
        {
            public static void Register(IntPtr sdlWindow) { }
        }

        /// <summary>
        /// The methods must stay in this order because COM calls them by vtable slot, not by name.
        /// PreserveSig makes each call return its HRESULT as an int instead of throwing.
        /// </summary>
        [ComImport, global::System.Security.SecurityCritical, global::System.Security.SuppressUnmanagedCodeSecurity, Guid( "00000122-0000-0000-C000-000000000046" ), InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
        private interface IOleDropTarget
        {
            [PreserveSig]
            int OleDragEnter( [ In, MarshalAs( UnmanagedType.Interface ) ] ComTypes.IDataObject dataObject, [ In, MarshalAs( UnmanagedType.U4 ) ] int grfKeyState, [ In, MarshalAs( UnmanagedType.U8 ) ] long pt, [ In, Out ] ref int pdwEffect );
            [PreserveSig]
            int OleDragOver( [ In, MarshalAs( UnmanagedType.U4 ) ] int grfKeyState, [ In, MarshalAs( UnmanagedType.U8 ) ] long pt, [ In, Out ] ref int pdwEffect );
            [PreserveSig]
            int OleDragLeave();
            [PreserveSig]
            int OleDrop( [ In, MarshalAs( UnmanagedType.Interface ) ] ComTypes.IDataObject dataObject, [ In, MarshalAs( UnmanagedType.U4 ) ] int grfKeyState, [ In, MarshalAs( UnmanagedType.U8 ) ] long pt, [ In, Out ] ref int pdwEffect );
        }
    }

    /// <summary>
    /// Immutable payload for OnDragDrop. FileNames may be null, and Leave events carry 0,0
    /// coordinates.
    /// </summary>
    public sealed class OSDndEventArgs : EventArgs
    {
        public eOSDndEventType Type { get; }
        public float MouseX { get; }
        public float MouseY { get; }
        public IReadOnlyList<string> FileNames { get; }

        public OSDndEventArgs(eOSDndEventType _type, float _mx, float _my, IReadOnlyList<string> _fileNames)
        {
            Type = _type;
            MouseX = _mx;
            MouseY = _my;
            FileNames = _fileNames;
        }

        /// <summary>
        /// Leaves FileNames null.
        /// </summary>
        public OSDndEventArgs(eOSDndEventType _type, float _mx, float _my)
            : this(_type, _mx, _my, null)
        {
        }
    }
}
