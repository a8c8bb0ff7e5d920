/*
 * Inspector attribute for arrays that carries add and remove delegates plus a reorder flag.
 * Attribute arguments cannot be delegates, so the object-array constructor takes each delegate as
 * a Type and a method name and resolves it by reflection into an ArrayAdd or ArrayRemove. The copy
 * constructor shares the same delegate instances.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableArrayAttribute : InspectableAttribute
{
    /// <summary>
    /// Both delegates stay null unless the object-array constructor built them or they were copied
    /// from an instance that has them.
    /// </summary>
    public readonly ArrayAdd AddElement;
    public readonly ArrayRemove RemoveElement;
    public bool AllowReorder { get; set; } = true;

    /////////////////////////////////////////
    public InspectableArrayAttribute()
    {
    }

    /////////////////////////////////////////
    public InspectableArrayAttribute(InspectableArrayAttribute _attrib) : base(_attrib)
    {
        AddElement = _attrib.AddElement;
        RemoveElement = _attrib.RemoveElement;
        AllowReorder = _attrib.AllowReorder;
    }

    /////////////////////////////////////////
    public InspectableArrayAttribute(string _localisedname, string _localiseddescription,
        bool _allowReorder) :
        base(_localisedname, _localiseddescription, 59)
    {
        AllowReorder = _allowReorder;
    }

    /////////////////////////////////////////
    public InspectableArrayAttribute(string _localisedname, string _localiseddescription,
        object[] _add, object[] _remove,
        [CallerLineNumber] int _order = 0) : base(_localisedname, _localiseddescription, _order)
    {
        // Each array must hold a Type at index 0 and a method name at index 1, otherwise the casts
        // or indexing throw. Only static methods are searched, public or not.
        var _addMI = ((Type)_add[0]).GetMethod((string)_add[1],
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

        var _removeMI = ((Type)_remove[0]).GetMethod((string)_remove[1],
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

        // Both methods are looked up first. The remove method is then checked only after the add
        // delegate has been created.
        if (_addMI == null)
        {
            throw new InvalidOperationException("ERROR in InspectableArrayAttribute setup: " +
                                                "ArrayDelegate _add does not exist");
        }

        // CreateDelegate throws ArgumentException if the static method's signature does not match
        // ArrayAdd.
        AddElement = (ArrayAdd)Delegate.CreateDelegate(typeof(ArrayAdd), _addMI);

        if (_removeMI == null)
        {
            throw new InvalidOperationException("ERROR in InspectableArrayAttribute setup: " +
                                                "ArrayDelegate _remove does not exist");
        }

        RemoveElement = (ArrayRemove)Delegate.CreateDelegate(typeof(ArrayRemove), _removeMI);
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableArrayAttribute(this);
    }
}
