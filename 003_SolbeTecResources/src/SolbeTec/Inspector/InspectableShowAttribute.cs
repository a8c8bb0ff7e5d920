/*
 * Attribute in which every constructor sets Ignore to true, just as InspectableIgnoreAttribute
 * does, including copies made from any InspectableAttribute.
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableShowAttribute : InspectableAttribute
{
    /////////////////////////////////////////
    public InspectableShowAttribute()
    {
        Ignore = true;
    }

    /////////////////////////////////////////
    public InspectableShowAttribute(InspectableAttribute _attrib) : base(_attrib)
    {
        Ignore = true;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableShowAttribute(this);
    }
}
