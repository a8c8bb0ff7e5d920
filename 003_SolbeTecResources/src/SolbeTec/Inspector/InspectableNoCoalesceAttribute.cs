/*
 * Attribute that turns off coalescing. Each constructor forces AllowCoalesce to false, overriding
 * both the base default of true and whatever a copied attribute held.
 */
using System.Runtime.CompilerServices;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableNoCoalesceAttribute : InspectableAttribute
{
    /////////////////////////////////////////
    public InspectableNoCoalesceAttribute()
    {
        AllowCoalesce = false;
    }

    /////////////////////////////////////////
    public InspectableNoCoalesceAttribute(InspectableNoCoalesceAttribute _attrib) : base(_attrib)
    {
        // Set again after the base copy, because the base copy constructor would otherwise bring
        // the source's value across.
        AllowCoalesce = false;
    }

    /////////////////////////////////////////
    public InspectableNoCoalesceAttribute(string _localisedname, string _localiseddescription,
        [CallerLineNumber] int _order = 0) :
        base(_localisedname, _localiseddescription, _order)
    {
        // Order comes from the line where the attribute is applied unless a value is passed.
        AllowCoalesce = false;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableNoCoalesceAttribute(this);
    }
}
