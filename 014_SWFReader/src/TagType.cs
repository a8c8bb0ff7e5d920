/*
 * Names the numeric tag codes of SWF records, grouped by role rather than by number. Casting a
 * code that has no member gives an unnamed TagType value, not Unknown, so Enum.IsDefined is needed
 * to tell the two apart.
 */
namespace SWFReader
{
	public enum TagType
    {
        Unknown             = -1,			//Unknown must always be negative. Other values can be assigned, but we need to keep these the same as they are in the swf file

        // Control.
        End                 = 0,
        ShowFrame           = 1,
        SetBackgroundColour = 9,
        DoAction            = 12,
        FrameLabel          = 43,
        
        // Definitions.
        DefineShape         = 2,
        DefineShape2        = 22,
        DefineShape3        = 32,
        DefineShape4        = 83,
        DefineBits          = 6,
        DefineBitsJPEG2     = 21,
        DefineBitsJPEG3     = 35,
        DefineBitsLossless  = 20,
        DefineBitsLossless2 = 36,
        DefineButton        = 7,
        DefineButton2       = 34,
        DefineButtonSound   = 17,
        DefineButtonCxform  = 23,
        DefineFont          = 10,
        DefineFont2         = 48,
        DefineFont3         = 75,
        DefineText          = 11,
        DefineText2         = 33,
        DefineEditText      = 37,
        DefineSound         = 14,
        DefineMorphShape    = 46,
        DefineMorphShape2   = 84,
        DefineSprite        = 39,
        DefineScalingGrid   = 78,
        DefineVideoStream   = 60,
        VideoFrame          = 61,
        JPEGTables          = 8,

        // Display list.
        PlaceObject         = 4,
        PlaceObject2        = 26,
        PlaceObject3        = 70,
        RemoveObject        = 5,
        RemoveObject2       = 28,

        // Control flow.
        StartSound          = 15,
        StartSound2         = 89,

        // Streaming sound.
        SoundStreamHead     = 18,
        SoundStreamHead2    = 45,
        SoundStreamBlock    = 19,

        // Misc.
        ImportAssets        = 57,
        ImportAssets2       = 71,
        FileAttributes      = 69,
        InitAction          = 59,
        DoABC               = 82,
    }
}
