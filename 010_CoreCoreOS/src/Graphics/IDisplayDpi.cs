/*
 * Interface exposing a display's pixel size and its native horizontal and vertical DPI.
 */
namespace Core.CoreOS.Graphics
{
    interface IDisplayDpi
    {
        int Width { get; }
        int Height { get; }
        int NativeDpiX { get; }
        int NativeDpiY { get;  }
    }
}
