using Core.CoreOS.Input;
using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics
{
    /// <summary>A change of the mouse buttons (or a wheel move) at a screen position.</summary>
    public class MouseEventPacket
    {
        public ipoint Position;
        public eMouseButtons Buttons;

        /// <summary>Vertical and horizontal wheel movement, already scaled by the scrolling speed, and the same before any acceleration.</summary>
        public int WheelDelta;
        public int RawWheelDelta;
        public int HorizontalWheelDelta;
        public int RawHorizontalWheelDelta;

        /// <summary>Set when the event must reach handlers even if the buttons look unchanged.</summary>
        public bool ForceEventDispatch;

        public MouseEventPacket(ipoint _position, eMouseButtons _buttons, int _wheelDelta = 0, int _rawWheelDelta = 0, int _horizontalWheelDelta = 0, int _rawHorizontalWheelDelta = 0)
        {
            Position = new ipoint(_position.x, _position.y);
            Buttons = _buttons;
            WheelDelta = _wheelDelta;
            RawWheelDelta = _rawWheelDelta;
            HorizontalWheelDelta = _horizontalWheelDelta;
            RawHorizontalWheelDelta = _rawHorizontalWheelDelta;
        }
    }

    /// <summary>A key going down or up.</summary>
    public class KeyEventPacket
    {
        public Key Key;
        public uint ScanCode;
        public KeyModifiers Modifiers;
        public bool IsRepeat;
        public bool IsDown;
        public string Text;

        public KeyEventPacket(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _isRepeat, bool _isDown, string _text)
        {
            Key = _key;
            ScanCode = _scanCode;
            Modifiers = _modifiers;
            IsRepeat = _isRepeat;
            IsDown = _isDown;
            Text = _text;
        }
    }

    /// <summary>Timings and speeds of mouse input on desktops.</summary>
    public class DesktopPreferences
    {
        /// <summary>Two left clicks closer than this count as a double click.</summary>
        public int DoubleClickTimeMs = 500;

        /// <summary>A second click later than this (but within DoubleClickTimeMs) is a slow double click, sent this long after it.</summary>
        public int SlowClickMs = 250;

        /// <summary>Wheel units per wheel notch.</summary>
        public int ScrollingSpeed = 1;
    }

    public enum eCmpFunc
    {
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }

    public enum eStencilOp
    {
        Keep = 1,
        Zero = 2,
        Replace = 3,
        Incrsat = 4,
        Decrsat = 5,
        Invert = 6,
        Incr = 7,
        Decr = 8
    }
}
