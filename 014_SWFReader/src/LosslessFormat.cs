/*
 * Lossless bitmap format codes; Unknown is -1, so it cannot equal any of the non-negative format
 * codes.
 */
namespace SWFReader
{

    public enum LosslessFormat
    {
        Unknown = -1,
        Lossless8bit = 0x03,    //lossless8bit
        Lossless15bit = 0x04,   //lossless15bit
        Lossless24bit = 0x05,   //lossless24bit
        Lossless32bit = 0x05,   //lossless32bit
    }
}
