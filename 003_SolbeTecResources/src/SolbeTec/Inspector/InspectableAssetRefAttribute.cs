/*
 * Inspector attribute for asset references that records which resource type to offer and whether a
 * default entry is allowed (true unless changed). The typed constructor also sets a custom layout
 * name, defaulting to "Inspector_AssetRefFW".
 */
using System;

namespace SolbeTec.Inspector;

/////////////////////////////////////////
public class InspectableAssetRefAttribute : InspectableAttribute
{
    public Type ResourceType { get; set; }
    public bool HasDefault { get; set; } = true;

    /////////////////////////////////////////
    public InspectableAssetRefAttribute()
    {
    }

    /////////////////////////////////////////
    public InspectableAssetRefAttribute(Type _resourceType, string _customLayout = "Inspector_AssetRefFW")
    {
        ResourceType = _resourceType;
        // The base default constructor ran here, so Order stays int.MaxValue and LocalisedName
        // stays null, which makes PrefersGeneratedName true.
        CustomLayout = _customLayout;
    }

    /////////////////////////////////////////
    public InspectableAssetRefAttribute(InspectableAssetRefAttribute _attrib) : base(_attrib)
    {
        ResourceType = _attrib.ResourceType;
        // The base copy constructor already copied CustomLayout and the other shared settings.
        HasDefault = _attrib.HasDefault;
    }

    /////////////////////////////////////////
    public override InspectableAttribute Copy()
    {
        return new InspectableAssetRefAttribute(this);
    }
}
