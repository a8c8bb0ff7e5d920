/*
 * Marker attribute with no data, allowed only on classes, structs, enums and interfaces.
 */
using System;

namespace Attributes.TypeTargets
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
	internal sealed class TypeOnlyMarkerAttribute : Attribute
	{
	}
}
