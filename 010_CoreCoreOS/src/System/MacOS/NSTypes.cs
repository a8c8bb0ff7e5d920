using System;

namespace Core.CoreOS.System.MacOS
{
    #region Public Structs

    /// <summary>
    /// CGFloat: a double on the 64-bit macOS this code runs on; converts to and from double and
    /// float.
    /// </summary>
    public struct NSFloat
    {
        private double value;

        public static implicit operator NSFloat(double _v) { return new NSFloat { value = _v }; }
        public static implicit operator NSFloat(float _v) { return new NSFloat { value = _v }; }
        public static implicit operator double(NSFloat _v) { return _v.value; }
        public static explicit operator float(NSFloat _v) { return (float)_v.value; }

        public override string ToString() { return value.ToString(); }
    }

    /// <summary>
    /// Layout of NSRect (CGRect): origin, then size.
    /// </summary>
    public struct NSRect
    {
        public NSPoint Origin;
        public NSSize Size;
    }

    #endregion
}
