/*
 * Timeline keyframes and the sorted store that holds them, plus binary-search lookups over
 * keyframe lists. A Keyframe<T> spans from Key over Length, or, when Stretch is set, up to the
 * next keyframe's Key (open-ended if it is the last), and it maps channel numbers to values of T.
 * KeyframeStore<T> keeps its Keyframes list in ascending Key order: Add pushes a new key past
 * keyframes it would land inside and shifts later keyframes to make room, while Set merges into a
 * keyframe already covering the key. The lookup helpers in KeyframeExtensions depend on that
 * ordering. Each class forwards change notifications and undo hooks to its Owner.
 */
using GMSCLibrary;
using GMXtensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.IO;
using SolbeTec.Resources.Serialization;

namespace SolbeTec.Resources;

[DataContract]
public class Keyframe<T> : IKeyframe, YYPSerialiser.ISerialiserTypeTag, IChangeable
    where T : IKeyframeData
{
    [DataMember]
    public string resourceType
    {
        // A generic type's Name ends in "`1", so for T = AssetKeyframe this yields
        // "Keyframe<AssetKeyframe>".
        get { return GetType().Name.Replace("`1", "<" + typeof(T).Name + ">"); }
        set { } // Needs to be ignored, but needs a setter for some reason
    }
    [DataMember]
    public string resourceVersion { get { return "2.0"; } set { } } // the set here is so that JSON deserialisation works properly
    [DataMember]
    [Inspector.InspectableIgnore]
    public Guid id { get; set; }
    [DataMember]
    [Inspector.InspectableReadOnly]
    public float Key { get; set; }
    [DataMember]
    [Inspector.InspectableReadOnly]
    public float Length { get; set; }
    [DataMember]
    public bool Stretch { get; set; }
    [DataMember]
    public bool Disabled { get; set; }
    [DataMember]
    public bool IsCreationKey { get; set; }
    
    [DataMember]
    public ChannelValueCollection<T> Channels { get; set; }

    [Inspector.InspectableIgnore]
    public int ChannelCount { get { return (Channels?.Count ?? 0); } }

    public Type GetValueType() { return typeof(T); }
    IKeyframe IKeyframe.Clone() { return Clone(); }
    IKeyframe IKeyframe.ShallowClone() { return ShallowClone(); }
    /// <summary>
    /// Clone gets a fresh id from the constructor and cloned channels, while ShallowClone keeps the
    /// same id and builds a new collection from the existing Channels.
    /// </summary>
    public Keyframe<T> Clone() { return new Keyframe<T>(Key, Length, Stretch, Channels.Clone()) { Disabled = Disabled }; }
    public Keyframe<T> ShallowClone() { return new Keyframe<T>(Key, Length, Stretch, new ChannelValueCollection<T>(Channels)) { id = id, Disabled = Disabled }; }

    public IReadOnlyList<int> GetChannels()
    {
        // Channel numbers in the order the collection enumerates them; First uses index 0 of this
        // list.
        return Channels.Keys.ToList();
    }

    public ChannelValueCollection<IKeyframeData> GetChannelCollection()
    {
        // Copies the same channel-to-value pairs into a collection typed on IKeyframeData, as the
        // untyped store methods expect.
        ChannelValueCollection<IKeyframeData> ret = new ChannelValueCollection<IKeyframeData>(ChannelCount);
        foreach (KeyValuePair<int, T> kp in Channels)
            ret[kp.Key] = kp.Value;
        return ret;
    }

    IKeyframeData IKeyframe.GetValue(int _channel) { return GetValue(_channel); }

    public void OverrideId(Guid _newId) { id = _newId; }
    /// <summary>
    /// A new keyframe starts with a fresh id, no channels and a length of 1.
    /// </summary>
    public Keyframe()
    {
        id = Guid.NewGuid();
        Channels = new ChannelValueCollection<T>();
        Length = 1;
    }
    public Keyframe(float _key, float _length, bool _stretch, ChannelValueCollection<T> _channels)
    {
        id = Guid.NewGuid();
        Key = _key;
        Length = _length;
        Stretch = _stretch;
        Channels = _channels;
    }
    public bool HasChannel(int _channel) { return Channels?.ContainsKey(_channel) ?? false; }

    public void HandleValueAssignedOntoSelf<R>(Keyframe<R> myself, Keyframe<R> intruder) where R : IKeyframeData 
    {
        // Only the intruder's channels are merged; its Key, Length and Stretch are not applied to
        // myself.
        myself.Channels.Merge(intruder.Channels);
    }

    public T GetValue(int _channel)
    {
        // A missing channel gives default(T), which is null when T is a reference type.
        if(Channels.TryGetValue(_channel, out T val))
            return val;
        return default;
    }

    public T First()
    {
        IReadOnlyList<int> channels = GetChannels();
        // Returns default when there are no channels.
        if (channels.Count == 0)
            return default;
        return GetValue(channels[0]);
    }

    IKeyframeData IKeyframe.First() { return First(); }

    public void RefreshId() { id = Guid.NewGuid(); }

    public void PostDeserialise(GMProject _project, ResourceBase _parent)
    {
        // Nothing to wire when Channels is null.
        if (Channels == null)
            return;
        // Each channel value is wired to the project and parent resource before the collection is
        // made to point back to this keyframe.
        foreach (KeyValuePair<int, T> kp in Channels)
            kp.Value.PostDeserialise(_project, _parent);
        Channels.Owner = this;
    }

    public ResourceBase GetResource()
    {
        // Null when Channels is null; otherwise the resource of the first channel's value.
        if (Channels == null)
            return null;
        return First().GetResource();
    }

    #region Changeable

    /// <summary>
    /// Callback lists per property name, read by Throw_Change.
    /// </summary>
    private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

    [Inspector.InspectableIgnore]
    [IgnoreDataMember]
    [UndoDisable]
    public IChangeable Owner { get; set; }
    bool IChangeable.EventsSuppressed { get; set; }

    void IChangeable.PreUndo() { Owner?.PreUndo(); }
    object IChangeable.Undo() { return this; }
    void IChangeable.PostUndo() { Owner?.PostUndo(); }
    void IChangeable.PreRedo() { Owner?.PreRedo(); }
    object IChangeable.Redo() { return this; }
    void IChangeable.PostRedo() { Owner?.PostRedo(); }

    void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
    {
        if (_cmd == null)
            return;
        Owner?.StoreUndoCommand(_cmd);
    }

    /// <summary>
    /// Notifies the resource that a property of this object has changed.
    /// </summary>
    /// <param name="_property">Property that changed. Optional because most cases support autofill with reflection magic.</param>
    /// <param name="_object">The object that has had its property changed, if not just 'this'.</param>
    public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
    {
        if (_object == null)
            _object = this;
        // Local watchers fire first, then the change travels up through Owner.
        Changeable.ThrowChangeIn(watchedProperties, _property, _object);
        Owner?.Throw_Change(_property, _object, _setDirty);
    }

    void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
    {
        Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
    }

    void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
    {
        Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
    }

    #endregion
}

