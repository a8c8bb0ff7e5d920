/*
 * Fill style kinds by type code: 0x1_ codes are gradients, and in 0x40 to 0x43 bit 0 means clipped
 * and bit 1 non-smoothed.
 */
namespace SWFReader
{
    public enum FillType
    {
        Solid = 0x00,
        LinearGradient = 0x10,
        RadialGradient = 0x12,
        FocalRadialGradient = 0x13,
        RepeatingBitmap = 0x40,
        ClippedBitmap = 0x41,
        NonSmoothedRepeatingBitmap = 0x42,
        NonSmoothedClippedBitmap = 0x43,
    }
}
