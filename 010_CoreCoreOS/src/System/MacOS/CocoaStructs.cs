/*
 * Cocoa geometry structs built from NSFloat fields, plus the gesture kinds that
 * GetGestureEventPinch queries.
 */
namespace Core.CoreOS.System.MacOS
{
    #region Public Structs

    public enum eGestureType
    {
        Magnification = 0,
        Rotation,
    }
    public struct NSPoint
    {
        public NSFloat X;
        public NSFloat Y;
    }

    public struct NSSize
    {
        public NSFloat Width;
        public NSFloat Height;
    }

    #endregion
}
