// Stand-in for the studio host's sequence dope sheet (the host program is not in the tree): the
// track list and key timeline the Gallanex sequence editor (001) places in its layout. Headless:
// the user's clicks are method calls (ClickTrack, ClickKey, ClickHeader). Each member does what
// its name says in the plainest way on the bound GMSequence's tracks and their keyframe stores
// (003): a key is added at the position it is handed, a move adds the frames, a paste puts copies
// of the copied keys at the position; each change is made between OnBeforeModifySequence and
// OnAfterModifySequence.
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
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

        public DopeSheetHierarchy(SequenceDopeSheet _owner) { m_owner = _owner; Name = "hierarchy"; }

        public void ClearSelectedNodes() { m_owner.DeselectAll(); }
        public void ShowItemInHierarchy(IdReference _id) { }
        public void ToggleExpandCollapseAll() { }
    }

    /// <summary>The key timeline side of the dope sheet.</summary>
    public class DopeSheetTracksPanel : GUIBase
    {
        public List<SequenceDopeSheetKey> SelectedKeys { get; } = new List<SequenceDopeSheetKey>();
        public DopeSheetTracksPanel() { Name = "tracks"; }
    }

    /// <summary>Keys copied or cut.</summary>
    public class KeyClipboard : List<SequenceDopeSheetKey>
    {
        public bool IsEmpty() { return Count == 0; }
    }

    public class SequenceDopeSheet : GUIBase
    {
        private readonly List<SequenceTrackModel> m_selectedTracks = new List<SequenceTrackModel>();
        private readonly Dictionary<GMBaseTrack, SequenceTrackModel> m_models = new Dictionary<GMBaseTrack, SequenceTrackModel>();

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
            if (!IgnoreChange)
                OnTracksUpdated?.Throw(AllTracks().Select(t => (IDopeSheetModel)GetSequenceTrackModel(t.id)).ToList());
        }

        /// <summary>A change of the sequence, between the dope sheet's before and after events.</summary>
        private void Modified(Action _change)
        {
            OnBeforeModifySequence?.Throw();
            _change();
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
            int index = m_selectedTracks.Count > 0 ? all.IndexOf(m_selectedTracks.Last().Track) + _direction : 0;
            if (index >= 0 && index < all.Count)
                SelectTrack(all[index].id, !_additive, true);
        }

        public void DeleteSelectedTracks()
        {
            List<GMBaseTrack> tracks = m_selectedTracks.Select(m => m.Track).ToList();
            Modified(() => tracks.ForEach(t => t.adapter<GMTrackAdapter>().removeFromParent(false)));
            m_selectedTracks.Clear();
        }

        public void DuplicateSelectedTracks()
        {
            List<GMBaseTrack> tracks = m_selectedTracks.Select(m => m.Track).ToList();
            PasteTracks(tracks, tracks);
        }

        /// <summary>Copies of the tracks go into the list of the first target track (the sequence's without one).</summary>
        public void PasteTracks(List<GMBaseTrack> _tracks, List<GMBaseTrack> _targets)
        {
            GMBaseTrack target = _targets?.FirstOrDefault();
            ResourceList<GMBaseTrack> list = target?.adapter<GMTrackAdapter>().ownerList() ?? Sequence.tracks;
            Modified(() => _tracks.ForEach(t =>
            {
                GMBaseTrack copy = GMTrackAdapter.CopyTrack(t);
                copy.parent = target?.parent ?? Sequence;
                list.Add(copy);
            }));
        }

        public GMBaseTrack CreateNewGroupTrack() { return AddNewTrack(new GMGroupTrack()); }
        public GMBaseTrack CreateNewClippingMaskTrack() { return AddNewTrack(new GMClipMaskTrack()); }

        private GMBaseTrack AddNewTrack(GMBaseTrack _track)
        {
            Modified(() =>
            {
                _track.parent = Sequence;
                Sequence.tracks.Add(_track);
            });
            return _track;
        }

        public void Rename(IdReference _trackId) { }
        /// <summary>Starts renaming the last selected track; false when no track is selected.</summary>
        public bool RenameSelected() { return m_selectedTracks.Count > 0; }
        public void ToggleExpandCollapseSelected() { }
        public void ResetTrackDeltas(GMBaseTrack _track) { }
        public void CanvasItemParameterDeltasUpdated(GMBaseTrack _track, string _paramName, int _channel, object _value) { OnTrackDeltaUpdated?.Throw(_track, _paramName, _channel, _value); }
        public void HighlightSearchTerm(Utils.SearchReplace.Result _result) { }
        public void CancelAction() { }
        #endregion

        #region Keys
        private static IKeyframeStore StoreOf(GMBaseTrack _track)
        {
            return _track.adapter<GMTrackAdapter>()?.getKeyframeStore();
        }

        /// <summary>The selected tracks that hold keys (every such track when none is selected and _allWhenNone).</summary>
        private List<SequenceTrackModel> KeyedTargets(bool _allWhenNone)
        {
            IEnumerable<GMBaseTrack> tracks = m_selectedTracks.Count > 0 || !_allWhenNone ? m_selectedTracks.Select(m => m.Track) : AllTracks();
            return tracks.Where(t => StoreOf(t) != null).Select(t => GetSequenceTrackModel(t.id)).ToList();
        }

        public List<SequenceTrackModel> GetTargetTracksForAddKey(float _key, bool _allWhenNone) { return KeyedTargets(_allWhenNone); }
        public List<SequenceTrackModel> GetTargetTracksForRemoveKey(float _key) { return KeyedTargets(true); }
        public List<SequenceTrackModel> GetTargetTracksForSplitKey(float _key, bool _allWhenNone, bool _duplicate) { return KeyedTargets(_allWhenNone); }

        /// <summary>The selected tracks that hold keys, else the tracks the copied keys came from.</summary>
        public List<SequenceTrackModel> GetTargetTracksForKeyPasting()
        {
            if (m_selectedTracks.Count > 0)
                return KeyedTargets(false);
            return ClipboardKeys.Select(k => k.Track).Distinct().Select(t => GetSequenceTrackModel(t.id)).ToList();
        }

        /// <summary>Adds a key (a new value of the track's kind) at the key position to each target track.</summary>
        public void AddKey(float _key, List<SequenceTrackModel> _targets, bool _allWhenNone)
        {
            List<SequenceTrackModel> targets = _targets ?? GetTargetTracksForAddKey(_key, _allWhenNone);
            Modified(() => targets.ForEach(m =>
            {
                IKeyframeStore store = StoreOf(m.Track);
                store.Add(_key, 0, (IKeyframeData)Activator.CreateInstance(store.GetType().GetGenericArguments()[0]), false);
            }));
        }

        public void RemoveKey(float _key)
        {
            List<SequenceTrackModel> targets = GetTargetTracksForRemoveKey(_key);
            Modified(() => targets.ForEach(m => StoreOf(m.Track).Remove(_key, false)));
        }

        public void SplitKey(float _key, List<SequenceTrackModel> _targets, bool _allWhenNone)
        {
            List<SequenceTrackModel> targets = _targets ?? GetTargetTracksForSplitKey(_key, _allWhenNone, false);
            Modified(() => targets.ForEach(m => StoreOf(m.Track).Split(_key)));
        }

        public void SplitDuplicateKey(float _key, List<SequenceTrackModel> _targets, bool _allWhenNone)
        {
            SplitKey(_key, _targets, _allWhenNone);
        }

        public void TrimKey(float _key, bool _removeAfter)
        {
            List<SequenceTrackModel> targets = GetTargetTracksForRemoveKey(_key);
            Modified(() => targets.ForEach(m => StoreOf(m.Track).Trim(_key, _removeAfter, Sequence.length)));
        }

        /// <summary>The user clicks a key in the timeline: it is selected (added to the selection with _add).</summary>
        public void ClickKey(GMBaseTrack _track, float _key, bool _add = false)
        {
            WindowManager.Main.SetFocus(Tracks);
            IKeyframe keyframe = StoreOf(_track).GetKeyframes().GetThisOrNull(_key);
            if (keyframe != null)
                SelectKey(_track.id, keyframe.id, _add);
        }

        public void SelectKey(IdReference _trackId, Guid _keyId, bool isMult)
        {
            GMBaseTrack track = _trackId?.resource as GMBaseTrack;
            IKeyframe keyframe = track == null ? null : StoreOf(track)?.GetKeyframes().FirstOrDefault(k => k.id == _keyId);
            if (keyframe == null)
                return;
            if (!isMult)
                Tracks.SelectedKeys.Clear();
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

        /// <summary>Adds the frames to each selected key's position.</summary>
        public void MoveSelectedKeys(float _frames)
        {
            Modified(() => Tracks.SelectedKeys.ForEach(k => k.Keyframe.Key += _frames));
        }

        public void StretchSelectedKeys(bool _longer)
        {
            Modified(() => Tracks.SelectedKeys.ForEach(k => k.Keyframe.Length += _longer ? 1f : -1f));
        }

        public void ClearKeyClipboard() { ClipboardKeys = new KeyClipboard(); }

        public void CopySelectedKeys()
        {
            ClipboardKeys = new KeyClipboard();
            ClipboardKeys.AddRange(Tracks.SelectedKeys.Select(k => new SequenceDopeSheetKey(k.Track, k.Keyframe.Clone())));
        }

        public void CutSelectedKeys()
        {
            CopySelectedKeys();
            DeleteSelectedKeys();
        }

        public void DeleteSelectedKeys()
        {
            Modified(() => Tracks.SelectedKeys.ForEach(k => StoreOf(k.Track).Remove(k.Keyframe.Key, false)));
            Tracks.SelectedKeys.Clear();
        }

        /// <summary>A copy of each copied key goes at the key position on each target track (with _toOwnTracks only the keys copied from it).</summary>
        public void PasteKeys(float _key, List<SequenceTrackModel> _targets, bool _toOwnTracks)
        {
            Modified(() => _targets.ForEach(m =>
            {
                foreach (SequenceDopeSheetKey copied in ClipboardKeys.Where(k => !_toOwnTracks || k.Track == m.Track))
                {
                    IKeyframe copy = copied.Keyframe.Clone();
                    copy.Key = _key;
                    copy.RefreshId();
                    StoreOf(m.Track).Add(copy);
                }
            }));
        }
        #endregion

        #region Play head and events
        /// <summary>The user presses the mouse on the time header at the frame; a frame outside the sequence is clamped to it.</summary>
        public void ClickHeader(float _key)
        {
            float key = Math.Clamp(_key, 0f, Sequence.length);
            OnHeaderMouseDown?.Throw(key, key != _key);
        }

        /// <summary>Adds the frames to the play head.</summary>
        public void MovePlayhead(float _frames)
        {
            OnRequestStopPlayback?.Throw();
            Sequence.headPosition += _frames;
        }

        /// <summary>To the start (or end) of the sequence, or of the selected keys.</summary>
        public void PlayheadGoto(bool _end, bool _selection)
        {
            List<float> keys = Tracks.SelectedKeys.Select(k => k.Keyframe.Key).ToList();
            if (_selection && keys.Count > 0)
                Sequence.headPosition = _end ? keys.Max() : keys.Min();
            else
                Sequence.headPosition = _end ? Sequence.length : 0f;
        }

        /// <summary>To the next (1) or previous (-1) key of the selected (or all) tracks; with _select it is selected.</summary>
        public void NavigateToNextKeyframe(float _key, int _direction, bool _select)
        {
            var keys = KeyedTargets(true).SelectMany(m => StoreOf(m.Track).GetKeyframes().Select(k => (m.Track, k)));
            var next = (_direction > 0 ? keys.Where(c => c.k.Key > _key).OrderBy(c => c.k.Key) : keys.Where(c => c.k.Key < _key).OrderByDescending(c => c.k.Key)).FirstOrDefault();
            if (next.k == null)
                return;
            Sequence.headPosition = next.k.Key;
            if (_select)
                SelectKey(next.Track.id, next.k.id, false);
        }

        public void NavigateToNextEvent(float _key, int _direction)
        {
            IEnumerable<float> keys = (Sequence.events?.GetKeyframes() ?? new IKeyframe[0]).Concat(Sequence.moments?.GetKeyframes() ?? new IKeyframe[0]).Select(k => k.Key);
            float? next = _direction > 0 ? keys.Where(k => k > _key).OrderBy(k => k).Cast<float?>().FirstOrDefault() : keys.Where(k => k < _key).OrderByDescending(k => k).Cast<float?>().FirstOrDefault();
            if (next.HasValue)
                Sequence.headPosition = next.Value;
        }

        public void BeginEditEvent(float _key) { }
        public void BeginEditMoment(float _key) { }
        #endregion
    }
}
