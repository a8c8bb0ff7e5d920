/*
 * Six justification choices; default value zero is FlexStart, the first declared.
 */
namespace SolbeTec.Resources;
public enum eYGJustify
{
    YGJustifyFlexStart,
    YGJustifyCenter,
    YGJustifyFlexEnd,
    YGJustifySpaceBetween,
    YGJustifySpaceAround,
    YGJustifySpaceEvenly,
}
