/*
 * Holds one particle emitter's settings: emission (mode, count, delay, interval, distribution,
 * region shape and size) and particle look and motion (texture or sprite, colours, lifetime, size,
 * speed, gravity, direction, orientation, sub-emitters). Each property reads through GetValue and
 * writes through SetValueAndThrowChange or UpdateResourceReference, so edits go out as named
 * change notifications. Setting linkedEmitter makes every LinkedProperty member read from and
 * write to that other emitter instead of this one's fields. Changes on the linked emitter or the
 * sprite are re-raised here through EmitterChanged. Clearing the link copies the shared values
 * back with CopyFrom, and PostDeserialise2 re-attaches the change listeners after a load.
 */
using GMSCLibrary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

#nullable disable
namespace SolbeTec.Resources;

/// <summary>
/// DataContract makes serialization opt-in: with this attribute, DataContractSerializer and
/// Json.NET write only the members marked DataMember. Fields and helper properties without that
/// mark are not saved.
/// </summary>
[DataContract]
[InspectableClass]
public class GMPSEmitter : ResourceBase, IAmPrefabbable
{
    /// <summary>
    /// When non-null, this emitter forwards every LinkedProperty read and write to this emitter.
    /// The per-emitter settings, from enabled through the region, always stay in this instance's
    /// own fields.
    /// </summary>
    private GMPSEmitter mLinkedEmitter;
    /// <summary>
    /// Emitter settings defaults: new emitters start enabled and unlocked, with their shape drawn
    /// in the editor.
    /// </summary>
    private bool mEnabled = true;
    private bool mLocked;
    private bool mEditorDrawShape = true;
    private uint mEditorColour = 1090519039;
    /// <summary>
    /// Emission controls (mode, count, delay range, interval range and their time units) apply per
    /// emitter and are never forwarded through a link.
    /// </summary>
    private ePSysEmitMode mMode;
    private int mEmitCount = 1;
    private float mEmitDelayMin;
    private float mEmitDelayMax;
    private ePSEmitterTimeUnits mEmitDelayUnits;
    private float mEmitIntervalMin;
    private float mEmitIntervalMax;
    private ePSEmitterTimeUnits mEmitIntervalUnits;
    private ePSysDistribution mDistribution;
    /// <summary>
    /// Emission region: the centre is regionX and regionY, and the size is width by height,
    /// starting at 64 by 64. GetBounds converts it to edges.
    /// </summary>
    private ePSysEmitterShape mShape;
    private float mRegionX;
    private float mRegionY;
    private float mRegionWidth = 64f;
    private float mRegionHeight = 64f;
    private string mGMPresetName;
    /// <summary>
    /// Public, so other code can read or write the sprite directly, going around the spriteId
    /// property and its link forwarding and texture switching.
    /// </summary>
    public GMSprite mSprite;
    private const ePSysTexture kDefaultTexture = ePSysTexture.Sphere;
    /// <summary>
    /// Starts as Sphere. The spriteId setter also falls back to Sphere when a sprite is removed
    /// while the texture is None.
    /// </summary>
    private ePSysTexture mTexture = ePSysTexture.Sphere;
    private float mHeadPosition;
    private bool mSpriteAnimate;
    private bool mSpriteStretch = true;
    private bool mSpriteRandom;
    /// <summary>
    /// Start, mid and end colours all start at uint.MaxValue, with every bit set.
    /// </summary>
    private uint mStartColour = uint.MaxValue;
    private uint mMidColour = uint.MaxValue;
    private uint mEndColour = uint.MaxValue;
    private bool mAdditiveBlend;
    /// <summary>
    /// Min and max lifetime start equal, so by default the range gives a single value of 80.
    /// </summary>
    private float mLifetimeMin = 80f;
    private float mLifetimeMax = 80f;
    private float mScaleX = 1f;
    private float mScaleY = 1f;
    private float mSizeMin = 1f;
    private float mSizeMax = 1f;
    private float mSizeIncrease;
    private float mSizeWiggle;
    private float mSpeedMin = 5f;
    private float mSpeedMax = 5f;
    private float mSpeedIncrease;
    private float mSpeedWiggle;
    private float mGravityForce;
    /// <summary>
    /// Motion defaults: the direction range starts at 80 to 100, a span of 20, and gravity starts
    /// with zero force.
    /// </summary>
    private float mGravityDirection = 270f;
    private float mDirectionMin = 80f;
    private float mDirectionMax = 100f;
    private float mDirectionIncrease;
    private float mDirectionWiggle;
    private float mOrientationMin;
    private float mOrientationMax;
    private float mOrientationIncrease;
    private float mOrientationWiggle;
    private bool mOrientationRelativeToMotion;
    /// <summary>
    /// Sub-emitters fired on particle death and on particle update, each with an emit count that
    /// defaults to 1. All four are LinkedProperty members.
    /// </summary>
    private GMPSEmitter mSpawnOnDeath;
    private int mSpawnOnDeathCount = 1;
    private GMPSEmitter mSpawnOnUpdate;
    private int mSpawnOnUpdateCount = 1;

