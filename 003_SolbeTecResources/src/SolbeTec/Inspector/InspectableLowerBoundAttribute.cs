/*
 * Inspector attribute carrying a float lower bound, which defaults to float.MinValue, along with
 * the usual naming, layout and category settings.
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableLowerBoundAttribute : InspectableAttribute
{
    public float LowerBound { get; set; }

    /////////////////////////////////////////
    public InspectableLowerBoundAttribute() : base()
    {
        // float.MinValue means no bound is set, so every float value passes.
        this.LowerBound = float.MinValue;
    }

    /// <summary>
    /// Passes 0 as the caller-line order. An attribute applied without order therefore gets Order
    /// 0, not its line number, while order: 3 gives 3.
    /// </summary>
    public InspectableLowerBoundAttribute(string localisedName = null, float lowerbound = float.MinValue, int order = int.MaxValue, string customLayout = null,
        string fieldName = null, string category = NO_CATEGORY, string localisedDescription = null, string fieldIconStyle = null)
        : base(localisedName, null, 0, order, customLayout, fieldName, category, localisedDescription, fieldIconStyle: fieldIconStyle)
    {
        this.LowerBound = lowerbound;
    }

    /////////////////////////////////////////
    public InspectableLowerBoundAttribute(InspectableLowerBoundAttribute _attrib) : base(_attrib)
    {
        // Only the bound is copied here; the base copy constructor handles everything else.
        this.LowerBound = _attrib.LowerBound;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableLowerBoundAttribute(this);
    }
}
