/*
 * Defines a room asset-layer graphic item that points at a sprite and carries integer w, h, u0,
 * v0, u1 and v1 values plus a colour. Every one of these can come from a same-named graphic on the
 * owner layer's inherited layer. Each getter reads the inherited graphic while inheritItemSettings
 * is on and one exists, and otherwise reads its own field through GetValue. Each setter first
 * calls BreakInheritance when an inherited graphic exists, then stores the value and raises a
 * change under the property name. The static Upgrade and Downgrade methods move serialised records
 * between schema versions 0 and 1.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

using SolbeTec.Inspector;

namespace SolbeTec.Resources;

[DataContract]
public class GMRGraphic : GMRItem
{
    /// <summary>
    /// Schema version for this type; the two static methods below step a JSON record between
    /// version 0 and this version.
    /// </summary>
    public const int GMSCVersion = 1;

    private GMSprite mSprite;
    private int mW;
    private int mH;
    private int mU0;
    private int mV0;
    private int mU1;
    private int mV1;

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord rootRecord)
    {
        // Records going up from v0 need no change, so the same record is returned.
        return rootRecord;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord rootRecord)
    {
        // Going down to v0 removes only the flexProperties key; all other keys are kept as they
        // are.
        return rootRecord.EnsureRemoved("flexProperties");
    }

    private GMRGraphic inheritedGraphic
    {
        // Null when there is no inherited item or it is not a GMRGraphic, and every getter then
        // falls back to its local field.
        get { return inheritedItem as GMRGraphic; }
    }

    [DataMember]
    [GMSCLibrary.GMSCSymbolicLink(typeof(SolbeTec.Resources.FastSerialisation.ResourceSymbolicLink))]
    [CanInherit]
    public GMSprite spriteId
    {
        // For example, with inheritItemSettings on and an inherited graphic using sprite S, this
        // returns S even when mSprite holds another sprite.
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.spriteId : GetValue<GMSprite>(mSprite, "spriteId"); }
        set
        {
            // Any direct assignment made while an inherited graphic is linked calls
            // BreakInheritance before the local field is written.
            if (inheritedGraphic != null)
                BreakInheritance();
            DeleteOnNullId(value);
            // The sprite is stored through UpdateResourceReference rather than
            // SetValueAndThrowChange, because it is a resource reference.
            UpdateResourceReference<GMSprite>(value, ref mSprite, "spriteId");
        }
    }

    [DataMember]
    [CanInherit]
    public int w
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.w : GetValue<int>(mW, "w"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mW, "w");
        }
    }

    [DataMember]
    [CanInherit]
    public int h
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.h : GetValue<int>(mH, "h"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mH, "h");
        }
    }

    [DataMember]
    [CanInherit]
    public int u0
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.u0 : GetValue<int>(mU0, "u0"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mU0, "u0");
        }
    }

    [DataMember]
    [CanInherit]
    public int v0
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.v0 : GetValue<int>(mV0, "v0"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mV0, "v0");
        }
    }

    [DataMember]
    [CanInherit]
    public int u1
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.u1 : GetValue<int>(mU1, "u1"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mU1, "u1");
        }
    }

    [DataMember]
    [CanInherit]
    public int v1
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.v1 : GetValue<int>(mV1, "v1"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mV1, "v1");
        }
    }

    [DataMember]
    [CanInherit]
    public UInt32 colour
    {
        get { return inheritItemSettings && inheritedGraphic != null ? inheritedGraphic.colour : GetValue<UInt32>(mColour, "colour"); }
        set
        {
            if (inheritedGraphic != null)
                BreakInheritance();
            SetValueAndThrowChange(value, ref mColour, "colour");
        }
    }

    public override void UpdateInheritance()
    {
        // Only active resources relink; in any other state this returns before the base update
        // runs.
        if (ResourceState.Active != State)
            return;

        base.UpdateInheritance();

        // If the base update found no inherited item, this looks for the asset with the same name
        // on the owner layer's inherited layer. The id stays null when the layer is missing, is
        // not an asset layer, or has no such name.
        if (inheritedItemId == null)
        {
            var inheritLayer = OwnerLayer?.inheritedLayer as GMRAssetLayer;
            inheritedItemId = inheritLayer?.assets.Find(x => x.name == this.name);
        }

        // Settings inheritance is switched on only when the owner layer inherits its settings;
        // this method never switches it off.
        if (inheritedItem != null && OwnerLayer?.inheritLayerSettings == true)
            inheritItemSettings = true;
    }

    public override void PostDeserialise2(GMProject _project)
    {
        base.PostDeserialise2(_project);
        // Hands this item's pending reference patches to the parent's list, so they are applied
        // along with the parent's; this is skipped when there is no parent.
        parent?.m_refPatchList.AddRange(m_refPatchList);
    }

    public override void PostImport(GMProject _project)
    {
        base.PostImport(_project);
        DeleteOnNullId(spriteId);
    }

    public override ResourceBase GetReferencedResource()
    {
        // Returns the possibly inherited sprite, because that is the resource this item refers to.
        return spriteId;
    }

    private UInt32 mColour = 0xffffffff;
}
