/*
 * Numeric range attribute that chooses its layout name from DataType and Slider whenever DataType
 * is set, but only while CustomLayout still holds the layout it chose last.
 */
namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableRangeAttribute : InspectableAttribute
{
    /// <summary>
    /// The layout last written by the DataType setter. If CustomLayout no longer matches it, the
    /// layout was set from outside and DataType stops overwriting it.
    /// </summary>
    private string m_customLayout;

    public float MinRange { get; set; }
    public float MaxRange { get; set; }
    public bool Slider { get; set; }

    public eInspectorRangeType DataType {
        get { return this.m_dataType; }

        set {
            this.m_dataType = value;

            // At first both values are null, so they match. Slider is read only when DataType is
            // assigned. For example, the five-argument constructor sets Slider true before
            // DataType Int, which gives "Inspector_Range_Int".
            if (this.m_customLayout == this.CustomLayout)
            {
                string _layout = (value == eInspectorRangeType.Int
                    ? (this.Slider ? "Inspector_Range_Int" : "Inspector_Int32")
                    : (this.Slider ? "Inspector_Range_Float" : "Inspector_Single"));

                this.CustomLayout = this.m_customLayout = _layout;
            }
        }
    }

    private eInspectorRangeType m_dataType = eInspectorRangeType.Float;

    /////////////////////////////////////////
    public InspectableRangeAttribute() : base()
    {
        this.MinRange = float.MinValue;
        this.MaxRange = float.MaxValue;
        this.DataType = eInspectorRangeType.Float;
        // MinRange and MaxRange default to the float extremes, and DataType Float with no slider
        // selects "Inspector_Single".
        this.AutoGenerateName = false;
    }

    public InspectableRangeAttribute(string _localisedname, float _min, float _max, bool _slider, eInspectorRangeType _dataType) : this()
    {
        LocalisedName = _localisedname; MinRange = _min; MaxRange = _max; Slider = _slider; DataType = _dataType;
    }

    public InspectableRangeAttribute(string _localisedname, string _category, float _min, float _max) : this()
    {
        // Slider is not set, and DataType is not set again, so the layout stays
        // "Inspector_Single".
        LocalisedName = _localisedname; Category = _category; MinRange = _min; MaxRange = _max;
    }

    /////////////////////////////////////////
    public InspectableRangeAttribute(InspectableRangeAttribute _attrib) : base(_attrib)
    {
        this.MinRange = _attrib.MinRange;
        this.MaxRange = _attrib.MaxRange;
        // In a copy m_customLayout is null while CustomLayout holds the source's layout. Unless
        // that layout is null, the copy keeps it and never switches layout automatically.
        this.DataType = _attrib.DataType;
        this.Slider = _attrib.Slider;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableRangeAttribute(this);
    }
}