    /// <summary>
    /// Always reports true, so this resource can always be selected for prefab use.
    /// </summary>
    public bool isPrefabSelectable => true;

    public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode
    {
        // A fixed Copy default, whatever this emitter's state.
        get => IAmPrefabbable.eDefaultPrefabMode.Copy;
    }

    /// <summary>
    /// Json.NET calls ShouldSerialize plus the property name to decide whether to write
    /// spawnOnDeathId. It tests the local field, not the getter, so a linked emitter whose own
    /// field is null omits the value even if the linked emitter has one.
    /// </summary>
    public bool ShouldSerializespawnOnDeathId() => this.mSpawnOnDeath != null;

    /// <summary>
    /// Same Json.NET rule for spawnOnUpdateId, also tested against the local field only.
    /// </summary>
    public bool ShouldSerializespawnOnUpdateId() => this.mSpawnOnUpdate != null;

    /// <summary>
    /// Embedded means the parent is anything other than a GMProject. A null parent also counts as
    /// embedded, because null is not GMProject.
    /// </summary>
    public bool IsEmbedded => !(this.parent is GMProject);

    public bool IsGMPreset
    {
        // Reference comparison only: the emitter counts as a preset whenever its project is not
        // the exact ProjectInfo.Current object, including when project is null.
        get => (object) this.project != (object) ProjectInfo.Current;
    }

    public override string GetPath(string _name = null)
    {
        // Embedded emitters have no file of their own and return an empty string. Otherwise the
        // path is the name plus ".yy", with _name taking priority over name. For example, name
        // "Fire" gives "Fire.yy", and both null give ".yy".
        return !this.IsEmbedded ? $"{_name ?? this.name ?? string.Empty}.yy" : string.Empty;
    }

    public override string GetDirectory(string _name = null)
    {
        // Both parts go to FileIO.PathCombine, so _name "Smoke" yields the particlelib folder
        // joined with "Smoke". A null name falls back to an empty last segment.
        string[] paths = new string[2]
        {
            "particlelib",
            _name ?? this.name ?? string.Empty
        };
        return FileIO.PathCombine(paths);
    }

    /// <summary>
    /// Several emitters may share one name; this override turns off any uniqueness check based on
    /// NameMustBeUnique.
    /// </summary>
    public override bool NameMustBeUnique() => false;

    protected override bool Rename(string _newName)
    {
        // An inactive resource, or one in a read-only project, reports success without renaming. A
        // null project counts as not read-only because GetValueOrDefault turns the null into
        // false.
        if (!this.IsActive || (this.project?.isReadOnly).GetValueOrDefault())
            return true;
        // Embedded emitters also report success without calling the base rename. Only top-level
        // emitters reach base.Rename.
        return this.IsEmbedded || base.Rename(_newName);
    }

    [DataMember]
    [GMSCSymbolicLink(typeof (ResourceSymbolicLink))]
    [Inspectable("PSEmitter_Presets", Category = "Inspector_Category_Library", CustomLayout = "Inspector_Particle_Presets", Order = 200, AllowCoalesce = false)]
    public GMPSEmitter linkedEmitter
    {
        get => this.GetValue<GMPSEmitter>(this.mLinkedEmitter, nameof (linkedEmitter));
        // The order matters. The old link is captured first, the reference is replaced, and then
        // the change listener moves from the old emitter to the new one. That way, edits on
        // whichever emitter is now linked raise changes on this one through EmitterChanged.
        set
        {
            GMPSEmitter mLinkedEmitter = this.mLinkedEmitter;
            this.UpdateResourceReference<GMPSEmitter>(value, ref this.mLinkedEmitter, "linkedEmitter");
            this.SetReferencedResourceListener((ResourceBase) mLinkedEmitter, (ResourceBase) this.mLinkedEmitter, new ChangedEventCallback(this.EmitterChanged));
            // On unlink (old non-null, new null) outside project loading, the linked values are
            // copied from the old emitter. Without this, the emitter would fall back to its stale
            // own fields. mLinkedEmitter is already null here, so CopyFrom's setters write this
            // instance's fields instead of forwarding.
            if (!ProjectInfo.IsLoading && mLinkedEmitter != null && value == null)
                this.CopyFrom(mLinkedEmitter, true);
            // Only while importing, and only with a non-null link, this emitter is added to the
            // linked emitter's references list. The Contains check keeps it from being added
            // twice.
            if (!ProjectInfo.Importing || this.mLinkedEmitter == null || this.mLinkedEmitter.references.Contains((ResourceBase) this))
                return;
            this.mLinkedEmitter.references.Add((ResourceBase) this);
        }
    }

    public bool IsLinkedEmitter => this.mLinkedEmitter != null;

    /// <summary>
    /// Re-raises any change from the linked emitter or the sprite as a change on this emitter,
    /// under the same property name, so observers of this emitter see edits made to shared data.
    /// </summary>
    private void EmitterChanged(object _sender, string _property) => this.Throw_Change(_property);

