/*
 * Keeps a static registry of desktops whose ids come from the store's alloc call, plus a
 * back-to-front list of those ids that drives TopDesktop, focus and hit testing. Initialise must
 * run first, because it creates the store and the depth list. The first desktop added becomes both
 * primary and current, and the Current-based properties read whichever desktop set last selected.
 * Mouse event packets are queued under a lock and replayed in order through ProcessMouseEvents
 * until ClearMouseEvents empties the queue.
 */
namespace SolbeTec.Graphics
{
    using System.Collections.Generic;
    using global::Core.CoreOS.Graphics;
    using Core.Utils;

    public static class DesktopManager
    {
        /// <summary>
        /// The id returned by alloc is the key used by Get, free, set and the depth order.
        /// </summary>
        private static yyStackAlloc<Desktop> Desktops;
        /// <summary>
        /// Null until the first Add or a successful set. The Current* properties below need it to
        /// be non-null, unlike MouseX, MouseY, Width and Height, which return 0.
        /// </summary>
        public static Desktop Current;

        public static int CurrentDesktopWidth => Current.Width;
        public static int CurrentDesktopHeight => Current.Height;
        public static int CurrentDisplayWidth => Current.DisplayWidth;
        public static int CurrentDisplayHeight => Current.DisplayHeight;
        public static int CurrentMaxTextureSize => 16384;
        public static int CurrentDpiX => Current.DpiX;
        public static int CurrentNativeDpiX => Current.NativeDpiX;

        public static bool Exists(int _id)
        {
            return Get(_id) != null;
        }

        public static void Close(int _id)
        {
            Get(_id).Close();
        }

        public static ipoint PointToClient(int _id, ipoint _point)
        {
            Desktop desk = Get(_id);
            if (desk != null)
                return desk.PointToClient(_point);

            // With no desktop for _id, this falls back to the current desktop's mouse position, or
            // (0,0) when there is no current desktop.
            return new ipoint(MouseX, MouseY);
        }

        public static int MouseX 
        { 
            get 
            {
                if (Current == null)
                {
                    return 0;
                }
                return Current.MouseX; 
            }
        }

        public static int MouseY
        {
            get 
            {
                if (Current == null)
                {
                    return 0;
                }
                return Current.MouseY; 
            }
        }

        public static int Width
        {
            get 
            {
                if (Current == null)
                {
                    return 0;
                }
                return Current.Width; 
            }
        }

        public static int Height
        {
            get 
            {
                if (Current == null)
                {
                    return 0;
                }
                return Current.Height; 
            }
        }

        public static eMouseButtons MouseButtons { get; internal set; }

        private static List<MouseEventPacket> m_mouseEvents = new List<MouseEventPacket>();
        public static bool HasMouseEvents
        {
            // Takes the same lock as the add, clear and process methods.
            get { lock(m_mouseEvents) { return m_mouseEvents.Count > 0; } }
        }

        public static int TopDesktop
        {
            // The last entry is the front-most desktop, and -1 is returned when the list is empty.
            get { if (m_desktopDepthOrder.Count <= 0) return -1; return m_desktopDepthOrder[m_desktopDepthOrder.Count - 1]; }
        }

        public static int PrimaryDesktop { get; private set; }

        /// <summary>
        /// Ids ordered back to front, so the last entry is on top.
        /// </summary>
        private static List<int> m_desktopDepthOrder = null;
        public static IReadOnlyList<int> DesktopDepthOrder { get { return m_desktopDepthOrder; } }

        private static ipoint m_screenMouse = new ipoint();
        internal static void SetMouseScreenPos(int _screenPosX, int _screenPosY)
        {
            m_screenMouse.x = _screenPosX;
            m_screenMouse.y = _screenPosY;
        }

        public static int ScreenMouseX => m_screenMouse.x;
        public static int ScreenMouseY => m_screenMouse.y;
        public static ipoint ScreenMouse => m_screenMouse;

        public static int Length
        {
            get { return Desktops.Length; }
        }

        public static void Initialise()
        {
            // With PrimaryDesktop reset to -1, the next Add becomes primary and current.
            PrimaryDesktop = -1;
            Desktops = new yyStackAlloc<Desktop>(20);
            Current = null;
            m_desktopDepthOrder = new List<int>();
            MouseButtons = eMouseButtons.None;
        }

        public static Desktop Get(int _desktop)        
        {
            // An id of -1 stands for the primary desktop. Before Initialise, Desktops is null, so
            // the result is null rather than an exception.
            if (_desktop == -1) _desktop = PrimaryDesktop;
            return Desktops?[_desktop];
        }

