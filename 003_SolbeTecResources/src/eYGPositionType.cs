/*
 * Three position types; default value zero is Static, the first declared.
 */
namespace SolbeTec.Resources;
public enum eYGPositionType
{
    YGPositionTypeStatic,
    YGPositionTypeRelative,
    YGPositionTypeAbsolute,
}
