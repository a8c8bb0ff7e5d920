/*
 * Names the numeric codes used in SWF (Flash) file structures: fill style types, filter IDs,
 * gradient interpolation and spread modes, lossless bitmap formats, line cap and join styles, and
 * tag type codes. Everything here is an enum with explicit int values, so a raw number read from a
 * file can be cast to the matching type.
 */
using System.IO;

namespace SWFReader
{
    /// <summary>
    /// Gradient codes sit in the 0x1x range and bitmap codes in the 0x4x range. Among the bitmap
    /// codes, bit 0 selects clipped rather than repeating, and bit 1 selects non-smoothed.
    /// </summary>
    public enum FillType : int
    {
        Solid = 0x00,
        LinearGradient = 0x10,
        RadialGradient = 0x12,
        FocalRadialGradient = 0x13,
        RepeatingBitmap = 0x40,
        ClippedBitmap = 0x41,
        NonSmoothedRepeatingBitmap = 0x42,
        NonSmoothedClippedBitmap = 0x43
    }

    public enum FilterType : int
    {
        DropShadow = 0,
        Blur = 1,
        Glow = 2,
        Bevel = 3,
        GradientGlow = 4,
        Convolution = 5,
        ColourMatrix = 6,
        GradientBevel = 7
    }

    /// <summary>
    /// Values 0 to 3 cover all four codes a two-bit field can hold, so every decoded value maps to
    /// a member.
    /// </summary>
    public enum GradientInterpolationMode : int
    {
        NormalRGB = 0,
        LinearRGB = 1,
        Reserved1 = 2,
        Reserved2 = 3
    }

    /// <summary>
    /// As with interpolation mode, 0 to 3 cover all four two-bit codes.
    /// </summary>
    public enum GradientSpreadMode : int
    {
        Pad = 0,
        Reflect = 1,
        Repeat = 2,
        Reserved = 3
    }

    /// <summary>
    /// Lossless24bit and Lossless32bit share 5, so they compare equal and a switch can carry only
    /// one case for them. Unknown (-1) lies outside the codes.
    /// </summary>
    public enum LosslessFormat : int
    {
        Unknown = -1,

        Lossless8bit = 3,
        Lossless15bit = 4,
        Lossless24bit = 5,
        Lossless32bit = 5
    }

    public enum LineCapStyle : int
    {
        Round = 0,
        None = 1,
        Square = 2
    }

    public enum LineJoinStyle : int
    {
        Round = 0,
        Bevel = 1,
        Miter = 2
    }

    /// <summary>
    /// The numbering matches LineCapStyle member for member, so a cast between the two keeps the
    /// meaning.
    /// </summary>
    public enum SWFLineCapStyle : int
    {
        Round = 0,
        None = 1,
        Square = 2,
    }

    public enum SWFLineJoinStyle : int
    {
        Round = 0,
        Bevel = 1,
        Miter = 2,
    }

    /// <summary>
    /// Codes without a member, such as 3 or 13, still cast to TagType but have no name. Unknown
    /// (-1) is never a code read from a file.
    /// </summary>
    public enum TagType : int
    {
        Unknown = -1,
        End = 0,
        ShowFrame = 1, // 0x0001
        DefineShape = 2, // 0x0002
        PlaceObject = 4, // 0x0004
        RemoveObject = 5, // 0x0005
        DefineBits = 6, // 0x0006
        DefineButton = 7, // 0x0007
        JPEGTables = 8, // 0x0008
        SetBackgroundColour = 9, // 0x0009
        DefineFont = 10, // 0x000A
        DefineText = 11, // 0x000B
        DoAction = 12, // 0x000C
        DefineSound = 14, // 0x000E
        StartSound = 15, // 0x000F
        DefineButtonSound = 17, // 0x0011
        SoundStreamHead = 18, // 0x0012
        SoundStreamBlock = 19, // 0x0013
        DefineBitsLossless = 20, // 0x0014
        DefineBitsJPEG2 = 21, // 0x0015
        DefineShape2 = 22, // 0x0016
        DefineButtonCxform = 23, // 0x0017
        PlaceObject2 = 26, // 0x001A
        RemoveObject2 = 28, // 0x001C
        DefineShape3 = 32, // 0x0020
        DefineText2 = 33, // 0x0021
        DefineButton2 = 34, // 0x0022
        DefineBitsJPEG3 = 35, // 0x0023
        DefineBitsLossless2 = 36, // 0x0024
        DefineEditText = 37, // 0x0025
        DefineSprite = 39, // 0x0027
        FrameLabel = 43, // 0x002B
        SoundStreamHead2 = 45, // 0x002D
        DefineMorphShape = 46, // 0x002E
        DefineFont2 = 48, // 0x0030
        ImportAssets = 57, // 0x0039
        InitAction = 59, // 0x003B
        DefineVideoStream = 60, // 0x003C
        VideoFrame = 61, // 0x003D
        FileAttributes = 69, // 0x0045
        PlaceObject3 = 70, // 0x0046
        ImportAssets2 = 71, // 0x0047
        DefineFont3 = 75,
        DefineScalingGrid = 78,
        DoABC = 82,
        DefineShape4 = 83,
        DefineMorphShape2 = 84,
        StartSound2 = 89,
    }
}
