/*
 * Marker attribute for constructors and methods; the second constructor accepts a string and does
 * not store it.
 */
using System;

namespace Attributes.Properties
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    internal sealed class MethodMarkerAttribute : Attribute
    {
        public MethodMarkerAttribute()
        {
        }

        public MethodMarkerAttribute(string value)
        {
        }
    }
}
