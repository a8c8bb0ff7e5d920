// Stand-in for the studio host's sequence dope sheet (the host program is not in the tree): the
// track list and key timeline the Gallanex sequence editor (001) places in its layout. Headless:
// the user's clicks are method calls (ClickTrack, ClickKey, ClickTracksArea...). The key work is
// real and goes into the keyframe stores of the bound GMSequence's tracks (003): add, remove,
// split and trim keys at the play head, move selected keys (snapped to whole frames and kept
// inside the sequence; a move onto another key of the same track is refused), copy/cut and paste
// keys at the play head, delete, duplicate and paste tracks; each change is one undoable action.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    public delegate void TracksUpdatedCallback(List<IDopeSheetModel> _items);
    public delegate void DopeSheetModelCallback(IDopeSheetModel _model);
    public delegate void DopeSheetModelLockCallback(IDopeSheetModel _model, bool _locked);
    public delegate void SelectedTrackListCallback(IList<DopeSheetTrack> _selectedTracks);
    public delegate void DopeSheetKeyCallback(DopeSheetKey _key);
    public delegate void TrackDeltaCallback(GMBaseTrack _parentTrack, string _paramName, int _channel, object _value);
    public delegate void HeaderMouseDownCallback(float _key, bool _clamped);
    public delegate void PropertyCallback(string _property);

    /// <summary>The play head pin: its key is the sequence's head position.</summary>
    public class HeadPin : GUIBase
    {
        private readonly SequenceDopeSheet m_owner;
        public HeadPin(SequenceDopeSheet _owner) { m_owner = _owner; Name = "head_pin"; }
        public float Key => m_owner.Sequence?.headPosition ?? 0f;
    }

    /// <summary>The track names (hierarchy) side of the dope sheet.</summary>
    public class DopeSheetHierarchy : GUIBase
    {
        private readonly SequenceDopeSheet m_owner;
        public IdReference Shown { get; private set; }
        public bool AllExpanded { get; private set; } = true;

        public DopeSheetHierarchy(SequenceDopeSheet _owner) { m_owner = _owner; Name = "hierarchy"; }

        public void ClearSelectedNodes() { m_owner.DeselectAll(); }
        public void ShowItemInHierarchy(IdReference _id) { Shown = _id; }
        public void ToggleExpandCollapseAll() { AllExpanded = !AllExpanded; }
    }

    /// <summary>The key timeline side of the dope sheet.</summary>
    public class DopeSheetTracksPanel : GUIBase
    {
        public List<SequenceDopeSheetKey> SelectedKeys { get; } = new List<SequenceDopeSheetKey>();
        public DopeSheetTracksPanel() { Name = "tracks"; }
    }

    /// <summary>Keys copied or cut: each with its track and its distance from the first copied key.</summary>
    public class KeyClipboard
    {
        public class Entry
        {
            public GMBaseTrack Track;
            public IKeyframe Keyframe;
            public float Offset;
        }

        public List<Entry> Entries { get; } = new List<Entry>();
        public bool IsEmpty() { return Entries.Count == 0; }
    }

    public class SequenceDopeSheet : GUIBase
    {
        private readonly List<SequenceTrackModel> m_selectedTracks = new List<SequenceTrackModel>();
        private readonly Dictionary<GMBaseTrack, SequenceTrackModel> m_models = new Dictionary<GMBaseTrack, SequenceTrackModel>();

        public IResourceEditor Editor { get; private set; }
        public DopeSheetHierarchy Hierarchy { get; }
        public DopeSheetTracksPanel Tracks { get; }
        public GUIBase HierarchyContainer { get; } = new GUIBase { Name = "hierarchy_container" };
        public GUIBase TracksContainer { get; } = new GUIBase { Name = "tracks_container" };
        public HeadPin HeadPin { get; }
        public KeyClipboard ClipboardKeys { get; private set; } = new KeyClipboard();
        public bool IgnoreChange { get; set; }
        public bool AutoRecord { get; set; }
        public HSVColourRandomizer TrackColourRandomizer { get; set; }
        public List<SequenceTrackModel> SelectedTracks => m_selectedTracks;
        public float? EditingEvent { get; private set; }
        public float? EditingMoment { get; private set; }
        public IdReference Renaming { get; private set; }

        public WeakEvent<TracksUpdatedCallback> OnTracksUpdated;
        public WeakEvent<PropertyCallback> OnAnimationCurveUpdated;
        public WeakEvent<DopeSheetModelCallback> OnTrackSelected;
        public WeakEvent<DopeSheetModelCallback> OnTrackDeselected;
        public WeakEvent<DopeSheetModelLockCallback> OnTrackLocked;
        public WeakEvent<SelectedTrackListCallback> OnSelectedTrackListUpdated;
        public WeakEvent<DopeSheetKeyCallback> OnKeySelected;
        public WeakEvent<DopeSheetKeyCallback> OnKeyDeselected;
        public WeakEvent<TrackDeltaCallback> OnTrackDeltaUpdated;
        public WeakEvent<EmptyCallback> OnSelectionCleared;
        public WeakEvent<EmptyCallback> OnPinSelected;
        public WeakEvent<EmptyCallback> OnBeforeModifySequence;
        public WeakEvent<EmptyCallback> OnAfterModifySequence;
        public WeakEvent<HeaderMouseDownCallback> OnHeaderMouseDown;
        public WeakEvent<EmptyCallback> OnRequestStopPlayback;
        public WeakEvent<SharedAnimCurveWarningCallback> OnShowSharedAnimCurveWarning;

        public SequenceDopeSheet(IResourceEditor _editor)
        {
            Editor = _editor;
            Name = "dopesheet";
            Hierarchy = new DopeSheetHierarchy(this);
            Tracks = new DopeSheetTracksPanel();
            HeadPin = new HeadPin(this);
            HierarchyContainer.AddChildGadget(Hierarchy);
            TracksContainer.AddChildGadget(Tracks);
            TracksContainer.AddChildGadget(HeadPin);
            AddChildGadget(HierarchyContainer);
            AddChildGadget(TracksContainer);
        }

        public GMSequence Sequence => Model as GMSequence;

        public override void BindModelObject(object _model)
        {
            base.BindModelObject(_model);
            UpdateTracks(Sequence);
        }

        #region Tracks
        /// <summary>All tracks of the sequence, parents before their children.</summary>
        public List<GMBaseTrack> AllTracks()
        {
            var all = new List<GMBaseTrack>();
            void Walk(IEnumerable<GMBaseTrack> _tracks)
            {
                foreach (GMBaseTrack t in _tracks)
                {
                    all.Add(t);
                    if (t.tracks != null)
                        Walk(t.tracks);
                }
            }
            if (Sequence?.tracks != null)
                Walk(Sequence.tracks);
            return all;
        }

        public SequenceTrackModel GetSequenceTrackModel(IdReference _trackId)
        {
            GMBaseTrack track = _trackId?.resource as GMBaseTrack;
            if (track == null)
                return null;
            if (!m_models.TryGetValue(track, out SequenceTrackModel model))
                m_models[track] = model = new SequenceTrackModel(track);
            return model;
        }

        /// <summary>Shows the sequence's tracks again (unless changes are being ignored).</summary>
        public void UpdateTracks(GMSequence _sequence)
        {
            if (IgnoreChange)
                return;
            List<GMBaseTrack> all = AllTracks();
            m_selectedTracks.RemoveAll(m => !all.Contains(m.Track));
            Tracks.SelectedKeys.RemoveAll(k => !all.Contains(k.Track) || !KeysOf(k.Track).Contains(k.Keyframe));
            OnTracksUpdated?.Throw(all.Select(t => (IDopeSheetModel)GetSequenceTrackModel(t.id)).ToList());
        }

        private void Modified(Action _change, string _name, IEnumerable<ResourceBase> _resources)
        {
            OnBeforeModifySequence?.Throw();
            UndoManager.DoUndoableAction(_name, _resources.ToList(), _change);
            OnAfterModifySequence?.Throw();
            UpdateTracks(Sequence);
        }

        /// <summary>The user clicks a track's name: it is selected (added to the selection with _add).</summary>
        public void ClickTrack(GMBaseTrack _track, bool _add = false)
        {
            WindowManager.Main.SetFocus(Hierarchy);
            SelectTrack(_track.id, !_add, true);
        }

        public void SelectTrack(IdReference _trackId, bool _clearOthers, bool _raiseEvent)
        {
            SequenceTrackModel model = GetSequenceTrackModel(_trackId);
            if (model == null)
                return;
            if (_clearOthers)
                m_selectedTracks.Clear();
            if (!m_selectedTracks.Contains(model))
                m_selectedTracks.Add(model);
            if (_raiseEvent)
                OnTrackSelected?.Throw(model);
            OnSelectedTrackListUpdated?.Throw(m_selectedTracks.Select(m => new DopeSheetTrack(m)).ToList());
        }

        public void DeselectTrack(IdReference _trackId)
        {
            SequenceTrackModel model = GetSequenceTrackModel(_trackId);
            if (model != null && m_selectedTracks.Remove(model))
            {
                OnTrackDeselected?.Throw(model);
                OnSelectedTrackListUpdated?.Throw(m_selectedTracks.Select(m => new DopeSheetTrack(m)).ToList());
            }
        }

        public void DeselectAll()
        {
            m_selectedTracks.Clear();
            Tracks.SelectedKeys.Clear();
            OnSelectionCleared?.Throw();
        }

        /// <summary>Selects the track above (-1) or below (+1) the last selected one.</summary>
        public void SelectAdjacentTrack(int _direction, bool _additive)
        {
            List<GMBaseTrack> all = AllTracks();
            if (all.Count == 0)
                return;
            int index = m_selectedTracks.Count > 0 ? all.IndexOf(m_selectedTracks.Last().Track) + _direction : 0;
            index = Math.Max(0, Math.Min(all.Count - 1, index));
            SelectTrack(all[index].id, !_additive, true);
        }

        public void DeleteSelectedTracks()
        {
            List<GMBaseTrack> tracks = m_selectedTracks.Select(m => m.Track).FilterOutChildren(t => t).ToList();
            if (tracks.Count == 0)
                return;
            Modified(() =>
            {
                foreach (GMBaseTrack t in tracks)
                    t.adapter<GMTrackAdapter>().removeFromParent(false);
            }, "Delete tracks", tracks.Select(t => (ResourceBase)t.parentTrack ?? Sequence));
            m_selectedTracks.Clear();
        }

        public void DuplicateSelectedTracks()
        {
            List<GMBaseTrack> tracks = m_selectedTracks.Select(m => m.Track).FilterOutChildren(t => t).ToList();
            if (tracks.Count > 0)
                PasteTracks(tracks, tracks);
        }

        /// <summary>Copies of the tracks go above the first target track (or at the top of the sequence).</summary>
        public void PasteTracks(List<GMBaseTrack> _tracks, List<GMBaseTrack> _targets)
        {
            GMSequence sequence = Sequence;
            GMBaseTrack target = _targets?.FirstOrDefault();
            ResourceBase owner = (ResourceBase)target?.parentTrack ?? sequence;
            Modified(() =>
            {
                ResourceList<GMBaseTrack> list = target?.parentTrack?.tracks ?? sequence.tracks;
                if (list == null)
                    sequence.tracks = list = new ResourceList<GMBaseTrack>();
                int index = target != null ? Math.Max(0, list.IndexOf(target)) : 0;
                foreach (GMBaseTrack track in _tracks)
                    list.Insert(index++, GMTrackAdapter.CopyTrack(track));
            }, "Paste tracks", new[] { owner });
        }

        public GMBaseTrack CreateNewGroupTrack() { return AddNewTrack(new GMGroupTrack()); }
        public GMBaseTrack CreateNewClippingMaskTrack() { return AddNewTrack(new GMClipMaskTrack()); }

        private GMBaseTrack AddNewTrack(GMBaseTrack _track)
        {
            Modified(() => SequenceHelper.AddTrackNearUppermostItem(m_selectedTracks.Select(m => m.Track).ToList(), _track, Sequence, false), "New track", new[] { Sequence });
            return _track;
        }

        public void Rename(IdReference _trackId) { Renaming = _trackId; }
        /// <summary>Starts renaming the last selected track; false when no track is selected.</summary>
        public bool RenameSelected()
        {
            Renaming = m_selectedTracks.LastOrDefault()?.Id;
            return Renaming != null;
        }
        public void ToggleExpandCollapseSelected() { }
        public void ResetTrackDeltas(GMBaseTrack _track) { }
        public void CanvasItemParameterDeltasUpdated(GMBaseTrack _track, string _paramName, int _channel, object _value) { OnTrackDeltaUpdated?.Throw(_track, _paramName, _channel, _value); }
        public void HighlightSearchTerm(Utils.SearchReplace.Result _result) { }
        public void CancelAction() { }
        #endregion

        #region Keys
        private static IReadOnlyList<IKeyframe> KeysOf(GMBaseTrack _track)
        {
            return _track.adapter<GMTrackAdapter>()?.getKeyframeStore()?.GetKeyframes() ?? new IKeyframe[0];
        }

        /// <summary>Selected tracks that hold keys (all keyed tracks when none is selected and _allWhenNone).</summary>
        private List<SequenceTrackModel> KeyedTargets(bool _allWhenNone)
        {
            IEnumerable<GMBaseTrack> tracks = m_selectedTracks.Count > 0 || !_allWhenNone ? m_selectedTracks.Select(m => m.Track) : AllTracks();
            return tracks.Where(t => t.adapter<GMTrackAdapter>()?.getKeyframeStore() != null).Select(t => GetSequenceTrackModel(t.id)).ToList();
        }

        public List<SequenceTrackModel> GetTargetTracksForAddKey(float _key, bool _allWhenNone)
        {
            return KeyedTargets(_allWhenNone).Where(m => m.Track.adapter<GMTrackAdapter>().getKeyframeStore().GetThisOrNull(_key) == null).ToList();
        }

        public List<SequenceTrackModel> GetTargetTracksForRemoveKey(float _key)
        {
            return KeyedTargets(true).Where(m => m.Track.adapter<GMTrackAdapter>().getKeyframeStore().GetThisOrNull(_key) != null).ToList();
        }

        public List<SequenceTrackModel> GetTargetTracksForSplitKey(float _key, bool _allWhenNone, bool _duplicate)
        {
            return KeyedTargets(_allWhenNone).Where(m =>
            {
                IKeyframe k = m.Track.adapter<GMTrackAdapter>().getKeyframeStore().GetThisOrNull(_key);
                return k != null && k.Key < _key;
            }).ToList();
        }

        /// <summary>The selected keyed tracks, else the tracks the copied keys came from.</summary>
        public List<SequenceTrackModel> GetTargetTracksForKeyPasting()
        {
            if (m_selectedTracks.Count > 0)
                return KeyedTargets(false);
            return ClipboardKeys.Entries.Select(e => e.Track).Distinct().Where(t => AllTracks().Contains(t)).Select(t => GetSequenceTrackModel(t.id)).ToList();
        }

        /// <summary>Adds a key at the key position to each target track (a copy of the value before it).</summary>
        public void AddKey(float _key, List<SequenceTrackModel> _targets, bool _allWhenNone)
        {
            List<SequenceTrackModel> targets = _targets ?? GetTargetTracksForAddKey(_key, _allWhenNone);
            if (targets.Count == 0)
                return;
            float key = Snap(_key);
            Modified(() =>
            {
                foreach (SequenceTrackModel m in targets)
                    m.Track.adapter<GMTrackAdapter>().addKey(key);
            }, "Add key", targets.Select(m => (ResourceBase)m.Track));
        }

        public void RemoveKey(float _key)
        {
            List<SequenceTrackModel> targets = GetTargetTracksForRemoveKey(_key);
            if (targets.Count == 0)
                return;
            Modified(() =>
            {
                foreach (SequenceTrackModel m in targets)
                    m.Track.adapter<GMTrackAdapter>().getKeyframeStore().Remove(_key, false);
            }, "Remove key", targets.Select(m => (ResourceBase)m.Track));
        }

        public void SplitKey(float _key, List<SequenceTrackModel> _targets, bool _allWhenNone)
        {
            List<SequenceTrackModel> targets = _targets ?? GetTargetTracksForSplitKey(_key, _allWhenNone, false);
            if (targets.Count == 0)
                return;
            Modified(() =>
            {
                foreach (SequenceTrackModel m in targets)
                    m.Track.adapter<GMTrackAdapter>().getKeyframeStore().Split(_key);
            }, "Split key", targets.Select(m => (ResourceBase)m.Track));
        }

        public void SplitDuplicateKey(float _key, List<SequenceTrackModel> _targets, bool _allWhenNone)
        {
            SplitKey(_key, _targets, _allWhenNone);
        }

        public void TrimKey(float _key, bool _removeAfter)
        {
            List<SequenceTrackModel> targets = GetTargetTracksForRemoveKey(_key);
            if (targets.Count == 0)
                return;
            float length = Sequence.length;
            Modified(() =>
            {
                foreach (SequenceTrackModel m in targets)
                    m.Track.adapter<GMTrackAdapter>().getKeyframeStore().Trim(_key, _removeAfter, length);
            }, "Trim key", targets.Select(m => (ResourceBase)m.Track));
        }

        /// <summary>The user clicks a key in the timeline: it is selected (added to the selection with _add).</summary>
        public void ClickKey(GMBaseTrack _track, float _key, bool _add = false)
        {
            WindowManager.Main.SetFocus(Tracks);
            IKeyframe keyframe = KeysOf(_track).GetThisOrNull(_key);
            if (keyframe != null)
                SelectKey(_track.id, keyframe.id, _add);
        }

        /// <summary>The user clicks an empty spot of the timeline: the keyboard works on the keys there.</summary>
        public void ClickTracksArea()
        {
            WindowManager.Main.SetFocus(Tracks);
        }

        public void SelectKey(IdReference _trackId, Guid _keyId, bool isMult)
        {
            GMBaseTrack track = _trackId?.resource as GMBaseTrack;
            IKeyframe keyframe = track == null ? null : KeysOf(track).FirstOrDefault(k => k.id == _keyId);
            if (keyframe == null)
                return;
            if (!isMult)
                Tracks.SelectedKeys.Clear();
            if (Tracks.SelectedKeys.Any(k => k.Keyframe == keyframe))
                return;
            SequenceDopeSheetKey key = new SequenceDopeSheetKey(track, keyframe);
            Tracks.SelectedKeys.Add(key);
            OnKeySelected?.Throw(key);
        }

        public void DeselectKey(IdReference _trackId, Guid _keyId)
        {
            SequenceDopeSheetKey key = Tracks.SelectedKeys.FirstOrDefault(k => k.Track == _trackId?.resource && k.Keyframe.id == _keyId);
            if (key != null && Tracks.SelectedKeys.Remove(key))
                OnKeyDeselected?.Throw(key);
        }

        /// <summary>A key position in whole frames (sequences count in frames), never below 0.</summary>
        public static float Snap(float _key)
        {
            return Math.Max(0f, (float)Math.Round(_key, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Moves the selected keys by the frames: each lands on a whole frame inside the sequence. A
        /// track whose keys would land on another key of its own keeps its keys where they are.
        /// </summary>
        public void MoveSelectedKeys(float _frames)
        {
            List<SequenceDopeSheetKey> keys = Tracks.SelectedKeys.ToList();
            if (keys.Count == 0)
                return;
            float length = Sequence?.length ?? float.MaxValue;
            var moves = new List<KeyValuePair<IKeyframe, float>>();
            foreach (IGrouping<GMBaseTrack, SequenceDopeSheetKey> track in keys.GroupBy(k => k.Track))
            {
                var moving = new HashSet<IKeyframe>(track.Select(k => k.Keyframe));
                var trackMoves = moving.Select(k => new KeyValuePair<IKeyframe, float>(k, Math.Min(Snap(k.Key + _frames), Math.Max(0f, Snap(length - k.Length))))).ToList();
                IEnumerable<float> others = KeysOf(track.Key).Where(k => !moving.Contains(k)).Select(k => k.Key);
                if (trackMoves.Any(m => others.Contains(m.Value)))
                    continue;
                moves.AddRange(trackMoves);
            }
            if (moves.Count == 0)
                return;
            Modified(() =>
            {
                foreach (KeyValuePair<IKeyframe, float> move in moves)
                    move.Key.Key = move.Value;
                foreach (GMBaseTrack track in keys.Select(k => k.Track).Distinct())
                    track.adapter<GMTrackAdapter>().sortKeys();
            }, "Move keys", keys.Select(k => (ResourceBase)k.Track).Distinct());
        }

        public void StretchSelectedKeys(bool _longer)
        {
            List<SequenceDopeSheetKey> keys = Tracks.SelectedKeys.ToList();
            if (keys.Count == 0)
                return;
            Modified(() =>
            {
                foreach (SequenceDopeSheetKey k in keys)
                    k.Keyframe.Length = Math.Max(1f, k.Keyframe.Length + (_longer ? 1f : -1f));
            }, "Stretch keys", keys.Select(k => (ResourceBase)k.Track).Distinct());
        }

        public void ClearKeyClipboard() { ClipboardKeys = new KeyClipboard(); }

        /// <summary>Copies the selected keys (their values and distances from the first of them).</summary>
        public void CopySelectedKeys()
        {
            List<SequenceDopeSheetKey> keys = Tracks.SelectedKeys.ToList();
            KeyClipboard clipboard = new KeyClipboard();
            if (keys.Count > 0)
            {
                float first = keys.Min(k => k.Keyframe.Key);
                foreach (SequenceDopeSheetKey k in keys.OrderBy(k => k.Keyframe.Key))
                    clipboard.Entries.Add(new KeyClipboard.Entry { Track = k.Track, Keyframe = k.Keyframe.Clone(), Offset = k.Keyframe.Key - first });
            }
            ClipboardKeys = clipboard;
        }

        public void CutSelectedKeys()
        {
            CopySelectedKeys();
            DeleteSelectedKeys();
        }

        public void DeleteSelectedKeys()
        {
            List<SequenceDopeSheetKey> keys = Tracks.SelectedKeys.ToList();
            if (keys.Count == 0)
                return;
            Modified(() =>
            {
                foreach (SequenceDopeSheetKey k in keys)
                    k.Track.adapter<GMTrackAdapter>().getKeyframeStore().Remove(k.Keyframe.Key, false);
            }, "Delete keys", keys.Select(k => (ResourceBase)k.Track).Distinct());
            Tracks.SelectedKeys.Clear();
        }

        /// <summary>
        /// Pastes the copied keys from the key on: onto the tracks they came from when
        /// _toOwnTracks (no track selected), else the keys of the first copied track go to each
        /// target track. A key already at a pasted position is replaced.
        /// </summary>
        public void PasteKeys(float _key, List<SequenceTrackModel> _targets, bool _toOwnTracks)
        {
            if (ClipboardKeys.IsEmpty() || _targets == null || _targets.Count == 0)
                return;
            float at = Snap(_key);
            var pasted = new List<KeyValuePair<GMBaseTrack, IKeyframe>>();
            OnBeforeModifySequence?.Throw();
            foreach (SequenceTrackModel target in _targets)
            {
                IEnumerable<KeyClipboard.Entry> entries = _toOwnTracks
                    ? ClipboardKeys.Entries.Where(e => e.Track == target.Track)
                    : ClipboardKeys.Entries.Where(e => e.Track == ClipboardKeys.Entries[0].Track);
                IKeyframeStore store = target.Track.adapter<GMTrackAdapter>()?.getKeyframeStore();
                if (store == null)
                    continue;
                foreach (KeyClipboard.Entry entry in entries)
                {
                    if (entry.Keyframe.GetValueType() != store.GetType().GetGenericArguments()[0])
                        continue;
                    float key = at + entry.Offset;
                    if (store.GetThisOrNull(key) is IKeyframe existing && existing.Key == key)
                        store.Remove(key, false);
                    IKeyframe copy = entry.Keyframe.Clone();
                    copy.Key = key;
                    copy.RefreshId();
                    pasted.Add(new KeyValuePair<GMBaseTrack, IKeyframe>(target.Track, store.Add(copy)));
                }
                target.Track.adapter<GMTrackAdapter>().sortKeys();
            }
            OnAfterModifySequence?.Throw();
            UpdateTracks(Sequence);
            Tracks.SelectedKeys.Clear();
            foreach (KeyValuePair<GMBaseTrack, IKeyframe> p in pasted.Where(p => p.Value != null))
                Tracks.SelectedKeys.Add(new SequenceDopeSheetKey(p.Key, p.Value));
        }
        #endregion

        #region Play head and events
        public void MovePlayhead(float _frames)
        {
            if (Sequence == null)
                return;
            OnRequestStopPlayback?.Throw();
            Sequence.headPosition = Math.Max(0f, Math.Min(Sequence.length, Snap(Sequence.headPosition + _frames)));
        }

        /// <summary>To the start (or end) of the sequence, or of the selected keys.</summary>
        public void PlayheadGoto(bool _end, bool _selection)
        {
            if (Sequence == null)
                return;
            List<SequenceDopeSheetKey> keys = Tracks.SelectedKeys;
            if (_selection && keys.Count > 0)
                Sequence.headPosition = _end ? keys.Max(k => k.Keyframe.Key + k.Keyframe.Length) : keys.Min(k => k.Keyframe.Key);
            else
                Sequence.headPosition = _end ? Sequence.length : 0f;
        }

        /// <summary>To the next (1) or previous (-1) key of the selected (or all) tracks; with _select it is selected.</summary>
        public void NavigateToNextKeyframe(float _key, int _direction, bool _select)
        {
            var candidates = new List<KeyValuePair<GMBaseTrack, IKeyframe>>();
            foreach (SequenceTrackModel m in KeyedTargets(true))
                foreach (IKeyframe k in KeysOf(m.Track))
                    candidates.Add(new KeyValuePair<GMBaseTrack, IKeyframe>(m.Track, k));
            var next = (_direction > 0 ? candidates.Where(c => c.Value.Key > _key).OrderBy(c => c.Value.Key) : candidates.Where(c => c.Value.Key < _key).OrderByDescending(c => c.Value.Key)).FirstOrDefault();
            if (next.Value == null)
                return;
            Sequence.headPosition = next.Value.Key;
            if (_select)
                SelectKey(next.Key.id, next.Value.id, false);
        }

        public void NavigateToNextEvent(float _key, int _direction)
        {
            IEnumerable<float> keys = (Sequence?.events?.GetKeyframes() ?? new IKeyframe[0]).Concat(Sequence?.moments?.GetKeyframes() ?? new IKeyframe[0]).Select(k => k.Key);
            float? next = _direction > 0 ? keys.Where(k => k > _key).OrderBy(k => k).Cast<float?>().FirstOrDefault() : keys.Where(k => k < _key).OrderByDescending(k => k).Cast<float?>().FirstOrDefault();
            if (next.HasValue)
                Sequence.headPosition = next.Value;
        }

        public void BeginEditEvent(float _key) { EditingEvent = _key; }
        public void BeginEditMoment(float _key) { EditingMoment = _key; }
        #endregion
    }
}
