/*
 * Drag-and-drop event phases numbered 0 to 3: enter, move, drop and leave.
 */
namespace Core.CoreOS.System
{
    public enum eOSDndEventType
    {
        Enter = 0,
        Move,
        Drop,
        Leave
    }
}
