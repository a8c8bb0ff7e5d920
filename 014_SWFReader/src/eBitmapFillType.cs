/*
 * Bitmap fill wrap modes: bit 0 set means clamp, and bit 1 set means the point-sampled form.
 */
namespace SWFReader
{
    public enum eBitmapFillType
    {
        eRepeat = 0,
        eClamp = 1,
        eRepeatPoint = 2,
        eClampPoint = 3
    };
}