/// <summary>
/// Keeps a track's keyframes sorted by Key. Add, Set, Remove and Split keep that order, and the
/// lookups rely on it.
/// </summary>
[DataContract]
public class KeyframeStore<T> : IKeyframeStore, YYPSerialiser.ISerialiserTypeTag, IChangeable where T : IKeyframeData
{
    [DataMember]
    public string resourceType
    {
        get { return GetType().Name.Replace("`1", "<" + typeof(T).Name + ">"); }
        set { } // Needs to be ignored, but needs a setter for some reason
    }

    [DataMember]
    public string resourceVersion { get { return "2.0"; } set { } } // the set here is so that JSON deserialisation works properly

    [DataMember]
    [Inspector.InspectableFixedSizeArray(AllowReorder = false)]
    public ResourceList<Keyframe<T>> Keyframes { get; set; }

    public KeyframeStore()
    {
        // An empty list rather than null, though most members below still check for null.
        Keyframes = new ResourceList<Keyframe<T>>();
    }

    public KeyframeStore(KeyframeStore<T> _clone) : this(_clone.Keyframes) { }
    /// <summary>
    /// Each keyframe is cloned, so the new store has fresh ids and does not share keyframe objects
    /// with the source.
    /// </summary>
    public KeyframeStore(IList<Keyframe<T>> _copy)
    {
        Keyframes = new ResourceList<Keyframe<T>>();
        if (_copy == null)
            return;
        foreach (Keyframe<T> kVal in _copy)
            Keyframes.Add(kVal.Clone());
    }

