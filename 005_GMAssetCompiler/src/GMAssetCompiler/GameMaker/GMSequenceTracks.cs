/*
 * Compiles project sequence tracks into one generic track class that keeps the project track's
 * class name, its name, its keyframe count and its child tracks, and writes that tree depth-first
 * to the data file or as JavaScript object text. Keyframe data has its own helpers:
 * ConvertKeyframes copies a store while converting each channel value, and KeyframeStoreSerializer
 * writes stores whose channel values carry lists of event strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nintendo3DSAndUapTargets;
using SolbeTec.Resources;

namespace GMAssetCompiler.GameMaker
{
    /// <summary>
    /// A compiled sequence track: its kind (the project track type), its name and its child
    /// tracks, with the number of keyframes it holds. Every project track type compiles to it.
    /// </summary>
    public class GMBaseTrack : GMResource
    {
        private static Dictionary<Type, Type> trackTypes;

        /// <summary>Project (003) track type to the compiled track type that takes it.</summary>
        public static Dictionary<Type, Type> TrackTypes
        {
            get
            {
                // Built on first read by scanning the project model's assembly. Every type
                // assignable to its base track class, the base itself included, maps to this one
                // compiled class.
                if (trackTypes == null)
                {
                    trackTypes = new Dictionary<Type, Type>();
                    foreach (Type type in typeof(SolbeTec.Resources.GMBaseTrack).Assembly.GetTypes())
                    {
                        if (typeof(SolbeTec.Resources.GMBaseTrack).IsAssignableFrom(type))
                            trackTypes[type] = typeof(GMBaseTrack);
                    }
                }
                return trackTypes;
            }
        }

        public string TrackType { get; private set; }
        public int KeyframeCount { get; private set; }
        public List<GMBaseTrack> SubTracks { get; private set; } = new List<GMBaseTrack>();

        public GMBaseTrack(GMAssets _a, SolbeTec.Resources.GMBaseTrack _track)
        {
            Name = _track.name;
            TrackType = _track.GetType().Name;
            // Keyframes are found by reflection on a property named keyframes. A track without it,
            // or whose value is not an IKeyframeStore, keeps a count of 0.
            System.Reflection.PropertyInfo keyframes = _track.GetType().GetProperty("keyframes");
            if (keyframes?.GetValue(_track) is IKeyframeStore store)
                KeyframeCount = store.GetKeyframes().Count;
            if (_track.tracks != null)
            {
                foreach (SolbeTec.Resources.GMBaseTrack sub in _track.tracks)
                    SubTracks.Add(new GMBaseTrack(_a, sub));
            }
        }

        /// <summary>
        /// Only passes the link step down to the child tracks, depth-first.
        /// </summary>
        public virtual void Link(GMAssets _a)
        {
            foreach (GMBaseTrack sub in SubTracks)
                sub.Link(_a);
        }

        /// <summary>
        /// Field order is the type name, the base resource fields, the keyframe count, the child
        /// count, then each child in turn, so a reader must rebuild the tree recursively in that
        /// same order.
        /// </summary>
        public override void WriteToStream(GMAssets _a, Stream _s, IFF _iff)
        {
            _iff.WriteString(_s, TrackType);
            base.WriteToStream(_a, _s, _iff);
            _s.WriteInt32(KeyframeCount);
            _s.WriteInt32(SubTracks.Count);
            foreach (GMBaseTrack sub in SubTracks)
                sub.WriteToStream(_a, _s, _iff);
        }

        public override void ToJSON(GMAssets _a, TextWriter _s)
        {
            // A track named Move with 3 keyframes and no children writes { pName: "Move", type:
            // ..., keyframes: 3, tracks: [] }, with a comma after each child and after the object
            // itself.
            _s.Write("{{ pName: \"{0}\", type: \"{1}\", keyframes: {2}, tracks: [", Name, TrackType, KeyframeCount);
            foreach (GMBaseTrack sub in SubTracks)
            {
                sub.ToJSON(_a, _s);
                _s.Write(",");
            }
            _s.WriteLine("] },");
        }

        /// <summary>A copy of a keyframe store with every channel value converted.</summary>
        public static KeyframeStore<TDst> ConvertKeyframes<TSrc, TDst>(KeyframeStore<TSrc> _store, Func<TSrc, TDst> _convert) where TSrc : IKeyframeData where TDst : IKeyframeData
        {
            // Keys, lengths, stretch and disabled flags carry over unchanged and keyframe order is
            // kept. Only channels present in a source keyframe appear in its copy.
            List<Keyframe<TDst>> keyframes = new List<Keyframe<TDst>>();
            foreach (Keyframe<TSrc> keyframe in _store.Keyframes)
            {
                ChannelValueCollection<TDst> channels = new ChannelValueCollection<TDst>();
                foreach (int channel in keyframe.GetChannels())
                    channels[channel] = _convert(keyframe.GetValue(channel));
                keyframes.Add(new Keyframe<TDst>(keyframe.Key, keyframe.Length, keyframe.Stretch, channels) { Disabled = keyframe.Disabled });
            }
            return new KeyframeStore<TDst>(keyframes);
        }
    }

    /// <summary>
    /// Writes a keyframe store of message or moment events: per keyframe its key, length and
    /// flags, then per channel the channel number and its event strings.
    /// </summary>
    internal static class KeyframeStoreSerializer
    {
        private static IEnumerable<string> Events(object value)
        {
            // Reads a property named Events by reflection. A null value, a missing property or a
            // value that is not enumerable gives no events, and an element that is not a string
            // makes Cast throw.
            return (value?.GetType().GetProperty("Events")?.GetValue(value) as IEnumerable)?.Cast<string>() ?? Enumerable.Empty<string>();
        }

        public static void Write<T>(object _context, GMAssets _a, Stream _s, IFF _iff, KeyframeStore<T> _store, object _owner) where T : IKeyframeData
        {
            // A null store is written as a keyframe count of 0.
            IList<Keyframe<T>> keyframes = _store?.Keyframes ?? (IList<Keyframe<T>>)new List<Keyframe<T>>();
            _s.WriteInt32(keyframes.Count);
            foreach (Keyframe<T> keyframe in keyframes)
            {
                _s.WriteSingle(keyframe.Key);
                _s.WriteSingle(keyframe.Length);
                _s.WriteBool(keyframe.Stretch);
                _s.WriteBool(keyframe.Disabled);
                IReadOnlyList<int> channels = keyframe.GetChannels();
                _s.WriteInt32(channels.Count);
                foreach (int channel in channels)
                {
                    _s.WriteInt32(channel);
                    // For a keyframe whose channel 3 holds events a and b, this writes 3, then 2,
                    // then the two strings.
                    List<string> events = Events(keyframe.GetValue(channel)).ToList();
                    _s.WriteInt32(events.Count);
                    foreach (string ev in events)
                        _iff.WriteString(_s, ev);
                }
            }
        }

        public static void WriteJSON<T>(object _context, GMAssets _a, TextWriter _s, KeyframeStore<T> _store, string _name, object _owner) where T : IKeyframeData
        {
            _s.Write("{0}: [", _name);
            // A null store or keyframe list still writes an empty array.
            if (_store?.Keyframes != null)
            {
                foreach (Keyframe<T> keyframe in _store.Keyframes)
                {
                    // Key and length use the invariant culture, so 1.5 is never written as 1,5.
                    // The events of all channels go into one Events array, without their channel
                    // numbers.
                    _s.Write("{{ Key: {0}, Length: {1}, Events: [", keyframe.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), keyframe.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    foreach (int channel in keyframe.GetChannels())
                    {
                        foreach (string ev in Events(keyframe.GetValue(channel)))
                            _s.Write("\"{0}\",", ev.Replace("\"", "\\\""));
                    }
                    _s.Write("] },");
                }
            }
            _s.WriteLine("],");
        }
    }
}
