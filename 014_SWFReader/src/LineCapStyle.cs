/*
 * Line end cap styles; Round is 0, so a default value means round caps.
 */
namespace SWFReader
{
    public enum LineCapStyle
    {
        Round = 0x00,
        None = 0x01,
        Square = 0x02,
    }
}
