using System;

namespace SmartAssembly.Attributes
{
    /// <summary>
    /// Marks a type or member whose name must stay as written (it is found by reflection or
    /// serialisation).
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotObfuscateAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a type or member to keep even when nothing calls it directly.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DoNotPruneAttribute : Attribute
    {
    }
}
