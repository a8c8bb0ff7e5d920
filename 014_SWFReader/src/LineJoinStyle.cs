/*
 * Line join styles; Round is 0, so a default value means round joins.
 */
namespace SWFReader
{
    public enum LineJoinStyle
    {
        Round = 0x00,
        Bevel = 0x01,
        Miter = 0x02,
    }
}
