/*
 * Enums for a three-state existence answer and a gradient shape.
 */
namespace SolbeTec.Resources
{
    public enum LastExists { No = 0, Yes = 1, Probably = 2 };
    public enum eGradientType { Linear, Radial };
}