    public IReadOnlyList<IKeyframe> GetKeyframes()
    {
        // A null list is reported as an empty array.
        return Keyframes ?? (IReadOnlyList<IKeyframe>)new IKeyframe[0];
    }

    public IKeyframe Add(IKeyframe _keyframe)
    {
        if (_keyframe == null)
            return null;
        // Placed through the shifting Add, after which the caller's id and Disabled flag are
        // copied onto the created keyframe.
        IKeyframe createdKeyframe = Add(_keyframe.Key, _keyframe.GetChannelCollection(), _keyframe.Stretch, _keyframe.Length);
        createdKeyframe.OverrideId(_keyframe.id);
        createdKeyframe.Disabled = _keyframe.Disabled;
        return createdKeyframe;
    }

    public IKeyframe Add(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1)
    {
        // The cast to T throws InvalidCastException when the value has another type.
        return Add(_key, new ChannelValueCollection<T>(_channel, (T)_value), _stretch, _length);
    }

    /// <summary>
    /// Converts channels to T, throwing InvalidCastException on a mismatched value, then uses the
    /// shifting Add.
    /// </summary>
    public IKeyframe Add(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1)
    {
        ChannelValueCollection<T> createdChannels = new ChannelValueCollection<T>();
        foreach (KeyValuePair<int, IKeyframeData> kp in _channels)
            createdChannels[kp.Key] = (T)kp.Value;
        return Add(_key, createdChannels, _stretch, _length);
    }

    /// <summary>
    /// Same conversion as Add, but routes to the merging Set.
    /// </summary>
    public IKeyframe Set(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1) 
    {
        ChannelValueCollection<T> createdChannels = new ChannelValueCollection<T>();
        foreach (KeyValuePair<int, IKeyframeData> kp in _channels)
            createdChannels[kp.Key] = (T)kp.Value;
        return Set(_key, createdChannels, _stretch, _length);
    }


    public IKeyframe Set(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1)
    {
        return Set(_key, _channel, (T)_value, _stretch, _length);
    }

    /// <summary>
    /// Places a new keyframe without overlapping existing ones; the result is passed to __ActualAdd
    /// as a guaranteed fit.
    /// </summary>
    private Keyframe<T> Add(float _key, ChannelValueCollection<T> _value, bool _stretch, float _length = 1)
    {
        bool requireShift = false;
        if (Keyframes?.Count > 0)
        {
            Keyframe<T> closest;
            while (true)
            {
                // Loop: while the key lands inside a non-stretched keyframe that started earlier,
                // move it to that keyframe's end. Example: at 10 with length 5, adding at 12 gives
                // 12 + 5 + (10 - 12) = 15, and the loop repeats in case another keyframe covers
                // 15.
                closest = GetThisOrNull(_key);
                if (closest == null || closest.Key >= _key || closest.Stretch)
                    break;
                _key += closest.Length + (closest.Key - _key);
            }

            // A non-stretched covering keyframe left after the loop starts exactly at _key, so
            // later keyframes must move.
            if (closest != null && !closest.Stretch)
                requireShift = true;
            else
            {
                // Otherwise it samples _key, _key+0.9, _key+1.8, and so on below _length, looking
                // for a keyframe that starts inside the new span.
                for (float i = 0; i < _length; i += 0.9f)
                {
                    closest = GetThisOrNull(_key + i);
                    if (closest != null && closest.Key >= _key && closest.Key <= _key + i)
                    {
                        requireShift = true;
                        break;
                    }
                }
            }
        }
        if (requireShift)
        {
            if (Keyframes?.Count > 0)
            {
                // -1 marks diff as not yet computed. The first keyframe at or after _key, which is
                // the lowest in list order, moves to _key + _length, and every later one moves by
                // the same amount. Example: inserting at 15 with length 3 moves keyframes at 15
                // and 20 to 18 and 23.
                float diff = -1;
                foreach (Keyframe<T> kf in Keyframes)
                    if (kf.Key >= _key)
                    {
                        if (diff == -1)
                            diff = _key + _length - kf.Key;
                        kf.Key += diff;
                    }
            }
        }
        return __ActualAdd(true, _key, _value, _stretch, _length);
    }

