/*
 * Models a UI layer that lays out its children with flex settings: padding, gaps, direction, wrap
 * and alignment, plus an optional effect, a grid size and visible and locked flags. It accepts
 * flex panels and room items as children, but no folders or layers. Its runtimeDraw value is not
 * stored; it is read from and written to the layer's place in the tree, by finding the top-level
 * node under the owning GMRoomUI and checking whether that node sits in the room UI's viewspace
 * children. Most properties have ShouldSerialize methods, so a value is only written out when it
 * differs from its default, and the GMSC version hooks drop the old viewIndex field on upgrade.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Json;
using SolbeTec.Resources.YYPSerialiser;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;

namespace SolbeTec.Resources
{
    [InspectableClass]
    [DataContract]
    public class GMRUILayer : GMRUIContainer, IFlexCommon, IEffectLayer, IUILayerLockVis, IAmPrefabbable
    {
        /// <summary>
        /// The two values stand for the two places a top-level UI node can sit in the owning
        /// GMRoomUI: its viewspace children (Viewports) or, otherwise, its ordinary children
        /// (Display).
        /// </summary>
        public enum eUIDisplay
        {
            Display,
            Viewports
        }

        #region IAmPrefabbable
        /// <summary>
        /// The layer can be picked as a prefab, and its default prefab mode is Copy.
        /// </summary>
        public bool isPrefabSelectable => true;
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Copy;
        #endregion

        // SERIALISATION ---------------------------------------------------------------------------------------------
        public const int GMSCVersion = 1;
        /// <summary>
        /// Upgrading a version 0 record to version 1 only removes the viewIndex field, if there is
        /// one, and returns the same record.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Version 1 drops the old viewIndex value.
            rootRecord.EnsureRemoved("viewIndex");

            return rootRecord;
        }

        /// <summary>
        /// A downgrade leaves the record as it is, so the viewIndex removed on upgrade is not put
        /// back.
        /// </summary>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            return rootRecord;
        }
        // END OF SERIALISATION --------------------------------------------------------------------------------------

        private bool mVisible = true;
        /// <summary>
        /// This layer's visibility (visible/hidden).
        /// <para>Defaults to 1 (visible).</para>
        /// </summary>
        [DataMember]
        public bool visible
        {
            get
            {
                return Changeable.GetValue<bool>(mVisible);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mVisible, this, "visible", true);
            }
        }
        /// <summary>
        /// The flag is only written when it is false, since true is the default.
        /// </summary>
        public bool ShouldSerializevisible() => !mVisible;

        private bool mLocked = false;
        /// <summary>
        /// This layer's locked state (locked/unlocked).
        /// <para>Defaults to 0 (unlocked).</para>
        /// </summary>
        [DataMember]
        public bool locked
        {
            get
            {
                return Changeable.GetValue<bool>(mLocked);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mLocked, this, "locked", true);
            }
        }
        /// <summary>
        /// The flag is only written when the layer is locked; unlocked is the default.
        /// </summary>
        public bool ShouldSerializelocked() => mLocked;

        /// <summary>
        /// These delegate to UILayerLockVis, so ancestors such as a hidden folder can change the
        /// result even when this layer's own flag says otherwise.
        /// </summary>
        public bool IsVisible => UILayerLockVis.IsVisible(this);

        public bool GetVisibleState(out bool _isHiddenByParent)
        {
            return UILayerLockVis.GetVisibleState(this, out _isHiddenByParent);
        }

        public bool IsLocked => UILayerLockVis.IsLocked(this);

        public bool GetLockedState(out bool _isLockedByParent)
        {
            return UILayerLockVis.GetLockedState(this, out _isLockedByParent);
        }

        /// <summary>
        /// Accepts GMRFlexPanel, GMRItem and any subclass of GMRItem; folders, layers and effect
        /// layers are refused, so a layer cannot nest another layer.
        /// </summary>
        public override bool AcceptsChildType(System.Type _type)
        {
            return _type == typeof(GMRFlexPanel) ||
                _type == typeof(GMRItem) ||
                (_type.IsSubclassOf(typeof(GMRItem)));
        }

        /// <summary>
        /// Has no DataMember and no field; the value is worked out from where the layer sits in the
        /// tree, and setting it moves the layer.
        /// </summary>
        [Inspectable("UILayer_RuntimeDraw", 
            Order = 110,
            PrefabProp = false,
            Category = "Inspector_Category_Properties", 
            LocalisedDescription = "Flex_TT_RuntimeDraw")]
        public eUIDisplay runtimeDraw
        {
            get
            {
                return IsViewspace() ? eUIDisplay.Viewports : eUIDisplay.Display;
            }
            set
            {
                // res is the top-level node under the room UI, which may be an ancestor folder
                // rather than this layer; isViewspace tells which list that node is in.
                var res = GetRootLayer(out var roomUIOwner, out var isViewspace);
                var parentContainer = parent as GMRUIContainer;
                // A floating layer, or one whose parent is not a UI container, cannot be moved, so
                // the assignment is ignored.
                if (res == null || parentContainer == null)
                {
                    return;
                }

                // The move only happens when the current place differs from the requested one;
                // asking for the place the layer is already in does nothing.
                if (value == eUIDisplay.Display)
                {
                    // Move from viewspace to display
                    if (isViewspace == true)
                    {
                        // The layer itself, not the root node, is taken out of its direct parent
                        // and added at the top level of the owner. For example, layer L in folder
                        // F under the viewspace list of room UI R, set to Display, is removed from
                        // F and passed to R.AddResource. Re-adding only after a successful removal
                        // keeps it from appearing in two lists.
                        if (parentContainer.RemoveResource(this))
                        {
                            roomUIOwner.AddResource(this);
                        }
                    }
                }
                else
                {
                    // Move from display to viewspace
                    if (isViewspace == false)
                    {
                        if (parentContainer.RemoveResource(this))
                        {
                            // Same move the other way: taken from its direct parent and handed to
                            // the owner's viewspace list.
                            roomUIOwner.AddResourceToViewspace(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the parents with currentRes one step behind parentRes; when parentRes is the
        /// GMRoomUI, currentRes is the top-level node below it. For L in F in R, the first step
        /// checks F, then F becomes current and R is found, so F is returned and tested against
        /// R.viewspaceChildren.
        /// </summary>
        private GMRUIContainer GetRootLayer(out GMRoomUI _roomUIOwner, out bool isViewspace)
        {
            GMRUIContainer parentRes = parent as GMRUIContainer;
            GMRUIContainer currentRes = this;
            // The walk stops on a null parent or on a parent that is not a GMRUIContainer; both
            // end in the not-found branch.
            while (parentRes != null)
            {
                if (parentRes is GMRoomUI roomUIOwner)
                {
                    _roomUIOwner = roomUIOwner;
                    isViewspace = _roomUIOwner.viewspaceChildren.Contains(currentRes);
                    return currentRes;
                }

                currentRes = parentRes;
                parentRes = parentRes.parent as GMRUIContainer;
            }

            // With no GMRoomUI above, the outputs are null and false and the return value is null,
            // which callers treat as floating.
            _roomUIOwner = null;
            isViewspace = false;
            return null;
        }

        /// <summary>
        /// A floating layer reports false, so runtimeDraw reads as Display for it.
        /// </summary>
        public bool IsViewspace()
        {
            GetRootLayer(out var _, out bool isViewspace);
            return isViewspace;
        }

        /// <summary>
        /// Filters the child list for GMRInstance; with _recursive true it also includes instances
        /// inside nested containers such as flex panels.
        /// </summary>
        public IEnumerable<GMRInstance> GetInstances(bool _recursive)
        {
            return GetResources(ContainerSorting.None, _recursive).OfType<GMRInstance>();
        }

        [DataMember]
        [Inspectable("Flex_Padding", 
            CustomLayout = "Inspector_UIMarginPadding",
            Order = 400,
            PrefabProp = false,
            Category = "Inspector_Category_Spacing", 
            LocalisedDescription = "Flex_TT_Padding")]
        public FlexValue paddingLeft
        {
            get
            {
                return this.GetValue<FlexValue>(mPaddingLeft, "paddingLeft");
            }
            set
            {
                this.SetValueAndThrowChange<FlexValue>(value, ref mPaddingLeft, "paddingLeft");
            }
        }
        /// <summary>
        /// All four paddings start as zero points and are only written when they are not a zero
        /// point value.
        /// </summary>
        private FlexValue mPaddingLeft = new FlexValue(0, eYGUnit.YGUnitPoint);
        public bool ShouldSerializepaddingLeft() => !mPaddingLeft.IsZeroPoint;

        [DataMember]
        public FlexValue paddingRight
        {
            get
            {
                return this.GetValue<FlexValue>(mPaddingRight, "paddingRight");
            }
            set
            {
                this.SetValueAndThrowChange<FlexValue>(value, ref mPaddingRight, "paddingRight");
            }
        }
        private FlexValue mPaddingRight = new FlexValue(0, eYGUnit.YGUnitPoint);
        public bool ShouldSerializepaddingRight() => !mPaddingRight.IsZeroPoint;

        [DataMember]
        public FlexValue paddingTop
        {
            get
            {
                return this.GetValue<FlexValue>(mPaddingTop, "paddingTop");
            }
            set
            {
                this.SetValueAndThrowChange<FlexValue>(value, ref mPaddingTop, "paddingTop");
            }
        }
        private FlexValue mPaddingTop = new FlexValue(0, eYGUnit.YGUnitPoint);
        public bool ShouldSerializepaddingTop() => !mPaddingTop.IsZeroPoint;

        [DataMember]
        public FlexValue paddingBottom
        {
            get
            {
                return this.GetValue<FlexValue>(mPaddingBottom, "paddingBottom");
            }
            set
            {
                this.SetValueAndThrowChange<FlexValue>(value, ref mPaddingBottom, "paddingBottom");
            }
        }
        private FlexValue mPaddingBottom = new FlexValue(0, eYGUnit.YGUnitPoint);
        public bool ShouldSerializepaddingBottom() => !mPaddingBottom.IsZeroPoint;

        /// <summary>
        /// The inspector bound of 0 is an attribute only; the setter does not clamp, so any float
        /// can be stored. A gap is written only when it is not 0.
        /// </summary>
        public float mGapColumn = 0;
        [DataMember]
        [InspectableLowerBound(
            LocalisedName = "Flex_Gap",
            LowerBound = 0f, 
            FieldIconStyle="roomui_gapcol_icon",
            Order = 500,
            PrefabProp = false,
            Category = "Inspector_Category_Spacing",
            LocalisedDescription = "Flex_TT_GapColRow")]
        public float gapColumn
        {
            get
            {
                return this.GetValue<float>(mGapColumn, "gapColumn");
            }
            set
            {
                this.SetValueAndThrowChange<float>(value, ref mGapColumn, "gapColumn");
            }
        }
        public bool ShouldSerializegapColumn() => mGapColumn != 0;

        public float mGapRow = 0;
        [DataMember]
        [InspectableLowerBound(
            LowerBound = 0f, 
            FieldIconStyle="roomui_gaprow_icon",
            Order = 510,
            PrefabProp = false,
            Category = "Inspector_Category_Spacing")]
        public float gapRow
        {
            get
            {
                return this.GetValue<float>(mGapRow, "gapRow");
            }
            set
            {
                this.SetValueAndThrowChange<float>(value, ref mGapRow, "gapRow");
            }
        }
        public bool ShouldSerializegapRow() => mGapRow != 0;

        /// <summary>
        /// Defaults to center alignment; with no ShouldSerialize method, the value is written
        /// whatever it is.
        /// </summary>
        private eYGAlign mAlignItems = eYGAlign.YGAlignCenter;
        [DataMember]
        [Inspectable("Flex_AlignItems",
            EnumOrder=new int[] { 4, 1, 3, 2 },
            Order = 210,
            PrefabProp = false,
            Category = "Inspector_Category_FlexProperties",
            LocalisedDescription = "Flex_TT_AlignItems")]
        public eYGAlign alignItems
        {
            get
            {
                return this.GetValue<eYGAlign>(mAlignItems, "alignItems");
            }
            set
            {
                this.SetValueAndThrowChange<eYGAlign>(value, ref mAlignItems, "alignItems");
            }
        }

        private eYGJustify mJustifyContent = eYGJustify.YGJustifyCenter;
        [DataMember]
        [Inspectable("Flex_JustifyContent",
            Order = 220,
            PrefabProp = false,
            Category = "Inspector_Category_FlexProperties",
            LocalisedDescription = "Flex_TT_JustifyContent")]
        public eYGJustify justifyContent
        {
            get
            {
                return this.GetValue<eYGJustify>(mJustifyContent, "justifyContent");
            }
            set
            {
                this.SetValueAndThrowChange<eYGJustify>(value, ref mJustifyContent, "justifyContent");
            }
        }

        /// <summary>
        /// No initialiser, so the field starts at the enum's zero value.
        /// </summary>
        private eYGFlexDirection mFlexDirection;
        [DataMember]
        [Inspectable("Flex_Direction",
            EnumOrder=new int[] { 0, 2, 1, 3 },
            Order = 200,
            PrefabProp = false,
            Category = "Inspector_Category_FlexProperties",
            CategoryIconStyle = "flex_properties_cat_icon",
            LocalisedDescription = "Flex_TT_FlexDirection")]
        public eYGFlexDirection flexDirection
        {
            get
            {
                return this.GetValue<eYGFlexDirection>(mFlexDirection, "flexDirection");
            }
            set
            {
                this.SetValueAndThrowChange<eYGFlexDirection>(value, ref mFlexDirection, "flexDirection");
            }
        }

        private eYGDirection mLayoutDirection = eYGDirection.YGDirectionLTR;
        [DataMember]
        [Inspectable("Flex_LayoutDirection",
            EnumOrder=new int[] { 1,2 },
            Order = 230,
            PrefabProp = false,
            Category = "Inspector_Category_FlexProperties",
            LocalisedDescription = "Flex_TT_LayoutDirection")]
        public eYGDirection layoutDirection
        {
            get
            {
                return this.GetValue<eYGDirection>(mLayoutDirection, "layoutDirection");
            }
            set
            {
                this.SetValueAndThrowChange<eYGDirection>(value, ref mLayoutDirection, "layoutDirection");
            }
        }
        /// <summary>
        /// Left-to-right is the default and is left out when writing.
        /// </summary>
        public bool ShouldSerializelayoutDirection() => !(mLayoutDirection == eYGDirection.YGDirectionLTR);

        private eYGWrap mFlexWrap;
        [DataMember]
        [Inspectable("Flex_Wrap",
            Order = 240,
            PrefabProp = false,
            Category = "Inspector_Category_FlexProperties",
            LocalisedDescription = "Flex_TT_Wrap")]
        public eYGWrap flexWrap
        {
            get
            {
                return this.GetValue<eYGWrap>(mFlexWrap, "flexWrap");
            }
            set
            {
                this.SetValueAndThrowChange<eYGWrap>(value, ref mFlexWrap, "flexWrap");
            }
        }
        /// <summary>
        /// Only written when the value is not YGWrapNoWrap.
        /// </summary>
        public bool ShouldSerializeflexWrap() => !(mFlexWrap == eYGWrap.YGWrapNoWrap);

        private eYGAlign mAlignContent = eYGAlign.YGAlignFlexStart;
        [DataMember]
        [Inspectable("Flex_AlignContent",
            EnumOrder=new int[] { 1,3,2,6,7,8 },
            Order = 250,
            PrefabProp = false,
            Category = "Inspector_Category_FlexProperties",
            LocalisedDescription = "Flex_AlignContent_TT",
            EnumHelpKey="Help_alignContent_")]
        public eYGAlign alignContent
        {
            get
            {
                return this.GetValue<eYGAlign>(mAlignContent, "alignContent");
            }
            set
            {
                this.SetValueAndThrowChange<eYGAlign>(value, ref mAlignContent, "alignContent");
            }
        }
        /// <summary>
        /// Only written when the value is not YGAlignFlexStart, the default.
        /// </summary>
        public bool ShouldSerializealignContent() => !(mAlignContent == eYGAlign.YGAlignFlexStart);

        private bool mEffectEnabled = true;
        [DataMember]
        public bool effectEnabled
        {
            get
            {
                return this.GetValue<bool>(mEffectEnabled, "effectEnabled");
            }
            set
            {
                this.SetValueAndThrowChange<bool>(value, ref mEffectEnabled, "effectEnabled");
            }
        }
        /// <summary>
        /// Enabled is the default, so the flag is only written when it is false.
        /// </summary>
        public bool ShouldSerializeeffectEnabled() => mEffectEnabled == false;

        private string mEffectType;
        [DataMember]
        public string effectType
        {
            get
            {
                return this.GetValue<string>(mEffectType, "effectType");
            }
            set
            {
                this.SetValueAndThrowChange<string>(value, ref mEffectType, "effectType");
            }
        }
        /// <summary>
        /// Only written when an effect type has been set.
        /// </summary>
        public bool ShouldSerializeeffectType() => mEffectType != null;

        private ResourceList<GMEffectProp> mProperties = new ResourceList<GMEffectProp>();
        [DataMember]
        public ResourceList<GMEffectProp> properties
        {
            get
            {
                return this.GetValue<ResourceList<GMEffectProp>>(mProperties, "properties");
            }
            set
            {
                this.SetValueAndAlwaysThrowChange<ResourceList<GMEffectProp>>(value, ref mProperties, "properties");
            }
        }
        /// <summary>
        /// Only written when the list exists and holds at least one entry.
        /// </summary>
        public bool ShouldSerializeproperties() => mProperties != null && mProperties.Any();

        /// <summary>
        /// Grid size starts at 32 by 32 and, with no ShouldSerialize method, is always written.
        /// </summary>
        int mGridX = 32;
        [DataMember]
        public int gridX
        {
            get
            {
                return this.GetValue<int>(mGridX, "gridX");
            }
            set
            {
                this.SetValueAndThrowChange<int>(value, ref mGridX, "gridX");
            }
        }

        int mGridY = 32;
        [DataMember]
        public int gridY
        {
            get
            {
                return this.GetValue<int>(mGridY, "gridY");
            }
            set
            {
                this.SetValueAndThrowChange<int>(value, ref mGridY, "gridY");
            }
        }

        // Assigns the owners of Changeable properties that are ResourceLists.
        protected override void SetIChangeableOwners()
        {
            // The base call sets the owner of the children list; the effect property list is then
            // owned by this layer, and each entry by the list, so changes can be traced back to
            // the layer.
            base.SetIChangeableOwners();
            if (mProperties != null)
            {
                mProperties.Owner = this;
                foreach (var eff in mProperties)
                {
                    eff.Owner = mProperties;
                }
            }
        }

        /// <summary>
        /// Only calls the container's Delete, which deletes every child recursively before deleting
        /// this layer.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
        }
    }
}
