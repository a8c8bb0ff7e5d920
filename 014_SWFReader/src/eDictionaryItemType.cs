/*
 * Dictionary entry kinds; eInvalid is 0, so a default value reads as invalid.
 */
namespace SWFReader
{
    public enum eDictionaryItemType
    {
        eInvalid,
        eShape,
        eBitmap,
        eFont,
        eTextField,
        eSprite,
        eSound
    };
}