    /// <summary>
    /// Set merges into a keyframe covering _key instead of shifting.
    /// </summary>
    private Keyframe<T> Set(float _key, ChannelValueCollection<T> _value, bool _stretch, float _length = 1)
    {
        return __ActualAdd(false, _key, _value, _stretch, _length);
    }

    public Keyframe<T> Set(float _key, int _channel, T _value, bool _stretch, float _length = 1)
    {
        return __ActualAdd(false, _key, new ChannelValueCollection<T>(_channel, _value), _stretch, _length);
    }

    private Keyframe<T> __ActualAdd(bool _guaranteedfit, float _key, ChannelValueCollection<T> _channels, bool _stretch, float _length = 1)
    {
        // Rebuilds a null list so the insert below has a target.
        if (Keyframes == null)
            Keyframes = new ResourceList<Keyframe<T>>();
        Keyframe<T> closest;
        if (!_guaranteedfit)
        {
            // A keyframe already covering _key absorbs the new channels and is returned; the
            // requested length and stretch are dropped.
            closest = GetThisOrNull(_key);
            if (closest != null)
            {
                closest.HandleValueAssignedOntoSelf(closest, new Keyframe<T>(_key, _length, _stretch, _channels));
                return closest;
            }
            // A stretched keyframe is probed over one unit only, since its end is set by the next
            // keyframe.
            float n = _stretch ? 1 : _length;
            for (float i = 0; i < n; i += 0.9f)
            {
                closest = GetThisOrNull(_key + i);
                if (closest != null && closest.Key >= _key && closest.Key <= _key + i)
                    return Add(_key, _channels, _stretch, _length);
            }
        }
        Keyframe<T> kf = new Keyframe<T>(_key, _length, _stretch, _channels);
        // Inserts before the first keyframe with a greater Key, or appends, so ascending order
        // holds and equal keys go after existing ones.
        for (int i = 0; i < Keyframes.Count + 1; ++i)
            if (i == Keyframes.Count || Keyframes[i].Key > _key)
            {
                Keyframes.Insert(i, kf);
                break;
            }
        return kf;
    }

    /// <summary>
    /// These return null when the list is null; see KeyframeExtensions for the search rules.
    /// </summary>
    public Keyframe<T> GetThisOrPrevious(float _key) { return Keyframes?.GetThisOrPrevious(_key); }
    public Keyframe<T> GetThisOrNull(float _key) { return Keyframes?.GetThisOrNull(_key); }
    public Keyframe<T> GetThisOrNext(float _key) { return Keyframes?.GetThisOrNext(_key); }

    public bool KeyExists(float _key, bool _ignoreCreation)
    {
        IKeyframe key = Keyframes?.GetThisOrNull(_key);
        // With _ignoreCreation, a creation key counts as absent.
        return key != null && !(_ignoreCreation && key.IsCreationKey);
    }

