// Stand-in for the studio host's sequence canvas (the host program is not in the tree): the view
// of a sequence at its play head that the Gallanex sequence editor (001) places in its layout.
// Headless: it keeps one item per track of the bound GMSequence, their selection, the grid and
// zoom settings, and raises the events the editor listens to when a user's action (a method call)
// changes them (ClickItem). Removing tracks takes them out of their lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public enum eTransformGizmo { Translate, Rotate, Scale, Origin }
    public enum eGizmo { TranslationPath }
    public enum PanDestination { Origin, Centre }

    public delegate void CanvasItemSelectedCallback(CanvasItem _item, bool _selected);
    public delegate void CanvasItemCallback(CanvasItem _item);
    public delegate void CanvasItemDeltasCallback(CanvasItem _item, string _paramName, int _channel, object _value);
    public delegate void CanvasItemKeyframeCallback(CanvasItem _item, IKeyframe _old, IKeyframe _new);
    public delegate void EditEventCallback(CanvasItem _item, GMEvent _event, bool _focus);
    public delegate void RecordSequenceStateCallback(bool _autoCreateKeyframe);
    public delegate bool SharedAnimCurveWarningCallback(GMAnimCurve _animCurve, GMParameterTrack _track);

    public interface IInspectorPreviewGadget
    {
    }

    /// <summary>A tool of the canvas that may take a key press before the editor.</summary>
    public class CanvasToolbox
    {
        public bool ConsumeKeyboardShortcut(string _shortcut) { return false; }
    }

    public class TransformGizmo
    {
        public eTransformGizmo CurrentMode { get; set; }
        public void SetCurrentMode(eTransformGizmo _mode, bool _fromUser) { CurrentMode = _mode; }
    }

    public class GridSettings
    {
        public bool DisplayGrid { get; set; }
        public bool SnapToGrid { get; set; }
    }

    public class GridSettingsGadget : GUIBase
    {
        public CheckBox SnapToGrid { get; } = new CheckBox { Name = "snap_to_grid" };
    }

    public class ZoomWidget : GUIBase
    {
        public ToggleButton GridToggleButton { get; } = new ToggleButton { Name = "grid_toggle" };
        public GridSettingsGadget GridSettingsGadget { get; } = new GridSettingsGadget { Name = "grid_settings" };
    }

    /// <summary>Holds the canvas and the editor's status labels.</summary>
    public class SequenceCanvasContainer : GUIBase
    {
        public SequenceCanvas Canvas { get; private set; }

        public SequenceCanvasContainer()
        {
            AddChildGadget(new Label { Name = "mouse_pos" });
            AddChildGadget(new Label { Name = "sequence_info" });
        }

        public void SetCanvas(SequenceCanvas _canvas)
        {
            Canvas = _canvas;
            AddChildGadget(_canvas);
        }
    }

    /// <summary>The preview of a sequence in the asset inspector.</summary>
    public class SequencePreviewGadget : GUIBase, IInspectorPreviewGadget
    {
        public object Source { get; private set; }
        public void SetSource(object _source) { Source = _source; BindModelObject(_source); }
    }

    public class SequenceCanvas : GUIBase
    {
        private readonly List<CanvasItem> m_items = new List<CanvasItem>();
        private int m_ignoreChanges;

        public WindowManager WindowManager { get; private set; }
        public CanvasToolbox ActiveToolbox { get; set; }
        public bool AutoRecord { get; set; }
        public bool IsSequencePlaying { get; set; }
        public float MasterVolume { get; set; } = 1f;
        public float Zoom { get; private set; } = 1f;
        public float DisplayedKey { get; private set; }
        public bool RequireRenderEditor { get; set; }
        public SystemFlags SysFlags { get; set; }
        public GridSettings GridSettings { get; } = new GridSettings();
        public ZoomWidget ZoomWidget { get; } = new ZoomWidget();
        public SmartGuideSettings SmartGuides { get; private set; }
        public HSVColourRandomizer TrackColourRandomizer { get; set; }
        public List<TransformGizmo> TransformGizmoList { get; } = new List<TransformGizmo> { new TransformGizmo() };
        public eTransformGizmo TransformGizmoMode { get; set; }
        public List<CanvasItem> SelectedItems => m_items.Where(i => i.Selected).ToList();

        public WeakEvent<CanvasItemSelectedCallback> OnCanvasItemSelected;
        public WeakEvent<CanvasItemSelectedCallback> OnCanvasItemDeselected;
        public WeakEvent<EmptyCallback> OnSelectionCleared;
        public WeakEvent<CanvasItemDeltasCallback> OnCanvasItemDeltasChanged;
        public WeakEvent<EmptyCallback> OnBeforeModifySequence;
        public WeakEvent<EmptyCallback> OnAfterModifySequence;
        public WeakEvent<CanvasItemKeyframeCallback> OnCanvasItemRepresentsNewKeyframe;
        public WeakEvent<CanvasItemCallback> OnRenameTrack;
        public WeakEvent<CanvasItemCallback> OnShowTrackProperties;
        public WeakEvent<CanvasItemCallback> OnFindInDopeSheet;
        public WeakEvent<EmptyCallback> OnRefreshTracks;
        public WeakEvent<SharedAnimCurveWarningCallback> OnShowSharedAnimCurveWarning;
        public WeakEvent<EmptyCallback> OnApplyAutoRecord;
        public WeakEvent<EditEventCallback> OnEditEvent;
        public WeakEvent<LayoutUpdateCallback> OnLayoutUpdate;
        public WeakEvent<EmptyCallback> OnPreRecordSequenceState;
        public WeakEvent<RecordSequenceStateCallback> OnRecordSequenceState;
        public WeakEvent<EmptyCallback> OnPostRecordSequenceState;
        public Func<Colour> DopesheetGetNextColour;
        public Action<float, float> OnModuleMouseMove;

        public GMSequence Sequence => Model as GMSequence;

        public SequenceCanvas(bool _showRulers, bool _showZoom, bool _allowEdit, WindowManager _windowManager)
        {
            Name = "sequence_canvas";
            WindowManager = _windowManager;
            AddChildGadget(ZoomWidget);
        }

        public override void BindModelObject(object _model)
        {
            base.BindModelObject(_model);
            DisplaySequence(Sequence?.headPosition ?? 0f);
        }

        /// <summary>Shows the sequence at the key: one item per track (nested tracks too).</summary>
        public void DisplaySequence(float _key)
        {
            DisplayedKey = _key;
            GMSequence sequence = Sequence;
            var tracks = new List<GMBaseTrack>();
            if (sequence?.tracks != null)
                Collect(sequence.tracks, tracks);
            var selected = new HashSet<GMBaseTrack>(SelectedItems.Select(i => i.Track));
            foreach (CanvasItem item in m_items.Where(i => !tracks.Contains(i.Track)).ToList())
            {
                m_items.Remove(item);
                item.Destroy();
            }
            foreach (GMBaseTrack track in tracks)
            {
                CanvasItem item = m_items.FirstOrDefault(i => i.Track == track);
                if (item == null)
                {
                    item = new CanvasItem(track) { Selected = selected.Contains(track) };
                    m_items.Add(item);
                }
                item.Keyframe = track.adapter<GMTrackAdapter>()?.getKeyframeStore()?.GetThisOrPrevious(_key);
            }
            RequireRender = true;
        }

        private static void Collect(IEnumerable<GMBaseTrack> _tracks, List<GMBaseTrack> _into)
        {
            foreach (GMBaseTrack track in _tracks)
            {
                _into.Add(track);
                if (track.tracks != null)
                    Collect(track.tracks, _into);
            }
        }

        public CanvasItem FindCanvasItem(IdReference _trackId)
        {
            return m_items.FirstOrDefault(i => i.Track == _trackId?.resource);
        }

        public List<CanvasItem> GetSelected() { return SelectedItems; }

        public bool AnyItemUnderCursor(float _x, float _y) { return false; }

        /// <summary>The user clicks the track's item (with _add, CTRL held: it goes into or out of the selection); null: empty canvas, clearing the selection.</summary>
        public void ClickItem(GMBaseTrack _track, bool _add = false)
        {
            WindowManager.SetFocus(this);
            if (_track == null)
                ClearSelectedItems(true);
            else
                SelectCanvasItem(_track, !(_add && FindCanvasItem(_track.id).Selected), _add);
        }

        /// <summary>Selects (or deselects) the item of the track (deselecting the others unless additive); raises the items' events.</summary>
        public void SelectCanvasItem(GMBaseTrack _track, bool _select, bool _additive)
        {
            if (_select && !_additive)
                foreach (CanvasItem other in m_items.Where(i => i.Selected && i.Track != _track).ToList())
                    SelectCanvasItem(other.Track, false, true);
            CanvasItem item = m_items.FirstOrDefault(i => i.Track == _track);
            if (item == null || item.Selected == _select)
                return;
            item.Selected = _select;
            if (_select)
                OnCanvasItemSelected?.Throw(item, true);
            else
                OnCanvasItemDeselected?.Throw(item, false);
        }

        public void ClearSelectedItems(bool _raiseEvent)
        {
            foreach (CanvasItem item in m_items)
                item.Selected = false;
            if (_raiseEvent)
                OnSelectionCleared?.Throw();
        }

        public void Canvas_MouseDown(float _x, float _y, eMouseButtons _buttons) { }

        public void OnSelectedTrackListUpdated(List<GMBaseTrack> _selectedTracks)
        {
            foreach (CanvasItem item in m_items)
                item.Selected = _selectedTracks.Contains(item.Track);
        }

        /// <summary>Removes the items' tracks from their lists.</summary>
        public void RemoveTracks(CanvasItem[] _items)
        {
            OnBeforeModifySequence?.Throw();
            foreach (CanvasItem item in _items)
                item.Track.adapter<GMTrackAdapter>().removeFromParent(false);
            OnAfterModifySequence?.Throw();
            DisplaySequence(DisplayedKey);
        }

        public void ReParentTrack(GMBaseTrack _track) { DisplaySequence(DisplayedKey); }

        public void PushIgnoreChanges() { ++m_ignoreChanges; }

        /// <summary>True when the last push is popped: the canvas shows changes again.</summary>
        public bool PopIgnoreChanges()
        {
            if (m_ignoreChanges > 0)
                --m_ignoreChanges;
            return m_ignoreChanges == 0;
        }

        public void DoUndoableRecord(bool _autoCreateKeyframe, Action _record)
        {
            UndoManager.DoUndoableAction("Record", Sequence, _record);
        }

        public void TrackParameterDeltasUpdated(GMBaseTrack _track, string _paramName, int _channel, object _value) { RequireRender = true; }

        public void InitSmartGuides(SmartGuideSettings _settings) { SmartGuides = _settings; }
        public void MoveSelectedItems(float _dx, float _dy) { RequireRenderEditor = true; }
        public void CenterSelectedItemsOrigin() { RequireRenderEditor = true; }
        public void CenterSelectedItemsPosition() { RequireRenderEditor = true; }
        public void ToggleMultiSelectOriginGizmos() { RequireRenderEditor = true; }
        public bool PluginConsumeKeyboardShortcut(string _shortcut) { return false; }
        public void CancelAction() { }
        public void Rewind() { DisplaySequence(Sequence?.headPosition ?? 0f); }
        public void ZoomIn() { Zoom *= 2f; }
        public void ZoomOut() { Zoom /= 2f; }
        public void ZoomReset() { Zoom = 1f; }
        public void ZoomCentreFit(bool _animate) { Zoom = 1f; }
        public void PanAreaZoom(PanDestination _destination, float _x, float _y, float _zoom, bool _animate) { Layout.ClipOffsetX = _x; Layout.ClipOffsetY = _y; }

        public void SaveProjectLayout(XmlDocument _doc, XmlElement _parent, string _name)
        {
            XmlElement node = _doc.CreateElement(_name);
            node.SetAttribute("zoom", Zoom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            node.SetAttribute("grid", GridSettings.DisplayGrid ? "1" : "0");
            _parent.AppendChild(node);
        }

        public void LoadProjectLayout(XmlNode _node)
        {
            string zoom = _node.Attributes?["zoom"]?.Value;
            if (zoom != null)
                Zoom = float.Parse(zoom, System.Globalization.CultureInfo.InvariantCulture);
            GridSettings.DisplayGrid = _node.Attributes?["grid"]?.Value == "1";
        }
    }
}

namespace SolbeTec.GUI.Gadgets.Window
{
    /// <summary>Holds the editor's widgets; snappable ones can be docked to its sides.</summary>
    public class SnappableWidgetContainer : GUIBase
    {
        public ModulePackage Package { get; private set; }
        public Dictionary<string, GUIBase> SnappableWidgets { get; } = new Dictionary<string, GUIBase>();

        public SnappableWidgetContainer(ModulePackage _package, GUIBase _owner)
        {
            Package = _package;
            Name = "snappable_container";
        }

        public void AddSnappableWidget(GUIBase _widget, string _name)
        {
            SnappableWidgets[_name] = _widget;
            AddChildGadget(_widget);
        }

        public void AddNonSnappableWidget(GUIBase _widget) { AddChildGadget(_widget); }

        public void SaveProjectLayout(XmlDocument _doc, XmlElement _parent, string _name)
        {
            XmlElement node = _doc.CreateElement(_name);
            foreach (string widget in SnappableWidgets.Keys)
            {
                XmlElement w = _doc.CreateElement("Widget");
                w.SetAttribute("name", widget);
                node.AppendChild(w);
            }
            _parent.AppendChild(node);
        }

        public void LoadProjectLayout(XmlNode _node) { }
    }
}
