using System;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
[AttributeUsage(AttributeTargets.Enum)]
public class InspectorFlagDefaultAttribute : Attribute
{
    /////////////////////////////////////////
    public InspectorFlagDefaultAttribute()
    {
    }
}
