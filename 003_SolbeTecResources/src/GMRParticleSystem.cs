/*
 * Represents a particle system placed on a room asset layer: which particle system it shows, plus
 * its rotation, colour and X and Y scale. Each of these can be read through from a matching item
 * on the inherited layer. Every getter returns the inherited item's value while
 * inheritItemSettings is set and an inherited item exists, and otherwise returns its own field.
 * Every setter first breaks inheritance, so the local field becomes the value that is read back.
 * flipX and flipY are not stored; they come from the signs of the scales. A listener on the
 * referenced particle system forwards that resource's changes as changes to this item.
 */
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using GMSCLibrary;
using System;
using System.Runtime.Serialization;
using EvdaRen.Common;
using EvdaRen.Common.Generics;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    [InspectableClass]
    public class GMRParticleSystem : GMRItem
    {
        public const int GMSCVersion = 1;

        private GMParticleSystem mParticleSystem;
        private float mRotation = 0;
        private uint mColour = 0xFFFFFFFF;
        private float mScaleX = 1;
        private float mScaleY = 1;

        /// <summary>
        /// Moving from version 0 to 1 needs no change to the record, so the record is passed
        /// through as is.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            return rootRecord;
        }

        /// <summary>
        /// Downgrading to version 0 strips the flexProperties entry from the record.
        /// </summary>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            return rootRecord.EnsureRemoved("flexProperties");
        }


        /// <summary>
        /// This is null when there is no inherited item or when it is not a particle system, which
        /// sends every getter back to its own field.
        /// </summary>
        GMRParticleSystem inheritedPS => inheritedItem as GMRParticleSystem;

        public override string itemBaseName => "particle_";

        [DataMember]
        [CanInherit, InspectableAssetRef(typeof(GMParticleSystem), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 10)]
        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        public GMParticleSystem particleSystemId
        {
            get
            {
                // The inherited branch reads the parent's property, so it follows the whole chain.
                if (!inheritItemSettings || inheritedPS == null)
                    return this.GetValue(mParticleSystem);
                return inheritedPS.particleSystemId;
            }
            set 
            {
                // Breaking inheritance first makes this item's own field authoritative, so the
                // value assigned next is the one read back.
                if (inheritedPS != null) BreakInheritance();
                DeleteOnNullId(value);
                // The old reference is captured before the update so the change listener can be
                // moved from the previous resource to the new one.
                GMParticleSystem oldRes = mParticleSystem;
                this.UpdateResourceReference(value, ref mParticleSystem);
                SetReferencedResourceListener(oldRes, mParticleSystem, PSChanged);
            }
        }

        /// <summary>
        /// Re-raises a change on the referenced particle system as a change named
        /// particleSystemId.&lt;property&gt; on this item, with the last argument false.
        /// </summary>
        void PSChanged(object _sender, string _property)
        {
            Throw_Change($"{nameof(particleSystemId)}.{_property}", null, false);
        }

        [DataMember]
        [CanInherit, Inspectable("InstanceProperties_Rotation", CustomLayout = "Inspector_RotationGadget", Category = "Inspector_Category_Properties", Order = 140)]
        public  float rotation
        {
            get
            {
                if (!inheritItemSettings || inheritedPS == null)
                    return this.GetValue(mRotation);
                return inheritedPS.rotation;
            }
            set
            {
                if (inheritedPS != null) BreakInheritance();
                this.SetValueAndThrowChange(value, ref mRotation);
            }
        }
        [DataMember]
        [CanInherit, Inspectable("RoomProperties_Colour",CustomLayout = "Inspector_Colour", Category = "Inspector_Category_Properties", Order = 150)]
        public uint colour
        {
            get
            {
                if (!inheritItemSettings || inheritedPS == null)
                    return this.GetValue(mColour);
                return inheritedPS.colour;
            }
            set
            {
                if (inheritedPS != null) BreakInheritance();
                this.SetValueAndThrowChange(value, ref mColour);
            }
        }

        [DataMember]
        [CanInherit]
        [InspectableRange(LocalisedName= "CanvasItem_Scale", FieldName = "Inspector_Field_X", MinRange = -99999, MaxRange = 99999, StepIncrement = 0.1f, Category = "Inspector_Category_Properties", Order = 120)]
        public float scaleX
        {
            get
            {
                if (!inheritItemSettings || inheritedPS == null)
                    return this.GetValue(mScaleX);
                return inheritedPS.scaleX;
            }
            set
            {
                if (inheritedPS != null) BreakInheritance();
                // A flip is a change of sign, so flipX watchers are notified too when the sign
                // changes. For example, going from 1 to -2 also reports flipX, while going from 1
                // to 3 reports only scaleX. This happens only when the setter reports a change.
                float oldValue = mScaleX;
                if (this.SetValueAndThrowChange(value, ref mScaleX) && Math.Sign(oldValue) != Math.Sign(mScaleX))
                    Throw_Change(nameof(flipX));
            }
        }



        [DataMember]
        [CanInherit]
        [InspectableRange(LocalisedName = "CanvasItem_Scale", FieldName = "Inspector_Field_Y", MinRange = -99999, MaxRange = 99999, StepIncrement = 0.1f, Category = "Inspector_Category_Properties", Order = 130)]
        public float scaleY
        {
            get
            {
                if (!inheritItemSettings || inheritedPS == null)
                    return this.GetValue(mScaleY);
                return inheritedPS.scaleY;
            }
            set
            {
                if (inheritedPS != null) BreakInheritance();
                float oldValue = mScaleY;
                if (this.SetValueAndThrowChange(value, ref mScaleY) && Math.Sign(oldValue) != Math.Sign(mScaleY))
                    Throw_Change(nameof(flipY));
            }
        }
        
        /// <summary>
        /// Derived from the sign of scaleX. A scale of zero has sign 0, so it reads as not flipped.
        /// </summary>
        public bool flipX
        {
            get
            {
                if (inheritItemSettings && inheritedPS != null)
                    return inheritedPS.flipX;
                return Math.Sign(scaleX) < 0;
            }
            set
            {
                if (inheritedPS != null) BreakInheritance();
                // True asks for sign -1 and false asks for 1. When the current sign differs, the
                // scale is negated and keeps its size: scaleX 2 with value true becomes -2.
                if ((value ? -1 : 1) != Math.Sign(scaleX))
                {
                    scaleX = -scaleX;
                    Throw_Change(nameof(flipX));
                }
            }
        }

        public bool flipY
        {
            get
            {
                if (inheritItemSettings && inheritedPS != null)
                    return inheritedPS.flipY;
                return Math.Sign(scaleY) < 0;
            }
            set
            {
                if (inheritedPS != null) BreakInheritance();
                // Same rule on the Y axis: scaleY -3 with value false becomes 3.
                if ((value ? -1 : 1) != Math.Sign(scaleY))
                {
                    scaleY = -scaleY;
                    Throw_Change(nameof(flipY));
                }
            }
        }

        /// <summary>
        /// Only active items resolve inheritance. If no inherited item is set yet, one is looked up
        /// by matching name among the assets of the owner layer's inherited layer, when that layer
        /// is an asset layer. Settings are inherited only if the owner layer inherits its settings,
        /// and this method never clears inheritItemSettings.
        /// </summary>
        public override void UpdateInheritance()
        {
            if (State != ResourceState.Active)
                return;

            base.UpdateInheritance();
            if (inheritedItemId == null)
                inheritedItemId = (OwnerLayer?.inheritedLayer as GMRAssetLayer)?.assets.Find(x => x.name == name);
            if (inheritedItem != null && OwnerLayer?.inheritLayerSettings == true)
                inheritItemSettings = true;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // Attaches the change listener to the deserialised resource, passing null as the
            // previous resource because nothing was listened to before.
            SetReferencedResourceListener(null, mParticleSystem, PSChanged);
            
            // Hands this item's pending reference patches to the parent's list; nothing is passed
            // on when there is no parent.
            parent?.m_refPatchList.AddRange(m_refPatchList);
        }

        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);
            // Runs the effective particle system reference through the same DeleteOnNullId call
            // that the setter applies.
            DeleteOnNullId(particleSystemId);
        }

        /// <summary>
        /// Reports the effective particle system, so an inheriting item reports its parent's
        /// resource.
        /// </summary>
        public override ResourceBase GetReferencedResource()
        {
            return particleSystemId;
        }
    }
}
