/*
 * Describes a background layer: a sprite drawn with a colour, offset, tiling, stretch, scroll
 * speed and animation speed. Every setting uses the same rule: while inheritLayerSettings is on
 * and the inherited layer is a background layer, reads return that layer's value, and any write
 * first breaks inheritance whenever such a layer exists, then stores locally. Assigning a sprite
 * also resets the colour and, unless the user has fixed the speed, copies the sprite's playback
 * speed and unit. A listener on the current sprite turns changes to its frames or name into change
 * events on this layer.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRBackgroundLayer : GMRLayer
    {
        #region Public

        [DataMember]
        [CanInherit]
        [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky = true, Order = 2)]
        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        public GMSprite? spriteId
        {
            get
            {
                // The local field is read when settings are not inherited or when the inherited
                // layer is missing or not a background layer.
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<GMSprite?>(mSprite, "spriteId");
                return inheritedBackgroundLayer.spriteId;
            }
            set
            {
                // Breaking inheritance depends only on an inherited background layer existing, not
                // on inheritLayerSettings, so writing to any setting detaches the layer.
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);

                GMSprite? oldSprite = mSprite;
                // oldSprite is captured before the reference is replaced so SetListener can move
                // the watchers from the old sprite to the new one.
                UpdateResourceReference(value, ref mSprite, "spriteId");
                SetListener(oldSprite);
                // Assigning a sprite to an active layer replaces the colour with 0xFFFFFFFF, which
                // differs from the field's starting value; clearing the sprite leaves the colour
                // as it was.
                if (value != null && State == ResourceState.Active)
                    colour = 0xFFFFFFFF;

                // userdefinedAnimFPS is read after inheritance may have been broken above, so it
                // is this layer's own flag; when it is false the animation speed follows the
                // sprite's sequence.
                if (!userdefinedAnimFPS && value != null && State == ResourceState.Active)
                {
                    GMSprite spr = value;
                    animationFPS = spr.sequence.playbackSpeed;
                    animationSpeedType = spr.sequence.playbackSpeedType;
                }
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("RoomProperties_Colour", null, 60, CustomLayout = "Inspector_Colour", Category = "Inspector_Category_Properties", Order = 100)]
        public uint colour
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<uint>(mColour, "colour");
                return inheritedBackgroundLayer.colour;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<uint>(value, ref mColour, "colour");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("Inspector_Offset", null, 69, FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", Order = 140)]
        public int x
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<int>(mX, "x");
                return inheritedBackgroundLayer.x;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<int>(value, ref mX, "x");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("Inspector_Offset", null, 78, FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", Order = 150)]
        public int y
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<int>(mY, "y");
                return inheritedBackgroundLayer.y;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<int>(value, ref mY, "y");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("BackgroundLayer_HTile", null, 87, Category = "Inspector_Category_Properties", Order = 110)]
        public bool htiled
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<bool>(mHtiled, "htiled");
                return inheritedBackgroundLayer.htiled;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<bool>(value, ref mHtiled, "htiled");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("BackgroundLayer_VTile", null, 96, Category = "Inspector_Category_Properties", SameLine = true, Order = 120)]
        public bool vtiled
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<bool>(mVtiled, "vtiled");
                return inheritedBackgroundLayer.vtiled;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<bool>(value, ref mVtiled, "vtiled");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("RoomProperties_Speed", null, 105, FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", Order = 160)]
        public float hspeed
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<float>(mHspeed, "hspeed");
                return inheritedBackgroundLayer.hspeed;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<float>(value, ref mHspeed, "hspeed");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("RoomProperties_Speed", null, 114, FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", Order = 170)]
        public float vspeed
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<float>(mVspeed, "vspeed");
                return inheritedBackgroundLayer.vspeed;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<float>(value, ref mVspeed, "vspeed");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("BackgroundLayer_Stretch", null, 123, Category = "Inspector_Category_Properties", Order = 130)]
        public bool stretch
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<bool>(mStretch, "stretch");
                return inheritedBackgroundLayer.stretch;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<bool>(value, ref mStretch, "stretch");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("GraphicProperties_AnimationSpeed", null, 132, Category = "Inspector_Category_Properties", Order = 180)]
        public float animationFPS
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<float>(mAnimationFPS, "animationFPS");
                return inheritedBackgroundLayer.animationFPS;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<float>(value, ref mAnimationFPS, "animationFPS");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("Inspector_TimeUnits", null, 141, Category = "Inspector_Category_Properties", Order = 190)]
        public eAnimSpeedType animationSpeedType
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<eAnimSpeedType>(mAnimationSpeedType, "animationSpeedType");
                return inheritedBackgroundLayer.animationSpeedType;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<eAnimSpeedType>(value, ref mAnimationSpeedType, "animationSpeedType");
            }
        }
        [DataMember]
        [CanInherit]
        [Inspectable("", null, 150, CustomLayout = "Inspector_LockCheckbox", Category = "Inspector_Category_Properties", SameLine = true, Order = 185)]
        public bool userdefinedAnimFPS
        {
            get
            {
                if (!inheritLayerSettings || inheritedBackgroundLayer == null)
                    return GetValue<bool>(mUserdefinedAnimFPS, "userdefinedAnimFPS");
                return inheritedBackgroundLayer.userdefinedAnimFPS;
            }
            set
            {
                if (inheritedBackgroundLayer != null)
                    BreakInheritance(false);
                SetValueAndThrowChange<bool>(value, ref mUserdefinedAnimFPS, "userdefinedAnimFPS");
                // Clearing the flag on an active layer with a sprite resyncs the speed and unit
                // from that sprite at once; setting it to true leaves the current values in place.
                if (!value && spriteId != null && State == ResourceState.Active)
                {
                    GMSprite spr = spriteId;
                    animationFPS = spr.sequence.playbackSpeed;
                    animationSpeedType = spr.sequence.playbackSpeedType;
                }
            }
        }
        #endregion

        #region Private

        private GMSprite? mSprite;
        /// <summary>
        /// Used until a sprite is assigned to an active layer, which sets the colour to 0xFFFFFFFF.
        /// </summary>
        private uint mColour = 0xFF181818;
        private int mX;
        private int mY;
        private bool mHtiled;
        private bool mVtiled;
        private float mHspeed;
        private float mVspeed;
        private bool mStretch;
        /// <summary>
        /// Starting speed before any sprite's playback speed has been copied in.
        /// </summary>
        private float mAnimationFPS = 15.0f;
        private eAnimSpeedType mAnimationSpeedType;
        private bool mUserdefinedAnimFPS;

        /// <summary>
        /// Null when no layer is inherited or the inherited layer is of another kind, which makes
        /// every getter fall back to the local field.
        /// </summary>
        private GMRBackgroundLayer? inheritedBackgroundLayer { get { return inheritedLayer as GMRBackgroundLayer; } }
        #endregion

        #region Override IResource

        public override void PostDeserialise2(GMProject _project)
        {
            // After base processing, inheritance is refreshed, reference patches are passed up to
            // the parent and bad references are dropped before the sprite listener is attached.
            base.PostDeserialise2(_project);
            UpdateInheritance();
            parent?.m_refPatchList.AddRange(m_refPatchList);
            RemoveBadReferences();
            // Passing null attaches watchers to the loaded sprite without detaching any earlier
            // ones.
            SetListener(null);
        }

        #endregion

        #region Update Inheritance

        private void SetListener(GMSprite? oldSprite)
        {
            // Both "frames" and "name" route to the same handler, which forwards the property name
            // it is given.
            SetReferencedResourceListener(oldSprite, mSprite, SpriteChanged_frames, "frames");
            SetReferencedResourceListener(oldSprite, mSprite, SpriteChanged_frames, "name");
        }

        private void SpriteChanged_frames(object? _sender, string? _property)
        {
            // The sprite property is reported as "spriteId.<property>", for example
            // "spriteId.name", and raised with setDirty false.
            Throw_Change("spriteId." + _property, null, false);
        }

        #endregion
    }
}
