/*
 * Lossless bitmap format codes with the same numbers as LosslessFormat, but with no Unknown
 * member.
 */
namespace SWFReader
{
    public enum eLosslessFormat
    {
        eLossless8bit = 0x03,    //lossless8bit
        eLossless15bit = 0x04,   //lossless15bit
        eLossless24bit = 0x05,   //lossless24bit
        eLossless32bit = 0x05,   //lossless32bit
    };
}
