/*
 * Bitmap encodings numbered from 0 in declaration order, so inserting a member renumbers every
 * member after it.
 */
namespace SWFReader
{
    public enum eBitmapType
    {
        eJPEGNoHeader,
        eJPEG,
        eJPEGWithAlpha,
        ePNG,
        eGIF,
        eLossless8bit,
        eLossless15bit,
        eLossless24bit,
        eLossless8bitA,
        eLossless32bit
    };
}
