using System;
namespace DnDMaker.Annotations {
  /// <summary>
  /// Indicates that the marked method builds string by format pattern and (optional) arguments.
  /// Parameter, which contains format string, should be given in constructor. The format string 
  /// should be in <see cref="string.Format(IFormatProvider,string,object[])"/>-like form.
  /// </summary>
  /// <example>
  /// <code>
  /// [StringFormatMethod("message")]
  /// void ShowError(string message, params object[] args) { /* do something */ }
  /// 
  /// void Foo() {
  ///   ShowError("Failed: {0}"); // Warning: Non-existing argument in format string
  /// }
  /// </code>
  /// </example>
  [AttributeUsage(
    AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Delegate)]
  public sealed class StringFormatMethodAttribute : Attribute {
    /// <summary>
    /// Pass the name of the parameter that holds the format string. The rest of the arguments fill
    /// its {n} placeholders.
    /// </summary>
    public StringFormatMethodAttribute(string formatParameterName) {
      FormatParameterName = formatParameterName;
    }

    /// <summary>
    /// Names the parameter that holds the format string, so a format-aware checker can match each
    /// {n} placeholder against the arguments given.
    /// </summary>
    public string FormatParameterName { get; private set; }
  }
}
