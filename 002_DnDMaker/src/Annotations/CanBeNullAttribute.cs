/*
 * Declares a marker attribute with no members, allowed on methods, parameters, properties,
 * delegates, fields and events.
 */
using System;

namespace DnDMaker.Annotations
{
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | 
    AttributeTargets.Field | AttributeTargets.Event)]
  public sealed class CanBeNullAttribute : Attribute { }
}
