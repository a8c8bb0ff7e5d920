/*
 * Attribute in which every constructor sets Ignore to true. Copying any InspectableAttribute
 * through it keeps that attribute's settings but marks the copy as ignored.
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableIgnoreAttribute : InspectableAttribute
{
    /////////////////////////////////////////
    public InspectableIgnoreAttribute() : base()
    {
        this.Ignore = true;
    }

    /////////////////////////////////////////
    public InspectableIgnoreAttribute(InspectableAttribute _attrib) : base(_attrib)
    {
        this.Ignore = true;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableIgnoreAttribute(this);
    }
}
