/*
 * Wraps one native window created through Windowing and turns the platform's global window,
 * keyboard, mouse and drag-drop callbacks into per-window state. Every handler first compares the
 * event's window id with this window's and ignores the rest, so all desktops can share the same
 * static SystemPlatform events. Keyboard, text and drag-drop events are collected into "instant"
 * lists under a lock and copied into the public lists in DoUpdate. Mouse presses, releases and
 * wheel turns become MouseEventPacket entries in DesktopManager, with left-button double and slow
 * double click detection. A frame runs DoUpdate, then BeginFrame (which applies any pending resize
 * and pushes the screen size), then drawing, then EndFrame, which pops what BeginFrame pushed.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Core.CoreOS.Graphics;
using Core.CoreOS;
using Core.CoreOS.System;
using Core.CoreOS.Input;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Graphics;

using FNA3D;
using static FNA3D.FNA3D;
using System.Runtime.InteropServices;

namespace SolbeTec.Graphics
{
    public sealed class Desktop
    {
        /// <summary>
        /// The getter returns an empty string until a title is set; the setter skips the native
        /// call when the value is unchanged.
        /// </summary>
        public string Title {
            get { return title ?? ""; }
            set
            {
                if (title == value) { return; }
                Windowing.SetTitle(WindowDetails, value);
                title = value;
            }
        }
        /// <summary>
        /// Not cached: every read and write goes straight to the native window.
        /// </summary>
        public bool Visible
        {
            get { return Windowing.GetWindowVisible(WindowDetails); }
            set { Windowing.SetWindowVisible(WindowDetails, value); }
        }

        public WindowDetails WindowDetails { get; }
        /// <summary>
        /// Static, so every desktop shares the same DoubleClickTimeMs, SlowClickMs and
        /// ScrollingSpeed.
        /// </summary>
        public static DesktopPreferences Preferences { get; internal set; } = new DesktopPreferences();

        /// <summary>
        /// A nonzero static override wins over the native value; zero means "use the window's DPI".
        /// With DPI_X_Override = 144 this returns 144 on any monitor.
        /// </summary>
        public int DpiX
        {
            get
            {
                if (DPI_X_Override != 0) return DPI_X_Override;
                return NativeDpiX;
            }
        }
        public int DpiY
        {
            get
            {
                if (DPI_Y_Override != 0) return DPI_Y_Override;
                return NativeDpiY;
            }
        }

        /// <summary>
        /// Queried from the window on every read, so it follows the window between monitors.
        /// </summary>
        public int NativeDpiX
        {
            get
            {
                Windowing.GetWindowDPI(WindowDetails, out var dpiX, out _);
                return (int)dpiX;
            }
        }

        public int NativeDpiY
        {
            get
            {
                Windowing.GetWindowDPI(WindowDetails, out _, out var dpiY);
                return (int)dpiY;
            }
        }

        /// <summary>
        /// Static, so one override applies to every desktop at once.
        /// </summary>
        public static int DPI_X_Override { get; set; }
        public static int DPI_Y_Override { get; set; }

        /// <summary>
        /// The setter reads the current Y through the getter so that only X changes; that costs one
        /// extra native query.
        /// </summary>
        public int X {
            get { Windowing.GetPosition(WindowDetails, out var windowX, out _ ); return windowX; }
            set { Windowing.SetPosition(WindowDetails, value, Y); }
        }
        public int Y {
            get { Windowing.GetPosition(WindowDetails, out _, out var windowY); return windowY; }
            set { Windowing.SetPosition(WindowDetails, X, value); }
        }

        /// <summary>
        /// Each setter passes the other dimension's current value so only one side changes.
        /// </summary>
        public int Width {
            get { Windowing.GetSize(WindowDetails, out var windowWidth, out _ ); return windowWidth; }
            set { Windowing.SetSize(WindowDetails, value, Height); }
        }
        public int Height {
            get { Windowing.GetSize(WindowDetails, out _, out var windowHeight); return windowHeight; }
            set { Windowing.SetSize(WindowDetails, Width, value); }
        }

        /// <summary>
        /// Size of the display the window is on; IsPositionValidMultipleClick scales mouse movement
        /// by it.
        /// </summary>
        public int DisplayWidth {
            get { Windowing.GetDisplaySize(WindowDetails, out var screenWidth, out _ ); return screenWidth; }
        }
        public int DisplayHeight {
            get { Windowing.GetDisplaySize(WindowDetails, out _, out var screenHeight); return screenHeight; }
        }

        /// <summary>
        /// Window-local coordinates, multiplied by the backbuffer scaling factor and, while
        /// wrapping, offset by the accumulated wrap distance.
        /// </summary>
        public int MouseX { get; private set; }
        public int MouseY { get; private set; }

        public bool Focused { get; private set; }
        public bool MouseIsHovering { get; private set; }
        public WindowState WindowState
        {
            get { return Windowing.GetWindowState(WindowDetails); }
            set { Windowing.SetWindowState(WindowDetails, value); }
        }
        /// <summary>
        /// Toggling this switches global mouse capture; DoMouseMove does the actual warping while
        /// it is true.
        /// </summary>
        public bool WrapCursorAroundScreen {
            get { return wrapCursorAroundScreen;}
            set {
                if (wrapCursorAroundScreen == value) { return; }
                Windowing.SetGlobalMouseCapture(value);
                wrapCursorAroundScreen = value;
            }
        }

        /// <summary>
        /// Length of the current run of left clicks; it is reset to 0 once a fast double click is
        /// accepted or any other button is pressed.
        /// </summary>
        internal int MultipleLeftClickCount { get; private set; }
        /// <summary>
        /// The setter skips the native call when the same cursor is assigned again.
        /// </summary>
        public MouseCursor Cursor {
            get { return cursor; }
            set {
                if (value == cursor) { return; }
                Windowing.SetCursor(value.NativeHandle);
                cursor = value;
            }
        }

        /// <summary>
        /// Set once the window has been destroyed, either by Close or by a close request nobody
        /// cancelled; Destroy checks it so the window is not destroyed twice.
        /// </summary>
        public bool IsExiting { get; private set; }

        /// <summary>
        /// Creation order matters: the window must exist before shaders can reload on its context,
        /// and the handlers are subscribed last.
        /// </summary>
        public Desktop(int _width, int _height, string _title, WindowState initialState)
        {
            WindowDetails = Windowing.CreateWindow(_title, _width, _height, initialState);
            // The backing field is still null here, so unless the title is null this setter calls
            // SetTitle again with the same text.
            Title = _title;

            //Make it current so the shaders can reload on the correct context
            var old = DesktopManager.Current;
            DesktopManager.Current = this;
            FNA3D.FNA3D.FNA3D_SetCurrentContext(DesktopManager.Current.WindowDetails.Renderer, DesktopManager.Current.WindowDetails.Window);
            ShaderManager.Reload();
            // Restores whatever desktop was current before; if there was none, the new window's
            // context stays bound.
            DesktopManager.Current = old;
            if (old != null)
                FNA3D.FNA3D.FNA3D_SetCurrentContext( DesktopManager.Current.WindowDetails.Renderer, DesktopManager.Current.WindowDetails.Window );
            // Initial scaling factor; BeginFrame compares later values against it to detect a DPI
            // change.
            Windowing.GetBackBufferScalingFactor( WindowDetails, out scalingX, out scalingY );

            IsExiting = false;
            
            KeyEvents = new List<KeyEventPacket>();
            KeyPresses = new List<char>();
            OSDndEvents = new List<OSDndEventArgs>();

            // Guards the instant keyboard and text lists; the drag-drop list uses its own monitor
            // lock.
            m_lock = new ReaderWriterLockSlim();
            m_KeyEvents_Instant = new List<KeyEventPacket>();
            m_KeyPresses_Instant = new List<char>(16);
            m_OSDndEvents_Instant = new List<OSDndEventArgs>();

            // These are static events shared by all desktops, so each handler filters by window
            // id, and Destroy must remove them or the platform keeps this desktop referenced.
            SystemPlatform.OnMouseMotion +=
                    new SystemPlatform.OnMouseMotionDelegate(DoMouseMove);
            SystemPlatform.OnMouseWheel +=
                    new SystemPlatform.OnMouseWheelDelegate(DoMouseWheel);
            SystemPlatform.OnMouseButtonUp +=
                    new SystemPlatform.OnMouseButtonUpDelegate(DoMouseUp);
            SystemPlatform.OnMouseButtonDown +=
                    new SystemPlatform.OnMouseButtonDownDelegate(DoMouseDown);

            SystemPlatform.OnKeyboardDown +=
                    new SystemPlatform.OnKeyboardDownDelegate(Keyboard_KeyDown);
            SystemPlatform.OnKeyboardUp +=
                    new SystemPlatform.OnKeyboardUpDelegate(Keyboard_KeyUp);
            SystemPlatform.OnTextInput +=
                    new SystemPlatform.OnTextInputDelegate(Keyboard_KeyPress);

            SystemPlatform.OnWindowResize +=
                    new SystemPlatform.OnWindowResizeDelegate(OnWindowResize);
            SystemPlatform.OnWindowClose +=
                    new SystemPlatform.OnWindowCloseDelegate(OnWindowClose);
            SystemPlatform.OnWindowFocusedChange +=
                    new SystemPlatform.OnWindowFocusedChangeDelegate(OnWindowFocusedChange);
            SystemPlatform.OnWindowStateChange +=
                    new SystemPlatform.OnWindowStateChangeDelegate(Desktop_OnWindowStateChange);
            SystemPlatform.OnWindowMouseHoverChange +=
                    new SystemPlatform.OnWindowMouseHoverChangeDelegate(Desktop_OnWindowMouseHoverChange);
            SystemPlatform.OnDragDrop +=
                    new SystemPlatform.OnDragDropDelegate(DoDragDrop);

            // Puts the pointer far outside the window until the first motion event arrives.
            MouseX = -10000;
            MouseY = -10000;
        }

        public void SetPosition(int _x, int _y) {
            Windowing.SetPosition(WindowDetails, _x, _y);
        }

        public void SetSize(int _width, int _height) {
            Windowing.SetSize(WindowDetails, _width, _height);
        }

        public void BringToFront() {
            Windowing.RaiseWindow(WindowDetails);
        }

        /// <summary>
        /// Losing focus sets the click start time to DateTime.MinValue, so the time check fails and
        /// the first click after refocusing starts a new run instead of completing a double click.
        /// </summary>
        void OnWindowFocusedChange(int window, bool isFocused)
        {
            if (WindowDetails.WindowId != window) { return; }
            
            Focused = isFocused;

            if (isFocused)
            {
                // DesktopManager is notified before FocusedChanged listeners run.
                DesktopManager.Desktop_GotFocus(this);
            }
            else
            {
                MultipleLeftClickStartTime = DateTime.MinValue;
            }

            FocusedChanged?.Invoke(this, isFocused);
        }

        void Desktop_OnWindowStateChange(int window, WindowState newState)
        {
            if (WindowDetails.WindowId != window) { return; }
            // Forwards the new state through the weak event only for this window.
            OnWindowStateChange?.Throw(newState);
        }
        
        void Desktop_OnWindowMouseHoverChange(int window, bool isHovering)
        {
            if (WindowDetails.WindowId != window) { return; }
            MouseIsHovering = isHovering;
        }

        /// <summary>
        /// Listeners of Closing may set Cancel; the window is destroyed and IsExiting set only when
        /// none did.
        /// </summary>
        void OnWindowClose(int _window)
        {
            if (WindowDetails.WindowId != _window) { return; }
            var _c = new System.ComponentModel.CancelEventArgs(false);
            Closing?.Throw( this, _c );
            if (!_c.Cancel) {
                Windowing.DestroyWindow(WindowDetails);
                IsExiting = true;
            }
        }

        /// <summary>
        /// Unlike a user close request, this raises no Closing event and cannot be cancelled.
        /// </summary>
        public void Close()
        {
            Windowing.DestroyWindow(WindowDetails);
            IsExiting = true;
        }

        /// <summary>
        /// Closes the window if that has not happened yet, then detaches every platform handler.
        /// Removing freshly created delegates works because delegate removal matches on target and
        /// method.
        /// </summary>
        internal void Destroy()
        {
            if (!IsExiting) { Close(); }
            SystemPlatform.OnMouseMotion -=	new SystemPlatform.OnMouseMotionDelegate(DoMouseMove);
            SystemPlatform.OnMouseWheel -=	new SystemPlatform.OnMouseWheelDelegate(DoMouseWheel);
            SystemPlatform.OnMouseButtonUp -= new SystemPlatform.OnMouseButtonUpDelegate(DoMouseUp);
            SystemPlatform.OnMouseButtonDown -=	new SystemPlatform.OnMouseButtonDownDelegate(DoMouseDown);

            SystemPlatform.OnKeyboardDown -= new SystemPlatform.OnKeyboardDownDelegate(Keyboard_KeyDown);
            SystemPlatform.OnKeyboardUp -= new SystemPlatform.OnKeyboardUpDelegate(Keyboard_KeyUp);
            SystemPlatform.OnTextInput -= new SystemPlatform.OnTextInputDelegate(Keyboard_KeyPress);

            SystemPlatform.OnWindowResize -=new SystemPlatform.OnWindowResizeDelegate(OnWindowResize);
            SystemPlatform.OnWindowClose -=	new SystemPlatform.OnWindowCloseDelegate(OnWindowClose);
            SystemPlatform.OnWindowFocusedChange -=	new SystemPlatform.OnWindowFocusedChangeDelegate(OnWindowFocusedChange);
            SystemPlatform.OnWindowStateChange -=	new SystemPlatform.OnWindowStateChangeDelegate(Desktop_OnWindowStateChange);
            SystemPlatform.OnWindowMouseHoverChange -=	new SystemPlatform.OnWindowMouseHoverChangeDelegate(Desktop_OnWindowMouseHoverChange);
            SystemPlatform.OnDragDrop -= new SystemPlatform.OnDragDropDelegate(DoDragDrop);
        }

        

        /// <summary>
        /// Drops keyboard, text and drag-drop events, both already published and still pending, and
        /// clears DesktopManager's mouse events. With _keepMouseModifiers only the bits in
        /// All_Modifiers survive, such as the Control/Alt/Shift bits set by the keyboard handlers;
        /// otherwise all button state is cleared.
        /// </summary>
        internal void ClearInputEvents(bool _keepMouseModifiers)
        {
            m_lock.EnterWriteLock();
            KeyEvents.Clear();
            m_KeyEvents_Instant.Clear();
            KeyPresses.Clear();
            m_KeyPresses_Instant.Clear();
            OSDndEvents.Clear();
            // The drag-drop list is guarded by a monitor lock on itself, not by m_lock, because
            // DoDragDrop and DoUpdate lock it that way.
            lock (m_OSDndEvents_Instant)
                m_OSDndEvents_Instant.Clear();

            if (_keepMouseModifiers)
            {
                DesktopManager.MouseButtons &= eMouseButtons.All_Modifiers;
            }
            else
            {
                DesktopManager.MouseButtons = eMouseButtons.None;
            }
            DesktopManager.ClearMouseEvents();
            m_lock.ExitWriteLock();
        }

        public delegate void ClosingCallback(object _sender, System.ComponentModel.CancelEventArgs e);

        public WeakEvent<ClosingCallback> Closing;

        /// <summary>
        /// Clears DesktopManager's mouse events.
        /// </summary>
        public void PreProcessFrame()
        {
            DesktopManager.ClearMouseEvents();
        }

        /// <summary>
        /// Flag that the next release or dispatch adds to the buttons: DoubleLeftClick,
        /// SlowDoubleLeftClick or None.
        /// </summary>
        eMouseButtons AcceptedMultiClick;
        bool PendingMouseDoubleClickEvent;
        bool DoDispatchDoubleClickEvent;
        /// <summary>
        /// Time and screen position of the second click of a slow double click; DoUpdate emits the
        /// event once SlowClickMs has passed since then.
        /// </summary>
        DateTime SlowDoubleClickAcceptTime;
        ipoint SlowDoubleClickPosition;

        /// <summary>
        /// Start time and window position of the click run; both the time and the distance checks
        /// measure from them.
        /// </summary>
        DateTime MultipleLeftClickStartTime;
        int MultipleLeftClickMouseX;
        int MultipleLeftClickMouseY;
        /// <summary>
        /// Accumulated distance the cursor was warped by while wrapping; it is added to later raw
        /// positions so MouseX keeps moving past the edges.
        /// </summary>
        int wrappingX;
        int wrappingY;

        /// <summary>
        /// Publishes the keyboard and text events first, then fires a pending slow double click if
        /// its delay has run out, then swaps in the queued drag-drop events. Example with
        /// DoubleClickTimeMs 500 and SlowClickMs 200: a second left click 300 ms after the first
        /// becomes a pending slow double click, and it is dispatched on the first DoUpdate more
        /// than 200 ms later, unless another button press cancels it first.
        /// </summary>
        public void DoUpdate()
        {
            UpdateKeyboardArrays();
            if (PendingMouseDoubleClickEvent)
            {
                if ((DateTime.Now - SlowDoubleClickAcceptTime).TotalMilliseconds > Preferences.SlowClickMs)
                {
                    DispatchMouseDoubleClick();
                }
            }
            OSDndEvents.Clear();
            lock (m_OSDndEvents_Instant)
            {
                OSDndEvents.AddRange(m_OSDndEvents_Instant);
                m_OSDndEvents_Instant.Clear();
            }
        }
        
        /// <summary>
        /// Each BeginFrame must be paired with an EndFrame, because it pushes ScreenWidth and
        /// ScreenHeight and EndFrame pops them.
        /// </summary>
        public void BeginFrame() {
            // Backbuffers resized here, from where they can properly cascade throughout the frame
            if (ResizeRequested)
            {
                // Marks the layout as needing a rebuild; nothing in this class clears it.
                DirtyLayout = true;
                Renderer.ResizeBackBuffer(WindowDetails, Width, Height);
                var oldScaleX = scalingX;
                var oldScaleY = scalingY;
                Windowing.GetBackBufferScalingFactor(WindowDetails, out scalingX, out scalingY);
                // Font DPI is reset only when a scaling factor really changed, such as after a
                // move to a monitor with different DPI, and not on a plain resize.
                if (Math.Abs(oldScaleX-scalingX)>Single.Epsilon || Math.Abs(oldScaleY-scalingY)>Single.Epsilon)
                {
                	FontManager.ResetFontDPI();
                }
                ResizeRequested = false;
            }
            
            Renderer.SetViewport(WindowDetails.Renderer, 0, 0, Width, Height);
            // The actual drawing setup
            Scene.SetClipRect(0, 0, Width, Height);
            Renderer.Clear(WindowDetails.Renderer, RendererClearFlags.RendererClearColour | RendererClearFlags.RendererClearDepth | RendererClearFlags.RendererClearStencil);
            Scene.Ortho(0, 0, Width, Height, 0.0f, 0.0f, 4.0f);
            Scene.SetMatrix(eMatrix.world, Matrix4.Identity);
            Scene.ScreenWidth.Push(Width);
            Scene.ScreenHeight.Push(Height);
            // The matrix stack is cleared after the world matrix is set.
            Scene.ClearMatrixStack();
        }

        public void EndFrame() {
            // Swaps the current desktop's buffers, not necessarily this one's, so this desktop
            // should be current when EndFrame is called. What is still batched is drawn first.
            VertexManager.Flush();
            Renderer.SwapBuffers(DesktopManager.Current.WindowDetails.Renderer, DesktopManager.Current.WindowDetails.Window);
            Scene.PopClipRect(1);
            // Pops the sizes that BeginFrame pushed.
            Scene.ScreenWidth.Pop();
            Scene.ScreenHeight.Pop();
        }

        #region Input callbacks
        /// <summary>
        /// Only sets a flag; the backbuffer is resized at the next BeginFrame, so sizes stay
        /// constant during a frame and several resize events collapse into one.
        /// </summary>
        void OnWindowResize(int _window, int _width, int _height)
        {
            if (_window != WindowDetails.WindowId) { return; }
            ResizeRequested = true;
        }

        /// <summary>
        /// Queues the key packet under the write lock, then sets DesktopManager's modifier bits.
        /// Only the left-hand Control, Alt and Shift flags in _mod are tested.
        /// </summary>
        private void Keyboard_KeyDown( int _window, KeyModifiers _mod, UInt32 _scancode, Key _sym, bool _isRepeat, UInt32 _unicode )
        {
            if (_window != WindowDetails.WindowId) { return; }
          
            //What the Keyboard statics need to know
            m_lock.EnterWriteLock();
            m_KeyEvents_Instant.Add(new KeyEventPacket(_sym, _scancode, _mod, _isRepeat, true, ""));
            m_lock.ExitWriteLock();

            if ((_mod & KeyModifiers.LControl) == KeyModifiers.LControl)
                DesktopManager.MouseButtons |= eMouseButtons.Control;
            if ((_mod & KeyModifiers.LAlt) == KeyModifiers.LAlt)
                DesktopManager.MouseButtons |= eMouseButtons.Alt;
            if ((_mod & KeyModifiers.LShift) == KeyModifiers.LShift)
                DesktopManager.MouseButtons |= eMouseButtons.Shift;

        }
        /// <summary>
        /// Clears a modifier bit whenever the reported modifiers no longer include its left-hand
        /// key. For example, releasing LShift reports modifiers without LShift, which clears Shift,
        /// while the other bits are left as they are.
        /// </summary>
        private void Keyboard_KeyUp(int _window, KeyModifiers _mod, UInt32 _scancode, Key _sym, bool _isRepeat, UInt32 _unicode)
        {
            if (_window != WindowDetails.WindowId) { return; }

            //What the Keyboard statics need to know
            m_lock.EnterWriteLock();
            m_KeyEvents_Instant.Add(new KeyEventPacket(_sym, _scancode, _mod, _isRepeat, false, ""));
            m_lock.ExitWriteLock();

            if ((_mod & KeyModifiers.LControl) != KeyModifiers.LControl)
                DesktopManager.MouseButtons &= ~eMouseButtons.Control;
            if ((_mod & KeyModifiers.LAlt) != KeyModifiers.LAlt)
                DesktopManager.MouseButtons &= ~eMouseButtons.Alt;
            if ((_mod & KeyModifiers.LShift) != KeyModifiers.LShift)
                DesktopManager.MouseButtons &= ~eMouseButtons.Shift;
        }

        /// <summary>
        /// Each character of the text is queued separately; an empty string queues nothing.
        /// </summary>
        void Keyboard_KeyPress( int _window, int _timestamp, string _text)
        {
            if (_window != WindowDetails.WindowId) { return; }
            m_lock.EnterWriteLock();
            for (int i = _text.Length, c = 0; c < i; c++)
                m_KeyPresses_Instant.Add(_text[c]);
            m_lock.ExitWriteLock();
        }

        /// <summary>
        /// Replaces the public lists with everything queued since the last call and empties the
        /// queues in one locked step. Readers then see one frame's batch until the next DoUpdate.
        /// </summary>
        void UpdateKeyboardArrays()
        {
            //Safely get all the 'instant' keyboard events, and clear them for next event frame
            m_lock.EnterWriteLock();
            KeyEvents.Clear();
            KeyEvents.AddRange(m_KeyEvents_Instant);
            m_KeyEvents_Instant.Clear();

            KeyPresses.Clear();
            KeyPresses.AddRange(m_KeyPresses_Instant);
            m_KeyPresses_Instant.Clear();
            m_lock.ExitWriteLock();
        }

        void DoMagnify()
        {
        }

        /// <summary>
        /// A click continues the run only when it is both soon enough and close enough to the run's
        /// first click.
        /// </summary>
        bool IsValidMultipleClick(double clickTimeLimit)
        {
            return IsTimeValidMultipleClick(clickTimeLimit) && IsPositionValidMultipleClick();
        }

        /// <summary>
        /// Compares with the run's start time, which AddDoubleClickIfAny and the slow-click path
        /// reset to now.
        /// </summary>
        internal bool IsTimeValidMultipleClick(double _clickTimeLimit)
        {
            return (DateTime.Now - MultipleLeftClickStartTime).TotalMilliseconds < _clickTimeLimit;
        }

        /// <summary>
        /// Scales the pointer's distance from the run's first click by the display size relative to
        /// 1680x1080 and allows up to about 10 units per axis. On a 3360-wide display a 5-pixel
        /// move scales to 10 and still passes, while a 6-pixel move scales to 12 and fails.
        /// </summary>
        internal bool IsPositionValidMultipleClick()
        {
            var xDisp = MouseX-MultipleLeftClickMouseX;
            var yDisp = MouseY-MultipleLeftClickMouseY;
            var xScaledDisp = xDisp*DisplayWidth/1680.0f;
            var yScaledDisp = yDisp*DisplayHeight/1080.0f;
            return Math.Abs(xScaledDisp)<=10.0001f &&
                   Math.Abs(yScaledDisp)<=10.0001f;
        }

        private void DoMouseMove(int _windowId, int _x, int _y)
        {
            if (_windowId != WindowDetails.WindowId) { return; }
            
            // Platform coordinates are multiplied by the backbuffer scaling factor so they match
            // render-target pixels.
            _x = (int)(_x*scalingX);
            _y = (int)(_y*scalingY);
            
            // At an edge the cursor is warped to the opposite side and the jump is added to
            // wrappingX/Y. Example, width 800: reaching x = 0 warps to 798 and wrappingX becomes
            // -798; the next event at 797 gives MouseX = 797 - 798 = -1, so movement keeps going
            // left.
            if (WrapCursorAroundScreen)
            {
                int deskWidth = Width;
                int deskHeight = Height;

                int wrappedX = _x;
                if (wrappedX <= 0)
                {
                    wrappedX = deskWidth - 2;
                }
                else if (wrappedX >= deskWidth - 1)
                {
                    wrappedX = 1;
                }

                int wrappedY = _y;
                if (wrappedY <= 0)
                {
                    wrappedY = deskHeight - 2;
                }
                else if (wrappedY >= deskHeight - 1)
                {
                    wrappedY = 1;
                }

                if (wrappedX != _x || wrappedY != _y)
                {
                    // The event that triggers a warp keeps its raw position; only later events get
                    // the offset added.
                    Windowing.SetCursorPosition(WindowDetails.Window, wrappedX, wrappedY);
                    if (_x <= 0)
                    {
                        wrappingX -= (deskWidth - 2);
                    }
                    else if (_x >= deskWidth - 1)
                    {
                        wrappingX += (deskWidth - 2);
                    }
                    if (_y <= 0)
                    {
                        wrappingY -= deskHeight;
                    }
                    else if (_y >= deskHeight - 1)
                    {
                        wrappingY += deskHeight;
                    }
                }
                else
                {
                    _x += wrappingX;
                    _y += wrappingY;
                }
            }
            else
            {
                // Turning wrapping off discards the accumulated offset, so MouseX returns to raw
                // window coordinates.
                wrappingX = 0;
                wrappingY = 0;
            }

            MouseX = _x;
            MouseY = _y;

            int sx, sy;
            // DesktopManager keeps the screen position: window position plus the scaled local
            // position.
            PointToScreen(MouseX, MouseY, out sx, out sy);
            DesktopManager.SetMouseScreenPos(sx, sy);
        }

        private void DoMouseDown(int _windowId, int _x, int _y, int _button)
        {
            if (_windowId != WindowDetails.WindowId) { return; }
            
            _x = (int)(_x*scalingX);
            _y = (int)(_y*scalingY);
            
            // Works on a copy of DesktopManager's buttons, so an event is added only when the
            // flags really change, and pressing an already held button adds nothing.
            eMouseButtons buttons = DesktopManager.MouseButtons;

            switch (_button)
            {
                case 1:
                    buttons |= eMouseButtons.Left;
                    {
                        // Within DoubleClickTimeMs and close enough, the click extends the run.
                        // From the second click on, a gap under SlowClickMs gives a double click
                        // that is sent on release. A longer gap gives a slow double click that
                        // waits for DoUpdate. Otherwise a new run starts at this click.
                        if (IsValidMultipleClick(Desktop.Preferences.DoubleClickTimeMs))
                        {
                            int h = ++MultipleLeftClickCount;
                            if (h >= 2)
                            {
                                if (IsTimeValidMultipleClick(Desktop.Preferences.SlowClickMs))
                                {
                                    AcceptedMultiClick = eMouseButtons.DoubleLeftClick;
                                    DoDispatchDoubleClickEvent = true;
                                    PendingMouseDoubleClickEvent = false;
                                    MultipleLeftClickCount = 0;
                                }
                                else
                                {
                                    AcceptedMultiClick = eMouseButtons.SlowDoubleLeftClick;
                                    PendingMouseDoubleClickEvent = true;
                                    // Restarting the run's clock here lets a third quick left
                                    // click reach the first branch and turn the pending slow
                                    // double click into a normal one.
                                    MultipleLeftClickStartTime = DateTime.Now;
                                    SlowDoubleClickAcceptTime = DateTime.Now;
                                    SlowDoubleClickPosition = DesktopManager.ScreenMouse;
                                }
                            }
                            else
                            {
                                AcceptedMultiClick = eMouseButtons.None;
                            }
                        }
                        else
                        {
                            MultipleLeftClickStartTime = DateTime.Now;
                            MultipleLeftClickMouseX = MouseX;
                            MultipleLeftClickMouseY = MouseY;
                            MultipleLeftClickCount = 1;
                            AcceptedMultiClick = eMouseButtons.None;
                        }
                    }
                    break;
                default:
                    // Any non-left button breaks the click run and cancels a pending slow double
                    // click.
                    MultipleLeftClickCount = 0;
                    PendingMouseDoubleClickEvent = false;
                    break;
            }
            // Button 2 is the middle button and 3 the right, matching the flags set below.
            if (_button == 3)
            { //RMB
                buttons |= eMouseButtons.Right;
            }
            if (_button == 2)
            { //CMB
                buttons |= eMouseButtons.Middle;
            }

            if (buttons!=DesktopManager.MouseButtons)
            {   
                DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, buttons));
                DesktopManager.MouseButtons = buttons;
            }
        }

        private void DoMouseUp(int _windowId, int _x, int _y, int _button)
        {
            if (_windowId != WindowDetails.WindowId) { return; }

            _x = (int)(_x*scalingX);
            _y = (int)(_y*scalingY);
            
            var buttons = DesktopManager.MouseButtons;

            switch (_button)
            {
                case 1:
                    buttons &= ~eMouseButtons.Left;
                    // A fast double click accepted on press is added to the packet of this
                    // release.
                    if (DoDispatchDoubleClickEvent)
                    {
                        AddDoubleClickIfAny(ref buttons);
                        DoDispatchDoubleClickEvent = false;
                    }
                    break;
            }

            if (_button == 3)
            { //RMB
                buttons &= ~eMouseButtons.Right;
            }
            if (_button == 2)
            { //CMB
                buttons &= ~eMouseButtons.Middle;
            }
            
            if (buttons!=DesktopManager.MouseButtons)
            {   
                DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, buttons));
                DesktopManager.MouseButtons = buttons & eMouseButtons.CurrentState; // removes the temporary eMouseButtons flags for double clicks
            }
        }
        
        void DispatchMouseDoubleClick()
        {
            // Emits the slow double click at the position recorded on the second click.
            // ForceEventDispatch marks the packet for delivery even though no button changed. If
            // the pointer has moved too far, the buttons stay the same and no event is added, but
            // the pending state is still cleared.
            eMouseButtons buttons = DesktopManager.MouseButtons;
            
            AddDoubleClickIfAny(ref buttons);
            if (buttons!=DesktopManager.MouseButtons)
            {
                DesktopManager.AddMouseEvent(new MouseEventPacket(SlowDoubleClickPosition, buttons) {ForceEventDispatch = true});
                DesktopManager.MouseButtons = buttons & eMouseButtons.CurrentState; // removes any temporary mouse states
            }

            PendingMouseDoubleClickEvent = false;
            DoDispatchDoubleClickEvent = false;
        }

        /// <summary>
        /// Consumes the accepted multi-click flag whether or not the position check passes, and
        /// restarts the run's clock.
        /// </summary>
        void AddDoubleClickIfAny(ref eMouseButtons buttons)
        {
            if (AcceptedMultiClick!=eMouseButtons.None)
            {
                if (IsPositionValidMultipleClick())
                {
                    buttons |= AcceptedMultiClick;
                }
                AcceptedMultiClick = eMouseButtons.None;
                MultipleLeftClickStartTime = System.DateTime.Now;
            }
        }

        private void DoMouseWheel(int _windowId, int _x, int _y, int _direction)
        {
            if (_windowId != WindowDetails.WindowId) { return; }
            
            // The horizontal value is negated and not scaled, while the vertical one is multiplied
            // by scalingY; each is multiplied by ScrollingSpeed and passed twice.
            _x = -(int)_x;
            _y = (int)(_y*scalingY);

            DesktopManager.AddMouseEvent(new MouseEventPacket(DesktopManager.ScreenMouse, DesktopManager.MouseButtons, _y * Desktop.Preferences.ScrollingSpeed, _y * Desktop.Preferences.ScrollingSpeed, _x * Desktop.Preferences.ScrollingSpeed, _x * Desktop.Preferences.ScrollingSpeed));
        }

        /// <summary>
        /// Only queues the event under the list's monitor lock; DoUpdate moves it into OSDndEvents.
        /// </summary>
        private void DoDragDrop(int windowId, OSDndEventArgs e)
        {
            if (windowId != WindowDetails.WindowId) { return; }
            lock (m_OSDndEvents_Instant)
                m_OSDndEvents_Instant.Add(e);
        }

        /// <summary>
        /// Subtracts the window's position from a screen point; PointToScreen below does the
        /// reverse by adding it.
        /// </summary>
        public ipoint PointToClient(ipoint point)
        {
            Windowing.GetPosition(WindowDetails, out var ox, out var oy);
            return new ipoint(point.x - ox, point.y - oy);
        }

        public void PointToScreen(Int32 lx, Int32 ly, out Int32 sx, out Int32 sy)
        {
            Windowing.GetPosition(WindowDetails, out var ox, out var oy);
            sx = ox + lx;
            sy = oy + ly;
        }

        #endregion

        /// <summary>
        /// Raised by Desktop_OnWindowStateChange with the new state of this window only.
        /// </summary>
        internal WeakEvent<Action<WindowState>> OnWindowStateChange;
        string title;
        bool wrapCursorAroundScreen;

        MouseCursor cursor;
        float scalingX;
        float scalingY;
        public delegate void FocusChangedDelegate(object sender, bool isFocused);
        /// <summary>
        /// Invoked after DesktopManager has been told about a gained focus, for both gains and
        /// losses.
        /// </summary>
        internal FocusChangedDelegate FocusedChanged;
        /// <summary>
        /// Set by the resize callback and consumed by the next BeginFrame.
        /// </summary>
        internal bool ResizeRequested;
        internal bool DirtyLayout;

        #region Private Fields

        /// <summary>
        /// The lock serializes the callback writers with the copy in UpdateKeyboardArrays and with
        /// ClearInputEvents.
        /// </summary>
        ReaderWriterLockSlim m_lock;

        /// <summary>
        /// Rebuilt by UpdateKeyboardArrays on each DoUpdate and cleared by ClearInputEvents.
        /// </summary>
        public List<KeyEventPacket> KeyEvents;
        List<KeyEventPacket> m_KeyEvents_Instant;

        public List<char> KeyPresses;
        List<char> m_KeyPresses_Instant;

        /// <summary>
        /// Holds the drag-drop events of the latest DoUpdate; it is emptied at the start of every
        /// DoUpdate.
        /// </summary>
        public List<OSDndEventArgs> OSDndEvents;
        List<OSDndEventArgs> m_OSDndEvents_Instant;

        #endregion
    }
}
