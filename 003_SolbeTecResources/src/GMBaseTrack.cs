/*
 * Represents one node in a tree of tracks. Each node holds colour, interpolation and trait
 * settings, a list of child tracks, a list of events and a dictionary of modifiers keyed by type.
 * Through the container interface, callers can add, remove, find and enumerate the children, and
 * each attached child gets this track as its parent. After loading, PostDeserialise2 reattaches
 * the children, runs their own post-deserialise step and forwards this track's reference patch
 * list to its parent. compareName caches the name's hash so that lookups by name can reject most
 * tracks without a string comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

[DataContract]
public class GMBaseTrack : ResourceBase, IResourceContainer
{
    [DataMember]
    public uint trackColour
    {
        get => GetValue(mTrackColour);
        set => SetValueAndThrowChange(value, ref mTrackColour);
    }
    private uint mTrackColour;

    [DataMember]
    public bool inheritsTrackColour
    {
        get => GetValue(mInheritsTrackColour);
        set => SetValueAndThrowChange(value, ref mInheritsTrackColour);
    }
    private bool mInheritsTrackColour;

    [DataMember, InspectableIgnore]
    public eBuiltinTrack builtinName
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => mBuiltinName;
        set => SetValueAndThrowChange(value, ref mBuiltinName);
    }
    private eBuiltinTrack mBuiltinName;

    [DataMember, InspectableIgnore]
    public eTrackTraits traits
    {
        get => GetValue(mTraits);
        set => SetValueAndThrowChange(value, ref mTraits);
    }
    private eTrackTraits mTraits;

    [DataMember]
    public eInterpolationMode interpolation
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => mInterpolation;
        set => SetValueAndThrowChange(value, ref mInterpolation);
    }
    private eInterpolationMode mInterpolation = eInterpolationMode.Linear;

    [DataMember, InspectableReadOnly]
    public virtual ResourceList<GMBaseTrack> tracks
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => mTracks;
        set
        {
            if (value is null)
            {
                mTracks = null;
            }
            else
            {
                // Parameter tracks go first, sorted by name, and every other track follows in its
                // given order. For example, [A, p2, p1], where p1 and p2 are parameter tracks,
                // becomes [p1, p2, A]. Parents are assigned here only for an active resource;
                // otherwise PostDeserialise2 assigns them.
                mTracks = value.Where(i => i is GMParameterTrack).OrderBy(i => i.name).Concat(value.Where(i => i is not GMParameterTrack)).ToResourceList();

                if (ResourceState.Active == State)
                {
                    foreach (var item in mTracks)
                        item.parent = this;
                }
            }
            // The change is raised on every set, including a set to null.
            Throw_Change(nameof(tracks));
        }
    }
    protected ResourceList<GMBaseTrack> mTracks = new ResourceList<GMBaseTrack>();

    [DataMember]
    public ResourceList<GMEvent> events
    {
        get => GetValue(mEvents);
        set => SetValueAndAlwaysThrowChange(value, ref mEvents);
    }
    private ResourceList<GMEvent> mEvents = new ResourceList<GMEvent>();

    [DataMember(Name = "modifiers"), InspectableReadOnly]
    public List<IModifier> _serializationModifiers
    {
        // This is a serialisation surrogate: the modifiers are written out as a plain list of
        // their values.
        get => modifiers.Values.ToList();
        set
        {
            var dict = new ResourceDictionary<Type, IModifier>();
            // On read, the dictionary is rebuilt with each modifier keyed by its runtime type, so
            // the key is the concrete class rather than a declared type.
            foreach (var item in value)
                dict.Add(item.GetType(), item);
            // Assigning through the property raises the change notification for the new
            // dictionary.
            modifiers = dict;
        }
    }

    [InspectableIgnore]
    public ResourceDictionary<Type, IModifier> modifiers
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => mModifiers;
        set => SetValueAndAlwaysThrowChange(value, ref mModifiers);
    }
    private ResourceDictionary<Type, IModifier> mModifiers = new ResourceDictionary<Type, IModifier>();

    [DataMember]
    public bool isCreationTrack
    {
        get => GetValue(mIsCreationTrack);
        set => SetValueAndThrowChange(value, ref mIsCreationTrack);
    }
    private bool mIsCreationTrack;

    /// <summary>
    /// -2 means the hash has not been computed yet. It is also the value used for a null name.
    /// </summary>
    private int nameHashCode = -2;

    public GMBaseTrack parentTrack => parent as GMBaseTrack;

    /// <summary>
    /// New tracks inherit their colour by default.
    /// </summary>
    public GMBaseTrack()
    {
        mInheritsTrackColour = true;
    }

    public bool compareName(string _name, int _hashcode)
    {
        // On the first call, the name's hash is cached and builtinName is resolved from the name.
        // With a null name the cache stays at -2, so this block runs again on each call.
        if (-2 == nameHashCode)
        {
            nameHashCode = name?.GetHashCode() ?? -2;
            builtinName = TrackNames.GetBuiltinTrackFromName(name);
        }
        // The hash test rejects most mismatches cheaply, and the string test settles collisions. A
        // caller passes -2 for a null name, so null matches null.
        return nameHashCode == _hashcode && name == _name;
    }

    public override string GetPath(string _name = null)
    {
        // A track has no file of its own, so it reports an empty path.
        return string.Empty;
    }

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

        if (events is not null)
        {
            foreach (var evt in events)
            {
                evt.parent = this;
                evt.PostDeserialise(_project);
            }
        }
        // The reference patches gathered on this track are appended to the parent's list. With no
        // parent, nothing is forwarded.
        parent?.m_refPatchList.AddRange(m_refPatchList);
        RemoveBadReferences();
    }

    protected override bool Rename(string _newName)
    {
        // This refreshes the cached hash so that compareName stays consistent with the new name.
        // It reports success without calling the base rename.
        nameHashCode = _newName?.GetHashCode() ?? -2;
        return true;
    }

    public bool ContainsChildren()
    {
        // Only child tracks count here; events do not.
        return tracks.Count > 0;
    }

    public bool ContainsSubResources()
    {
        return true;
    }

    /// <summary>
    /// Each track is followed by its own descendants when recursive, and this track's events come
    /// last. A child's subtree has already been passed through _sort before it is appended here.
    /// </summary>
    public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
    {
        List<ResourceBase> resources = new List<ResourceBase>();
        foreach (var track in tracks)
        {
            resources.Add(track);
            if (_recursive)
                resources.AddRange(track.GetResources(_sort, _recursive));
        }
        foreach (var evt in events)
        {
            resources.Add(evt);
        }
        return _sort(resources);
    }

    /// <summary>
    /// Self, items already parented here and duplicates are rejected. The parent is set before the
    /// item is added. Adding directly to the list bypasses the tracks setter, so parameter tracks
    /// are not reordered.
    /// </summary>
    public bool AddResource(ResourceBase _res)
    {
        if (_res == (ResourceBase)this)
            return false;
        if (_res.parent == (ResourceBase)this)
            return false;
        if (_res is GMBaseTrack gmbase)
        {
            if (tracks.Contains(gmbase))
                return false;
            gmbase.parent = this;
            tracks.Add(gmbase);
            Throw_Change(nameof(tracks));
            return true;
        }
        if (_res is GMEvent gmevent)
        {
            if (events.Contains(gmevent))
                return false;
            gmevent.parent = this;
            events.Add(gmevent);
            Throw_Change(nameof(events));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only direct children can be removed. The removed item is not deleted, and a change is raised
    /// only when something was actually removed.
    /// </summary>
    public bool RemoveResource(ResourceBase _res)
    {
        if (_res == (ResourceBase)this)
            return false;
        if (_res.parent != (ResourceBase)this)
            return false;
        bool removed = false;
        if (_res is GMBaseTrack track)
        {
            removed = tracks.Remove(track);
            if (removed)
                Throw_Change(nameof(tracks));
        }
        else if (_res is GMEvent evt)
        {
            removed = events.Remove(evt);
            if (removed)
                Throw_Change(nameof(events));
        }
        return removed;
    }

    public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
    {
        // The test matches the one in the sequence: a path other than this track's hosted
        // file ends the search.
        if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
        {
            _res = null;
            return false;
        }

        // This track's own name is checked first. Each child is then checked by name and, when
        // recursive, searched depth first before its next sibling. Events are matched last, and
        // only at this level.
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
        var eventMatch = events.Find(x => x.name == _resourceName);
        if (eventMatch is not null)
        {
            _res = eventMatch;
            return true;
        }
        _res = null;
        return false;
    }

    public override void Delete()
    {
        // Child tracks and events are deleted before this track's own base deletion.
        if (tracks is not null)
        {
            foreach (var track in tracks)
                track.Delete();
        }

        if (events is not null)
        {
            foreach (var evt in events)
                evt.Delete();
        }
        base.Delete();
    }

    /// <summary>
    /// The default is null; subclasses may override it to supply one.
    /// </summary>
    public virtual ResourceBase getDefaultResource() => null;
}
