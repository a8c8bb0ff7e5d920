/*
 * Gradient shapes; eLinear is 0, so a default value means a linear gradient.
 */
namespace SWFReader
{
    public enum eGradientType
    {
        eLinear = 0,
        eRadial = 1
    };
}
