/*
 * Gradient spread modes as two-bit values 0 to 3, with 3 reserved.
 */
namespace SWFReader
{
    public enum GradientSpreadMode
    {
        Pad = 0x00,
        Reflect = 0x01,
        Repeat = 0x02,
        Reserved = 0x03,
    }
}
