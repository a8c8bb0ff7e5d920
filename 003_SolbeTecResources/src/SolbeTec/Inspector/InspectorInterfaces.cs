/*
 * Declares the input-acceptor and array add/remove delegate types used by the inspector
 * attributes, plus an empty marker attribute for classes.
 */
using System;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
public delegate bool InspectableInputAcceptor(object _input);

/// <summary>
/// The static methods that InspectableArrayAttribute resolves by name must match this signature
/// exactly for CreateDelegate to succeed.
/// </summary>
public delegate void ArrayAdd(InspectorLayoutContainer _container, object _array, Type _elementType, int _size);

public delegate void ArrayRemove(InspectorLayoutContainer _container, object _array, Type _elementType, int _size);

/////////////////////////////////////////
[AttributeUsage(AttributeTargets.Class)]
public class InspectableClassAttribute : Attribute
{
    /////////////////////////////////////////
    public InspectableClassAttribute()
    {
    }
}