    [DataMember]
    [Inspectable("PSEmitter_Enabled", Category = "Inspector_Category_EmitterSettings", Order = 100)]
    public bool enabled
    {
        // A per-emitter setting: the getter and setter use only mEnabled and ignore linkedEmitter,
        // unlike the LinkedProperty members further down.
        get => this.GetValue<bool>(this.mEnabled, nameof (enabled));
        set => this.SetValueAndThrowChange<bool>(value, ref this.mEnabled, nameof (enabled));
    }

    [DataMember]
    public bool locked
    {
        // The locked flag is saved but has no Inspectable attribute, so it is not shown in the
        // inspector from this declaration.
        get => this.GetValue<bool>(this.mLocked, nameof (locked));
        set => this.SetValueAndThrowChange<bool>(value, ref this.mLocked, nameof (locked));
    }

    [DataMember]
    [Inspectable("ParticleEditor_DrawEmitterShape", Category = "Inspector_Category_EmitterSettings", Order = 105)]
    public bool editorDrawShape
    {
        get => this.GetValue<bool>(this.mEditorDrawShape, nameof (editorDrawShape));
        set => this.SetValueAndThrowChange<bool>(value, ref this.mEditorDrawShape, nameof (editorDrawShape));
    }

    [DataMember]
    [Inspectable("ParticleEditor_EmitterColor", CustomLayout = "Inspector_Colour", Category = "Inspector_Category_EmitterSettings", Order = 110)]
    public uint editorColour
    {
        get => this.GetValue<uint>(this.mEditorColour, nameof (editorColour));
        // The editor outline colour is stored per emitter. It is not part of the particle colours
        // that a link shares.
        set => this.SetValueAndThrowChange<uint>(value, ref this.mEditorColour, nameof (editorColour));
    }

    [DataMember]
    [Inspectable("PSEmitter_Mode", Category = "Inspector_Category_EmitterSettings", Order = 120)]
    public ePSysEmitMode mode
    {
        get => this.GetValue<ePSysEmitMode>(this.mMode, nameof (mode));
        set => this.SetValueAndThrowChange<ePSysEmitMode>(value, ref this.mMode, nameof (mode));
    }

    [DataMember]
    [Inspectable("ParticleEditor_EmitterCount", Category = "Inspector_Category_EmitterSettings", Order = 130)]
    public int emitCount
    {
        get => this.GetValue<int>(this.mEmitCount, nameof (emitCount));
        set => this.SetValueAndThrowChange<int>(value, ref this.mEmitCount, nameof (emitCount));
    }

    [DataMember]
    [InspectableRange(LocalisedName = "PSEmitter_Delay", FieldName = "Inspector_Field_Min", MinRange = 0.0f, MaxRange = 99999f, WideField = true, Category = "Inspector_Category_EmitterSettings", Order = 131)]
    public float emitDelayMin
    {
        // The inspector offers 0 to 99999 through InspectableRange. The setter itself does not
        // clamp, so code can still store values outside that range.
        get => this.GetValue<float>(this.mEmitDelayMin, nameof (emitDelayMin));
        set => this.SetValueAndThrowChange<float>(value, ref this.mEmitDelayMin, nameof (emitDelayMin));
    }

    [DataMember]
    [InspectableRange(LocalisedName = "PSEmitter_Delay", FieldName = "Inspector_Field_Max", MinRange = 0.0f, MaxRange = 99999f, WideField = true, Category = "Inspector_Category_EmitterSettings", Order = 132)]
    public float emitDelayMax
    {
        get => this.GetValue<float>(this.mEmitDelayMax, nameof (emitDelayMax));
        set => this.SetValueAndThrowChange<float>(value, ref this.mEmitDelayMax, nameof (emitDelayMax));
    }

    [DataMember]
    [Inspectable("PSEmitter_DelayUnits", Category = "Inspector_Category_EmitterSettings", Order = 133)]
    public ePSEmitterTimeUnits emitDelayUnits
    {
        get => this.GetValue<ePSEmitterTimeUnits>(this.mEmitDelayUnits, nameof (emitDelayUnits));
        set => this.SetValueAndThrowChange<ePSEmitterTimeUnits>(value, ref this.mEmitDelayUnits, nameof (emitDelayUnits));
    }

    [DataMember]
    [InspectableRange(LocalisedName = "PSEmitter_EmitInterval", FieldName = "Inspector_Field_Min", MinRange = 0.0f, MaxRange = 99999f, WideField = true, Category = "Inspector_Category_EmitterSettings", Order = 135)]
    public float emitIntervalMin
    {
        // The interval range has the same 0 to 99999 inspector limit as the delay, with units kept
        // separately in emitIntervalUnits.
        get => this.GetValue<float>(this.mEmitIntervalMin, nameof (emitIntervalMin));
        set => this.SetValueAndThrowChange<float>(value, ref this.mEmitIntervalMin, nameof (emitIntervalMin));
    }

    [DataMember]
    [InspectableRange(LocalisedName = "PSEmitter_EmitInterval", FieldName = "Inspector_Field_Max", MinRange = 0.0f, MaxRange = 99999f, WideField = true, Category = "Inspector_Category_EmitterSettings", Order = 136)]
    public float emitIntervalMax
    {
        get => this.GetValue<float>(this.mEmitIntervalMax, nameof (emitIntervalMax));
        set => this.SetValueAndThrowChange<float>(value, ref this.mEmitIntervalMax, nameof (emitIntervalMax));
    }

