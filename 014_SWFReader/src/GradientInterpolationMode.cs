/*
 * Gradient colour interpolation modes as two-bit values, with 2 and 3 reserved.
 */
namespace SWFReader
{
    public enum GradientInterpolationMode
    {
        NormalRGB = 0x00,
        LinearRGB = 0x01,
        Reserved1 = 0x02,
        Reserved2 = 0x03,
    }
}
