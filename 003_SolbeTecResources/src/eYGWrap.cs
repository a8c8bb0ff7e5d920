/*
 * Three wrap modes; default value zero is NoWrap, the first declared.
 */
namespace SolbeTec.Resources;
public enum eYGWrap
{
    YGWrapNoWrap,
    YGWrapWrap,
    YGWrapWrapReverse,
}
