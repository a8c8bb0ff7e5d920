/*
 * States a window can be in: normal, minimized, maximized or fullscreen.
 */
namespace Core.CoreOS.Graphics
{
    public enum WindowState
    {
        Normal,
        Minimized,
        Maximized,
        Fullscreen
    } /* WindowState */
}
