/*
 * Holds the editor-side settings of one particle emitter resource. Emission settings (mode, count,
 * delay, interval, region) belong to each emitter. Particle settings marked LinkedProperty behave
 * differently: while linkedEmitter is set, they are read from that emitter and written through to
 * it instead of to this emitter's own fields. Local writes go through SetValueAndThrowChange, and
 * changes to the linked emitter or the chosen sprite reach this resource through EmitterChanged.
 * Unlinking copies the linked values back in by reflection through CopyFrom, so the emitter keeps
 * what it showed. A sub-emitter reference that points into another project is also kept by name,
 * and the ShouldSerialize methods then leave out the reference itself.
 */
using System;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.ParticleShape;
using static SolbeTec.Resources.CustomLayout;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Serialized as a data contract and shown in the inspector. The Order values in the
    /// Inspectable attributes, not source order, decide where each property appears. Their ranges
    /// only bound inspector editing, because the setters shown here do no clamping of their own.
    /// </summary>
    [InspectableClass]
    [DataContract]
    public class GMPSEmitter: ResourceBase, IAmPrefabbable
    {
        #region ParticleTypeEditor_SpawnOnDeathId Serialization

        /// <summary>
        /// Reports false whenever a preset name is stored for the death sub-emitter. A serializer
        /// that follows the ShouldSerialize&lt;Property&gt; pattern then writes either the name or
        /// the reference, not both. The name is set by the spawnOnDeathId setter when the chosen
        /// emitter belongs to another project. The test reads the local field, not the
        /// spawnOnDeathGMPreset property, so on a linked emitter the linked emitter's name is not
        /// consulted.
        /// </summary>
        public bool ShouldSerializespawnOnDeathId()
        {
            return mSpawnOnDeathGMPreset == null;
        }

        #endregion

        #region ParticleTypeEditor_SpawnOnUpdateId Serialization

        /// <summary>
        /// Same rule for the update sub-emitter: the reference is written only while
        /// mSpawnOnUpdateGMPreset is null. The spawnOnUpdateId setter leaves that field null for
        /// emitters of the current project.
        /// </summary>
        public bool ShouldSerializespawnOnUpdateId()
        {
            return mSpawnOnUpdateGMPreset == null;
        }

        #endregion
        public bool isPrefabSelectable { get { return true; } }
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode { get { return IAmPrefabbable.eDefaultPrefabMode.Copy; } }

        /// <summary>
        /// True for any parent that is not a GMProject, including a null parent, so an emitter
        /// without a parent counts as embedded. Embedded emitters get an empty file path and are
        /// skipped by Rename.
        /// </summary>
        public bool IsEmbedded { get { return !(this.parent is GMProject); } }

        /// <summary>
        /// Compares the owning project with ProjectInfo.Current. An emitter from any other project
        /// counts as a preset, and the sub-emitter setters use this to decide whether to record its
        /// name alongside the reference.
        /// </summary>
        public bool IsGMPreset { get { return (project != ProjectInfo.Current); } }

        /// <summary>
        /// Embedded emitters have no file of their own, so they report an empty path. Otherwise the
        /// name falls back from _name to name to empty. With _name null and name "ps_smoke" the
        /// result is "ps_smoke.yy"; with both null it is just ".yy".
        /// </summary>
        public override string GetPath(string _name = null)
        {
            if (IsEmbedded)
                return String.Empty;
            return (_name ?? name ?? string.Empty) + ".yy";
        }

        /// <summary>
        /// Unlike GetPath, this ignores IsEmbedded, so embedded emitters still get a directory. The
        /// name is joined under "particlelib" with the same _name, then name, then empty fallback.
        /// </summary>
        public override string GetDirectory(string _name = null)
        {
            return FileIO.PathCombine("particlelib",_name ?? name ?? string.Empty);
        }

        public override bool NameMustBeUnique() { return false; }

        /// <summary>
        /// Returns true without calling base.Rename when the emitter is inactive, its project is
        /// read-only, or it is embedded, so callers see success in all three cases. A null project
        /// makes the read-only test false, so such an emitter still reaches base.Rename if it is
        /// active and not embedded.
        /// </summary>
        protected override bool Rename(string _newName)
        {
            if (!IsActive || project?.isReadOnly == true)
                return true;

            if (IsEmbedded)
                return true;

            return base.Rename(_newName);
        }

        #region ParticleTypeEditor_Presets

        /// <summary>
        /// The emitter whose LinkedProperty values this one mirrors, serialized as a symbolic
        /// resource link. Setting it moves the change listener to the new target. Clearing it
        /// outside loading copies the linked values from the old target, so the shown values do not
        /// jump.
        /// </summary>
        [DataMember]
        [GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
        [Inspectable("PSEmitter_Presets", null,
            Category = "Inspector_Category_Library",
            CustomLayout = "Inspector_Particle_Presets",
            AllowCoalesce = false,
            Order = 200)]
        public GMPSEmitter linkedEmitter
        {
            get { return GetValue(mLinkedEmitter); }
            set
            {
                // Kept before the update so the listener can be moved off the previous target and
                // its values copied on unlinking.
                var lOldEmitter = mLinkedEmitter;
                UpdateResourceReference(value, ref mLinkedEmitter);
                // Moves the EmitterChanged listener from the previous target to the new one, so
                // edits on the current link are relayed to this emitter.
                SetReferencedResourceListener(lOldEmitter, mLinkedEmitter, EmitterChanged);

                // Runs only on unlinking (old non-null, new null) and not while loading. It must
                // come after UpdateResourceReference has cleared mLinkedEmitter. That way the
                // LinkedProperty setters called by CopyFrom see no link and write into this
                // emitter's own fields. Called before the clear, they would forward the values to
                // the old emitter instead.
                if (!ProjectInfo.IsLoading && lOldEmitter != null && value == null)
                    CopyFrom(lOldEmitter, true);
            }
        }

        public bool IsLinkedEmitter
        {
            get { return mLinkedEmitter != null; }
        }

        private GMPSEmitter mLinkedEmitter;

        /// <summary>
        /// Listener attached to the linked emitter and to the sprite. A property change on either
        /// is passed to Throw_Change under the same property name, so whatever watches this emitter
        /// hears about values that changed underneath it.
        /// </summary>
        private void EmitterChanged(object _sender, string _property)
        {
            Throw_Change(_property);
        }

        #endregion

        #region ParticleTypeEditor_Enabled

        [DataMember]
        [Inspectable("PSEmitter_Enabled", null,
            Category = "Inspector_Category_EmitterSettings",
            Order = 100)]
        public bool enabled
        {
            get { return GetValue(mEnabled); }
            set { SetValueAndThrowChange(value, ref mEnabled); }
        }

        private bool mEnabled = true;

        #endregion

        #region ParticleTypeEditor_Locked

        /// <summary>
        /// Serialized, but it has no Inspectable attribute, so it is not edited in this inspector.
        /// </summary>
        [DataMember]
        public bool locked
        {
            get { return GetValue(mLocked); }
            set { SetValueAndThrowChange(value, ref mLocked); }
        }

        private bool mLocked = false;

        #endregion

        #region ParticleTypeEditor_DrawEmitterShape

        [DataMember]
        [Inspectable("ParticleEditor_DrawEmitterShape", null, Category = "Inspector_Category_EmitterSettings", Order=105)]
        public bool editorDrawShape
        {
            get { return GetValue(mEditorDrawShape); }
            set { SetValueAndThrowChange(value, ref mEditorDrawShape); }
        }

        private bool mEditorDrawShape = true;

        #endregion

        #region ParticleTypeEditor_EditorColour

        [DataMember]
        [Inspectable("ParticleEditor_EmitterColor",
            CustomLayout = "Inspector_Colour", Category = "Inspector_Category_EmitterSettings", Order = 110)]
        public uint editorColour
        {
            get { return GetValue(mEditorColour); }
            set { SetValueAndThrowChange(value, ref mEditorColour); }
        }

        private uint mEditorColour = 1090519039;

        #endregion

        #region ParticleTypeEditor_Mode

        [DataMember]
        [Inspectable("PSEmitter_Mode", null, Category = "Inspector_Category_EmitterSettings", Order = 120)]
        public ePSysEmitMode mode
        {
            get { return GetValue(mMode); }
            set { SetValueAndThrowChange(value, ref mMode); }
        }

        private ePSysEmitMode mMode;

        #endregion

        #region ParticleTypeEditor_EmitCount

        [DataMember]
        [Inspectable("ParticleEditor_EmitterCount", null, Category = "Inspector_Category_EmitterSettings", Order = 130)]
        public int emitCount
        {
            get { return GetValue(mEmitCount); }
            set { SetValueAndThrowChange(value, ref mEmitCount); }
        }

        private int mEmitCount = 1;

        #endregion

        #region ParticleTypeEditor_EmitDelay

		/// <summary>
		/// Delay min and max share a label and sit side by side through Order 131 and 132. The 0 to
		/// 99999 range limits inspector editing only, and nothing here keeps the min at or below
		/// the max. emitDelayUnits gives the unit for both.
		/// </summary>
		[DataMember]
        [InspectableRange(LocalisedName = "PSEmitter_Delay", FieldName = "Inspector_Field_Min", WideField = true, Category = "Inspector_Category_EmitterSettings", MinRange = 0.0f, MaxRange = 99999.0f, Order = 131)]
        public float emitDelayMin
        {
            get { return GetValue(mEmitDelayMin); }
            set { SetValueAndThrowChange(value, ref mEmitDelayMin); }
        }

        private float mEmitDelayMin;

        [DataMember]
        [InspectableRange(LocalisedName = "PSEmitter_Delay", FieldName = "Inspector_Field_Max", WideField = true, Category = "Inspector_Category_EmitterSettings", MinRange = 0.0f, MaxRange = 99999.0f, Order = 132)]
        public float emitDelayMax
        {
            get { return GetValue(mEmitDelayMax); }
            set { SetValueAndThrowChange(value, ref mEmitDelayMax); }
        }

        private float mEmitDelayMax;

        [DataMember]
        [Inspectable("PSEmitter_DelayUnits", null, Category = "Inspector_Category_EmitterSettings", Order = 133)]
        public ePSEmitterTimeUnits emitDelayUnits
        {
            get { return GetValue(mEmitDelayUnits); }
            set { SetValueAndThrowChange(value, ref mEmitDelayUnits); }
        }

        private ePSEmitterTimeUnits mEmitDelayUnits;

        #endregion

        #region ParticleTypeEditor_EmitInterval

        /// <summary>
        /// Interval bounds use the same layout and range as the delay bounds, with
        /// emitIntervalUnits giving their unit.
        /// </summary>
        [DataMember]
        [InspectableRange(LocalisedName = "PSEmitter_EmitInterval", FieldName = "Inspector_Field_Min", WideField = true, Category = "Inspector_Category_EmitterSettings", MinRange = 0.0f, MaxRange = 99999.0f, Order = 135)]
        public float emitIntervalMin
        {
            get { return GetValue(mEmitIntervalMin); }
            set { SetValueAndThrowChange(value, ref mEmitIntervalMin); }
        }

        private float mEmitIntervalMin;

        [DataMember]
        [InspectableRange(LocalisedName = "PSEmitter_EmitInterval", FieldName = "Inspector_Field_Max", WideField = true, Category = "Inspector_Category_EmitterSettings", MinRange = 0.0f, MaxRange = 99999.0f, Order = 136)]
        public float emitIntervalMax
        {
            get { return GetValue(mEmitIntervalMax); }
            set { SetValueAndThrowChange(value, ref mEmitIntervalMax); }
        }

        private float mEmitIntervalMax;

        [DataMember]
        [Inspectable("PSEmitter_EmitIntervalUnits", null, Category = "Inspector_Category_EmitterSettings", Order = 137)]
        public ePSEmitterTimeUnits emitIntervalUnits
        {
            get { return GetValue(mEmitIntervalUnits); }
            set { SetValueAndThrowChange(value, ref mEmitIntervalUnits); }
        }

        private ePSEmitterTimeUnits mEmitIntervalUnits;

        #endregion

        #region ParticleTypeEditor_Distribution

        [DataMember]
        [Inspectable("PSEmitter_Distribution", null, Category = "Inspector_Category_EmitterSettings", Order = 140)]
        public ePSysDistribution distribution
        {
            get { return GetValue(mDistribution); }
            set { SetValueAndThrowChange(value, ref mDistribution); }
        }

        private ePSysDistribution mDistribution;

        #endregion

        #region ParticleTypeEditor_Shape

        [DataMember]
        [Inspectable("PSEmitter_Shape", null, Category = "Inspector_Category_EmitterSettings", Order = 150)]
        public ePSysEmitterShape shape
        {
            get { return GetValue(mShape); }
            set { SetValueAndThrowChange(value, ref mShape); }
        }

        private ePSysEmitterShape mShape;

        #endregion

        #region ParticleTypeEditor_RegionX

        /// <summary>
        /// The region is centred on regionX and regionY, as GetBounds shows. These properties have
        /// an empty label and take their caption from FieldName.
        /// </summary>
        [DataMember]
        [Inspectable("", null, FieldName = "Inspector_Field_X", Category = "Inspector_Category_EmitterSettings", Order = 160)]
        public float regionX
        {
            get { return GetValue(mRegionX); }
            set { SetValueAndThrowChange(value, ref mRegionX); }
        }

        private float mRegionX;

        #endregion

        #region ParticleTypeEditor_RegionY

        [DataMember]
        [Inspectable("", null, FieldName = "Inspector_Field_Y", Category = "Inspector_Category_EmitterSettings", Order = 170)]
        public float regionY
        {
            get { return GetValue(mRegionY); }
            set { SetValueAndThrowChange(value, ref mRegionY); }
        }

        private float mRegionY;

        #endregion

        #region ParticleTypeEditor_RegionWidth

        [DataMember]
        [Inspectable("", null, FieldName = "Inspector_Field_Width", Category = "Inspector_Category_EmitterSettings", Order = 180)]
        public float regionW
        {
            get { return GetValue(mRegionWidth); }
            set { SetValueAndThrowChange(value, ref mRegionWidth); }
        }

        /// <summary>
        /// The region starts as 64 by 64 around its centre.
        /// </summary>
        private float mRegionWidth = 64;

        #endregion

        #region ParticleTypeEditor_RegionHeight

        [DataMember]
        [Inspectable("", null, FieldName = "Inspector_Field_Height", Category = "Inspector_Category_EmitterSettings", Order = 190)]
        public float regionH
        {
            get { return GetValue(mRegionHeight); }
            set { SetValueAndThrowChange(value, ref mRegionHeight); }
        }

        private float mRegionHeight = 64;

        #endregion

        #region ParticleTypeEditor_GMPresetName

        /// <summary>
        /// Serialized, but not shown in the inspector.
        /// </summary>
        [DataMember]
        public string GMPresetName
        {
            get { return GetValue(mGMPresetName); }
            set { SetValueAndThrowChange(value, ref mGMPresetName); }
        }

        private string mGMPresetName;

        #endregion

        /// <summary>
        /// Converts the centre-based region to edges. With regionX 100 and regionW 64, left is 100
        /// - 32 = 68 and right is 68 + 64 = 132. Top and bottom follow the same way from regionY
        /// and regionH. A negative width or height gives left greater than right, or top greater
        /// than bottom, with no swap.
        /// </summary>
        public void GetBounds(out float _left, out float _top, out float _right, out float _bottom)
        {
            _left = regionX - regionW * 0.5f;
            _top = regionY - regionH * 0.5f;

            _right = _left + regionW;
            _bottom = _top + regionH;
        }

        #region ParticleTypeEditor_GMSprite

        /// <summary>
        /// Sprite drawn for particles. While the emitter is active, it and texture are kept
        /// mutually exclusive: picking a sprite sets texture to None, and picking a texture other
        /// than None clears the sprite.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Category = "Inspector_Category_Textures", 
            CategoryIconStyle = "particle_link_icon", Order = 210)]
        [GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
        public GMSprite spriteId
        {
            // While linked, this uses the linked emitter's getter, which itself follows that
            // emitter's own link if it has one. The same holds for every LinkedProperty getter
            // below.
            get { return linkedEmitter != null ? linkedEmitter.spriteId : GetValue(mSprite); }
            set 
            {
                // While linked, the local field is never written; on an inactive emitter the
                // assigned value is simply dropped.
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spriteId = value;
                    return;
                }
                // The old sprite is kept so its listener can be detached, and so the test below
                // can tell a real change from reassigning the same sprite.
                var lSprite = mSprite;
                UpdateResourceReference(value, ref mSprite);
                SetReferencedResourceListener(lSprite, mSprite, EmitterChanged);

                // Only an active emitter adjusts texture, so loading into an inactive one keeps
                // both stored values as given. Assigning a sprite sets texture to None, and the
                // texture setter leaves the sprite alone because None never clears it. Clearing
                // the sprite while texture is None restores kDefaultTexture (Sphere). That texture
                // setter then sets spriteId to null again, which is already null, so the nested
                // call sees no change and the recursion stops.
                if (State == ResourceState.Active && (lSprite != mSprite))
                {
                    if (mSprite != null)
                        texture = ePSysTexture.None;
                    else if (texture == ePSysTexture.None)
                        texture = kDefaultTexture;
                }
            }
        }

        /// <summary>
        /// Backing field for spriteId. PostDeserialise2 also uses it to attach the EmitterChanged
        /// listener to the loaded sprite.
        /// </summary>
        public GMSprite mSprite;

        /// <summary>
        /// Texture restored when the sprite is cleared while texture is None; it matches the
        /// initial value of mTexture.
        /// </summary>
        private const ePSysTexture kDefaultTexture = ePSysTexture.Sphere;

        #endregion

        #region ParticleTypeEditor_Texture

        /// <summary>
        /// Built-in particle texture, set to None whenever a sprite is chosen on an active emitter.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("", null,
                    Category = "Inspector_Category_Textures",
                    CustomLayout= "Inspector_ParticleTexSelect", Order = 220)]
        public ePSysTexture texture
        {
            get { return linkedEmitter != null ? linkedEmitter.texture : GetValue(mTexture); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.texture = value;
                    return;
                }
                var lOldTex = mTexture;
                SetValueAndThrowChange(value, ref mTexture);

                // Compared with the value before the write, so reassigning the same texture does
                // not clear the sprite. Setting None never clears it, which lets the spriteId
                // setter set None without undoing its own change.
                if (State == ResourceState.Active && mTexture != lOldTex && mTexture != ePSysTexture.None)
                    spriteId = null;
            }
        }

        private ePSysTexture mTexture = ePSysTexture.Sphere;

        #endregion

        #region ParticleTypeEditor_HeadPosition

        /// <summary>
        /// Each LinkedProperty from here on has the same shape. The getter reads through the linked
        /// emitter when there is one. The setter either hands the value to the linked emitter,
        /// leaving this emitter's own field untouched, or stores it locally through
        /// SetValueAndThrowChange. While linked, the local fields therefore keep their old values
        /// until CopyFrom overwrites them on unlinking.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Headposition", null,
            Category = "Inspector_Category_Textures",
            Order = 230)]
        public float headPosition
        {
            get { return linkedEmitter != null ? linkedEmitter.headPosition : GetValue(mHeadPosition); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.headPosition = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mHeadPosition); 
            }
        }

        private float mHeadPosition;

        #endregion

        #region ParticleTypeEditor_SpriteAnimate

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_SpriteAnimate", null,
                Category = "Inspector_Category_Textures",
                Order = 232)]
        public bool spriteAnimate
        {
            get { return linkedEmitter != null ? linkedEmitter.spriteAnimate : GetValue(mSpriteAnimate); }
            set 
            {
                if (linkedEmitter != null)
                {
                    // Like the other linked setters, this one forwards to the linked emitter only
                    // when this emitter is active.
                    if(IsActive)
                        linkedEmitter.spriteAnimate = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpriteAnimate); 
            }
        }

        private bool mSpriteAnimate;

        #endregion

		#region ParticleTypeEditor_SpriteStretch

		/// <summary>
		/// Flagged SameLine in the inspector. It starts true, while spriteAnimate and spriteRandom
		/// start false.
		/// </summary>
		[DataMember]
		[LinkedProperty]
		[Inspectable("ParticleTypeEditor_SpriteStretch", null,
				 Category = "Inspector_Category_Textures",
				 SameLine = true, Order = 234)]
		public bool spriteStretch
		{
			get { return linkedEmitter != null ? linkedEmitter.spriteStretch : GetValue(mSpriteStretch); }
			set 
			{
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spriteStretch = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpriteStretch);
			}
		}

		private bool mSpriteStretch = true;

		#endregion		

		#region ParticleTypeEditor_SpriteRandom

		[DataMember]
        [LinkedProperty]
		[Inspectable("ParticleTypeEditor_SpriteRandom", null,
			 Category = "Inspector_Category_Textures",
			 Order = 236)]
		public bool spriteRandom
        {
            get { return linkedEmitter != null ? linkedEmitter.spriteRandom : GetValue(mSpriteRandom); }
            set 
            {
                if (linkedEmitter != null)
                {
                    // This setter also forwards only when this emitter is active.
                    if(IsActive)
                        linkedEmitter.spriteRandom = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpriteRandom); 
            }
        }

        private bool mSpriteRandom;

        #endregion

        #region ParticleTypeEditor_StartColour

        /// <summary>
        /// Start, mid and end colours are three uint values in one category, with mid and end
        /// marked SameLine. Each starts at 0xffffffff.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Color", null,
            Category = "ParticleTypeEditor_Color", 
            CategoryIconStyle = "particle_link_icon", Order = 240, CustomLayout = "Inspector_Colour")]
        public uint startColour
        {
            get { return linkedEmitter != null ? linkedEmitter.startColour : GetValue(mStartColour); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.startColour = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mStartColour); 
            }
        }

        private uint mStartColour = 0xffffffff;

        #endregion

        #region ParticleTypeEditor_MidColour

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Color", null,
                Category = "ParticleTypeEditor_Color",
                SameLine = true, Order = 250, CustomLayout = "Inspector_Colour")]
        public uint midColour
        {
            get { return linkedEmitter != null ? linkedEmitter.midColour : GetValue(mMidColour); }
            set 
            {
                if (linkedEmitter != null)
                {
                    // This setter also forwards only when this emitter is active.
                    if(IsActive)
                        linkedEmitter.midColour = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mMidColour); 
            }
        }

        private uint mMidColour = 0xffffffff;

        #endregion

        #region ParticleTypeEditor_EndColour

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Color", null,
                Category = "ParticleTypeEditor_Color",
                SameLine = true, Order = 260, CustomLayout = "Inspector_Colour")]
        public uint endColour
        {
            get { return linkedEmitter != null ? linkedEmitter.endColour : GetValue(mEndColour); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.endColour = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mEndColour); 
            }
        }

        private uint mEndColour = 0xffffffff;

        #endregion

        #region ParticleTypeEditor_AdditveBlend

        [DataMember]
        [LinkedProperty]
        [Inspectable("PSEmitter_AdditiveBlend", null,
                Category = "ParticleTypeEditor_Color",
                Order = 270)]
        public bool additiveBlend
        {
            get { return linkedEmitter != null ? linkedEmitter.additiveBlend : GetValue(mAdditiveBlend); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.additiveBlend = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mAdditiveBlend); 
            }
        }

        private bool mAdditiveBlend = false;

        #endregion

        #region ParticleTypeEditor_LifetimeMin

        /// <summary>
        /// Min and max lifetime both start at 80, so the range starts collapsed to a single value.
        /// Nothing here stops min from exceeding max.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Min", null,
            Category = "ParticleTypeEditor_Life", 
            CategoryIconStyle = "particle_link_icon", Order = 280)]
        public float lifetimeMin
        {
            get { return linkedEmitter != null ? linkedEmitter.lifetimeMin : GetValue(mLifetimeMin); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.lifetimeMin = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mLifetimeMin); 
            }
        }

        private float mLifetimeMin = 80;

        #endregion

        #region ParticleTypeEditor_LifetimeMax

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Max", null,
            Category = "ParticleTypeEditor_Life", Order = 290)]
        public float lifetimeMax
        {
            get { return linkedEmitter != null ? linkedEmitter.lifetimeMax : GetValue(mLifetimeMax); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.lifetimeMax = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mLifetimeMax); 
            }
        }

        private float mLifetimeMax = 80;

        #endregion

        #region ParticleTypeEditor_Scale

        /// <summary>
        /// Scale X and Y start at 1 and step by 0.1 in the inspector; only scaleX carries the
        /// category icon.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Scale", null, FieldName = "Inspector_Field_X",
            Category = "ParticleTypeEditor_Scale", 
            CategoryIconStyle = "particle_link_icon", StepIncrement = 0.1f, Order = 300)]
        public float scaleX
        {
            get { return linkedEmitter != null ? linkedEmitter.scaleX : GetValue(mScaleX); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.scaleX = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mScaleX); 
            }
        }

        private float mScaleX = 1;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Scale", null, FieldName = "Inspector_Field_Y",
            Category = "ParticleTypeEditor_Scale",
            StepIncrement = 0.1f, Order = 310)]
        public float scaleY
        {
            get { return linkedEmitter != null ? linkedEmitter.scaleY : GetValue(mScaleY); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.scaleY = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mScaleY); 
            }
        }

        private float mScaleY = 1;

        #endregion

        #region ParticleTypeEditor_MinSize

        /// <summary>
        /// Size min and max start at 1, and increase and wiggle start at 0. Unlike the other
        /// groups, both sizeMin and sizeMax carry the category icon style.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Min", null,
            Category = "ParticleTypeEditor_Size",
            CategoryIconStyle = "particle_link_icon", Order = 320)]
        public float sizeMin
        {
            get { return linkedEmitter != null ? linkedEmitter.sizeMin : GetValue(mSizeMin); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.sizeMin = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSizeMin); 
            }
        }

        private float mSizeMin = 1;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Max", null,
            Category = "ParticleTypeEditor_Size",
            CategoryIconStyle = "particle_link_icon", Order = 330)]
        public float sizeMax
        {
            get { return linkedEmitter != null ? linkedEmitter.sizeMax : GetValue(mSizeMax); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.sizeMax = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSizeMax); 
            }
        }

        private float mSizeMax = 1;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Incement", null,
            Category = "ParticleTypeEditor_Size",
            StepIncrement = 0.1f, Order = 340)]
        public float sizeIncrease
        {
            get { return linkedEmitter != null ? linkedEmitter.sizeIncrease : GetValue(mSizeIncrease); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.sizeIncrease = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSizeIncrease); 
            }
        }

        private float mSizeIncrease = 0;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Wiggle", null,
           Category = "ParticleTypeEditor_Size", 
           StepIncrement = 0.1f, Order = 350)]
        public float sizeWiggle
        {
            get { return linkedEmitter != null ? linkedEmitter.sizeWiggle : GetValue(mSizeWiggle); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.sizeWiggle = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSizeWiggle); 
            }
        }

        private float mSizeWiggle = 0;

        #endregion

        #region ParticleTypeEditor_MinSpeed
        /// <summary>
        /// Speed min and max both start at 5; increase and wiggle start at 0.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Min", null,
            Category = "ParticleTypeEditor_Speed", 
            CategoryIconStyle = "particle_link_icon", Order = 360)]
        public float speedMin
        {
            get { return linkedEmitter != null ? linkedEmitter.speedMin : GetValue(mSpeedMin); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.speedMin = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpeedMin); 
            }
        }

        private float mSpeedMin = 5;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Max", null,
            Category = "ParticleTypeEditor_Speed", Order = 370)]
        public float speedMax
        {
            get { return linkedEmitter != null ? linkedEmitter.speedMax : GetValue(mSpeedMax); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.speedMax = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpeedMax); 
            }
        }

        private float mSpeedMax = 5;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Incement", null,
            Category = "ParticleTypeEditor_Speed",
            StepIncrement = 0.1f, Order = 380)]
        public float speedIncrease
        {
            get { return linkedEmitter != null ? linkedEmitter.speedIncrease : GetValue(mSpeedIncrease); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.speedIncrease = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpeedIncrease); 
            }
        }

        private float mSpeedIncrease;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Wiggle", null,
            Category = "ParticleTypeEditor_Speed", Order = 390)]
        public float speedWiggle
        {
            get { return linkedEmitter != null ? linkedEmitter.speedWiggle : GetValue(mSpeedWiggle); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.speedWiggle = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpeedWiggle); 
            }
        }

        private float mSpeedWiggle;

        #endregion

        #region ParticleTypeEditor_GravityForce

        /// <summary>
        /// Gravity force starts at 0 and steps by 0.1. Its direction, below, starts at 270 and is
        /// edited with the rotation gadget layout.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_GravityForce", null,
            Category = "ParticleTypeEditor_Gravity",
            CategoryIconStyle = "particle_link_icon", StepIncrement = 0.1f, Order = 400)]
        public float gravityForce
        {
            get { return linkedEmitter != null ? linkedEmitter.gravityForce : GetValue(mGravityForce); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.gravityForce = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mGravityForce); 
            }
        }

        private float mGravityForce;

        #endregion

        #region ParticleTypeEditor_GravityDir

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_GravityDir", null,
            Category = "ParticleTypeEditor_Gravity", CustomLayout = "Inspector_RotationGadget", Order = 410)]
        public float gravityDirection
        {
            get { return linkedEmitter != null ? linkedEmitter.gravityDirection : GetValue(mGravityDirection); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.gravityDirection = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mGravityDirection); 
            }
        }

        private float mGravityDirection = 270;

        #endregion

        #region ParticleTypeEditor_MinDirection

        /// <summary>
        /// Direction starts as the range 80 to 100, with both ends edited through the rotation
        /// gadget; increase and wiggle start at 0.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Min", null,
            Category = "ParticleTypeEditor_Direction",
            CategoryIconStyle = "particle_link_icon", 
            Order = 420, CustomLayout = "Inspector_RotationGadget")]
        public float directionMin
        {
            get { return linkedEmitter != null ? linkedEmitter.directionMin : GetValue(mDirectionMin); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.directionMin = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mDirectionMin); 
            }
        }

        private float mDirectionMin = 80;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Max", null,
            Category = "ParticleTypeEditor_Direction", 
            Order = 430, CustomLayout = "Inspector_RotationGadget")]
        public float directionMax
        {
            get { return linkedEmitter != null ? linkedEmitter.directionMax : GetValue(mDirectionMax); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.directionMax = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mDirectionMax); 
            }
        }

        private float mDirectionMax = 100;

        #endregion

        #region ParticleTypeEditor_DirectionIncrement

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Incement", null,
            Category = "ParticleTypeEditor_Direction", 
            StepIncrement = 0.1f, Order = 440)]
        public float directionIncrease
        {
            get { return linkedEmitter != null ? linkedEmitter.directionIncrease : GetValue(mDirectionIncrease); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.directionIncrease = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mDirectionIncrease); 
            }
        }

        private float mDirectionIncrease;

        #endregion

        #region ParticleTypeEditor_DirectionWiggle

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Wiggle", null,
            Category = "ParticleTypeEditor_Direction", Order = 450)]
        public float directionWiggle
        {
            get { return linkedEmitter != null ? linkedEmitter.directionWiggle : GetValue(mDirectionWiggle); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.directionWiggle = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mDirectionWiggle); 
            }
        }

        private float mDirectionWiggle;

        #endregion

        #region ParticleTypeEditor_MinOrientation

        /// <summary>
        /// Orientation min and max both start at 0 and use the rotation gadget layout.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Min", null,
            Category = "ParticleTypeEditor_Orientation",
            CategoryIconStyle = "particle_link_icon",
            CustomLayout = "Inspector_RotationGadget",
            Order = 460)]
		public float orientationMin
        {
            get { return linkedEmitter != null ? linkedEmitter.orientationMin : GetValue(mOrientationMin); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.orientationMin = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mOrientationMin); 
            }
        }

        private float mOrientationMin;

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Max", null,
            Category = "ParticleTypeEditor_Orientation",
            CustomLayout = "Inspector_RotationGadget", Order = 470)]
		public float orientationMax
        {
            get { return linkedEmitter != null ? linkedEmitter.orientationMax : GetValue(mOrientationMax); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.orientationMax = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mOrientationMax); 
            }
        }

        private float mOrientationMax;

        #endregion

        #region ParticleTypeEditor_OrientationIncrement

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Incement", null,
            Category = "ParticleTypeEditor_Orientation", 
            StepIncrement = 0.1f, Order = 480)]
        public float orientationIncrease
        {
            get { return linkedEmitter != null ? linkedEmitter.orientationIncrease : GetValue(mOrientationIncrease); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.orientationIncrease = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mOrientationIncrease); 
            }
        }

        private float mOrientationIncrease = 0;

        #endregion

        #region ParticleTypeEditor_OrientationWiggle

        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Wiggle", null,
            Category = "ParticleTypeEditor_Orientation", Order = 490)]
        public float orientationWiggle
        {
            get { return linkedEmitter != null ? linkedEmitter.orientationWiggle : GetValue(mOrientationWiggle); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.orientationWiggle = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mOrientationWiggle); 
            }
        }

        private float mOrientationWiggle;

        #endregion

        #region ParticleTypeEditor_OrientationRelative

        /// <summary>
        /// Order 475 places this flag between orientationMax (470) and orientationIncrease (480) in
        /// the inspector, although it is declared after both. CopyFrom works on property names, so
        /// the differently named backing field does not matter there.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [Inspectable("ParticleTypeEditor_Relative", null,
            Category = "ParticleTypeEditor_Orientation",
                     Order = 475)]
        public bool orientationRelative
        {
            get { return linkedEmitter != null ? linkedEmitter.orientationRelative : GetValue(mOrientationRelativeToMotion); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.orientationRelative = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mOrientationRelativeToMotion); 
            }
        }

        private bool mOrientationRelativeToMotion;

        #endregion

        #region ParticleTypeEditor_SpawnOnDeathId

        /// <summary>
        /// Emitter spawned when a particle dies. Besides storing the reference, the setter records
        /// the target's name in spawnOnDeathGMPreset when the target is a preset from another
        /// project. A non-null name in turn makes ShouldSerializespawnOnDeathId return false.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [InspectableAssetRef(typeof(GMPSEmitter), "Inspector_AssetRefFW",
            LocalisedName = "ParticleTypeEditor_SpawnDeath",
            Category = "ParticleTypeEditor_Subparticles",
            CustomLayout = "Inspector_AssetRef_Particles",
            CategoryIconStyle = "particle_link_icon",
            Order = 600)]
        [GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
        public GMPSEmitter spawnOnDeathId
        {
            get { return linkedEmitter != null ? linkedEmitter.spawnOnDeathId : GetValue(mSpawnOnDeath); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spawnOnDeathId = value;
                    return;
                }
                // Skipped while loading, so the loaded name stays as read instead of being
                // recomputed from the reference. Otherwise a null value or an emitter of the
                // current project gives a null name, because value?.IsGMPreset == true is false
                // for both.
                if (!ProjectInfo.IsLoading)
                    spawnOnDeathGMPreset = (value?.IsGMPreset == true) ? value.name : null;
                UpdateResourceReference(value, ref mSpawnOnDeath);
            }
        }

        private GMPSEmitter mSpawnOnDeath;

        #endregion

        #region ParticleTypeEditor_SpawnOnDeathGMPreset

        /// <summary>
        /// Name of the death sub-emitter when it comes from another project; serialized but not
        /// shown in the inspector. When linked, the getter reads the linked emitter's field rather
        /// than its property.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        public string spawnOnDeathGMPreset
        {
            get { return linkedEmitter != null ? linkedEmitter.mSpawnOnDeathGMPreset : GetValue(mSpawnOnDeathGMPreset); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spawnOnDeathGMPreset = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpawnOnDeathGMPreset); 
            }
        }

        private string mSpawnOnDeathGMPreset;

        #endregion

        #region ParticleTypeEditor_SpawnOnDeathCount

        /// <summary>
        /// The 0 to 100 range applies to inspector editing; the setter stores any int.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [InspectableRange(LocalisedName = "ParticleEditor_EmitterCount",
            Category = "ParticleTypeEditor_Subparticles",
            MinRange = 0.0f, MaxRange = 100.0f, Order = 610)]
        public int spawnOnDeathCount
        {
            get { return linkedEmitter != null ? linkedEmitter.spawnOnDeathCount : GetValue(mSpawnOnDeathCount); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spawnOnDeathCount = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpawnOnDeathCount); 
            }
        }

        private int mSpawnOnDeathCount = 1;

        #endregion

        #region ParticleTypeEditor_SpawnOnUpdateId

        /// <summary>
        /// Same name tracking as spawnOnDeathId, applied to the emitter spawned on update, with
        /// spawnOnUpdateGMPreset and ShouldSerializespawnOnUpdateId as its partners.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [InspectableAssetRef(typeof(GMPSEmitter), "Inspector_AssetRefFW",
            LocalisedName = "ParticleTypeEditor_SpawnUpdate",
            Category = "ParticleTypeEditor_Subparticles",
            CustomLayout = "Inspector_AssetRef_Particles",
            Order = 620)]
        [GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
        public GMPSEmitter spawnOnUpdateId
        {
            get { return linkedEmitter != null ? linkedEmitter.spawnOnUpdateId : GetValue(mSpawnOnUpdate); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spawnOnUpdateId = value;
                    return;
                }
                if(!ProjectInfo.IsLoading)
                    spawnOnUpdateGMPreset = (value?.IsGMPreset == true) ? value.name : null;
                UpdateResourceReference(value, ref mSpawnOnUpdate);
            }
        }

        private GMPSEmitter mSpawnOnUpdate;

        #endregion

        #region ParticleTypeEditor_SpawnOnUpdateGMPreset

        [DataMember]
        [LinkedProperty]
        public string spawnOnUpdateGMPreset
        {
            get { return linkedEmitter != null ? linkedEmitter.mSpawnOnUpdateGMPreset : GetValue(mSpawnOnUpdateGMPreset); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spawnOnUpdateGMPreset = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpawnOnUpdateGMPreset); 
            }
        }

        private string mSpawnOnUpdateGMPreset;

        #endregion

        #region ParticleTypeEditor_SpawnOnUpdateCount

        /// <summary>
        /// Range here is 0 to 10, narrower than the death count's 0 to 100, and again only the
        /// inspector applies it.
        /// </summary>
        [DataMember]
        [LinkedProperty]
        [InspectableRange(LocalisedName = "ParticleEditor_EmitterCount",
            Category = "ParticleTypeEditor_Subparticles",
            MinRange = 0.0f, MaxRange = 10.0f, Order = 630)]
        public int spawnOnUpdateCount
        {
            get { return linkedEmitter != null ? linkedEmitter.spawnOnUpdateCount : GetValue(mSpawnOnUpdateCount); }
            set 
            {
                if (linkedEmitter != null)
                {
                    if(IsActive)
                        linkedEmitter.spawnOnUpdateCount = value;
                    return;
                }
                SetValueAndThrowChange(value, ref mSpawnOnUpdateCount); 
            }
        }

        private int mSpawnOnUpdateCount = 1;

        #endregion

        /// <summary>
        /// Copies values from another emitter by reflection, one property at a time, through its
        /// getters and this emitter's setters. Every setter side effect therefore runs: change
        /// notifications, sprite and texture exclusion, preset-name tracking and forwarding to a
        /// linked emitter. With _linkedPropsOnly, only LinkedProperty members are copied; unlinking
        /// uses this to restore the values the link supplied.
        /// </summary>
        internal void CopyFrom(GMPSEmitter other, bool _linkedPropsOnly = false)
        {
            // DeclaredOnly limits the copy to properties declared on GMPSEmitter, so inherited
            // ones such as name stay as they are. GetProperties promises no order, so setters that
            // affect each other may run in either order: spriteId and texture, and each spawn id
            // and its preset name. In a full copy, linkedEmitter is among them too, and whether
            // later linked setters write locally or forward depends on whether it has been
            // assigned yet.
            foreach (PropertyInfo prop in typeof(GMPSEmitter).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (_linkedPropsOnly && !prop.IsDefined(typeof(LinkedPropertyAttribute)))
                    continue;
                try
                {
                    // Getter-only properties such as IsEmbedded, IsGMPreset and IsLinkedEmitter
                    // are skipped. linkedEmitter is settable but has no LinkedProperty attribute,
                    // so it is copied only in a full copy.
                    if(prop.SetMethod != null)
                    {
                        // Read through other's getter, so if other is itself linked, the value
                        // comes from its linked emitter.
                        var newValue = prop.GetValue(other);
                        prop.SetValue(this, newValue);
                    }
                }
                catch (Exception exc)
                {
                    // A failure on one property is written to the console and the loop continues
                    // with the rest, so the copy can end up partial.
                    Console.WriteLine("GPSEmitter:CopyFrom: {0}", exc.Message);
                }
            }
        }

        /// <summary>
        /// After the base pass, attaches EmitterChanged to the loaded linked emitter and sprite, so
        /// their later edits reach this emitter. The old argument is null because no previous
        /// target is being replaced.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            SetReferencedResourceListener(null, mLinkedEmitter, EmitterChanged);
            SetReferencedResourceListener(null, mSprite, EmitterChanged);
        }
    }
}
