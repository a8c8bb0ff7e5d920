/*
 * Wraps SDL2 for the platform layer. Initialise starts SDL and turns on drag-and-drop events.
 * Update drains SDL's queue, and Dispatch turns each event into a call on one of the static
 * delegates below, which the caller assigns. CreateWindow opens an SDL window and an FNA3D device
 * sized to its drawable pixels. The first window made becomes the primary one: its window-manager
 * info is stored and it is registered for drag and drop. The state shared across events is the
 * open-composition flag and the file list of the drag in progress.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SDL2;

using Core.CoreOS.Graphics;
using Core.CoreOS.Input;

namespace Core.CoreOS.System
{
    /// <summary>
    /// The SDL2 side of SystemPlatform and Windowing: SDL start-up and shutdown, the event pump
    /// that feeds the delegates below, and the window, cursor and input-method calls. Every
    /// window gets a renderer device on its GL context.
    /// </summary>
    public static class SystemPlatformSDL2
    {
        #region Window details

        /// <summary>
        /// The SDL window, its renderer device and the presentation parameters the device was
        /// made with.
        /// </summary>
        public sealed class SDL2WindowDetails
        {
            /// <summary>
            /// The SDL window handle, which DestroyWindow needs along with Renderer.
            /// </summary>
            public IntPtr Window;
            /// <summary>
            /// The FNA3D device created for this window.
            /// </summary>
            public IntPtr Renderer;
            /// <summary>
            /// Kept because the device was created from it by reference.
            /// </summary>
            public FNA3D.FNA3D.FNA3D_PresentationParameters PresentationParameters;
        }

        #endregion

        #region Event delegates

        /// <summary>
        /// Each delegate may stay null; Dispatch invokes them with ?., so an event with no handler
        /// is dropped.
        /// </summary>
        public static SystemPlatform.OnQuitDelegate OnQuit;
        public static SystemPlatform.OnMouseMotionDelegate OnMouseMotion;
        public static SystemPlatform.OnMouseButtonDownDelegate OnMouseButtonDown;
        public static SystemPlatform.OnMouseButtonUpDelegate OnMouseButtonUp;
        public static SystemPlatform.OnMouseWheelDelegate OnMouseWheel;
        public static SystemPlatform.OnKeyboardDownDelegate OnKeyboardDown;
        public static SystemPlatform.OnKeyboardUpDelegate OnKeyboardUp;
        public static SystemPlatform.OnWindowResizeDelegate OnWindowResize;
        public static SystemPlatform.OnWindowCloseDelegate OnWindowClose;
        public static SystemPlatform.OnWindowFocusedChangeDelegate OnWindowFocusedChange;
        public static SystemPlatform.OnWindowStateChangeDelegate OnWindowStateChange;
        public static SystemPlatform.OnWindowMouseHoverChangeDelegate OnWindowMouseHoverChange;
        public static SystemPlatform.OnTextInputDelegate OnTextInput;
        public static SystemPlatform.OnIMETextInputDelegate OnIMETextInput;
        public static SystemPlatform.OnDragDropDelegate OnDragDrop;
        /// <summary>
        /// Raised for SDL audio-device events, which arrive only if the audio subsystem started.
        /// </summary>
        public static SystemPlatform.OnAudioDeviceStateChangedDelegate OnAudioDeviceStateChanged;

        #endregion

        #region State

        /// <summary>
        /// Window-manager info of the first window made (X11 display and window on Linux).
        /// </summary>
        public static SDL.SDL_SysWMinfo PrimaryWMInfo;

        /// <summary>
        /// Zero until a window is created. DestroyWindow and Shutdown reset it, so the next window
        /// made becomes primary and is registered for drag and drop again.
        /// </summary>
        static IntPtr primaryWindow = IntPtr.Zero;

        /// <summary>
        /// True between an SDL_TEXTEDITING event with text and the text input that ends it.
        /// </summary>
        static bool imeCompositionOpen;

        /// <summary>
        /// Files of the drag SDL is reporting, from SDL_DROPBEGIN to SDL_DROPCOMPLETE.
        /// </summary>
        static List<string> dropFiles;

        #endregion

        #region Start-up and shutdown

        /// <summary>
        /// Starts SDL video and events; audio is started too where SDL has an audio driver.
        /// </summary>
        public static void Initialise()
        {
            // Video and events are required: a failure throws and carries SDL's error text.
            if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO | SDL.SDL_INIT_EVENTS) != 0)
            {
                throw new InvalidOperationException("SDL_Init failed: " + SDL.SDL_GetError());
            }
            // Missing audio is only logged, and start-up continues without it.
            if (SDL.SDL_InitSubSystem(SDL.SDL_INIT_AUDIO) != 0)
            {
                SystemPlatform.Renderer_LogWarning?.Invoke("SDL audio not started: " + SDL.SDL_GetError());
            }
            // The drop events are switched on explicitly so that the begin, file and complete
            // sequence reaches Dispatch.
            SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPFILE, SDL.SDL_ENABLE);
            SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPBEGIN, SDL.SDL_ENABLE);
            SDL.SDL_EventState(SDL.SDL_EventType.SDL_DROPCOMPLETE, SDL.SDL_ENABLE);
        }

        public static void Shutdown()
        {
            // Cleared before SDL quits, so after a later Initialise the first new window becomes
            // primary again.
            primaryWindow = IntPtr.Zero;
            SDL.SDL_Quit();
        }

        /// <summary>
        /// Empties SDL's event queue, handing each event to its delegate.
        /// </summary>
        public static void Update()
        {
            SDL.SDL_Event e;
            // SDL_PollEvent returns 1 while events remain and does not block, so the loop ends
            // once the queue is empty.
            while (SDL.SDL_PollEvent(out e) == 1)
            {
                Dispatch(ref e);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// unsafe is needed to pin the fixed-size text buffers inside the event.
        /// </summary>
        static unsafe void Dispatch(ref SDL.SDL_Event e)
        {
            switch (e.type)
            {
                case SDL.SDL_EventType.SDL_QUIT:
                    OnQuit?.Invoke();
                    break;

                case SDL.SDL_EventType.SDL_MOUSEMOTION:
                    // Window ids are cast to int for every delegate; x and y are in window
                    // coordinates.
                    OnMouseMotion?.Invoke((int) e.motion.windowID, e.motion.x, e.motion.y);
                    break;

                case SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN:
                    OnMouseButtonDown?.Invoke((int) e.button.windowID, e.button.x, e.button.y, e.button.button);
                    break;

                case SDL.SDL_EventType.SDL_MOUSEBUTTONUP:
                    OnMouseButtonUp?.Invoke((int) e.button.windowID, e.button.x, e.button.y, e.button.button);
                    break;

                case SDL.SDL_EventType.SDL_MOUSEWHEEL:
                    // direction says whether the wheel values are flipped, and it is passed on as
                    // an int.
                    OnMouseWheel?.Invoke((int) e.wheel.windowID, e.wheel.x, e.wheel.y, (int) e.wheel.direction);
                    break;

                case SDL.SDL_EventType.SDL_KEYDOWN:
                    // SDL's modifier, scancode and key code are cast straight to the engine's
                    // types, so their numeric values must match SDL's. A non-zero repeat means the
                    // key is held down.
                    OnKeyboardDown?.Invoke((int) e.key.windowID, (KeyModifiers) e.key.keysym.mod, (UInt32) e.key.keysym.scancode,
                        (Key) e.key.keysym.sym, e.key.repeat != 0, e.key.keysym.unicode);
                    break;

                case SDL.SDL_EventType.SDL_KEYUP:
                    OnKeyboardUp?.Invoke((int) e.key.windowID, (KeyModifiers) e.key.keysym.mod, (UInt32) e.key.keysym.scancode,
                        (Key) e.key.keysym.sym, e.key.repeat != 0, e.key.keysym.unicode);
                    break;

                case SDL.SDL_EventType.SDL_TEXTINPUT:
                    // Committed text ends any IME composition, so the candidate-window query
                    // reports it closed.
                    imeCompositionOpen = false;
                    fixed (byte* text = e.text.text)
                    {
                        // The fixed buffer holds null-terminated UTF-8, which is read up to the
                        // terminator.
                        OnTextInput?.Invoke((int) e.text.windowID, (int) e.text.timestamp, Marshal.PtrToStringUTF8((IntPtr) text));
                    }
                    break;

                case SDL.SDL_EventType.SDL_TEXTEDITING:
                    fixed (byte* text = e.edit.text)
                    {
                        string composition = Marshal.PtrToStringUTF8((IntPtr) text);
                        // An empty composition string closes the composition; any other text marks
                        // it open.
                        imeCompositionOpen = !String.IsNullOrEmpty(composition);
                        OnIMETextInput?.Invoke((int) e.edit.windowID, (int) e.edit.timestamp, composition, e.edit.start, e.edit.length);
                    }
                    break;

                case SDL.SDL_EventType.SDL_WINDOWEVENT:
                    DispatchWindowEvent(ref e.window);
                    break;

                case SDL.SDL_EventType.SDL_DROPBEGIN:
                    // Each drag starts with a new list. Enter is raised while that list is still
                    // empty.
                    dropFiles = new List<string>();
                    RaiseDragDrop(e.drop.windowID, eOSDndEventType.Enter);
                    break;

                case SDL.SDL_EventType.SDL_DROPFILE:
                    // Covers a file event that arrives without a begin event.
                    if (dropFiles == null)
                    {
                        dropFiles = new List<string>();
                    }
                    // The true argument makes the binding free SDL's copy of the path once it is
                    // converted.
                    dropFiles.Add(SDL.UTF8_ToManaged(e.drop.file, true));
                    break;

                case SDL.SDL_EventType.SDL_DROPCOMPLETE:
                    // Drop carries every file gathered since the begin event. The list is then
                    // dropped, not cleared, so the object handed to handlers keeps its contents.
                    RaiseDragDrop(e.drop.windowID, eOSDndEventType.Drop);
                    dropFiles = null;
                    break;

                case SDL.SDL_EventType.SDL_AUDIODEVICEADDED:
                    // The device name is looked up by its index in which; iscapture tells input
                    // devices from output devices.
                    OnAudioDeviceStateChanged?.Invoke((int) e.adevice.timestamp, true,
                        SDL.SDL_GetAudioDeviceName((int) e.adevice.which, e.adevice.iscapture), e.adevice.iscapture != 0);
                    break;

                case SDL.SDL_EventType.SDL_AUDIODEVICEREMOVED:
                    // A removed device is known by its id only; SDL has no name for it any more.
                    OnAudioDeviceStateChanged?.Invoke((int) e.adevice.timestamp, false, null, e.adevice.iscapture != 0);
                    break;
            }
        }

        static void DispatchWindowEvent(ref SDL.SDL_WindowEvent w)
        {
            int window = (int) w.windowID;
            switch (w.windowEvent)
            {
                // For this event data1 is the new width and data2 the new height.
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_SIZE_CHANGED:
                    OnWindowResize?.Invoke(window, w.data1, w.data2);
                    break;
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_CLOSE:
                    OnWindowClose?.Invoke(window);
                    break;
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_FOCUS_GAINED:
                    OnWindowFocusedChange?.Invoke(window, true);
                    break;
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_FOCUS_LOST:
                    OnWindowFocusedChange?.Invoke(window, false);
                    break;
                // Minimize, maximize and restore are each reported as a WindowState; other window
                // events are ignored.
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_MINIMIZED:
                    OnWindowStateChange?.Invoke(window, WindowState.Minimized);
                    break;
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_MAXIMIZED:
                    OnWindowStateChange?.Invoke(window, WindowState.Maximized);
                    break;
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_RESTORED:
                    OnWindowStateChange?.Invoke(window, WindowState.Normal);
                    break;
                // ENTER and LEAVE report the mouse coming into and going out of the window.
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_ENTER:
                    OnWindowMouseHoverChange?.Invoke(window, true);
                    break;
                case SDL.SDL_WindowEventID.SDL_WINDOWEVENT_LEAVE:
                    OnWindowMouseHoverChange?.Invoke(window, false);
                    break;
            }
        }

        /// <summary>
        /// SDL's drag events, unless the native drop target already reports drags (Windows).
        /// </summary>
        static void RaiseDragDrop(uint _windowID, eOSDndEventType _type)
        {
            if (SystemDragAndDrop.SuppressNativeEvents)
            {
                return;
            }
            // The position is SDL's mouse state relative to the focused window, read when the
            // event is handled.
            int x, y;
            SDL.SDL_GetMouseState(out x, out y);
            OnDragDrop?.Invoke((int) _windowID, new OSDndEventArgs(_type, x, y, dropFiles));
        }

        #endregion

        #region Windows

        /// <summary>
        /// Opens an SDL window with a renderer device on it; the first window made is the
        /// primary one, whose window-manager info PrimaryWMInfo holds.
        /// </summary>
        public static SDL2WindowDetails CreateWindow(string _title, int _width, int _height, WindowState _initialState)
        {
            // FNA3D supplies the window flags its backend needs, for example the OpenGL flag. It
            // is called before the window exists, and its flags are combined with resizable and
            // high-DPI.
            SDL.SDL_WindowFlags flags = (SDL.SDL_WindowFlags) FNA3D.FNA3D.FNA3D_PrepareWindowAttributes()
                | SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE
                | SDL.SDL_WindowFlags.SDL_WINDOW_ALLOW_HIGHDPI;
            // Normal adds no flag.
            switch (_initialState)
            {
                case WindowState.Minimized:
                    flags |= SDL.SDL_WindowFlags.SDL_WINDOW_MINIMIZED;
                    break;
                case WindowState.Maximized:
                    flags |= SDL.SDL_WindowFlags.SDL_WINDOW_MAXIMIZED;
                    break;
                case WindowState.Fullscreen:
                    flags |= SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN_DESKTOP;
                    break;
            }

            IntPtr window = SDL.SDL_CreateWindow(_title, SDL.SDL_WINDOWPOS_CENTERED, SDL.SDL_WINDOWPOS_CENTERED, _width, _height, flags);
            // On failure nothing else is set up; the error is logged and null returned.
            if (window == IntPtr.Zero)
            {
                SystemPlatform.Renderer_LogError?.Invoke("SDL_CreateWindow failed: " + SDL.SDL_GetError());
                return null;
            }

            SDL2WindowDetails details = new SDL2WindowDetails { Window = window };
            int w, h;
            // The back buffer uses drawable pixels, which exceed the window size on high-DPI
            // displays; for example an 800x600 window can give 1600x1200.
            FNA3D.FNA3D.FNA3D_GetDrawableSize(window, out w, out h);
            details.PresentationParameters = new FNA3D.FNA3D.FNA3D_PresentationParameters
            {
                backBufferWidth = w,
                backBufferHeight = h,
                backBufferFormat = FNA3D.SurfaceFormat.Color,
                deviceWindowHandle = window,
                isFullScreen = (byte) (_initialState == WindowState.Fullscreen ? 1 : 0),
                depthStencilFormat = FNA3D.DepthFormat.Depth24Stencil8,
                presentationInterval = FNA3D.PresentInterval.Default,
                displayOrientation = FNA3D.DisplayOrientation.Default,
                renderTargetUsage = FNA3D.RenderTargetUsage.DiscardContents
            };
            // The device's debug mode follows SystemPlatform.DebugRenderer.
            details.Renderer = FNA3D.FNA3D.FNA3D_CreateDevice(ref details.PresentationParameters, (byte) (SystemPlatform.DebugRenderer ? 1 : 0));
            // Records the SDL video driver name with "/FNA3D" appended, for example "x11/FNA3D".
            SystemPlatform.Renderer = SDL.SDL_GetCurrentVideoDriver() + "/FNA3D";
            SystemPlatform.Renderer_LogInfo?.Invoke("Window " + SDL.SDL_GetWindowID(window) + " renderer: " + SystemPlatform.Renderer);

            if (primaryWindow == IntPtr.Zero)
            {
                primaryWindow = window;
                // SDL_GetWindowWMInfo requires the version field to be filled first.
                SDL.SDL_VERSION(out PrimaryWMInfo.version);
                SDL.SDL_GetWindowWMInfo(window, ref PrimaryWMInfo);
                // Only the primary window is registered with the native drag-and-drop target.
                SystemDragAndDrop.Register(window);
            }
            return details;
        }

        public static void DestroyWindow(IntPtr _renderer, IntPtr _window)
        {
            // The device is destroyed before its window; a zero renderer skips that step.
            if (_renderer != IntPtr.Zero)
            {
                FNA3D.FNA3D.FNA3D_DestroyDevice(_renderer);
            }
            if (_window == primaryWindow)
            {
                primaryWindow = IntPtr.Zero;
            }
            SDL.SDL_DestroyWindow(_window);
        }

        public static uint GetWindowID(IntPtr _window)
        {
            return SDL.SDL_GetWindowID(_window);
        }

        /// <summary>
        /// Fullscreen wins over minimized, minimized over maximized.
        /// </summary>
        public static WindowState GetWindowState(IntPtr _window)
        {
            SDL.SDL_WindowFlags flags = (SDL.SDL_WindowFlags) SDL.SDL_GetWindowFlags(_window);
            // Flags are checked in this order, so a window that is both fullscreen and minimized
            // reports Fullscreen.
            if ((flags & SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN) != 0)
                return WindowState.Fullscreen;
            if ((flags & SDL.SDL_WindowFlags.SDL_WINDOW_MINIMIZED) != 0)
                return WindowState.Minimized;
            if ((flags & SDL.SDL_WindowFlags.SDL_WINDOW_MAXIMIZED) != 0)
                return WindowState.Maximized;
            return WindowState.Normal;
        }

        public static void SetWindowState(IntPtr _window, WindowState _state)
        {
            switch (_state)
            {
                case WindowState.Normal:
                    // Normal and Maximized leave fullscreen first. Minimized keeps whatever
                    // fullscreen mode the window has.
                    SDL.SDL_SetWindowFullscreen(_window, 0);
                    SDL.SDL_RestoreWindow(_window);
                    break;
                case WindowState.Minimized:
                    SDL.SDL_MinimizeWindow(_window);
                    break;
                case WindowState.Maximized:
                    SDL.SDL_SetWindowFullscreen(_window, 0);
                    SDL.SDL_MaximizeWindow(_window);
                    break;
                case WindowState.Fullscreen:
                    // Desktop fullscreen keeps the desktop's display mode instead of changing it.
                    SDL.SDL_SetWindowFullscreen(_window, (uint) SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN_DESKTOP);
                    break;
            }
        }

        public static void SetWindowPosition(IntPtr _window, int _x, int _y)
        {
            SDL.SDL_SetWindowPosition(_window, _x, _y);
        }

        public static void GetWindowPosition(IntPtr _window, out int _x, out int _y)
        {
            SDL.SDL_GetWindowPosition(_window, out _x, out _y);
        }

        public static void SetWindowSize(IntPtr _window, int _w, int _h)
        {
            SDL.SDL_SetWindowSize(_window, _w, _h);
        }

        public static void GetWindowSize(IntPtr _window, out int _w, out int _h)
        {
            SDL.SDL_GetWindowSize(_window, out _w, out _h);
        }

        /// <summary>
        /// Drawable pixels per window unit, e.g. 2 on a high-DPI display.
        /// </summary>
        public static void GetBackBufferScalingFactor(IntPtr _window, out float _sx, out float _sy)
        {
            int w, h, dw, dh;
            SDL.SDL_GetWindowSize(_window, out w, out h);
            SDL.SDL_GL_GetDrawableSize(_window, out dw, out dh);
            // For example an 800-wide window with a 1600-wide drawable gives 2.0. A zero size
            // gives 1 rather than dividing by zero.
            _sx = (w > 0) ? (float) dw / w : 1.0f;
            _sy = (h > 0) ? (float) dh / h : 1.0f;
        }

        public static bool GetWindowVisible(IntPtr _window)
        {
            return (((SDL.SDL_WindowFlags) SDL.SDL_GetWindowFlags(_window)) & SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN) != 0;
        }

        public static void SetWindowVisible(IntPtr _window, bool _isShown)
        {
            if (_isShown)
                SDL.SDL_ShowWindow(_window);
            else
                SDL.SDL_HideWindow(_window);
        }

        /// <summary>
        /// 96 each way where the display does not tell its DPI.
        /// </summary>
        public static void GetWindowDPI(IntPtr _window, out float _hdpi, out float _vdpi)
        {
            float ddpi;
            // The diagonal DPI is thrown away. A non-zero result means SDL could not read the DPI.
            if (SDL.SDL_GetDisplayDPI(SDL.SDL_GetWindowDisplayIndex(_window), out ddpi, out _hdpi, out _vdpi) != 0)
            {
                _hdpi = 96.0f;
                _vdpi = 96.0f;
            }
        }

        public static void GetDisplaySize(IntPtr _window, out int _width, out int _height)
        {
            SDL.SDL_DisplayMode mode;
            // Uses the desktop mode of the display the window is on; the call's return value is
            // not checked.
            SDL.SDL_GetDesktopDisplayMode(SDL.SDL_GetWindowDisplayIndex(_window), out mode);
            _width = mode.w;
            _height = mode.h;
        }

        public static void SetWindowTitle(IntPtr _window, string _title)
        {
            SDL.SDL_SetWindowTitle(_window, _title);
        }

        public static void RaiseWindow(IntPtr _window)
        {
            SDL.SDL_RaiseWindow(_window);
        }

        #endregion

        #region Cursors and mouse

        /// <summary>
        /// A colour cursor from w*h pixels of 32-bit RGBA (R in the first byte).
        /// </summary>
        public static IntPtr CreateCursor(byte[] _colorData, int _w, int _h, int _hotX, int _hotY)
        {
            // The array is pinned because the SDL surface reads the caller's pixels in place. The
            // surface is freed inside the try, before finally unpins the array.
            GCHandle pin = GCHandle.Alloc(_colorData, GCHandleType.Pinned);
            try
            {
                // The channel masks put R in the lowest byte and A in the highest, and each row
                // takes _w*4 bytes.
                IntPtr surface = SDL.SDL_CreateRGBSurfaceFrom(pin.AddrOfPinnedObject(), _w, _h, 32, _w * 4,
                    0x000000FF, 0x0000FF00, 0x00FF0000, 0xFF000000);
                // Returns zero if SDL cannot make the surface.
                if (surface == IntPtr.Zero)
                    return IntPtr.Zero;
                IntPtr cursor = SDL.SDL_CreateColorCursor(surface, _hotX, _hotY);
                SDL.SDL_FreeSurface(surface);
                return cursor;
            }
            finally
            {
                pin.Free();
            }
        }

        public static IntPtr CreateSystemCursor(SDL.SDL_SystemCursor _cursor)
        {
            return SDL.SDL_CreateSystemCursor(_cursor);
        }

        public static void FreeCursor(IntPtr _cursor)
        {
            SDL.SDL_FreeCursor(_cursor);
        }

        public static void SetCursor(IntPtr _cursor)
        {
            SDL.SDL_SetCursor(_cursor);
        }

        public static void SetCursorPosition(IntPtr _window, int _x, int _y)
        {
            // The position is relative to _window.
            SDL.SDL_WarpMouseInWindow(_window, _x, _y);
        }

        public static void GetScreenMousePosition(out int _x, out int _y)
        {
            // Desktop coordinates, not relative to any window.
            SDL.SDL_GetGlobalMouseState(out _x, out _y);
        }

        public static void SetGlobalMouseCapture(bool _enabled)
        {
            // While capture is on, SDL keeps reporting mouse events after the pointer leaves the
            // window.
            SDL.SDL_CaptureMouse(_enabled ? SDL.SDL_bool.SDL_TRUE : SDL.SDL_bool.SDL_FALSE);
        }

        #endregion

        #region Input method

        public static void SetIMECandidateWindowPosition(int _x, int _y)
        {
            // A 1x1 rectangle places the IME candidate window at the given point.
            SDL.SDL_Rect rect = new SDL.SDL_Rect { x = _x, y = _y, w = 1, h = 1 };
            SDL.SDL_SetTextInputRect(ref rect);
        }

        public static bool IsIMECandidateWindowOpen()
        {
            // Tracks the last composition seen in Dispatch rather than asking the OS.
            return imeCompositionOpen;
        }

        #endregion
    }
}