    [DataMember]
    [Inspectable("PSEmitter_EmitIntervalUnits", Category = "Inspector_Category_EmitterSettings", Order = 137)]
    public ePSEmitterTimeUnits emitIntervalUnits
    {
        get => this.GetValue<ePSEmitterTimeUnits>(this.mEmitIntervalUnits, nameof (emitIntervalUnits));
        set => this.SetValueAndThrowChange<ePSEmitterTimeUnits>(value, ref this.mEmitIntervalUnits, nameof (emitIntervalUnits));
    }

    [DataMember]
    [Inspectable("PSEmitter_Distribution", Category = "Inspector_Category_EmitterSettings", Order = 140)]
    public ePSysDistribution distribution
    {
        get => this.GetValue<ePSysDistribution>(this.mDistribution, nameof (distribution));
        set => this.SetValueAndThrowChange<ePSysDistribution>(value, ref this.mDistribution, nameof (distribution));
    }

    [DataMember]
    [Inspectable("PSEmitter_Shape", Category = "Inspector_Category_EmitterSettings", Order = 150)]
    public ePSysEmitterShape shape
    {
        get => this.GetValue<ePSysEmitterShape>(this.mShape, nameof (shape));
        set => this.SetValueAndThrowChange<ePSysEmitterShape>(value, ref this.mShape, nameof (shape));
    }

    [DataMember]
    [Inspectable(Category = "Inspector_Category_EmitterSettings", Order = 160, FieldName = "Inspector_Field_X")]
    public float regionX
    {
        // regionX and regionY mark the centre of the region, not its corner. GetBounds subtracts
        // half the width and height from them.
        get => this.GetValue<float>(this.mRegionX, nameof (regionX));
        set => this.SetValueAndThrowChange<float>(value, ref this.mRegionX, nameof (regionX));
    }

    [DataMember]
    [Inspectable(Category = "Inspector_Category_EmitterSettings", Order = 170, FieldName = "Inspector_Field_Y")]
    public float regionY
    {
        get => this.GetValue<float>(this.mRegionY, nameof (regionY));
        set => this.SetValueAndThrowChange<float>(value, ref this.mRegionY, nameof (regionY));
    }

    [DataMember]
    [Inspectable(Category = "Inspector_Category_EmitterSettings", Order = 180, FieldName = "Inspector_Field_Width")]
    public float regionW
    {
        get => this.GetValue<float>(this.mRegionWidth, nameof (regionW));
        set => this.SetValueAndThrowChange<float>(value, ref this.mRegionWidth, nameof (regionW));
    }

    [DataMember]
    [Inspectable(Category = "Inspector_Category_EmitterSettings", Order = 190, FieldName = "Inspector_Field_Height")]
    public float regionH
    {
        get => this.GetValue<float>(this.mRegionHeight, nameof (regionH));
        set => this.SetValueAndThrowChange<float>(value, ref this.mRegionHeight, nameof (regionH));
    }

    [DataMember]
    public string GMPresetName
    {
        // Saved but not shown in the inspector. Nothing in this class sets it automatically.
        get => this.GetValue<string>(this.mGMPresetName, nameof (GMPresetName));
        set => this.SetValueAndThrowChange<string>(value, ref this.mGMPresetName, nameof (GMPresetName));
    }

    public void GetBounds(out float _left, out float _top, out float _right, out float _bottom)
    {
        // The region is centred on (regionX, regionY). With x 100 and width 64, left is 100 - 32 =
        // 68 and right is 68 + 64 = 132. Top and bottom follow the same way from y and height. A
        // negative width gives left greater than right.
        _left = this.regionX - this.regionW * 0.5f;
        _top = this.regionY - this.regionH * 0.5f;
        _right = _left + this.regionW;
        _bottom = _top + this.regionH;
    }

