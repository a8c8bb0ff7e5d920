/*
 * A float paired with a unit, serialisable as a data contract, with copy constructors and an
 * equality that compares the unit first.
 */
using System;
using System.Runtime.Serialization;

namespace SolbeTec.Resources;

[DataContract]
public class FlexValue(float _value, eYGUnit _unit) : IEquatable<FlexValue>
{
	[DataMember] public float value { get; set; } = _value;
	[DataMember] public eYGUnit unit { get; set; } = _unit;

	public bool IsDefault => value == 0 && unit == eYGUnit.YGUnitUndefined;
	public bool IsZeroPoint => value == 0 && unit == eYGUnit.YGUnitPoint;

	public FlexValue()
		: this(0, eYGUnit.YGUnitUndefined)
	{ }

	public FlexValue(FlexValue _other)
		: this(_other.value, _other.unit)
	{ }

	public override bool Equals(object? obj) => Equals(obj as FlexValue);

	public bool Equals(FlexValue? other)
	{
		if (other == null)
			return false;

		if (ReferenceEquals(this, other))
			return true;

		if (unit != other.unit)
			return false;

		// For undefined and auto the value is ignored, so (5, Auto) equals (0, Auto), while (5,
		// Point) and (0, Point) differ at the value check.
		if (unit == eYGUnit.YGUnitUndefined || unit == eYGUnit.YGUnitAuto)
			return true;

		return value == other.value;
	}
}