    /// <summary>
    /// Span of a stretched keyframe at _key: the gap to the next keyframe when that one starts
    /// within _totalLength + 1, else _totalLength - _key, never below 1. Example: key 10, total 30,
    /// next at 25 gives 15; no next gives 20; key 30 gives 1.
    /// </summary>
    public float GetLengthOfStretched(float _key, float _totalLength)
    {
        if (Keyframes == null)
            return 0;
        _totalLength++;
        Keyframe<T> nextClosest = Keyframes.FirstOrDefault((Keyframe<T> _k) => { return _k.Key > _key; });
        if (nextClosest != null && nextClosest.Key <= _totalLength)
            return nextClosest.Key - _key;
        float diff = _totalLength - _key - 1;
        if (diff <= 0)
            return 1;
        if (_totalLength <= _key)
            return 1;
        return diff;
    }

    public IKeyframe Remove(float _key, bool _shift)
    {
        if (Keyframes == null)
            return null;
        Keyframe<T> current = GetThisOrNull(_key);
        if (current != null)
        {
            if (_shift)
            {
                // Only a keyframe that has later keyframes triggers a shift.
                int index = Keyframes.IndexOf(current);
                if (index < Keyframes.Count - 1)
                {
                    // A stretched keyframe frees the gap up to the next key, and any other frees
                    // its own Length. Every later keyframe moves back by that amount, walking from
                    // the end down to index + 1.
                    float diff = current.Stretch ? Keyframes[index + 1].Key - current.Key : current.Length;
                    for (int i = Keyframes.Count - 1; i != index; --i)
                        Keyframes[i].Key -= diff;
                }
            }

            // Returns the removed keyframe, or null when no keyframe covers _key or removal fails.
            if (Keyframes.Remove(current))
                return current;
        }
        return null;
    }

    public void RemoveAll()
    {
        if (Keyframes == null)
            return;
        Keyframes.Clear();
    }

    public IKeyframe Split(float _key)
    {
        if (Keyframes == null)
            return null;
        Keyframe<T> current = GetThisOrNull(_key);
        if (current == null)
            return null;
        // A single-unit keyframe that is not stretched cannot be split.
        if (current.Length == 1 && !current.Stretch)
            return null;
        // Example: a keyframe at 10 with length 6 split at 13 becomes 10 with length 3, and a new
        // keyframe at 13 with length 3 and cloned channels is created.
        Keyframe<T> split = new Keyframe<T>(_key, current.Length - (_key - current.Key), current.Stretch, current.Channels.Clone());
        current.Length = _key - current.Key;

        // The second half goes through Add(IKeyframe), which keeps its id and may shift keyframes
        // that start within its span.
        return Add(split);
    }

    public IKeyframe Trim(float _key, bool _removeAfter, float _sequenceLength)
    {
        if (Keyframes == null)
            return null;
        Keyframe<T> current = GetThisOrNull(_key);
        if (current == null)
            return null;
        if (current.Length == 1 && !current.Stretch)
            return null;

        // A trimmed keyframe is always made non-stretched, and the stored Length is trimmed.
        current.Stretch = false;
        if (_removeAfter)
            current.Length = Math.Max(1, _key - current.Key);
        else
        {
            // Keeps the part from _key on, with the same example giving key 14 and length 4; the
            // length never drops below 1.
            current.Length = Math.Max(1, current.Length - (_key - current.Key));
            current.Key = _key;
        }

        return current;
    }

    public float GetLastKey()
    {
        if (Keyframes == null || Keyframes.Count == 0)
            return 0;
        Keyframe<T> current = Keyframes[Keyframes.Count - 1];
        // A stretched last keyframe is open-ended, so its start is returned; otherwise its end is
        // returned. An empty store gives 0.
        if (current.Stretch)
            return current.Key;
        return current.Key + current.Length;
    }

    IKeyframe IKeyframeStore.GetThisOrPrevious(float _key) { return GetThisOrPrevious(_key); }
    IKeyframe IKeyframeStore.GetThisOrNull(float _key) { return GetThisOrNull(_key); }
    IKeyframe IKeyframeStore.GetThisOrNext(float _key) { return GetThisOrNext(_key); }

