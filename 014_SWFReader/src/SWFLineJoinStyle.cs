/*
 * Join styles with the same numbers as LineJoinStyle, so the two convert by a plain numeric cast.
 */
namespace SWFReader
{
    public enum SWFLineJoinStyle
    {
        Round = 0x00,
        Bevel = 0x01,
        Miter = 0x02,
    }
}
