/*
 * After SWFBaseTag.Parse, reads a three-byte SWFRGB background colour whose alpha stays 255, and
 * returns the base result.
 */
namespace SWFReader
{
    public sealed class SWFSetBackgroundColourTag : SWFBaseTag
    {
        public SWFRGB BackgroundColour;

        public SWFSetBackgroundColourTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool bRet = base.Parse(_br);
            BackgroundColour = new SWFRGB();
            BackgroundColour.Parse(_br);
            return bRet;
        }
    }
}
