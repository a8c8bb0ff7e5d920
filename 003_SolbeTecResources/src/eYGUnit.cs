/*
 * Four unit kinds; default value zero is Undefined, the first declared.
 */
namespace SolbeTec.Resources;
public enum eYGUnit
{
    YGUnitUndefined,
    YGUnitPoint,
    YGUnitPercent,
    YGUnitAuto,
}
