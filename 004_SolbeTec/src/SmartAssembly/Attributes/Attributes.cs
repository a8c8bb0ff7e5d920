using System;

namespace SmartAssembly.Attributes
{
  /// <summary>
    /// This attribute prevents a class, struct or field from being captured.
    /// </summary>
  [AttributeUsage(AttributeTargets.Class|AttributeTargets.Struct|AttributeTargets.Field)]
  [DoNotObfuscate]
  [DoNotPrune]	//Ill always have implicit Do not prune with this
  public sealed class DoNotCaptureAttribute : Attribute
  {
    public DoNotCaptureAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute prevents variables in a method or constructor from being captured.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
  public sealed class DoNotCaptureVariablesAttribute : Attribute
  {
    public DoNotCaptureVariablesAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute prevents a method from being taken out of its containing type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class DoNotMoveAttribute : Attribute
  {
    public DoNotMoveAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute prevents a class' methods from being taken out of their containing type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DoNotMoveMethodsAttribute : Attribute
  {
    public DoNotMoveMethodsAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute prevents a class, struct, constructor or method from being obfuscated by Control Flow.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
  public sealed class DoNotObfuscateControlFlowAttribute : Attribute
  {
    public DoNotObfuscateControlFlowAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute prevents a class from being converted to a sealed type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DoNotSealTypeAttribute : Attribute
  {
    public DoNotSealTypeAttribute()
        {
        }
  }

  /// <summary>
  /// Specifies that the strings in this class (method) must be encoded.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
  public sealed class EncodeStringsAttribute : Attribute
  {
    public EncodeStringsAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute specifies a class, struct, constructor or method that must be obfuscated by Control Flow.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
  public sealed class ObfuscateControlFlowAttribute : Attribute
  {
    public ObfuscateControlFlowAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute specifies a method that must be reported by Exception Manager.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class ReportExceptionAttribute : Attribute
  {
    public ReportExceptionAttribute()
        {
        }
  }

  /// <summary>
  /// This attribute specifies a constructor or a method that must be reported by Feature Usage Reporter.
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
  public sealed class ReportUsageAttribute : Attribute
  {
    public ReportUsageAttribute()
        {
        }
	
    public ReportUsageAttribute(string featureName)
    {
    }
  }
}
