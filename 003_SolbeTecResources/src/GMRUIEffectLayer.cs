/*
 * Holds one effect on the UI tree: an enabled flag, an effect type string and a list of effect
 * property values, plus its own visible and locked flags. It derives from GMRUIContainer but
 * refuses every child type, so it is always a leaf wherever it sits. The raw flags are read and
 * written through Changeable, so edits report a change under the property name, while the
 * visibility and lock queries that take ancestors into account are handed to the UILayerLockVis
 * helpers with this object passed in.
 */
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [InspectableClass]
    [DataContract]
    public class GMRUIEffectLayer : GMRUIContainer, IEffectLayer, IUILayerLockVis
    {
        /// <summary>
        /// Raw visibility flag of this layer alone, true by default; IsVisible and GetVisibleState
        /// are the queries that also look at ancestors.
        /// </summary>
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
        /// The result comes from UILayerLockVis rather than the visible field, so it can differ
        /// from visible; GetVisibleState also reports, through its out flag, whether the hidden
        /// state comes from a parent.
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
        /// Returning false for every type makes InsertResource and AddResource in the base class
        /// refuse all children, so nothing can be nested under an effect layer.
        /// </summary>
        public override bool AcceptsChildType(System.Type _type)
        {
            return false;
        }

        private bool mEffectEnabled = true;
        [DataMember]
        [Inspectable("Inspector_Category_FiltersEffects", Order = 510, Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectsCategory", CreateCategory = true, AllowCoalesce = false)]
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

        private string mEffectType;
        [DataMember]
        [Inspectable("RoomEffect_EffectType", Order = 520, Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectType", AllowCoalesce = false)]
        [CanInherit]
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
        /// Starts as an empty list; the setter uses the always-throw variant, so a change is
        /// reported even when the same list is assigned again.
        /// </summary>
        private ResourceList<GMEffectProp> mProperties = new ResourceList<GMEffectProp>();
        [DataMember]
        [Inspectable("", Order = 530, Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectProps", AllowCoalesce = false)]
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

        // Assigns the owners of Changeable properties that are ResourceLists.
        protected override void SetIChangeableOwners()
        {
            // The base call sets the owner of the inherited children list first; then this list is
            // owned by the layer and each effect property is owned by the list, so the owner chain
            // runs property, list, layer.
            base.SetIChangeableOwners();
            // The properties setter accepts null, so the list may be missing here.
            if (mProperties != null)
            {
                mProperties.Owner = this;
                foreach (var eff in mProperties)
                {
                    eff.Owner = mProperties;
                }
            }
        }
    }
}