    public IKeyframeStore Copy()
    {
        // A null list yields an empty store here, whereas CloneForUndoable returns null.
        if (Keyframes == null)
            return new KeyframeStore<T>();
        KeyframeStore<T> result = new KeyframeStore<T>();
        result.Keyframes = new ResourceList<Keyframe<T>>(Keyframes.Count);
        foreach (Keyframe<T> kVal in Keyframes)
        {
            // Clone gives every copy a new id and cloned channels.
            Keyframe<T> duplicate = kVal.Clone();
            result.Keyframes.Add(duplicate);
        }
        return result;
    }

    public IKeyframeStore CloneForUndoable(GMBaseTrack _owner)
    {
        if (Keyframes == null)
            return null;
        KeyframeStore<T> result = new KeyframeStore<T>() { Keyframes = new ResourceList<Keyframe<T>>(Keyframes.Count) };
        foreach (Keyframe<T> kVal in Keyframes)
        {
            // ShallowClone keeps each keyframe's id, so the undo copy still matches the original
            // keyframes by id.
            Keyframe<T> duplicate = kVal.ShallowClone();
            result.Keyframes.Add(duplicate);
        }
        return result;
    }

    #region Changeable

    [Inspector.InspectableIgnore]
    [IgnoreDataMember]
    [UndoDisable]
    public IChangeable Owner { get; set; }
    bool IChangeable.EventsSuppressed { get; set; }

    private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

    /// <summary>
    /// Undo and Redo return this store; the other hooks only forward to Owner.
    /// </summary>
    void IChangeable.PreUndo() { Owner?.PreUndo(); }
    object IChangeable.Undo() { return this; }
    void IChangeable.PostUndo() { Owner?.PostUndo(); }
    void IChangeable.PreRedo() { Owner?.PreRedo(); }
    object IChangeable.Redo() { return this; }
    void IChangeable.PostRedo() { Owner?.PostRedo(); }

    void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
    {
        if (_cmd == null)
            return;
        Owner?.StoreUndoCommand(_cmd);
    }

    /// <summary>
    /// Notifies the resource that a property of this object has changed.
    /// </summary>
    /// <param name="_property">Property that changed. Optional because most cases support autofill with reflection magic.</param>
    /// <param name="_object">The object that has had its property changed, if not just 'this'.</param>
    public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
    {
        if (_object == null)
            _object = this;
        // Store watchers first, then Owner.
        Changeable.ThrowChangeIn(watchedProperties, _property, _object);
        Owner?.Throw_Change(_property, _object, _setDirty);
    }

    void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
    {
        Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
    }

    void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
    {
        Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
    }

    #endregion
}

public static class KeyframeExtensions
{
    /// <summary>
    /// Binary search for the keyframe whose span contains _key, with the list assumed sorted by
    /// Key. A span is Length, or for a stretched keyframe the distance to the next key, or
    /// float.MaxValue for the last one. a is the lower bound and b the exclusive upper bound, and
    /// the loop stops when the midpoint reaches a, after which that last candidate is checked.
    /// Example: keys 0, 5 and 9 with length 2 each: searching 6 hits 5 at once; searching 3 narrows
    /// to 0, which ends at 2, so the result is null.
    /// </summary>
    public static IKeyframe GetThisOrNull(this IReadOnlyList<IKeyframe> _keys, float _key)
    {
        if (_keys.Count == 0)
            return null;
        int a = 0;
        int b = _keys.Count;
        int pos = b >> 1;
        float totalLength;
        while (pos != a)
        {
            totalLength = (_keys[pos].Stretch) ? (pos + 1 < _keys.Count ? _keys[pos + 1].Key - _keys[pos].Key : float.MaxValue) : _keys[pos].Length;
            if (_keys[pos].Key <= _key && _keys[pos].Key + totalLength > _key)
                return _keys[pos];
            if (_keys[pos].Key > _key)
                b = pos;
            else
                a = pos;
            pos = (a + b) >> 1;
        }
        totalLength = (_keys[pos].Stretch) ? (pos + 1 < _keys.Count ? _keys[pos + 1].Key - _keys[pos].Key : float.MaxValue) : _keys[pos].Length;
        if (_keys[pos].Key <= _key && _keys[pos].Key + totalLength > _key)
            return _keys[pos];
        return null;
    }

