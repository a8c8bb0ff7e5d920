/*
 * Declares a method-only attribute, inherited by overrides, that can record a parameter name; the
 * parameterless constructor leaves ParameterName null.
 */
using System;

namespace DnDMaker.Annotations
{
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
    public NotifyPropertyChangedInvocatorAttribute() { }
    public NotifyPropertyChangedInvocatorAttribute(string parameterName) {
      ParameterName = parameterName;
    }

    public string ParameterName { get; private set; }
  }
}