        private static int GetId(Desktop _desk)
        {
            // Compares each slot with == and returns -1 for a desktop that is not stored.
            for (int i = Desktops.Length-1; i >= 0; i--)
            {
                if (Desktops[i] == _desk) return i;
            }
            return -1;
        }

        public static int Add(int _width, int _height, string _title, WindowState initialState)
        {
            var desk = new Desktop(_width, _height, _title, initialState);
            int id = Desktops.alloc(desk);

            // A new desktop goes on top, so adding ids 0 then 1 gives [0,1] and TopDesktop is 1.
            m_desktopDepthOrder.Add(id);

            // Only the first Add sets the primary window details and Current; later Adds leave
            // both unchanged.
            if (PrimaryDesktop < 0)
            {
                PrimaryDesktop = id;

                Windowing.PrimaryWindowDetails = desk.WindowDetails;
                Current = desk;
            }

            return id;
        }

        internal static bool IsApplicationBackground()
        {
            // Any focused desktop makes this false. With none focused, or none stored, the
            // application counts as in the background.
            foreach(Desktop d in Desktops)
            {
                if (d.Focused)
                    return false;
            }

            return true;
        }

        internal static void Desktop_GotFocus(Desktop _desk)
        {
            int id = GetId(_desk);
            if (id != -1) ShiftDesktopDepthToTop(id);
        }

        private static void ShiftDesktopDepthToTop(int deskId)
        {
            // A single entry needs no reordering. Remove drops the first match and Add appends it,
            // so bringing 0 forward in [0,1,2] gives [1,2,0].
            if (m_desktopDepthOrder.Count > 1)
            {
                m_desktopDepthOrder.Remove(deskId);
                m_desktopDepthOrder.Add(deskId);
            }
        }

        public static void free(int _index)
        {
            // Destroy runs before the slot is released. PrimaryDesktop and Current are not changed
            // here.
            Desktops[_index].Destroy();
            Desktops.free(_index);
            m_desktopDepthOrder.Remove(_index);
        }

        public static Desktop set(int _index)
        {
            // An out-of-range index returns null and leaves Current as it was.
            if (_index < 0 || _index >= Desktops.Length) return null;

            Current = Desktops[_index];
            return Current;
        }

        public static void BringToFront(int _index)
        {
            if (_index >= 0 && _index < Desktops.Length)
            {
                Desktops[_index].BringToFront();
                ShiftDesktopDepthToTop(_index);
            }
        }

        public static int FindContainingDesktop(ipoint _screenMouse, int _ignoreDeskId = -1)
        {
            // The search walks front to back, so the topmost desktop under the point wins, and
            // _ignoreDeskId lets the caller skip one desktop.
            for (int i = m_desktopDepthOrder.Count - 1; i >= 0; i--)
            {
                int deskId = m_desktopDepthOrder[i];
                if (deskId == _ignoreDeskId) continue;

                if (IsMouseOverDesktop(_screenMouse, deskId))
                    return deskId;
            }

            return -1;
        }

        public static bool IsMouseOverDesktop(ipoint _screenMouse, int _desktopId)
        {
            var desk = Desktops[_desktopId];
            if (desk != null)
            {
                // get mouse pos in desktop space
                ipoint localMouse = desk.PointToClient(_screenMouse);

                // Both bounds are inclusive, so with a width of 800 any local x from 0 to 800
                // counts as over the desktop.
                if (localMouse.x < 0 || localMouse.x > desk.Width) return false;
                if (localMouse.y < 0 || localMouse.y > desk.Height) return false;
                return true;
            }
            return false;
        }

        internal static void AddMouseEvent(MouseEventPacket _event)
        {
            lock (m_mouseEvents)
            {
                m_mouseEvents.Add(_event);
            }
        }

        internal static void ClearMouseEvents()
        {
            lock (m_mouseEvents)
            {
                m_mouseEvents.Clear();
            }
        }

        public static void ProcessMouseEvents(System.Action<MouseEventPacket> _process)
        {
            // The callback runs while the lock is held, so an AddMouseEvent on another thread
            // waits until processing ends. Packets stay queued afterwards.
            lock (m_mouseEvents)
            {
                for (int i = 0; i < m_mouseEvents.Count; i++)
                {
                    MouseEventPacket mouseEventPacket = m_mouseEvents[i];
                    _process(mouseEventPacket);
                }
            }
        }
    }
}
