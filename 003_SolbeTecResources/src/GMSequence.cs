/*
 * Represents a sequence resource: timeline playback settings, canvas and backdrop options, root
 * tracks, message-event and moment keyframe stores, and a map from event index to function name. A
 * standalone sequence is saved as "<name>.yy" under a "sequences" directory. When its parent is a
 * sprite, it has no path or directory of its own and its rename is skipped; when it references a
 * sprite, its name need not be unique. As a container, it exposes only its root tracks and their
 * descendants, and it finds root tracks by name through each track's cached hash. The serialised
 * format is versioned: version 1 adds seqWidth and seqHeight, and downgrading strips both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GMSCJsonLibrary;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources;

[DataContract]
public class GMSequence : ResourceBase, IResourceContainer, ICanvasSettings, IAmPrefabbable
{
    /// <summary>
    /// This is the current serialised format version. The static upgrade and downgrade methods
    /// below convert records between versions 0 and 1.
    /// </summary>
    public const int GMSCVersion = 1;

    /// <summary>
    /// Upgrades rootRecord from v0 to v1
    /// </summary>
    /// <param name="rootRecord">This resource's JSON record</param>
    /// <returns>The resultant JSON record</returns>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord rootRecord)
    {
        // no-op -> add "seqHeight", "seqWidth" fields
        return rootRecord;
    }

    /// <summary>
    /// Downgrades rootRecord from v1 to v0
    /// </summary>
    /// <param name="rootRecord">This resource's JSON record</param>
    /// <returns>The resultant JSON record</returns>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord rootRecord)
    {
        // no-op -> remove "seqHeight", "seqWidth" fields
        return rootRecord.EnsureRemoved("seqWidth")
            .EnsureRemoved("seqHeight");
    }

    // ReSharper disable InconsistentNaming

    [DataMember, GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
    public GMSprite spriteId
    {
        get => GetValue(mSprite);
        set => UpdateResourceReference(value, ref mSprite);
    }
    private GMSprite mSprite;

    /// <summary>
    /// The sprite reference is not written when that sprite is also the parent, so a sequence
    /// embedded in a sprite stores no link back to its owner.
    /// </summary>
    public bool ShouldSerializespriteId() => parent != spriteId;

    #region IAmPrefabbable

    /// <summary>
    /// Only a sequence that references no sprite can be chosen as a prefab.
    /// </summary>
    public bool isPrefabSelectable => spriteId is null;

    public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

    #endregion

    [DataMember, Inspectable("Inspector_TimeUnits", Order = 10, AutoExpand = true, Category = "Inspector_Category_Properties")]
    public eSequenceTimeUnits timeUnits
    {
        get => GetValue(mTimeUnits);
        set => SetValueAndThrowChange(value, ref mTimeUnits);
    }
    private eSequenceTimeUnits mTimeUnits = eSequenceTimeUnits.Frames;

    [DataMember]
    public eSequencePlayback playback
    {
        get => GetValue(mPlayback);
        set => SetValueAndThrowChange(value, ref mPlayback);
    }
    private eSequencePlayback mPlayback;

    [DataMember, Inspectable("Inspector_SpeedFPS", Order = 20, Category = "Inspector_Category_Properties", PrefabProp = true)]
    public float playbackSpeed
    {
        get => GetValue(mPlaybackSpeed);
        set => SetValueAndThrowChange(value, ref mPlaybackSpeed);
    }
    private float mPlaybackSpeed = 60.0f;

    [DataMember]
    public eAnimSpeedType playbackSpeedType
    {
        get => GetValue(mPlaybackSpeedType);
        set => SetValueAndThrowChange(value, ref mPlaybackSpeedType);
    }
    private eAnimSpeedType mPlaybackSpeedType;

    /// <summary>
    /// For FramesPerGameFrame, the speed is scaled by the project's game speed option; for example,
    /// 1 frame per game frame at a game speed of 60 gives 60. Any other speed type returns
    /// playbackSpeed unchanged.
    /// </summary>
    public float actualSpeed
    {
        get
        {
            if (playbackSpeedType == eAnimSpeedType.FramesPerGameFrame)
                return playbackSpeed * project.GetMainOptions().option_game_speed;

            return playbackSpeed;
        }
    }

    [DataMember]
    public bool autoRecord
    {
        get => GetValue(mAutoRecord);
        set => SetValueAndThrowChange(value, ref mAutoRecord);
    }
    private bool mAutoRecord = true;

    [DataMember]
    public float volume
    {
        get => GetValue(mVolume);
        set => SetValueAndThrowChange(value, ref mVolume);
    }
    private float mVolume = 1.0f;

    /// <summary>
    /// The playhead is neither undoable nor serialised, and moving it does not mark the resource
    /// dirty.
    /// </summary>
    [UndoDisable]
    public float headPosition
    {
        get => GetValue(mHeadPosition);
        set => SetValueAndThrowChangeNoDirty(value, ref mHeadPosition);
    }
    private float mHeadPosition;
    /// <summary>
    /// These fields back visibleRange and lockOrigin, which are declared further down.
    /// </summary>
    private Point mVisibleRange;
    private bool mLockOrigin;

    [DataMember, InspectableLowerBound(LocalisedName = "Inspector_LengthFrames", LowerBound = 0, Category = "Inspector_Category_Properties", PrefabProp = true, Order = 30)]
    public float length
    {
        get => GetValue(mLength);
        set => SetValueAndThrowChange(value, ref mLength);
    }
    /// <summary>
    /// Defaults to 60, and the inspector keeps the value at 0 or above.
    /// </summary>
    private float mLength = 60.0f;

    [DataMember]
    public KeyframeStore<MessageEventKeyframe> events
    {
        get => GetValue(mEvents);
        set => SetValueAndThrowChange(value, ref mEvents);
    }
    private KeyframeStore<MessageEventKeyframe> mEvents = new KeyframeStore<MessageEventKeyframe>();

    [DataMember]
    public KeyframeStore<MomentsEventKeyframe> moments
    {
        get => GetValue(m_moments);
        set => SetValueAndThrowChange(value, ref m_moments);
    }
    private KeyframeStore<MomentsEventKeyframe> m_moments = new KeyframeStore<MomentsEventKeyframe>();

    [DataMember]
    public ResourceList<GMBaseTrack> tracks
    {
        get => GetValue(mTracks);
        // Unlike the track setter, this stores the list as given, with no reordering. Parents are
        // set only when the resource is active; otherwise PostDeserialise2 sets them.
        set
        {
            mTracks = value;
            if (value is not null && State is ResourceState.Active)
            {
                foreach (var item in value)
                    item.parent = this;
            }
            Throw_Change(nameof(tracks));
        }
    }
    private ResourceList<GMBaseTrack> mTracks = new ResourceList<GMBaseTrack>();

    [DataMember]
    public Point visibleRange
    {
        get => GetValue(mVisibleRange);
        set => SetValueAndThrowChange(value, ref mVisibleRange);
    }

    [DataMember]
    public bool lockOrigin
    {
        get => GetValue(mLockOrigin);
        set => SetValueAndThrowChange(value, ref mLockOrigin);
    }

    [DataMember, Inspectable("SequenceCanvas_BackdropEnabled", CustomLayout = "Inspector_Boolean_FW", Order = 40, Category = "Inspector_Category_CanvasFrame")]
    public bool showBackdrop
    {
        get => GetValue(mShowBackdrop);
        set => SetValueAndThrowChange(value, ref mShowBackdrop);
    }
    private bool mShowBackdrop = true;

    [DataMember, Inspectable("SequenceCanvas_BackdropImageRefEnabled", CustomLayout = "Inspector_Boolean_FW", Order = 90, Category = "Inspector_Category_CanvasFrame")]
    public bool showBackdropImage
    {
        get => GetValue(mShowBackdropImage);
        set => SetValueAndThrowChange(value, ref mShowBackdropImage);
    }
    private bool mShowBackdropImage;

    [DataMember, Inspectable("Inspector_BackdropImage", CustomLayout = "Inspector_ImageFileBrowser", Order = 100, Category = "Inspector_Category_CanvasFrame")]
    public string backdropImagePath
    {
        get => GetValue(mBackdropImagePath);
        set => SetValueAndThrowChange(value, ref mBackdropImagePath);
    }
    private string mBackdropImagePath = "";

    [DataMember, InspectableRange(LocalisedName = "Inspector_Opacity", Category = "Inspector_Category_CanvasFrame", MinRange = 0.0f, MaxRange = 1.0f, StepIncrement = 0.1f, Order = 110)]
    public float backdropImageOpacity
    {
        get => GetValue(mBackdropImageOpacity);
        set => SetValueAndThrowChange(value, ref mBackdropImageOpacity);
    }
    private float mBackdropImageOpacity = 0.5f;

    [DataMember, InspectableLowerBound(LocalisedName = "Inspector_BackdropSize", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_Width",
        LowerBound = 1, AutoExpand = true, Order = 50, PrefabProp = true)]
    public int backdropWidth
    {
        get => GetValue(mBackdropWidth);
        set => SetValueAndThrowChange(value, ref mBackdropWidth);
    }
    /// <summary>
    /// The backdrop defaults to 1366 by 768, and the inspector holds each dimension at 1 or above.
    /// </summary>
    private int mBackdropWidth = 1366;

    [DataMember, InspectableLowerBound(LocalisedName = "Inspector_BackdropSize", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_Height",
        LowerBound = 1, AutoExpand = true, Order = 60, PrefabProp = true)]
    public int backdropHeight
    {
        get => GetValue(mBackdropHeight);
        set => SetValueAndThrowChange(value, ref mBackdropHeight);
    }
    private int mBackdropHeight = 768;

    [DataMember, Inspectable("Inspector_Offset", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_X", Order = 120)]
    public float backdropXOffset
    {
        get => GetValue(mBackdropXOffset);
        set => SetValueAndThrowChange(value, ref mBackdropXOffset);
    }
    private float mBackdropXOffset;

    [DataMember, Inspectable("Inspector_Offset", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_Y", Order = 130)]
    public float backdropYOffset
    {
        get => GetValue(mBackdropYOffset);
        set => SetValueAndThrowChange(value, ref mBackdropYOffset);
    }
    private float mBackdropYOffset;

    [DataMember, Inspectable("Inspector_Origin", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_X", Order = 70)]
    public int xorigin
    {
        get => GetValue(mXorigin);
        set => SetValueAndThrowChange(value, ref mXorigin);
    }
    private int mXorigin;

    [DataMember, Inspectable("Inspector_Origin", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_Y", Order = 80)]
    public int yorigin
    {
        get => GetValue(mYorigin);
        set => SetValueAndThrowChange(value, ref mYorigin);
    }
    private int mYorigin;

    [DataMember]
    public ResourceDictionary<int, string> eventToFunction
    {
        get => m_eventToFunction;
        set => SetValueAndAlwaysThrowChange(value, ref m_eventToFunction);
    }
    /// <summary>
    /// Maps an event index to a function name. The constructor assigns it again through the
    /// property, which raises a change.
    /// </summary>
    private ResourceDictionary<int, string> m_eventToFunction = new ResourceDictionary<int, string>();

    [DataMember, GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
    public GMScript eventStubScript
    {
        get => m_eventStubScript;
        set => SetValueAndThrowChange(value, ref m_eventStubScript);
    }
    private GMScript m_eventStubScript;

    [DataMember, UndoDisable]
    public float seqWidth
    {
        get => GetValue(mSeqWidth);
        set => SetValueAndThrowChange(value, ref mSeqWidth);
    }
    private float mSeqWidth;

    /// <summary>
    /// seqWidth is written only when it is nonzero, so a record that never set it keeps the version
    /// 0 shape.
    /// </summary>
    public bool ShouldSerializeseqWidth() => mSeqWidth != 0;
    
    [DataMember, UndoDisable]
    public float seqHeight
    {
        get => GetValue(mSeqHeight);
        set => SetValueAndThrowChange(value, ref mSeqHeight);
    }
    private float mSeqHeight;

    /// <summary>
    /// seqHeight is written only when nonzero, like seqWidth.
    /// </summary>
    public bool ShouldSerializeseqHeight() => mSeqHeight != 0;
    
    // ReSharper restore InconsistentNaming

    public GMSequence()
    {
        eventToFunction = new ResourceDictionary<int, string>();
    }

    /// <summary>
    /// The hash is computed once and handed to every root track's compareName; -2 for a null name
    /// matches the sentinel that compareName uses. Only top-level tracks are searched, with no
    /// recursion into child tracks.
    /// </summary>
    public GMBaseTrack getRootTrackByName(string _trackName)
    {
        int hashcode = _trackName?.GetHashCode() ?? -2;

        if (tracks is null)
            return null;

        foreach (var track in tracks)
        {
            if (track.compareName(_trackName, hashcode))
                return track;
        }
        return null;
    }

    /// <summary>
    /// A sequence owned by a sprite returns an empty path. Otherwise the result is the name plus
    /// ".yy", and _name overrides the current name; for example, "intro" gives "intro.yy". The type
    /// test is exact, so a subclass of GMSprite takes the normal path.
    /// </summary>
    public override string GetPath(string _name = null)
    {
        if (parent is null)
            return (_name ?? name ?? string.Empty) + ".yy";
        Type t = parent.GetType();
        if (t == typeof(GMSprite))
            return string.Empty;
        return (_name ?? name ?? string.Empty) + ".yy";
    }

    /// <summary>
    /// Uses the same rule as GetPath, but yields "sequences" combined with the name, or an empty
    /// string when the parent is a sprite.
    /// </summary>
    public override string GetDirectory(string _name = null)
    {
        if (parent is null)
            return FileIO.PathCombine("sequences", _name ?? name ?? string.Empty);
        Type t = parent.GetType();
        if (t == typeof(GMSprite))
            return string.Empty;
        return FileIO.PathCombine("sequences", _name ?? name ?? string.Empty);
    }

    /// <summary>
    /// Names must be unique only when no sprite is referenced.
    /// </summary>
    public override bool NameMustBeUnique()
    {
        return mSprite is null;
    }

    /// <summary>
    /// In an active read-only project, and for a sequence whose parent is a sprite, success is
    /// reported without renaming anything. Every other case goes to the base rename.
    /// </summary>
    protected override bool Rename(string _newName)
    {
        if (IsActive && project?.isReadOnly == true)
            return true;

        if (parent is GMSprite)
            return true;

        return base.Rename(_newName);
    }

    /// <summary>
    /// Tracks are exposed as sub-resources, not as children.
    /// </summary>
    public bool ContainsChildren()
    {
        return false;
    }

    public bool ContainsSubResources()
    {
        return true;
    }

    /// <summary>
    /// Returns the root tracks, plus their descendants when recursive. The keyframe stores are not
    /// resources and are not listed.
    /// </summary>
    public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
    {
        List<ResourceBase> resources = new List<ResourceBase>();
        if (tracks is not null)
        {
            foreach (var track in tracks)
            {
                resources.Add(track);
                if (_recursive)
                    resources.AddRange(track.GetResources(_sort, _recursive));
            }
        }
        return _sort(resources);
    }

    /// <summary>
    /// Only tracks are accepted, with the same self, parent and duplicate checks as on a track. The
    /// direct list add bypasses the tracks setter.
    /// </summary>
    public bool AddResource(ResourceBase _res)
    {
        if (_res == (ResourceBase)this)
            return false;
        if (_res.parent == (ResourceBase)this)
            return false;
        if (_res is not GMBaseTrack track)
            return false;
        if (tracks.Contains(track))
            return false;
        track.parent = this;
        tracks.Add(track);
        Throw_Change(nameof(tracks));
        return true;
    }

    /// <summary>
    /// By default, a removed track is also deleted.
    /// </summary>
    public bool RemoveResource(ResourceBase _res)
    {
        return RemoveResource(_res, true);
    }

    /// <summary>
    /// With _delete false, the track is detached but not deleted. The change is raised only after a
    /// successful removal.
    /// </summary>
    public bool RemoveResource(ResourceBase _res, bool _delete)
    {
        if (_res == (ResourceBase)this)
            return false;
        if (_res.parent != (ResourceBase)this)
            return false;
        if (_res is not GMBaseTrack track)
            return false;
        if (tracks.Remove(track))
        {
            if (_delete)
                track.Delete();
            Throw_Change(nameof(tracks));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same path check and depth-first search as on tracks, but without an event lookup.
    /// </summary>
    public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
    {
        if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
        {
            _res = null;
            return false;
        }
        if (_resourceName == name)
        {
            _res = this;
            return true;
        }
        foreach (var track in tracks)
        {
            if (_resourceName == track.name)
            {
                _res = track;
                return true;
            }
            if (_recursive && track.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                return true;
        }
        _res = null;
        return false;
    }

    /// <summary>
    /// After the tracks are reattached and post-deserialised, a null eventToFunction or moments is
    /// replaced with an empty one. isDirty is then set so that the repaired record gets saved.
    /// </summary>
    public override void PostDeserialise2(GMProject _project)
    {
        base.PostDeserialise2(_project);
        if (tracks is not null)
        {
            foreach (var track in tracks)
            {
                track.parent = this;
                track.PostDeserialise(_project);
            }
        }

        if (eventToFunction is null)
        {
            eventToFunction = new ResourceDictionary<int, string>();
            isDirty = true;
        }

        if (moments is null)
        {
            moments = new KeyframeStore<MomentsEventKeyframe>();
            isDirty = true;
        }

        RemoveBadReferences();
    }
}

/// <summary>
/// The default members derive validity from Type and read parameters straight from the Parameters
/// array, so an index outside that array throws. Implementers supply Type, Parameters, SetParameter
/// and GetDisplayName.
/// </summary>
public interface IHasAudioParam
{
    public bool IsValid => Type != WELREZO.Enums.eAudioEffectType.Invalid;
    public int GetParameterCount() => Parameters.Length;
    public WELREZO.Data.AudioEffectParameter GetParameter(int index) => Parameters[index];

    public WELREZO.Enums.eAudioEffectType Type { get; }
    public WELREZO.Data.AudioEffectParameter[] Parameters { get; }
    public void SetParameter(int index, object val);
    public string GetDisplayName();
}
