/*
 * Cap styles with the same numbers as LineCapStyle, so the two convert by a plain numeric cast.
 */
namespace SWFReader
{
    public enum SWFLineCapStyle
    {
        Round = 0x00,
        None = 0x01,
        Square = 0x02,
    }
}
