/*
 * Defines a text item on an asset layer: its transform, colour, font, origin, text and layout
 * settings, each exposed to the inspector and serialised. Every setting follows one pattern. While
 * inheritItemSettings is on and an inherited text item exists, the getter returns that item's
 * value. Any setter first calls BreakInheritance and then stores its own value through the base
 * class change helpers. UpdateInheritance links the item to the asset with the same name in the
 * owner layer's inherited layer. Static upgrade and downgrade steps convert the JSON record
 * between format versions 0 and 3.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;
using GMSCJsonTree;

namespace SolbeTec.Resources
{
    [DataContract]
    [InspectableClass]
    public class GMRTextItem: GMRItem
    {
        /// <summary>
        /// Current serialised format version; it matches the highest step below,
        /// Serialisation_Upgrade_v2_to_v3.
        /// </summary>
        public const int GMSCVersion = 3;

        public override string itemBaseName
        {
            get { return "text_"; }
        }

    /// <summary>
    /// Null when there is no inherited item or when it is not a text item, which makes every getter
    /// fall back to the local field.
    /// </summary>
    private GMRTextItem inheritedTextItem { get { return inheritedItem as GMRTextItem; } }        

    private float mScaleX = 1f;
    [DataMember]
    [CanInherit]
    [InspectableRange(LocalisedName = "CanvasItem_Scale", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", MinRange = -99999f, MaxRange = 99999f, Order = 120)]
    public float scaleX
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.scaleX;
        // Local value, read through the base class GetValue like every other getter here.
        return GetValue<float>(mScaleX);
      }
      set
      {
        // A write breaks inheritance whenever an inherited text item exists, even if
        // inheritItemSettings is already off; the same holds for every setter below.
        if (inheritedTextItem != null)
          BreakInheritance();
        float oldScaleX = mScaleX;
        // flipX is raised only when the store returns true and the sign changes. Going from 1 to
        // -2 gives signs 1 and -1, so it fires. Going from 1 to 3 does not. Going from 1 to 0 also
        // fires, because Math.Sign(0) is 0.
        if (!SetValueAndThrowChange<float>(value, ref mScaleX) || Math.Sign(oldScaleX) == Math.Sign(mScaleX))
          return;
        Throw_Change("flipX");
      }
    }

    private float mScaleY = 1f;
    [DataMember]
    [CanInherit]
    [InspectableRange(LocalisedName = "CanvasItem_Scale", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", MinRange = -99999f, MaxRange = 99999f, Order = 130)]
    public float scaleY
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.scaleY;
        return GetValue<float>(mScaleY);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        float oldScaleY = mScaleY;
        // Same sign test as scaleX, raising flipY instead.
        if (!SetValueAndThrowChange<float>(value, ref mScaleY) || Math.Sign(oldScaleY) == Math.Sign(mScaleY))
          return;
        Throw_Change("flipY");
      }
    }

    private float mRotation;
    [DataMember]
    [CanInherit]
    [Inspectable("InstanceProperties_Rotation", null, 77, CustomLayout = "Inspector_RotationGadget", Category = "Inspector_Category_Properties", Order = 140)]
    public float rotation
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.rotation;
        return GetValue<float>(mRotation);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mRotation);
      }
    }

    /// <summary>
    /// Default has all 32 bits set.
    /// </summary>
    private uint mColour = 4294967295U;
    [DataMember]
    [CanInherit]
    [Inspectable("RoomProperties_Colour", null, 87, CustomLayout = "Inspector_Colour", Category = "Inspector_Category_Properties", Order = 150)]
    public uint colour
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.colour;
        return GetValue<uint>(mColour);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<uint>(value, ref mColour);
      }
    }

    /// <summary>
    /// Lower bound the inspector uses for frameH; frameW gives the same value, 1, as a literal.
    /// </summary>
    private const float kMinFrameSize = 1f;

    private GMFont mFont;
    [DataMember]
    [CanInherit]
    [InspectableAssetRef(typeof (GMFont), "Inspector_AssetRefFW", CustomLayout = "Inspector_AssetRefInspect", Sticky = true, HasDefault = false, Order = 10)]
    [GMSCSymbolicLink(typeof (ResourceSymbolicLink))]
    public GMFont fontId
    {
      get
      {
        // Unlike the other getters, the inherited font also passes through GetValue.
        if (inheritItemSettings && inheritedTextItem != null)
          return GetValue<GMFont>(inheritedTextItem.fontId);
        return GetValue<GMFont>(mFont);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        // DeleteOnNullId runs on the incoming value before the stored reference is updated;
        // PostImport repeats the call for the current font after import.
        DeleteOnNullId(value);
        UpdateResourceReference<GMFont>(value, ref mFont);
      }
    }

    private float mOriginX;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasText_OriginOffset", null, 98, FieldName = "CanvasItem_X", Category = "Inspector_Category_Properties", LocalisedDescription = "CanvasText_OriginOffsetTT", Order = 236)]
    public float xorigin
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.xorigin;
        return GetValue<float>(mOriginX);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mOriginX);
      }
    }
    /// <summary>
    /// Newtonsoft.Json calls ShouldSerialize plus the property name to decide whether to write a
    /// property, so xorigin is left out of the JSON when it is zero; this test reads the property,
    /// so an inherited value counts.
    /// </summary>
    public bool ShouldSerializexorigin() { return (xorigin != 0.0f); }

    private float mOriginY;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasText_OriginOffset", null, 108, FieldName = "CanvasItem_Y", Category = "Inspector_Category_Properties", Order = 237)]
    public float yorigin
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.yorigin;
        return GetValue<float>(mOriginY);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange(value, ref mOriginY);
      }
    }
    /// <summary>
    /// Same rule as xorigin: yorigin is written only when nonzero.
    /// </summary>
    public bool ShouldSerializeyorigin() { return (yorigin != 0.0f); }

    private eOrigin mOrigin;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasText_TextOrigin", null, 118, Category = "Inspector_Category_Properties", LocalisedDescription = "CanvasText_TextOriginTT", Order = 235, EnumOrder = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 })]
    public eOrigin origin
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.origin;
        return GetValue<eOrigin>(mOrigin);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<eOrigin>(value, ref mOrigin);
      }
    }
    /// <summary>
    /// Tests the stored field rather than the inherited value, so origin is omitted when this
    /// item's own value is 0.
    /// </summary>
    public bool ShouldSerializeorigin() { return mOrigin != 0; }

    /// <summary>
    /// Starts from the point eOriginMethods.GetOriginPos derives from origin and the given size,
    /// then shifts it by xorigin and yorigin, all read through inheritance.
    /// </summary>
    public void GetOriginPos(float width, float height, out float originX, out float originY)
    {
      eOriginMethods.GetOriginPos(origin, width, height, out originX, out originY);
      originX += xorigin;
      originY += yorigin;
    }

    private string mText;
    [DataMember]
    [CanInherit]
    [Inspectable("Track_Text", null, 148, CustomLayout = "Inspector_MultiString", Category = "Inspector_Category_Properties", Order = 210)]
    public string text
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.text;
        return GetValue<string>(mText);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<string>(value, ref mText);
      }
    }

    private int mAlignment;
    [DataMember]
    [CanInherit]
    [Inspectable("Inspector_Alignment", null, 158, CustomLayout = "Inspector_TextAlignPanel", Category = "Inspector_Category_Properties", LocalisedDescription = "Inspector_JustifyTT", Separator = true, Order = 230)]
    public int alignment
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.alignment;
        return GetValue<int>(mAlignment);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<int>(value, ref mAlignment);
      }
    }

    /// <summary>
    /// alignment packs two values: bits 0 to 7 give HAlign and bits 8 to 15 give VAlign. For
    /// example, 0x0102 gives HAlign 2 and VAlign 1. Both decode mAlignment.
    /// </summary>
    public eTextAlignment HAlign { get { return (eTextAlignment)(mAlignment & 0xFF); } }
    public eTextAlignment VAlign { get { return (eTextAlignment)((mAlignment >> 8) & 0xFF); } }

    private float mCharacterSpacing;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasText_CharSpacing", null, 171, Category = "Inspector_Category_Properties", Order = 240)]
    public float charSpacing
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.charSpacing;
        return GetValue<float>(mCharacterSpacing);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mCharacterSpacing);
      }
    }

    private float mLineSpacing;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasText_LineSpacing", null, 181, Category = "Inspector_Category_Properties", Order = 250)]
    public float lineSpacing
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.lineSpacing;
        return GetValue<float>(mLineSpacing);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mLineSpacing);
      }
    }
    private float mParagraphSpacing;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasText_ParaSpacing", null, 191, Category = "Inspector_Category_Properties", Order = 255)]
    public float paragraphSpacing
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.paragraphSpacing;
        return GetValue<float>(mParagraphSpacing);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mParagraphSpacing);
      }
    }

    private float mFrameW;
    [DataMember]
    [CanInherit]
    [InspectableLowerBound(LocalisedName = "CanvasItem_Frame", FieldName = "Inspector_Field_Width", Category = "Inspector_Category_Properties", LowerBound = 1f, Separator = true, Order = 300)]
    public float frameW
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.frameW;
        return GetValue<float>(mFrameW);
      }
      set
      { 
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mFrameW);
      }
    }

    private float mFrameH;
    [DataMember]
    [CanInherit]
    [InspectableLowerBound(LocalisedName = "CanvasItem_Frame", FieldName = "Inspector_Field_Height", Category = "Inspector_Category_Properties", LowerBound = kMinFrameSize, Order = 310)]
    public float frameH
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.frameH;
        return GetValue<float>(mFrameH);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<float>(value, ref mFrameH);
      }
    }

    private bool mWrap;
    [DataMember]
    [CanInherit]
    [Inspectable("CanvasItem_Wrap", null, 219, Category = "Inspector_Category_Properties", Order = 320)]
    public bool wrap
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.wrap;
        return GetValue<bool>(mWrap);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<bool>(value, ref mWrap);
      }
    }

    private eTextWrapMode mWrapMode;
    [DataMember]
    [CanInherit]
    public eTextWrapMode wrapMode
    {
      get
      {
        if (inheritItemSettings && inheritedTextItem != null)
          return inheritedTextItem.wrapMode;
        return GetValue<eTextWrapMode>(mWrapMode);
      }
      set
      {
        if (inheritedTextItem != null)
          BreakInheritance();
        SetValueAndThrowChange<eTextWrapMode>(value, ref mWrapMode);
      }
    }
    /// <summary>
    /// Omitted from JSON when the stored mode is 0.
    /// </summary>
    public bool ShouldSerializewrapMode() { return mWrapMode != 0; }

    public override void UpdateInheritance()
    {      
      // Only items in the Active state look for an inherited item.
      if (ResourceState.Active != State)
        return;
      
      base.UpdateInheritance();
      // When no inherited item is linked yet, it is looked up by name among the assets of the
      // owner layer's inherited layer. Each ?. step yields null if the owner layer, its inherited
      // layer or the GMRAssetLayer cast is missing.
      if (inheritedItemId == null)
        inheritedItemId = (OwnerLayer?.inheritedLayer as GMRAssetLayer)?.assets.Find(x => { return x.name == name; });
      // Settings inheritance is switched on when a link exists and the owner layer inherits its
      // settings; nothing here switches it off.
      if (inheritedItem != null && OwnerLayer?.inheritLayerSettings == true)
        inheritItemSettings = true;
    }

    public override void PostImport(GMProject _project)
    {      
      base.PostImport(_project);
      DeleteOnNullId(fontId);
    }

    /// <summary>
    /// The font is the one resource this item reports as referenced.
    /// </summary>
    public override ResourceBase GetReferencedResource()
    {
      return fontId;
    }
    /// <summary>
    /// Records older than version 1 lack paragraphSpacing, so it is added as 0; the matching
    /// downgrade removes it again.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
    {
      rootRecord.Add("paragraphSpacing", GMNumber.Of(0f));
      return rootRecord;
    }

    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
    {
      rootRecord.Remove("paragraphSpacing");
      return rootRecord;
    }

    /// <summary>
    /// Upgrading to version 2 leaves existing fields as they are.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
    {
      return rootRecord;
    }

    /// <summary>
    /// Drops flexProperties so the record matches version 1.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
    {
      return rootRecord.EnsureRemoved("flexProperties");
    }
    /// <summary>
    /// Upgrading to version 3 needs no edits to the record.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v2_to_v3(GMRecord rootRecord)
    {
      return rootRecord;
    }
    /// <summary>
    /// Version 3 adds origin and wrapMode, which are removed here. Version 3 output may also omit
    /// xorigin and yorigin when they are zero (see ShouldSerializexorigin), so both are put back as
    /// 0 and a version 2 record always carries them.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v3_to_v2(GMRecord rootRecord)
    {
      if(rootRecord.ContainsFieldName("xorigin")==false)
        rootRecord.Add("xorigin", GMNumber.Of(0f));
      if (rootRecord.ContainsFieldName("yorigin") == false)
        rootRecord.Add("yorigin", GMNumber.Of(0f));
      rootRecord.EnsureRemoved("origin");
      rootRecord.EnsureRemoved("wrapMode");
      return rootRecord;
    }
  }
}
