using System;

namespace DnDMaker.Annotations
{
    /// <summary>
    /// Indicates that marked element should be localized or not.
    /// <example>
    /// <code>
    /// [LocalizationRequiredAttribute(true)]
    /// class Foo {
    ///   string str = "my string"; // Warning: Localizable string
    /// }
    /// </code>
    /// </example>
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// With no argument, the constructor defaults to true, meaning localization is required.
        /// </summary>
        public LocalizationRequiredAttribute()
            : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        /// Determines whether resharper should highlight calls of this method or not
        public bool Required { get; private set; }
    }
}
