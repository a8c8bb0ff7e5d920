/*
 * Array attribute that carries only a reorder flag (default true) and no add or remove delegates.
 * Its Order is taken from the line where the attribute is applied unless one is passed.
 */
using System.Runtime.CompilerServices;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableFixedSizeArrayAttribute : InspectableAttribute
{
    public bool AllowReorder { get; set; } = true;

    /////////////////////////////////////////
    public InspectableFixedSizeArrayAttribute()
    {
    }

    /////////////////////////////////////////
    public InspectableFixedSizeArrayAttribute(InspectableFixedSizeArrayAttribute _attrib) : base(_attrib)
    {
        AllowReorder = _attrib.AllowReorder;
    }

    /////////////////////////////////////////
    public InspectableFixedSizeArrayAttribute(string _localisedname,
        string _localiseddescription,
        bool _allowReorder,
        [CallerLineNumber] int _order = 0) :
        base(_localisedname, _localiseddescription, _order)
    {
        // Order was already set by the base constructor from the caller's line number.
        AllowReorder = _allowReorder;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableFixedSizeArrayAttribute(this);
    }
}