    /// <summary>
    /// Same search as the IKeyframe overload, typed on Keyframe&lt;T&gt;.
    /// </summary>
    public static Keyframe<T> GetThisOrNull<T>(this IReadOnlyList<Keyframe<T>> _keys, float _key) where T : IKeyframeData
    {
        if (_keys.Count == 0)
            return null;
        int a = 0;
        int b = _keys.Count;
        int pos = b >> 1;
        float totalLength;
        while (pos != a)
        {
            totalLength = (_keys[pos].Stretch) ? (pos + 1 < _keys.Count ? _keys[pos + 1].Key - _keys[pos].Key : float.MaxValue) : _keys[pos].Length;
            if (_keys[pos].Key <= _key && _keys[pos].Key + totalLength > _key)
                return _keys[pos];
            if (_keys[pos].Key > _key)
                b = pos;
            else
                a = pos;
            pos = (a + b) >> 1;
        }
        totalLength = (_keys[pos].Stretch) ? (pos + 1 < _keys.Count ? _keys[pos + 1].Key - _keys[pos].Key : float.MaxValue) : _keys[pos].Length;
        if (_keys[pos].Key <= _key && _keys[pos].Key + totalLength > _key)
            return _keys[pos];
        return null;
    }

    /// <summary>
    /// Same narrowing as GetThisOrNull, but on a miss it returns the candidate starting at or
    /// before _key even if its span has ended. With the keys 0, 5 and 9, searching 3 gives the
    /// keyframe at 0, and searching before the first key gives null.
    /// </summary>
    public static Keyframe<T> GetThisOrPrevious<T>(this IList<Keyframe<T>> _keys, float _key) where T : IKeyframeData
    {
        if (_keys.Count == 0)
            return null;
        int a = 0;
        int b = _keys.Count;
        int pos = (a + b) >> 1;
        while (pos != a)
        {
            float totalLength = (_keys[pos].Stretch) ? (pos + 1 < _keys.Count ? _keys[pos + 1].Key - _keys[pos].Key : float.MaxValue) : _keys[pos].Length;
            if (_keys[pos].Key <= _key && _keys[pos].Key + totalLength > _key)
                return _keys[pos];
            if (_keys[pos].Key > _key)
                b = pos;
            else
                a = pos;
            pos = (a + b) >> 1;
        }
        if (_keys[pos].Key > _key) // strictly greater than
            return null;
        return _keys[pos];
    }

    /// <summary>
    /// Inclusive binary search in which a ends at the first index whose Key is at least _key.
    /// Example: with the keys 0, 5 and 9, each of length 2, searching 3 misses at 5 and at 0,
    /// leaves a at 1, and returns the keyframe at 5. Null is returned when a runs past the end.
    /// </summary>
    public static Keyframe<T> GetThisOrNext<T>(this IList<Keyframe<T>> _keys, float _key) where T : IKeyframeData
    {
        if (_keys.Count == 0)
            return null;
        int a = 0;
        int b = _keys.Count - 1;
        int pos = 0;
        while (a <= b)
        {
            pos = (a + b) >> 1;
            float totalLength = (_keys[pos].Stretch) ? (pos + 1 < _keys.Count ? _keys[pos + 1].Key - _keys[pos].Key : float.MaxValue) : _keys[pos].Length;
            if (_keys[pos].Key <= _key && _keys[pos].Key + totalLength > _key)
                return _keys[pos];
            if (_keys[pos].Key < _key)
                a = pos + 1;
            else
                b = pos - 1;
        }
        if (a >= _keys.Count || _keys[a].Key < _key)
            return null;
        return _keys[a];
    }
}
