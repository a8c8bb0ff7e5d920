/*
 * Text alignment values 0 to 3; eLeft is 0, so a default value means left alignment.
 */
namespace SWFReader
{
    public enum eAlignment
    {
        eLeft = 0,
        eRight = 1,
        eCenter = 2,
        eJustify = 3
    };
}
