/*
 * Fill style kinds; eInvalid is 0, so a default value reads as invalid.
 */
namespace SWFReader
{
    public enum eFillStyleType
    {
        eInvalid,
        eSolid,
        eGradient,
        eBitmap
    };
}
