/*
 * Attribute that names a method by string for the inspector. Its named constructor fixes Order at
 * 25 and sets a layout that defaults to "Inspector_ExtButton".
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableExtMethodAttribute : InspectableAttribute
{
    public string Method { get; set; }

    /////////////////////////////////////////
    public InspectableExtMethodAttribute()
    {
    }

    /////////////////////////////////////////
    public InspectableExtMethodAttribute(string _localisedname, string _methodName,
        string _customLayout = "Inspector_ExtButton") : base(_localisedname, null, 25)
    {
        // Only the name is stored. No lookup happens here, so a wrong method name is not detected
        // when the attribute is built.
        this.Method = _methodName;
        this.CustomLayout = _customLayout;
    }

    /////////////////////////////////////////
    public InspectableExtMethodAttribute(InspectableExtMethodAttribute _attrib) : base(_attrib)
    {
        // The base copy constructor brings over CustomLayout and Order.
        this.Method = _attrib.Method;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableExtMethodAttribute(this);
    }
}