    [DataMember]
    [LinkedProperty]
    [GMSCSymbolicLink(typeof (ResourceSymbolicLink))]
    [InspectableAssetRef(typeof (GMSprite), "Inspector_AssetRefFW", CategoryIconStyle = "particle_link_icon", Category = "Inspector_Category_Textures", Order = 210)]
    public GMSprite spriteId
    {
        get
        {
            // When linked, the value comes from the linked emitter's spriteId. If that emitter is
            // itself linked, the read keeps following links down the chain.
            return !(this.linkedEmitter != null) ? this.GetValue<GMSprite>(this.mSprite, nameof (spriteId)) : this.linkedEmitter.spriteId;
        }
        set
        {
            // A linked emitter that is not active drops the write silently. An active one passes
            // it to the linked emitter, which then applies its own sprite and texture rules.
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spriteId = value;
            }
            else
            {
                GMSprite mSprite = this.mSprite;
                // Same steps as linkedEmitter: capture the old sprite, update the reference, then
                // move the change listener, so edits to the sprite re-raise here.
                this.UpdateResourceReference<GMSprite>(value, ref this.mSprite, "spriteId");
                this.SetReferencedResourceListener((ResourceBase) mSprite, (ResourceBase) this.mSprite, new ChangedEventCallback(this.EmitterChanged));
                // Texture switching runs only on an Active resource and only when the sprite
                // object really changed. Assigning the same sprite, or setting it during loading,
                // leaves texture as it is.
                if (this.State != ResourceState.Active || (object) mSprite == (object) this.mSprite)
                    return;
                // Keeps sprite and built-in texture exclusive. A new sprite forces texture to
                // None. Removing the sprite while texture is None restores Sphere. Setting texture
                // to None cannot loop back, because the texture setter returns early for None.
                if (this.mSprite != null)
                    this.texture = ePSysTexture.None;
                else if (this.texture == ePSysTexture.None)
                    this.texture = ePSysTexture.Sphere;
            }
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable(CustomLayout = "Inspector_ParticleTexSelect", Category = "Inspector_Category_Textures", Order = 220)]
    public ePSysTexture texture
    {
        get
        {
            // Linked reads forward the same way as spriteId, so a linked emitter reports the
            // linked emitter's texture.
            return !(this.linkedEmitter != null) ? this.GetValue<ePSysTexture>(this.mTexture, nameof (texture)) : this.linkedEmitter.texture;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.texture = value;
            }
            else
            {
                ePSysTexture mTexture = this.mTexture;
                this.SetValueAndThrowChange<ePSysTexture>(value, ref this.mTexture, nameof (texture));
                // The sprite is cleared only on an Active resource when the texture really changed
                // to something other than None. Picking None leaves the sprite in place.
                if (this.State != ResourceState.Active || this.mTexture == mTexture || this.mTexture == ePSysTexture.None)
                    return;
                // The sprite is now null and the texture is not None, so the spriteId setter's own
                // rule does nothing further and the pair settles after one round.
                this.spriteId = (GMSprite) null;
            }
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Headposition", Category = "Inspector_Category_Textures", Order = 230)]
    public float headPosition
    {
        get
        {
            // Like every LinkedProperty below, this reads from the linked emitter when one is set
            // and from the local field otherwise.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mHeadPosition, nameof (headPosition)) : this.linkedEmitter.headPosition;
        }
        set
        {
            // Writes forward to the linked emitter only when this one is active. An inactive
            // linked emitter ignores the assignment and keeps nothing locally.
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.headPosition = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mHeadPosition, nameof (headPosition));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_SpriteAnimate", Category = "Inspector_Category_Textures", Order = 232)]
    public bool spriteAnimate
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<bool>(this.mSpriteAnimate, nameof (spriteAnimate)) : this.linkedEmitter.spriteAnimate;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spriteAnimate = value;
            }
            else
            {
                this.SetValueAndThrowChange<bool>(value, ref this.mSpriteAnimate, nameof (spriteAnimate));
            }
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_SpriteStretch", SameLine = true, Category = "Inspector_Category_Textures", Order = 234)]
    public bool spriteStretch
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<bool>(this.mSpriteStretch, nameof (spriteStretch)) : this.linkedEmitter.spriteStretch;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spriteStretch = value;
            }
            else
                this.SetValueAndThrowChange<bool>(value, ref this.mSpriteStretch, nameof (spriteStretch));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_SpriteRandom", Category = "Inspector_Category_Textures", Order = 236)]
    public bool spriteRandom
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<bool>(this.mSpriteRandom, nameof (spriteRandom)) : this.linkedEmitter.spriteRandom;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spriteRandom = value;
            }
            else
            {
                this.SetValueAndThrowChange<bool>(value, ref this.mSpriteRandom, nameof (spriteRandom));
            }
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Color", CategoryIconStyle = "particle_link_icon", CustomLayout = "Inspector_Colour", Category = "ParticleTypeEditor_Color", Order = 240)]
    public uint startColour
    {
        get
        {
            // The three colours are stored as separate uint values, each with the same linked
            // forwarding.
            return !(this.linkedEmitter != null) ? this.GetValue<uint>(this.mStartColour, nameof (startColour)) : this.linkedEmitter.startColour;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.startColour = value;
            }
            else
                this.SetValueAndThrowChange<uint>(value, ref this.mStartColour, nameof (startColour));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Color", CustomLayout = "Inspector_Colour", Category = "ParticleTypeEditor_Color", SameLine = true, Order = 250)]
    public uint midColour
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<uint>(this.mMidColour, nameof (midColour)) : this.linkedEmitter.midColour;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.midColour = value;
            }
            else
            {
                this.SetValueAndThrowChange<uint>(value, ref this.mMidColour, nameof (midColour));
            }
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Color", CustomLayout = "Inspector_Colour", Category = "ParticleTypeEditor_Color", SameLine = true, Order = 260)]
    public uint endColour
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<uint>(this.mEndColour, nameof (endColour)) : this.linkedEmitter.endColour;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.endColour = value;
            }
            else
                this.SetValueAndThrowChange<uint>(value, ref this.mEndColour, nameof (endColour));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("PSEmitter_AdditiveBlend", Category = "ParticleTypeEditor_Color", Order = 270)]
    public bool additiveBlend
    {
        get
        {
            // The blend flag is shared through a link like the colours, so every emitter linked to
            // one source uses the same blend setting.
            return !(this.linkedEmitter != null) ? this.GetValue<bool>(this.mAdditiveBlend, nameof (additiveBlend)) : this.linkedEmitter.additiveBlend;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.additiveBlend = value;
            }
            else
                this.SetValueAndThrowChange<bool>(value, ref this.mAdditiveBlend, nameof (additiveBlend));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Min", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Life", Order = 280)]
    public float lifetimeMin
    {
        get
        {
            // Lifetime min and max are two independent values. Neither setter checks that min is
            // not greater than max.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mLifetimeMin, nameof (lifetimeMin)) : this.linkedEmitter.lifetimeMin;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.lifetimeMin = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mLifetimeMin, nameof (lifetimeMin));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Max", Category = "ParticleTypeEditor_Life", Order = 290)]
    public float lifetimeMax
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mLifetimeMax, nameof (lifetimeMax)) : this.linkedEmitter.lifetimeMax;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.lifetimeMax = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mLifetimeMax, nameof (lifetimeMax));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Scale", CategoryIconStyle = "particle_link_icon", FieldName = "Inspector_Field_X", StepIncrement = 0.1f, Category = "ParticleTypeEditor_Scale", Order = 300)]
    public float scaleX
    {
        get
        {
            // Scale X and Y are forwarded separately, so a linked emitter shares both axes with
            // its source.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mScaleX, nameof (scaleX)) : this.linkedEmitter.scaleX;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.scaleX = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mScaleX, nameof (scaleX));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Scale", FieldName = "Inspector_Field_Y", StepIncrement = 0.1f, Category = "ParticleTypeEditor_Scale", Order = 310)]
    public float scaleY
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mScaleY, nameof (scaleY)) : this.linkedEmitter.scaleY;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.scaleY = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mScaleY, nameof (scaleY));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Min", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Size", Order = 320)]
    public float sizeMin
    {
        get
        {
            // Size min and max have no range attribute, so unlike the delay and counts the
            // inspector shows no min or max for them.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSizeMin, nameof (sizeMin)) : this.linkedEmitter.sizeMin;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.sizeMin = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSizeMin, nameof (sizeMin));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Max", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Size", Order = 330)]
    public float sizeMax
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSizeMax, nameof (sizeMax)) : this.linkedEmitter.sizeMax;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.sizeMax = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSizeMax, nameof (sizeMax));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Incement", Category = "ParticleTypeEditor_Size", StepIncrement = 0.1f, Order = 340)]
    public float sizeIncrease
    {
        get
        {
            // The size increase and wiggle values use the inspector's 0.1 step. Like the other
            // values here, they are shared through a link when one is set.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSizeIncrease, nameof (sizeIncrease)) : this.linkedEmitter.sizeIncrease;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.sizeIncrease = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSizeIncrease, nameof (sizeIncrease));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Wiggle", Category = "ParticleTypeEditor_Size", StepIncrement = 0.1f, Order = 350)]
    public float sizeWiggle
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSizeWiggle, nameof (sizeWiggle)) : this.linkedEmitter.sizeWiggle;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.sizeWiggle = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSizeWiggle, nameof (sizeWiggle));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Min", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Speed", Order = 360)]
    public float speedMin
    {
        get
        {
            // Speed min, max, increase and wiggle follow the same linked read and write pattern as
            // size.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSpeedMin, nameof (speedMin)) : this.linkedEmitter.speedMin;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.speedMin = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSpeedMin, nameof (speedMin));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Max", Category = "ParticleTypeEditor_Speed", Order = 370)]
    public float speedMax
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSpeedMax, nameof (speedMax)) : this.linkedEmitter.speedMax;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.speedMax = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSpeedMax, nameof (speedMax));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Incement", Category = "ParticleTypeEditor_Speed", StepIncrement = 0.1f, Order = 380)]
    public float speedIncrease
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSpeedIncrease, nameof (speedIncrease)) : this.linkedEmitter.speedIncrease;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.speedIncrease = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSpeedIncrease, nameof (speedIncrease));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Wiggle", Category = "ParticleTypeEditor_Speed", Order = 390)]
    public float speedWiggle
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mSpeedWiggle, nameof (speedWiggle)) : this.linkedEmitter.speedWiggle;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.speedWiggle = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mSpeedWiggle, nameof (speedWiggle));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_GravityForce", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Gravity", StepIncrement = 0.1f, Order = 400)]
    public float gravityForce
    {
        get
        {
            // Gravity force and direction are independent values. gravityDirection starts at 270
            // even though the force starts at zero.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mGravityForce, nameof (gravityForce)) : this.linkedEmitter.gravityForce;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.gravityForce = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mGravityForce, nameof (gravityForce));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_GravityDir", CustomLayout = "Inspector_RotationGadget", Category = "ParticleTypeEditor_Gravity", Order = 410)]
    public float gravityDirection
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mGravityDirection, nameof (gravityDirection)) : this.linkedEmitter.gravityDirection;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.gravityDirection = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mGravityDirection, nameof (gravityDirection));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Min", CustomLayout = "Inspector_RotationGadget", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Direction", Order = 420)]
    public float directionMin
    {
        get
        {
            // Direction min and max are edited with the rotation control. Like the other min and
            // max pairs, the setters do not enforce any order between them.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mDirectionMin, nameof (directionMin)) : this.linkedEmitter.directionMin;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.directionMin = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mDirectionMin, nameof (directionMin));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Max", CustomLayout = "Inspector_RotationGadget", Category = "ParticleTypeEditor_Direction", Order = 430)]
    public float directionMax
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mDirectionMax, nameof (directionMax)) : this.linkedEmitter.directionMax;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.directionMax = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mDirectionMax, nameof (directionMax));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Incement", Category = "ParticleTypeEditor_Direction", StepIncrement = 0.1f, Order = 440)]
    public float directionIncrease
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mDirectionIncrease, nameof (directionIncrease)) : this.linkedEmitter.directionIncrease;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.directionIncrease = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mDirectionIncrease, nameof (directionIncrease));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Wiggle", Category = "ParticleTypeEditor_Direction", Order = 450)]
    public float directionWiggle
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mDirectionWiggle, nameof (directionWiggle)) : this.linkedEmitter.directionWiggle;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.directionWiggle = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mDirectionWiggle, nameof (directionWiggle));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Min", CustomLayout = "Inspector_RotationGadget", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Orientation", Order = 460)]
    public float orientationMin
    {
        get
        {
            // Orientation values follow the same pattern as direction. orientationRelative,
            // ordered between them, is shared through the link the same way.
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mOrientationMin, nameof (orientationMin)) : this.linkedEmitter.orientationMin;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.orientationMin = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mOrientationMin, nameof (orientationMin));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Max", CustomLayout = "Inspector_RotationGadget", Category = "ParticleTypeEditor_Orientation", Order = 470)]
    public float orientationMax
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mOrientationMax, nameof (orientationMax)) : this.linkedEmitter.orientationMax;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.orientationMax = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mOrientationMax, nameof (orientationMax));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Incement", Category = "ParticleTypeEditor_Orientation", StepIncrement = 0.1f, Order = 480)]
    public float orientationIncrease
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mOrientationIncrease, nameof (orientationIncrease)) : this.linkedEmitter.orientationIncrease;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.orientationIncrease = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mOrientationIncrease, nameof (orientationIncrease));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Wiggle", Category = "ParticleTypeEditor_Orientation", Order = 490)]
    public float orientationWiggle
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<float>(this.mOrientationWiggle, nameof (orientationWiggle)) : this.linkedEmitter.orientationWiggle;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.orientationWiggle = value;
            }
            else
                this.SetValueAndThrowChange<float>(value, ref this.mOrientationWiggle, nameof (orientationWiggle));
        }
    }

    [DataMember]
    [LinkedProperty]
    [Inspectable("ParticleTypeEditor_Relative", Category = "ParticleTypeEditor_Orientation", Order = 475)]
    public bool orientationRelative
    {
        get
        {
            return !(this.linkedEmitter != null) ? this.GetValue<bool>(this.mOrientationRelativeToMotion, nameof (orientationRelative)) : this.linkedEmitter.orientationRelative;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.orientationRelative = value;
            }
            else
                this.SetValueAndThrowChange<bool>(value, ref this.mOrientationRelativeToMotion, nameof (orientationRelative));
        }
    }

    [DataMember]
    [LinkedProperty]
    [GMSCSymbolicLink(typeof (ResourceSymbolicLink))]
    [InspectableAssetRef(typeof (GMPSEmitter), "Inspector_AssetRefFW", CustomLayout = "Inspector_AssetRef_Particles", LocalisedName = "ParticleTypeEditor_SpawnDeath", CategoryIconStyle = "particle_link_icon", Category = "ParticleTypeEditor_Subparticles", Order = 600)]
    public GMPSEmitter spawnOnDeathId
    {
        get
        {
            // A linked emitter reports the linked emitter's death sub-emitter.
            // ShouldSerializespawnOnDeathId, however, checks only the local field.
            return !(this.linkedEmitter != null) ? this.GetValue<GMPSEmitter>(this.mSpawnOnDeath, nameof (spawnOnDeathId)) : this.linkedEmitter.spawnOnDeathId;
        }
        set
        {
            // A linked emitter passes the reference to the linked emitter. Otherwise
            // UpdateResourceReference replaces the local field; no change listener is attached
            // here, unlike sprite and linkedEmitter.
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spawnOnDeathId = value;
            }
            else
                this.UpdateResourceReference<GMPSEmitter>(value, ref this.mSpawnOnDeath, nameof (spawnOnDeathId));
        }
    }

    [DataMember]
    [LinkedProperty]
    public string spawnOnDeathGMPreset
    {
        // Always reads as an empty string and discards writes. Serialization therefore always
        // writes an empty value, and any loaded value is dropped.
        get => string.Empty;
        set
        {
        }
    }

    [DataMember]
    [LinkedProperty]
    [InspectableRange(LocalisedName = "ParticleEditor_EmitterCount", MinRange = 0.0f, MaxRange = 100f, Category = "ParticleTypeEditor_Subparticles", Order = 610)]
    public int spawnOnDeathCount
    {
        get
        {
            // The inspector limits this count to 0 to 100. The setter stores any int it is given.
            return !(this.linkedEmitter != null) ? this.GetValue<int>(this.mSpawnOnDeathCount, nameof (spawnOnDeathCount)) : this.linkedEmitter.spawnOnDeathCount;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spawnOnDeathCount = value;
            }
            else
                this.SetValueAndThrowChange<int>(value, ref this.mSpawnOnDeathCount, nameof (spawnOnDeathCount));
        }
    }

    [DataMember]
    [LinkedProperty]
    [InspectableAssetRef(typeof (GMPSEmitter), "Inspector_AssetRefFW", CustomLayout = "Inspector_AssetRef_Particles", LocalisedName = "ParticleTypeEditor_SpawnUpdate", Category = "ParticleTypeEditor_Subparticles", Order = 620)]
    [GMSCSymbolicLink(typeof (ResourceSymbolicLink))]
    public GMPSEmitter spawnOnUpdateId
    {
        get
        {
            // The update sub-emitter forwards through a link the same way as spawnOnDeathId, with
            // ShouldSerializespawnOnUpdateId checking only the local field.
            return !(this.linkedEmitter != null) ? this.GetValue<GMPSEmitter>(this.mSpawnOnUpdate, nameof (spawnOnUpdateId)) : this.linkedEmitter.spawnOnUpdateId;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spawnOnUpdateId = value;
            }
            else
                this.UpdateResourceReference<GMPSEmitter>(value, ref this.mSpawnOnUpdate, nameof (spawnOnUpdateId));
        }
    }

    [DataMember]
    [LinkedProperty]
    public string spawnOnUpdateGMPreset
    {
        // Like spawnOnDeathGMPreset, it always reads empty and ignores assigned values.
        get => string.Empty;
        set
        {
        }
    }

    [DataMember]
    [LinkedProperty]
    [InspectableRange(LocalisedName = "ParticleEditor_EmitterCount", MinRange = 0.0f, MaxRange = 10f, Category = "ParticleTypeEditor_Subparticles", Order = 630)]
    public int spawnOnUpdateCount
    {
        get
        {
            // The inspector range here is 0 to 10, tighter than the 0 to 100 offered for the death
            // count.
            return !(this.linkedEmitter != null) ? this.GetValue<int>(this.mSpawnOnUpdateCount, nameof (spawnOnUpdateCount)) : this.linkedEmitter.spawnOnUpdateCount;
        }
        set
        {
            if (this.linkedEmitter != null)
            {
                if (!this.IsActive)
                    return;
                this.linkedEmitter.spawnOnUpdateCount = value;
            }
            else
                this.SetValueAndThrowChange<int>(value, ref this.mSpawnOnUpdateCount, nameof (spawnOnUpdateCount));
        }
    }

    internal void CopyFrom(GMPSEmitter other, bool _linkedPropsOnly = false)
    {
        // DeclaredOnly limits the loop to public instance properties declared on GMPSEmitter, so
        // properties inherited from ResourceBase are never copied.
        foreach (PropertyInfo property in typeof (GMPSEmitter).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            // With _linkedPropsOnly, only LinkedProperty members are copied, so linkedEmitter and
            // the per-emitter emission settings are left alone. A full copy includes
            // linkedEmitter, and once it is non-null, later linked writes forward to that emitter.
            if (!_linkedPropsOnly || Attribute.IsDefined((MemberInfo) property, typeof (LinkedPropertyAttribute)))
            {
                try
                {
                    // Read-only properties such as IsEmbedded, IsGMPreset, IsLinkedEmitter and
                    // DefaultPrefabMode have no setter and are skipped.
                    if (property.SetMethod != (MethodInfo) null)
                    {
                        // Values go through the public getters and setters, so reading other
                        // follows its link chain. Writing fires the usual change notifications,
                        // and while active it also triggers the sprite and texture switching.
                        // Because of that switching, the final sprite and texture pair can depend
                        // on the order in which reflection returns the properties.
                        object obj = property.GetValue((object) other);
                        property.SetValue((object) this, obj);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one property is logged and the loop moves on, so one bad value
                    // does not stop the rest being copied.
                    MessageIO.ShowDebugInfo($"GPSEmitter:CopyFrom: {ex.Message}");
                }
            }
        }
    }

    public override void PostDeserialise2(GMProject _project)
    {
        // The base step runs first, then the listeners are attached with null as the old resource,
        // since nothing was listened to before loading.
        base.PostDeserialise2(_project);
        // Only the linked emitter and the sprite get listeners. Edits to the spawn-on-death and
        // spawn-on-update emitters are not re-raised through EmitterChanged.
        this.SetReferencedResourceListener((ResourceBase) null, (ResourceBase) this.mLinkedEmitter, new ChangedEventCallback(this.EmitterChanged));
        this.SetReferencedResourceListener((ResourceBase) null, (ResourceBase) this.mSprite, new ChangedEventCallback(this.EmitterChanged));
    }
}
