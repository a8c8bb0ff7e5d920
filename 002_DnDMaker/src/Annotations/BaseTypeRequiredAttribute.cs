using System;

namespace DnDMaker.Annotations
{
  /// <summary>
  /// When applied to target attribute, specifies requirement for any type marked 
  /// with the target attribute to implement or inherit specific type or types
  /// </summary>
  /// <example>
  /// <code>
  /// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
  /// public class ComponentAttribute : Attribute {}
  /// 
  /// [Component] // ComponentAttribute requires implementing IComponent interface
  /// public class MyComponent : IComponent {}
  /// </code>
  /// </example>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  [BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute
  {
    /// <summary>
    /// The base type is mandatory, and any type carrying the marked attribute must inherit or
    /// implement it.
    /// </summary>
    public BaseTypeRequiredAttribute([NotNull] Type baseType)
    {
      BaseType = baseType;
    }

    /// <summary>
    /// Set only once in the constructor and never null.
    /// </summary>
    [NotNull] public Type BaseType { get; private set; }
  }
}
