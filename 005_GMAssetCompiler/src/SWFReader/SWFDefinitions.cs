/*
 * Internal enums for converted SWF content: dictionary item kinds, display-list entries, lossless
 * and bitmap encodings, fill styles, gradients and text alignment.
 */
namespace SWFReader
{
    public enum eDictionaryItemType : int
    {
        /// <summary>
        /// eInvalid is 0, so a default-initialised field reads as invalid.
        /// </summary>
        eInvalid,
        eShape,
        eBitmap,
        eFont,
        eTextField,
        eSprite
    }

    public enum eDLTag : int
    {
        ePlace,
        eShowFrame,
    }

    public enum eLosslessFormat : int
    {
        eLossless8bit = 3,
        eLossless15bit = 4,
        eLossless24bit = 5,
        /// <summary>
        /// Shares 5 with eLossless24bit, so the two members compare equal.
        /// </summary>
        eLossless32bit = 5
    }

    /// <summary>
    /// The implicit numbering runs 0 to 9 and differs from eLosslessFormat: for example,
    /// eLossless8bit is 5 here but 3 there. Convert between the two by name, not by cast.
    /// </summary>
    public enum eBitmapType : int
    {
        eJPEGNoHeader,
        eJPEG,
        eJPEGWithAlpha,
        ePNG,
        Gif,
        eLossless8bit,
        eLossless15bit,
        eLossless24bit,
        eLossless8bitA,
        eLossless32bit,
    }

    public enum eBitmapFillType : int
    {
        eRepeat,
        eClamp,
        eRepeatPoint,
        eClampPoint,
    }

    public enum eGradientType : int
    {
        eLinear,
        eRadial,
    }

    public enum eFillStyleType : int
    {
        /// <summary>
        /// eInvalid is 0, so an unset fill style reads as invalid.
        /// </summary>
        eInvalid,
        eSolid,
        eGradient,
        eBitmap,
    }

    public enum eAlignment : int
    {
        eLeft,
        eRight,
        eCenter,
        eJustify
    }
}
