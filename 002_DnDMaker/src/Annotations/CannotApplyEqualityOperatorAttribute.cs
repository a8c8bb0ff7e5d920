using System;

namespace DnDMaker.Annotations
{
    /// <summary>
    /// Indicates that target type should not be used with equality operator (==),
    /// because it's a value type or doesn't override Object.Equals(object obj)
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }
}
