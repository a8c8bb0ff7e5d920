/*
 * Filter kinds numbered 0 to 7 in a row, so each value in that range names one filter.
 */
namespace SWFReader
{
    public enum FilterType
    {
        DropShadow = 0x00,
        Blur = 0x01,
        Glow = 0x02,
        Bevel = 0x03,
        GradientGlow = 0x04,
        Convolution = 0x05,
        ColourMatrix = 0x06,
        GradientBevel = 0x07,
    }
}
