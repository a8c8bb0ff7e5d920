/*
 * Inspector attribute carrying a float upper bound that defaults to float.MaxValue. No constructor
 * takes a bound, so it is set through the public property.
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableUpperBoundAttribute : InspectableAttribute
{
    public float UpperBound { get; set; }

    /////////////////////////////////////////
    public InspectableUpperBoundAttribute() : base()
    {
        this.UpperBound = float.MaxValue;
    }

    /////////////////////////////////////////
    public InspectableUpperBoundAttribute(InspectableUpperBoundAttribute _attrib) : base(_attrib)
    {
        // The base copy constructor handles the shared settings.
        this.UpperBound = _attrib.UpperBound;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableUpperBoundAttribute(this);
    }
}
