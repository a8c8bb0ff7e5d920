/*
 * Chooses between integer and floating-point layouts for InspectableRangeAttribute.
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public enum eInspectorRangeType
{
    Int,
    Float,
    /// <summary>
    /// An alias with the same value as Int.
    /// </summary>
    Integer = Int,
}
