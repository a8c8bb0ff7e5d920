/*
 * Attribute that marks a member read-only for the inspector by overriding IsReadOnly. Its copy
 * constructor accepts any InspectableAttribute, so it can convert an existing attribute into a
 * read-only one.
 */
using System.Runtime.CompilerServices;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableReadOnlyAttribute : InspectableAttribute
{
    /////////////////////////////////////////
    public override bool IsReadOnly()
    {
        // Always true, whatever member is attached. SetValue does not consult IsReadOnly, so
        // writes made through this attribute still go ahead.
        return true;
    }

    /////////////////////////////////////////
    public InspectableReadOnlyAttribute() : base()
    {
    }

    /////////////////////////////////////////
    public InspectableReadOnlyAttribute(InspectableAttribute _attrib) : base(_attrib)
    {
    }

    /////////////////////////////////////////
    public InspectableReadOnlyAttribute(string _localisedname, string _localiseddescription,
        [CallerLineNumber] int _order = 0) : base(_localisedname, _localiseddescription, _order)
    {
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableReadOnlyAttribute(this);
    }
}
