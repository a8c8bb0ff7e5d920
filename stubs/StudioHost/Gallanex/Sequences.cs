// Stand-in for the studio host's sequence editing gadgets (the host program is not in the tree):
// the sequence canvas and the dope sheet the Gallanex plug-in (001) builds its sequence editor
// from, their models, playback and helpers. Headless: nothing is drawn; what a user does in them
// is a method call, and what they do goes to the GMSequence of 003 through the resource adapters.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Sequences
{
    public enum eCurveTrackHeight { Small, Medium, Large }

    /// <summary>Smart guides of the sequence canvas (a preference object).</summary>
    public class SmartGuideSettings
    {
        public bool EnableRulers { get; set; } = true;
        public bool EnableSnapping { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool RulersLocked { get; set; }

        public void ToggleEnabled() { Enabled = !Enabled; }
        public void ToggleRulerLock() { RulersLocked = !RulersLocked; }
        public void ToggleSnapping() { EnableSnapping = !EnableSnapping; }
    }

    public delegate void SequencePlaybackCallback(GMSequence _sequence);

    /// <summary>Plays sequences: moves the play head on by the elapsed time.</summary>
    public static class SequencePlayback
    {
        public static WeakEvent<SequencePlaybackCallback> OnRewind = new WeakEvent<SequencePlaybackCallback>();
        public static WeakEvent<SequencePlaybackCallback> OnStop = new WeakEvent<SequencePlaybackCallback>();

        /// <summary>
        /// Adds the elapsed time (in frames at the sequence's speed) to the head (unset below 0: the
        /// sequence's head). At the end of the visible range a sequence played once stops there
        /// (OnStop), a looped one goes back to the start (OnRewind).
        /// </summary>
        public static void Tick(GMSequence _sequence, float _deltaTime, ref float _head, eSequencePlayback _mode)
        {
            if (_head < 0)
                _head = _sequence.headPosition;
            _head += _deltaTime * _sequence.playbackSpeed;
            eSequencePlayback mode = _mode == eSequencePlayback.None ? _sequence.playback : _mode;
            float end = _sequence.visibleRange?.y ?? _sequence.length;
            bool stop = _head >= end && mode == eSequencePlayback.Once, rewind = _head >= end && mode == eSequencePlayback.Loop;
            if (stop)
                _head = end;
            if (rewind)
                _head = _sequence.visibleRange?.x ?? 0f;
            _sequence.headPosition = _head;
            if (stop)
                OnStop.Throw(_sequence);
            if (rewind)
                OnRewind.Throw(_sequence);
        }
    }

    /// <summary>Sequence extensions: gizmos that can be switched on and off, group tracks.</summary>
    public static class SequenceExtensionManager
    {
        private static readonly HashSet<GUI.Gadgets.Sequences.Canvas.eGizmo> ms_enabled = new HashSet<GUI.Gadgets.Sequences.Canvas.eGizmo>();

        public static bool IsGizmoEnabled(GUI.Gadgets.Sequences.Canvas.eGizmo _gizmo) { return ms_enabled.Contains(_gizmo); }

        public static void SetGizmoEnabled(GUI.Gadgets.Sequences.Canvas.eGizmo _gizmo, bool _enabled)
        {
            if (_enabled) ms_enabled.Add(_gizmo);
            else ms_enabled.Remove(_gizmo);
        }

        public static GMBaseTrack CreateGroup() { return new GMGroupTrack(); }
    }

    public static class SequenceHelper
    {
        /// <summary>Puts the track into the list holding the uppermost of the items, just above it.</summary>
        public static void AddTrackNearUppermostItem(List<GMBaseTrack> _items, GMBaseTrack _track, GMSequence _sequence, bool _below)
        {
            GMBaseTrack upper = _items.Where(t => t != null).OrderBy(t => t.adapter<GMTrackAdapter>()?.indexInHierarchy() ?? 0).FirstOrDefault();
            ResourceList<GMBaseTrack> list = upper?.parentTrack?.tracks ?? _sequence.tracks;
            if (list == null)
                _sequence.tracks = list = new ResourceList<GMBaseTrack>();
            int index = upper != null ? Math.Max(0, list.IndexOf(upper)) : 0;
            _track.parent = upper?.parent ?? _sequence;
            list.Insert(_below ? index + 1 : index, _track);
        }
    }

    public static class GroupTrackHelper
    {
        public static void PositionGroupTrackToMidPoint(GMGroupTrack _group, List<GMBaseTrack> _tracks, GUI.Gadgets.Sequences.Canvas.SequenceCanvas _canvas)
        {
        }
    }

    /// <summary>Colours for new tracks: hues spread round the wheel at a fixed saturation and value.</summary>
    public class HSVColourRandomizer
    {
        private readonly float m_saturation;
        private readonly float m_value;
        private float m_hue;

        public HSVColourRandomizer(float _saturation, float _value)
        {
            m_saturation = _saturation;
            m_value = _value;
        }

        public Colour NextColour()
        {
            m_hue = (m_hue + 0.618034f) % 1f;
            float h = m_hue * 6f, c = m_value * m_saturation, x = c * (1 - Math.Abs(h % 2 - 1)), m = m_value - c;
            float r = 0, g = 0, b = 0;
            switch ((int)h)
            {
                case 0: r = c; g = x; break;
                case 1: r = x; g = c; break;
                case 2: g = c; b = x; break;
                case 3: g = x; b = c; break;
                case 4: r = x; b = c; break;
                default: r = c; b = x; break;
            }
            uint abgr = 0xFF000000u | ((uint)((b + m) * 255) << 16) | ((uint)((g + m) * 255) << 8) | (uint)((r + m) * 255);
            return new Colour(abgr);
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public interface IDopeSheetModel
    {
        IdReference Id { get; }
    }

    /// <summary>A track as the dope sheet shows it.</summary>
    public class SequenceTrackModel : IDopeSheetModel
    {
        public GMBaseTrack Track { get; private set; }
        public IdReference Id => Track.id;

        public SequenceTrackModel(GMBaseTrack _track) { Track = _track; }

        public void ShowProperties() { }
    }

    /// <summary>A row of the dope sheet.</summary>
    public class DopeSheetTrack
    {
        public IDopeSheetModel Model { get; private set; }
        public DopeSheetTrack(IDopeSheetModel _model) { Model = _model; }
    }

    /// <summary>A key shown in the dope sheet.</summary>
    public class DopeSheetKey
    {
        public IKeyframe Keyframe { get; private set; }
        public DopeSheetKey(IKeyframe _keyframe) { Keyframe = _keyframe; }
    }

    public class SequenceDopeSheetKey : DopeSheetKey
    {
        public GMBaseTrack Track { get; private set; }
        public SequenceDopeSheetKey(GMBaseTrack _track, IKeyframe _keyframe) : base(_keyframe) { Track = _track; }
    }

    /// <summary>An item of the canvas: what a track shows at the play head.</summary>
    public class CanvasItem : GUIBase
    {
        public GMBaseTrack Track { get; private set; }
        public IKeyframe Keyframe { get; set; }
        public bool DirtyPosition { get; set; }
        public bool Selected { get; set; }

        public CanvasItem(GMBaseTrack _track) { Track = _track; Name = _track.name; }

        /// <summary>The resource the item shows (from its key), else the track's.</summary>
        public IdReference GetResourceId()
        {
            return Keyframe?.GetResource()?.id ?? Track.id;
        }
    }

    public static class CanvasItemExtensions
    {
        /// <summary>Leaves out items whose track has the track of another item as an ancestor.</summary>
        public static IEnumerable<T> FilterOutChildren<T>(this IEnumerable<T> _items, Func<T, GMBaseTrack> _track)
        {
            List<T> items = _items.ToList();
            HashSet<GMBaseTrack> tracks = new HashSet<GMBaseTrack>(items.Select(_track));
            foreach (T item in items)
            {
                bool child = false;
                for (GMBaseTrack p = _track(item)?.parentTrack; p != null && !child; p = p.parentTrack)
                    child = tracks.Contains(p);
                if (!child)
                    yield return item;
            }
        }
    }
}
