namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableLowerBoundAttribute : InspectableAttribute
{
    public float LowerBound { get; set; }

    /////////////////////////////////////////
    public InspectableLowerBoundAttribute() : base()
    {
        // float.MinValue as the default means no effective lower limit until one is set.
        this.LowerBound = float.MinValue;
    }

    /////////////////////////////////////////
    public InspectableLowerBoundAttribute(InspectableLowerBoundAttribute _attrib) : base(_attrib)
    {
        this.LowerBound = _attrib.LowerBound;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableLowerBoundAttribute(this);
    }
}
