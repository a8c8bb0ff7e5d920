/*
 * Declares a marker attribute with no members, allowed on methods, parameters, properties,
 * delegates and fields.
 */
using System;

namespace DnDMaker.Annotations
{
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate |
    AttributeTargets.Field)]
  public sealed class ItemNotNullAttribute : Attribute { }
}
