/*
 * Edits one sequence resource inside the IDE: it builds a design pane, made of a canvas and a dope
 * sheet inside a snappable container, plus a code pane of script tabs that can replace the design
 * pane or sit beside it in a split grid. Keyboard commands, toolbar buttons and drag-and-drop act
 * on the canvas, the dope sheet or the sequence through undoable actions. Canvas and dope sheet
 * events are relayed to each other, and the m_ignoreSelection and IgnoreChange flags stop each
 * relay from echoing back. Startup runs Initialise, then either OpenResources or a deferred
 * LoadProjectLayout, then setting Sequence, CreateWorkspaceEditor or CreateWindowedEditor (both
 * call SetupEditor) and InitNewEditor. Teardown runs through CloseThisModule and Dispose, and a
 * static table of open editors lets a second open request focus the existing editor instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Window;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Utils;
using SolbeTec.Utils.SearchReplace;
using SolbeTec.User.UserPrefs;
using SolbeTec.Plugins.Attributes;


namespace Gallanex.Modules.Sequence
{
  /// <summary>
  /// One instance edits one sequence. SetupEditor registers it in m_openEditors and Dispose removes
  /// it, so at most one editor per sequence id is live while both run.
  /// </summary>
  public class SequenceEditorModule : IModule, IDisposable, IResourceEditor
  {
    /// <summary>
    /// m_view uses this for the pane arrangement mounted under m_viewsRoot, and FocusView uses it
    /// for the pane that owns keyboard input. SaveViewLayouts stores the arrangement as its integer
    /// value (Design 0, Code 1, Split 2), so reordering the members would change how saved layouts
    /// restore.
    /// </summary>
    private enum SView
    {
      Design,
      Code,
      Split,
    }

    /// <summary>
    /// One entry of the track clipboard m_copyBuffer. CopyTrack fills Track. CopyKey fills Key and
    /// leaves Track null, and Paste drops such entries because it keeps only items with a non-null
    /// Track.
    /// </summary>
    private struct CopyItem
    {
      public GMBaseTrack _TrackForUndo;
      public GMBaseTrack _ParentTrack;
      public SequenceDopeSheetKey     Key;
      public GMBaseTrack          Track;
      public CanvasItem           Item;
    }

    /// <summary>
    /// Shared by every editor instance and keyed by sequence id. OpenResources checks it to refocus
    /// an already open editor, and SetupEditor adds with Dictionary.Add, which throws if the same
    /// id is added twice.
    /// </summary>
    private static IDictionary<IdReference, SequenceEditorModule> m_openEditors = new Dictionary<IdReference, SequenceEditorModule>();

#region Commands
    [Function("tool_translate", "", "use the translate tool")]
    [InputDefault("T", eInputLevel.Free)]
    public void SetTranslateTool()
    {
      // Most shortcut handlers below begin with the same two guards: do nothing unless the design
      // pane has keyboard focus, then offer the key to the canvas's active toolbox and stop if the
      // toolbox takes it.
      if (this.FocusView != SView.Design)
        return;

      // ActiveToolbox may be null, and the `?? false` then treats the key as not consumed so the
      // default action runs.
      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("T") ?? false)
        return;

      // Every transform gizmo gets the same mode so a multi-item selection switches together, then
      // the editor overlay is flagged for redraw.
      if (m_canvas?.TransformGizmoList != null)
      {
        foreach (var gs in m_canvas?.TransformGizmoList)
        {
          gs.CurrentMode = eTransformGizmo.Translate;
        }

        m_canvas.RequireRenderEditor = true;
      }
    }

    [Function("tool_scale", "", "use the scale tool")]
    [InputDefault("S", eInputLevel.Free)]
    public void SetScaleTool()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("E") ?? false)
        return;

      if (m_canvas?.TransformGizmoList != null)
      {
        foreach (var gs in m_canvas?.TransformGizmoList)
        {
          gs.CurrentMode = eTransformGizmo.Scale;
        }

        m_canvas.RequireRenderEditor = true;
      }
    }

    [Function("tool_rotate", "", "use the rotate tool")]
    [InputDefault("R", eInputLevel.Free)]
    public void SetRotateTool()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("R") ?? false)
        return;

      if (m_canvas?.TransformGizmoList != null)
      {
        foreach (var gs in m_canvas?.TransformGizmoList)
        {
          gs.CurrentMode = eTransformGizmo.Rotate;
        }

        m_canvas.RequireRenderEditor = true;
      }
    }

    [Function("tool_origin", "", "use the origin tool")]
    [InputDefault("Y", eInputLevel.Free)]
    public void SetOriginTool()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Y") ?? false)
        return;

      if (m_canvas?.TransformGizmoList != null)
      {
        foreach (var gs in m_canvas?.TransformGizmoList)
        {
          gs.CurrentMode = eTransformGizmo.Origin;
        }

        m_canvas.RequireRenderEditor = true;
      }
    }

    [Function("sequence_editor_cut", "", "Cut the selected item(s)")]
    [InputDefault("CTRL+X", eInputLevel.Free, "", "Cut")]
    public void Cut()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+X") ?? false)
        return;

      // CopyTrack appends, so the buffer is cleared first and a cut replaces the previous
      // clipboard instead of adding to it.
      m_copyBuffer = null;

      // GetFocusGadget walks up from the active gadget, so focus anywhere inside the canvas or the
      // dope sheet resolves to that container. A null result, focus elsewhere, makes the cut do
      // nothing.
      var g = GetFocusGadget( (_g) => _g == this.m_canvas || _g == this.m_dopesheet );
      if (g == this.m_canvas)
      {
        // The same reduced set, filtered with FilterOutChildren on each item's Track, is both
        // copied and removed, so the buffer matches exactly what RemoveTracks deletes.
        var items = this.m_canvas.GetSelected().FilterOutChildren(x => x.Track).ToArray();

        // Copying comes before RemoveTracks because CopyTrack reads each track's current parent
        // from its adapter.
        foreach (var item in items)
          CopyTrack(item.Track, item);

        this.m_canvas.RemoveTracks(items);
      }
      else if (g == this.m_dopesheet)
      {
        // A second lookup tells which half of the dope sheet is focused: the Hierarchy list of
        // tracks or the Tracks area that shows keys.
        var h = GetFocusGadget((_g) => _g == this.m_dopesheet.Hierarchy || _g == this.m_dopesheet.Tracks);
        if (h == this.m_dopesheet.Hierarchy)
        {
          foreach (var m in this.m_dopesheet.SelectedTracks)
            CopyTrack(m.Track, null);

          this.m_dopesheet.DeleteSelectedTracks();
        }
        else if (h == this.m_dopesheet.Tracks)
        {
          // In the Tracks area, selected keys win. They go to the dope sheet's own key clipboard,
          // not m_copyBuffer, and whole tracks are cut only when no key is selected. A null
          // SelectedKeys makes `?.Count > 0` false.
          if (this.m_dopesheet.Tracks.SelectedKeys?.Count > 0)
          {
            this.m_dopesheet.CutSelectedKeys();
          }
          else if (this.m_dopesheet.SelectedTracks?.Count > 0)
          {
            foreach (var m in this.m_dopesheet.SelectedTracks)
              CopyTrack(m.Track, null);

            this.m_dopesheet.DeleteSelectedTracks();
          }
        }
      }
    }

    [Function("sequence_editor_copy", "", "Copy the selected item(s)")]
    [InputDefault("CTRL+C", eInputLevel.Free, "", "Copy")]
    public void Copy()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+C") ?? false)
        return;

      // Copy also replaces, not appends, the track clipboard. Overlapping parent and child entries
      // copied from the canvas are pruned later in Paste.
      m_copyBuffer = null;

      // Ensure the dope sheet does not keep cut data
      this.m_dopesheet.ClearKeyClipboard();

      var g = GetFocusGadget((_g) => _g == this.m_canvas || _g == this.m_dopesheet);
      if (g == this.m_canvas)
      {
        foreach (var item in this.m_canvas.GetSelected())
          CopyTrack(item.Track, item);
      }
      else if (g == this.m_dopesheet)
      {
        var h = GetFocusGadget((_g) => _g == this.m_dopesheet.Hierarchy || _g == this.m_dopesheet.Tracks);
        if (h == this.m_dopesheet.Hierarchy)
        {
          foreach (var m in this.m_dopesheet.SelectedTracks)
            CopyTrack(m.Track, null);
        }
        else if(h == this.m_dopesheet.Tracks)
        {
          // Same priority as Cut: selected keys are copied to the dope sheet's key clipboard, and
          // only with no keys selected are the selected tracks copied into m_copyBuffer.
          if (this.m_dopesheet.Tracks.SelectedKeys?.Count > 0)
          {
            this.m_dopesheet.CopySelectedKeys();
          }
          else if (this.m_dopesheet.SelectedTracks?.Count > 0)
          {
            foreach (var t in this.m_dopesheet.SelectedTracks)
              CopyTrack(t.Track, null);
          }
        }
      }
    }

    [Function("sequence_editor_paste", "", "Paste the copied item(s)")]
    [InputDefault("CTRL+V", eInputLevel.Free, "", "Paste")]
    public void Paste()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+V") ?? false)
        return;

      // The dope sheet's key clipboard is checked first. When it holds keys, only keys are pasted
      // and the track clipboard is left untouched for a later paste.
      if (!this.m_dopesheet.ClipboardKeys.IsEmpty())
      {
        // No target tracks means there is nowhere to paste, so nothing happens and no undo step is
        // recorded.
        var targetKeyTracks = m_dopesheet.GetTargetTracksForKeyPasting();
        if (targetKeyTracks.Count == 0)
          return;
        
        // Each target track's resource joins the undo set so undoing restores its keyframes.
        var undoResources = new List<ResourceBase>(targetKeyTracks.Count);
        foreach (var model in targetKeyTracks)
          undoResources.Add(model.Id.resource);

        UndoManager.DoUndoableAction("Paste keys", undoResources, () =>
        {
          // Keys land at the playhead pin's time. The last argument is true only when
          // SelectedTracks exists and is empty; a null SelectedTracks gives `null == 0`, which is
          // false.
          m_dopesheet.PasteKeys(m_dopesheet.HeadPin.Key, targetKeyTracks, m_dopesheet.SelectedTracks?.Count == 0);
        });

        return;
      }

      if (m_copyBuffer == null || m_copyBuffer.Count == 0)
        return;

      // The HashSet drops duplicate tracks among the selection, for example two selected models
      // that refer to one track become one target. Rebuilding the list from the set loses the
      // selection order, since HashSet enumeration order is not defined.
      var targets = new HashSet<GMBaseTrack>();
      var selectedTracks = this.m_dopesheet.SelectedTracks?.Select(t => t.Track)?.ToList();
      if (selectedTracks != null && selectedTracks.Any())
      {
        foreach (var t in selectedTracks)
          targets.Add(t);

        selectedTracks = targets.ToList();
      }
      // Entries with a null Track (key entries) are dropped, and the rest are sorted by their
      // index in the hierarchy so pasted tracks keep their relative order.
      var copyTracks = m_copyBuffer.Where(_copyItem => _copyItem.Track != null).OrderBy(_copyItem => _copyItem.Track.adapter<GMTrackAdapter>().indexInHierarchy()).Select(i => i.Track).ToList();
      // The loop runs backwards so RemoveAt never shifts an index that is still to be visited. A
      // track is removed when any other copied track is its ancestor. For example, copying group A
      // and its child B leaves only A.
      for (int idx = copyTracks.Count - 1; idx >= 0; --idx)
      {
        var trackAndIndex = copyTracks[idx];
        var t = trackAndIndex.adapter<GMTrackAdapter>();
        if (copyTracks.Any(_item => !ReferenceEquals(_item, trackAndIndex) && t.isChildOf(_item)))
          copyTracks.RemoveAt(idx);
      }

      // The capacity is only a size hint; the list gets the selected tracks, their parents and the
      // sequence.
      var undoResourceList = new List<ResourceBase>(m_copyBuffer.Count * 2 + 1 + (m_dopesheet.SelectedTracks?.Count ?? 0));
      if (selectedTracks != null && selectedTracks.Any())
      {
        foreach (var x in selectedTracks)
        {
          undoResourceList.Add(x);

          if (x.parentTrack != null)
            undoResourceList.Add(x.parentTrack);
        }
      }

      // The sequence is always in the undo set because pasted tracks may be added at its root.
      undoResourceList.Add(this.SequenceResource);

      UndoManager.DoUndoableAction("Paste", undoResourceList, () =>
      {
        // The dope sheet flag is saved and restored rather than reset to false, so a suppression
        // already active in an outer caller survives the paste.
        var oldDopesheetIgnore = this.m_dopesheet.IgnoreChange;

        // Canvas and dope sheet change handling is paused while tracks are inserted. The canvas
        // Push must be matched by the Pop below, or the canvas stays paused.
        this.m_canvas.PushIgnoreChanges();
        this.m_dopesheet.IgnoreChange = true;

        this.m_dopesheet.PasteTracks(copyTracks, selectedTracks);

        this.m_canvas.PopIgnoreChanges();
        this.m_dopesheet.IgnoreChange = oldDopesheetIgnore;

        // After the suppressed inserts, one BatchUpdate rebuilds the dope sheet tracks from the
        // sequence and redraws the canvas at the current head position.
        BatchUpdate();
        this.m_dopesheet.Hierarchy.ClearSelectedNodes();
      });
    }

    [Function("sequence_editor_duplicate", "", "Duplicate selected tracks")]
    [InputDefault("CTRL+D", eInputLevel.Free, "", "Duplicate")]
    public void Duplicate()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+D") ?? false)
        return;

      m_dopesheet.DuplicateSelectedTracks();
    }

    [Function("sequence_editor_toggle_play", "", "Toggle play mode")]
    [InputDefault("Space", eInputLevel.Free, "", "Play")]
    public void TogglePlay()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Space") ?? false)
        return;

      // The same property that Tick checks decides the direction, so this and the toolbar play
      // button act on one shared state.
      if (!this.IsSequencePlaying)
        PlaySequence();
      else
        StopSequence();
    }

    [Function("toggle_grid", "", "toggle grid overlay")]
    [InputDefault("G", eInputLevel.Free, "", "Toggle Grid")]
    public void ToggleGrid()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("G") ?? false)
        return;

      m_canvas.GridSettings.DisplayGrid = !m_canvas.GridSettings.DisplayGrid;
      // The zoom widget's grid button is synced by hand because this path changes the setting
      // without clicking that button.
      this.m_canvas.ZoomWidget.GridToggleButton.Pressed = m_canvas.GridSettings.DisplayGrid;
      this.m_canvas.RequireRender = true;
    }

    [Function("toggle_canvas_rulers", "", "toggle canvas rulers")]
    [InputDefault("CTRL+R", eInputLevel.Free, "", "")]
    public void ToggleCanvasRulers()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+R") ?? false)
        return;

      // The ruler flag lives in persisted preferences, not on the canvas. The write is bracketed
      // by UpdateBegin and UpdateEnd and then saved to the user directory, and the key contains
      // ".Sequences.", so the OnChange handler in PluginInitialised refreshes the cached
      // Preferences and notifies open editors.
      PreferencesManager.UpdateBegin();
      PreferencesManager.Set(@"machine.Sequences.Smart Guides.EnableRulers", !Preferences.SmartGuidePrefs.EnableRulers);
      PreferencesManager.UpdateEnd();
      PreferencesManager.Save(@"${user_directory}");

      this.m_canvas.RequireRender = true;
    }

    [Function("toggle_grid_snap", "", "toggle snap to grid")]
    [InputDefault("CTRL+G", eInputLevel.Free, "", "Toggle Grid Snap")]
    public void ToggleGridSnap()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+G") ?? false)
        return;

      m_canvas.GridSettings.SnapToGrid = !m_canvas.GridSettings.SnapToGrid;

      // The grid settings gadget may not exist, so its checkbox is only updated when present.
      var snapGridButton = this.m_canvas.ZoomWidget.GridSettingsGadget?.SnapToGrid;
      if (snapGridButton != null)
        snapGridButton.Checked = m_canvas.GridSettings.SnapToGrid;

      this.m_canvas.RequireRender = true;
    }

    [Function("sequence_canvas_zoom_in", "", "sequence_canvas area zoom in")]
    [InputDefault("CTRL+Equals", eInputLevel.Free, "CTRL =", "Zoom In")]
    public void RoomEditAreaZoomIn()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+Plus") ?? false)
        return;

      this.m_canvas.ZoomIn();
    }

    [Function("sequence_canvas_zoom_out", "", "sequence_canvas area zoom out")]
    [InputDefault("CTRL+Minus", eInputLevel.Free, "CTRL -", "Zoom Out")]
    public void RoomEditAreaZoomOut()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+Minus") ?? false)
        return;

      this.m_canvas?.ZoomOut();
    }

    [Function("sequence_canvas_zoom_reset", "", "sequence_canvas area zoom reset")]
    [InputDefault("CTRL+Enter", eInputLevel.Free, "", "Zoom Reset")]
    public void RoomEditAreaZoomReset()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+Enter") ?? false)
        return;

      this.m_canvas?.ZoomReset();
    }

    [Function("sequence_rename", "", "Rename the selected track")]
    [InputDefault("F2", eInputLevel.Free, "", "Rename")]
    public void RenameSelected()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("F2") ?? false)
        return;

      // The dope sheet renames first. If it reports false, the first item selected on the canvas
      // is renamed through the dope sheet, and the return after one pass means at most one item is
      // renamed.
      if (!this.m_dopesheet.RenameSelected())
      {
        foreach (var item in this.m_canvas.GetSelected())
        {
          this.m_dopesheet.Rename(item.Track.id);
          return;
        }
      }

      // The tab title is edited only when the canvas has no selected items. m_parentTab is set
      // only by CreateWorkspaceEditor, so the windowed editor never reaches this.
      if(this.m_parentTab != null && this.m_canvas.SelectedItems.Count == 0)
      {
        this.m_parentTab.EditTabTitle();
      }
    }

    [Function("sequence_split_keyframe", "", "Split keyframe in selected tracks")]
    [InputDefault("F7", eInputLevel.Free, "", "")]
    public void ShortcutSplitKeyframe()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("F7") ?? false)
        return;

      // All key editing shortcuts act at the sequence's headPosition. A null second argument
      // leaves target selection to the dope sheet.
      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.SplitKey(key, null, true);
    }

    [Function("sequence_remove_keyframe", "", "Remove keyframe from selected tracks")]
    [InputDefault("F8", eInputLevel.Free, "", "")]
    public void ShortcutRemoveKeyframe()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("F8") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.RemoveKey(key);
    }

    [Function("sequence_add_keyframe", "", "Add keyframe to selected tracks")]
    [InputDefault("F9", eInputLevel.Free, "", "")]
    public void ShortcutAddKeyframe()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("F9") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.AddKey(key, null, true);
    }

    [Function("sequence_toggle_autokey", "", "Toggle autokey mode")]
    [InputDefault("F10", eInputLevel.Free, "", "")]
    public void ShortcutToggleAutokey()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("F10") ?? false)
        return;

      // The toolbar button is clicked, not the state changed directly, so its OnButtonStateChange
      // drives AutoRecordChanged and the button's look stays in step. Without the button the
      // shortcut does nothing.
      if (this.m_btnAutoRecord == null)
        return;
      
      this.m_btnAutoRecord.ClickButton();
    }

    [Function("sequence_cancel_action", "", "Cancel the current action")]
    [InputDefault("Escape", eInputLevel.Free, "", "Cancel")]
    public void CancelCurrentAction()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Escape") ?? false)
        return;

      // Escape goes to whichever of the two containers holds focus. Focus outside both leaves the
      // action running.
      var g = GetFocusGadget((_g) => _g == this.m_canvas || _g == this.m_dopesheet);
      if (g == this.m_dopesheet)
      {
        this.m_dopesheet?.CancelAction();
      }
      else if (g == this.m_canvas)
      {
        this.m_canvas?.CancelAction();
      }
    }

    [Function("sequence_delete_bksp", "", "Delete contextually")]
    [InputDefault("BackSpace", eInputLevel.Free, "", "")]
    public void DeleteBackspace()
    {
      Delete();
    }

    [Function("sequence_delete", "", "Delete contextually")]
    [InputDefault("Delete", eInputLevel.Free, "", "Delete")]
    public void Delete()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Delete") ?? false)
        return;

      // After the active toolbox, canvas plugins get the key, and a plugin that uses it stops the
      // delete.
      if (this.m_canvas.PluginConsumeKeyboardShortcut("Delete"))
        return;

      var g = GetFocusGadget((_g) => _g == this.m_canvas || _g == this.m_dopesheet );
      if (g == this.m_dopesheet)
      {
        var t = GetFocusGadget((_g) => _g == this.m_dopesheet.Hierarchy || _g == this.m_dopesheet.Tracks);
        // Deleting in the Hierarchy removes tracks and in the Tracks area removes keys. Unlike
        // Cut, nothing is copied first.
        if (t == this.m_dopesheet.Hierarchy)
          this.m_dopesheet.DeleteSelectedTracks();
        else if (t == this.m_dopesheet.Tracks)
          this.m_dopesheet.DeleteSelectedKeys();
      }
      else if (g == this.m_canvas)
      {
        // Canvas deletion uses the same reduced selection as Cut, so the track set removed is the
        // same as what Cut would copy.
        var items = this.m_canvas.GetSelected().FilterOutChildren(x => x.Track).ToArray();
        this.m_canvas.RemoveTracks(items);
      }
    }

    [Function("sequence_selectall", "", "select all")]
    [InputDefault("CTRL+A", eInputLevel.Free, "", "Select All")]
    public void Shortcut_SelectAll()
    {
      // Select-all is only offered to canvas plugins, with no focus or toolbox check and no
      // fallback when no plugin takes it.
      this.m_canvas.PluginConsumeKeyboardShortcut("CTRL+A");
    }

    [Function("sequence_toggle_multiselect_origin", "", "Toggle multiselect origin")]
    [InputDefault("Q", eInputLevel.Free, "", "")]
    public void ToggleMultiselectOrigin()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Q") ?? false)
        return;

      this.m_canvas.ToggleMultiSelectOriginGizmos();
    }

    [Function("sequence_center_item_origin", "", "Center item origin")]
    [InputDefault("CTRL+SHIFT+Home", eInputLevel.Free, "", "")]
    public void CenterItemOrigin()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+SHIFT+Home") ?? false)
        return;

      this.m_canvas.CenterSelectedItemsOrigin();
    }

    [Function("sequence_reset_item_position", "", "Reset item position")]
    [InputDefault("CTRL+Home", eInputLevel.Free, "", "")]
    public void ResetItemPosition()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+Home") ?? false)
        return;

      this.m_canvas.CenterSelectedItemsPosition();
    }

    [Function("seq_smartguide_toggle_vis", "", "toggle smart guide & ruler visibility")]
    [InputDefault("CTRL+Semicolon", eInputLevel.Free, "", "")]
    public void SmartGuides_ToggleVisible()
    {
      // These smart guide toggles skip the focus checks and act even when the design pane is not
      // focused. A missing canvas or guide object makes them do nothing.
      this.m_canvas?.SmartGuides?.ToggleEnabled();
    }

    [Function("seq_smartguide_toggle_rulerlock", "", "toggle smart guide ruler lock")]
    [InputDefault("CTRL+ALT+SHIFT+Semicolon", eInputLevel.Free, "", "")]
    public void SmartGuides_ToggleRulerLock()
    {
      this.m_canvas?.SmartGuides?.ToggleRulerLock();
    }

    [Function("seq_smartguide_toggle_snapping", "", "toggle smart guide snapping")]
    [InputDefault("CTRL+SHIFT+Semicolon", eInputLevel.Free, "", "")]
    public void SmartGuides_ToggleSnapping()
    {
      this.m_canvas?.SmartGuides?.ToggleSnapping();
    }

    [Function("sequence_toggle_translation_path", "", "toggle translation path")]
    [InputDefault("CTRL+ALT+P", eInputLevel.Free, "", "")]
    public void ToggleTranslationPath()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+ALT+P") ?? false)
        return;

      // The translation path gizmo is switched in SequenceExtensionManager, so the toggle applies
      // to that shared setting rather than to this editor alone.
      var isEnabled = SequenceExtensionManager.IsGizmoEnabled(eGizmo.TranslationPath);
      SequenceExtensionManager.SetGizmoEnabled(eGizmo.TranslationPath, !isEnabled);
    }

    [Function("sequence_move_playhead_left10", "", "move dopesheet playhead left 10")]
    [InputDefault("ALT+SHIFT+Left", eInputLevel.Free, "", "")]
    public void ShortcutMovePlayheadLeft10()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Shift+Left") ?? false)
        return;

      // The playhead moves by 10 or 1 in the dope sheet's own units; negative values move left.
      this.m_dopesheet?.MovePlayhead(-10);
    }

    [Function("sequence_move_playhead_right10", "", "move dopesheet playhead right 10")]
    [InputDefault("ALT+SHIFT+Right", eInputLevel.Free, "", "")]
    public void ShortcutMovePlayheadRight10()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Shift+Right") ?? false)
        return;

      this.m_dopesheet?.MovePlayhead(10);
    }

    [Function("sequence_move_playhead_left1", "", "move dopesheet playhead left 1")]
    [InputDefault("ALT+Left", eInputLevel.Free, "", "")]
    public void ShortcutMovePlayheadLeft1()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Left") ?? false)
        return;

      this.m_dopesheet?.MovePlayhead(-1);
    }

    [Function("sequence_move_playhead_right1", "", "move dopesheet playhead right 1")]
    [InputDefault("ALT+Right", eInputLevel.Free, "", "")]
    public void ShortcutMovePlayheadRight1()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Right") ?? false)
        return;

      this.m_dopesheet?.MovePlayhead(1);
    }

    [Function("sequence_move_keys_left10", "", "move dopesheet keys left 10")]
    [InputDefault("CTRL+SHIFT+Left", eInputLevel.Free, "", "")]
    public void ShortcutMoveKeysLeft10()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Shift+Left") ?? false)
        return;

      // These move the selected keys, not the playhead, by the same ±10 and ±1 steps.
      this.m_dopesheet?.MoveSelectedKeys(-10);
    }

    [Function("sequence_move_keys_right10", "", "move dopesheet keys right 10")]
    [InputDefault("CTRL+SHIFT+Right", eInputLevel.Free, "", "")]
    public void ShortcutMoveKeysRight10()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Shift+Right") ?? false)
        return;

      this.m_dopesheet?.MoveSelectedKeys(10);
    }

    [Function("sequence_move_keys_left1", "", "move dopesheet keys left 1")]
    [InputDefault("CTRL+Left", eInputLevel.Free, "", "")]
    public void ShortcutMoveKeysLeft1()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Left") ?? false)
        return;

      this.m_dopesheet?.MoveSelectedKeys(-1);
    }

    [Function("sequence_move_keys_right1", "", "move dopesheet keys right 1")]
    [InputDefault("CTRL+Right", eInputLevel.Free, "", "")]
    public void ShortcutMoveKeysRight1()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Alt+Right") ?? false)
        return;

      this.m_dopesheet?.MoveSelectedKeys(1);
    }

    [Function("move_canvas_items_up_10x", "", "move canvas items up")]
    [InputDefault("SHIFT+Up", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsUp10x()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+Up") ?? false)
        return;

      // The canvas uses screen-style axes: Up passes dy = -10 and Down passes +10. The unshifted
      // variants below use steps of 1.
      this.m_canvas?.MoveSelectedItems(0, -10);
    }

    [Function("move_canvas_items_down_10x", "", "move canvas items up")]
    [InputDefault("SHIFT+Down", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsDown10x()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+Down") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(0, 10);
    }

    [Function("move_canvas_items_left_10x", "", "move canvas items up")]
    [InputDefault("SHIFT+Left", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsLeft10x()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+Left") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(-10, 0);
    }

    [Function("move_canvas_items_right_10x", "", "move canvas items up")]
    [InputDefault("SHIFT+Right", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsRight10x()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+Right") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(10, 0);
    }

    [Function("move_canvas_items_up", "", "move canvas items up")]
    [InputDefault("Up", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsUp()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Up") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(0, -1);
    }

    [Function("move_canvas_items_down", "", "move canvas items up")]
    [InputDefault("Down", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsDown()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Down") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(0, 1);
    }

    [Function("move_canvas_items_left", "", "move canvas items up")]
    [InputDefault("Left", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsLeft()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Left") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(-1, 0);
    }

    [Function("move_canvas_items_right", "", "move canvas items up")]
    [InputDefault("Right", eInputLevel.Free, "", "")]
    public void MoveCanvasItemsRight()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Right") ?? false)
        return;

      this.m_canvas?.MoveSelectedItems(1, 0);
    }

    [Function("sequence_trim_key_left", "", "trim selected keys left")]
    [InputDefault("BracketLeft", eInputLevel.Free, "", "")]
    public void ShortcutTrimKeyLeft()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("[") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      // TrimKey gets the playhead time and a side flag: false for the left bracket, true for the
      // right.
      this.m_dopesheet.TrimKey(key, false);
    }

    [Function("sequence_trim_key_right", "", "trim selected keys right")]
    [InputDefault("BracketRight", eInputLevel.Free, "", "")]
    public void ShortcutTrimKeyRight()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("]") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.TrimKey(key, true);
    }

    [Function("sequence_split_key_two_tracks", "", "splits keys into two tracks")]
    [InputDefault("CTRL+ALT+D", eInputLevel.Free, "", "")]
    public void ShortcutSplitKeyToSeparateTracks()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+ALT+D") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.SplitDuplicateKey(key, null, false);
    }

    [Function("sequence_stretch_keys_right", "", "stretch selected keys right")]
    [InputDefault("SHIFT+BracketRight", eInputLevel.Free, "", "")]
    public void ShortcutStretchKeysRight()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+BracketRight") ?? false)
        return;

      this.m_dopesheet.StretchSelectedKeys(true);
    }

    [Function("sequence_stretch_keys_left", "", "stretch selected keys left")]
    [InputDefault("SHIFT+BracketLeft", eInputLevel.Free, "", "")]
    public void ShortcutStretchKeysLeft()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+BracketLeft") ?? false)
        return;

      this.m_dopesheet.StretchSelectedKeys(false);
    }

    [Function("sequence_next_keyframe", "", "sequence next keyframe")]
    [InputDefault("N", eInputLevel.Free, "", "")]
    public void ShortcutGotoNextKeyframe()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("N") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      // The sign goes to NavigateToNextKeyframe as it stands: N passes -1 and M passes 1. The last
      // flag is false for moving the playhead and true for the SHIFT variants that select the key
      // instead.
      this.m_dopesheet.NavigateToNextKeyframe(key, -1, false);
    }

    [Function("sequence_prev_keyframe", "", "sequence prev keyframe")]
    [InputDefault("M", eInputLevel.Free, "", "")]
    public void ShortcutGotoPrevKeyframe()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("M") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.NavigateToNextKeyframe(key, 1, false);
    }

    [Function("sequence_select_next_key", "", "select next key on selected track")]
    [InputDefault("SHIFT+N", eInputLevel.Free, "", "")]
    public void ShortcutSelectNextKey()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+N") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.NavigateToNextKeyframe(key, -1, true);
    }

    [Function("sequence_select_prev_key", "", "select prev key on selected track")]
    [InputDefault("SHIFT+M", eInputLevel.Free, "", "")]
    public void ShortcutSelectPrevKey()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+M") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.NavigateToNextKeyframe(key, 1, true);
    }

    [Function("sequence_goto_start", "", "go to start of sequence")]
    [InputDefault("Home", eInputLevel.Free, "", "")]
    public void ShortcutGotoStart()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("Home") ?? false)
        return;

      // PlayheadGoto takes (toEnd, withinSelection): Home is (false, false), End (true, false),
      // and the SHIFT variants set the second flag.
      this.m_dopesheet.PlayheadGoto(false, false);
    }

    [Function("sequence_goto_end", "", "go to end of sequence")]
    [InputDefault("End", eInputLevel.Free, "", "")]
    public void ShortcutGotoEnd()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("End") ?? false)
        return;

      this.m_dopesheet.PlayheadGoto(true, false);
    }

    [Function("sequence_goto_start_selection", "", "go to start of sequence")]
    [InputDefault("SHIFT+Home", eInputLevel.Free, "", "")]
    public void ShortcutGotoStartSelection()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+Home") ?? false)
        return;

      this.m_dopesheet.PlayheadGoto(false, true);
    }

    [Function("sequence_goto_end_selection", "", "go to end of sequence")]
    [InputDefault("SHIFT+End", eInputLevel.Free, "", "")]
    public void ShortcutGotoEndSelection()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+End") ?? false)
        return;

      this.m_dopesheet.PlayheadGoto(true, true);
    }

    [Function("sequence_expand_tracks_selection", "", "expand selected tracks")]
    [InputDefault("U", eInputLevel.Free, "", "")]
    public void ShortcutExpandSelectedTracks()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("U") ?? false)
        return;

      this.m_dopesheet.ToggleExpandCollapseSelected();
    }

    [Function("sequence_expand_tracks_all", "", "expand all tracks")]
    [InputDefault("CTRL+U", eInputLevel.Free, "", "")]
    public void ShortcutExpandAllTracks()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+U") ?? false)
        return;

      this.m_dopesheet.Hierarchy.ToggleExpandCollapseAll();
    }

    [Function("sequence_select_track_above", "", "select track above")]
    [InputDefault("ALT+Up", eInputLevel.Free, "", "")]
    public void ShortcutSelectTrackAbove()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("ALT+Up") ?? false)
        return;

      // The first argument is the direction, -1 above and 1 below. The second is true for the
      // additive variants that extend the selection instead of replacing it.
      this.m_dopesheet.SelectAdjacentTrack(-1, false);
    }

    [Function("sequence_select_track_below", "", "select track below")]
    [InputDefault("ALT+Down", eInputLevel.Free, "", "")]
    public void ShortcutSelectTrackBelow()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("ALT+Down") ?? false)
        return;

      this.m_dopesheet.SelectAdjacentTrack(1, false);
    }

    [Function("sequence_select_track_above_additive", "", "select track above additive")]
    [InputDefault("CTRL+ALT+Up", eInputLevel.Free, "", "")]
    public void ShortcutSelectTrackAboveAdditive()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("ALT+Up") ?? false)
        return;

      this.m_dopesheet.SelectAdjacentTrack(-1, true);
    }

    [Function("sequence_select_track_below_additive", "", "select track below additive")]
    [InputDefault("CTRL+ALT+Down", eInputLevel.Free, "", "")]
    public void ShortcutSelectTrackBelowAdditive()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("ALT+Down") ?? false)
        return;

      this.m_dopesheet.SelectAdjacentTrack(1, true);
    }

    [Function("sequence_new_clipping_mask", "", "create new clipping mask")]
    [InputDefault("CTRL+M", eInputLevel.Free, "", "")]
    public void ShortcutNewClippingMask()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+M") ?? false)
        return;

      this.m_dopesheet.CreateNewClippingMaskTrack();
    }

    [Function("sequence_new_group", "", "create new group")]
    [InputDefault("ALT+G", eInputLevel.Free, "", "")]
    public void ShortcutNewGroup()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("ALT+G") ?? false)
        return;

      this.m_dopesheet.CreateNewGroupTrack();
    }

    [Function("sequence_new_broadcast_message", "", "create new broadcast message at current time")]
    [InputDefault("CTRL+Number8", eInputLevel.Free, "", "")]
    public void ShortcutNewBroadcastMessage()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+8") ?? false)
        return;

      this.AddNewBroadcastMessage();
    }

    [Function("sequence_new_moment", "", "create new moment at current time")]
    [InputDefault("CTRL+Number9", eInputLevel.Free, "", "")]
    public void ShortcutNewMoment()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("CTRL+9") ?? false)
        return;

      this.AddNewMoment();
    }

    [Function("sequence_goto_next_event", "", "goto next event pin")]
    [InputDefault("SHIFT+Number8", eInputLevel.Free, "", "")]
    public void ShortcutGotoNextEvent()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+8") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.NavigateToNextEvent(key, -1);
    }

    [Function("sequence_goto_prev_event", "", "goto prev event pin")]
    [InputDefault("SHIFT+Number9", eInputLevel.Free, "", "")]
    public void ShortcutGotoPrevEvent()
    {
      if (this.FocusView != SView.Design)
        return;

      if (this.m_canvas.ActiveToolbox?.ConsumeKeyboardShortcut("SHIFT+9") ?? false)
        return;

      var key = this.m_dopesheet.Sequence.headPosition;
      this.m_dopesheet.NavigateToNextEvent(key, 1);
    }

    [Function("sequence_editor_group_selected", "", "Group the selected tracks")]
    public void GroupSelected()
    {
      // Grouping works on the tracks selected in the dope sheet. A null or empty selection does
      // nothing.
      var selectedTracks        = this.m_dopesheet.SelectedTracks?.Select(m => m.Track)?.ToArray();
      if (selectedTracks == null || selectedTracks.Length == 0)
        return;

      // Sorting by index within each parent keeps the tracks in their original sibling order
      // inside the new group. Subtraction is a valid comparator for these small non-negative
      // indices.
      Array.Sort(selectedTracks, (left,right) =>
      {
        var leftIndex = left.adapter<GMTrackAdapter>().indexInParent();
        var rightIndex = right.adapter<GMTrackAdapter>().indexInParent();
        return leftIndex - rightIndex;
      });

      // Tracks nested under another selected track are filtered out so only the outermost ones are
      // moved into the group.
      selectedTracks = selectedTracks.FilterOutChildren( t => t ).ToArray();

      // The undo set is the selected tracks, their parents (nulls for root-level tracks are
      // dropped by the Where) and the sequence itself.
      var undoResources         = Enumerable.Concat<ResourceBase>(selectedTracks.Concat(selectedTracks.Select(t => t.adapter<GMTrackAdapter>().parentTrack)).Where(t => t != null), new GMSequence[] { SequenceResource });
      UndoManager.DoUndoableAction("Group selected", undoResources, () =>
      {
        // If CreateGroup returns null, the undoable action changes nothing.
        var group               = SequenceExtensionManager.CreateGroup();
        if (group != null)
        {
          var selectedTracksList  = selectedTracks.ToList();
          group.name              = Language.GetString("SequenceTrackGroupName");

          var oldDopesheetIgnore  = this.m_dopesheet.IgnoreChange;

          this.m_canvas.PushIgnoreChanges();
          this.m_dopesheet.IgnoreChange = true;

          // Need to position this group track in the hierarcy where we need to:
          SequenceHelper.AddTrackNearUppermostItem(this.m_dopesheet.SelectedTracks.Select(i => i.Id.resource as GMBaseTrack).ToList(), group, this.Sequence.resource as GMSequence, false);

          // DopesheetGetNextColour is wired in InitialiseEventInterop to Canvas_GetNextColour,
          // which draws from the dope sheet randomizer. Red is used only when that delegate is
          // unset.
          var color = (this.m_canvas.DopesheetGetNextColour != null) ? this.m_canvas.DopesheetGetNextColour() : Colour.Red;
          group.adapter<GMTrackAdapter>().setTrackColour(color);

          // The post-create hook runs while change handling is paused, before any tracks are
          // moved.
          this.Sequence.adapter<GMSequenceAdapter>().onPostTrackCreate(group.GetType(), group);

          // Do dopesheet position as well BEFORE the children are re-parented...
          GroupTrackHelper.PositionGroupTrackToMidPoint(group as GMGroupTrack, selectedTracksList, m_canvas);

          // Each track is detached from its old parent before addTracks, so no track is left
          // attached to two parents.
          foreach (var t in selectedTracks)
            t.adapter<GMTrackAdapter>().removeFromParent(false);

          group.adapter<GMTrackAdapter>().addTracks(selectedTracks);

          // Children take the group's colour so the grouping is visible in both views.
          foreach (var m in selectedTracks)
            m.adapter<GMTrackAdapter>()?.setTrackColour(color);

          this.m_canvas.PopIgnoreChanges();
          this.m_dopesheet.IgnoreChange = oldDopesheetIgnore;

          BatchUpdate();
          // Editing of the group's name starts right away, after BatchUpdate has made the new
          // track visible in the dope sheet.
          this.m_dopesheet.Rename(group.id);
        }
      });

      // Outside the undoable action, each moved track's canvas item is re-parented to match the
      // new hierarchy, and the views are refreshed again.
      foreach (var t in selectedTracks)
        this.m_canvas.ReParentTrack(t);

      BatchUpdate();
    }
#endregion

    #region Events

    /// <summary>
    /// Checks the active gadget and then each ancestor through parent, and returns the first one
    /// the predicate accepts. Null means focus is outside every candidate, and callers then do
    /// nothing.
    /// </summary>
    private GUIBase GetFocusGadget(System.Func<GUIBase, bool> testGadget)
    {
      for (GUIBase g = this.Ide.WindowManager.ActiveGadget; g != null; g = g.parent)
        if (testGadget(g))
          return g;
      return null;
    }

    /// <summary>
    /// Appends one track to the clipboard, creating the list with capacity 16 on first use. _track
    /// must not be null because its adapter is read. When no canvas item is passed, as from the
    /// dope sheet, the item is looked up by track id and may stay null if the track has no canvas
    /// item.
    /// </summary>
    private void CopyTrack(GMBaseTrack _track, CanvasItem _item)
    {
      if (m_copyBuffer == null)
        m_copyBuffer = new List<CopyItem>(16);

      m_copyBuffer.Add(new CopyItem
        {
          Track         = _track,
          _ParentTrack  = _track.adapter<GMTrackAdapter>().parentTrack,
          _TrackForUndo = _track,
          Item          = _item ?? m_canvas.FindCanvasItem(_track.id)
        });
    }

    /// <summary>
    /// Records a key with its owning track as the undo target. Track is left unset, so Paste's
    /// track path skips these entries.
    /// </summary>
    private void CopyKey(SequenceDopeSheetKey _key)
    {
      if (m_copyBuffer == null)
        m_copyBuffer = new List<CopyItem>(16);

      m_copyBuffer.Add(new CopyItem
        {
          Key           = _key,
          _ParentTrack  = _key.Track.adapter<GMTrackAdapter>().parentTrack,
          _TrackForUndo = _key.Track,
          Item          = m_canvas.FindCanvasItem(_key.Track.id)
        });
    }

    #endregion

    #region Status Bar

    private Label m_mousePosStatus;
    private Label m_sequenceInfo;

    /// <summary>
    /// The status labels are looked up by name and may be null, so every handler checks them.
    /// OnModuleMouseMove is assigned rather than added, replacing any earlier handler until
    /// DestroyStatusBar sets it back to null.
    /// </summary>
    private void InitialiseStatusBar(GUIBase _gadget)
    {
      m_mousePosStatus = _gadget.FindGadget<Label>("mouse_pos");
      m_sequenceInfo = _gadget.FindGadget<Label>("sequence_info");

      m_canvas.OnModuleMouseMove = OnMouseMoveEvent;
      m_canvas.OnCanvasItemSelected += OnCanvasItemSelected;
      m_canvas.OnCanvasItemDeselected += OnCanvasItemDeselected;
      m_canvas.OnSelectionCleared += OnCanvasSelectionCleared;
    }

    private void DestroyStatusBar()
    {
      m_canvas.OnModuleMouseMove = null;
      m_canvas.OnCanvasItemSelected -= OnCanvasItemSelected;
      m_canvas.OnCanvasItemDeselected -= OnCanvasItemDeselected;
      m_canvas.OnSelectionCleared -= OnCanvasSelectionCleared;
    }

    public void OnMouseMoveEvent(float _canvasSpaceX, float _canvasSpaceY)
    {
      if (m_mousePosStatus != null)
      {
        m_mousePosStatus.LocalisationCaption = "SequenceCanvas_MousePosStatus";
        // Coordinates are floored, not rounded. For example 12.7 shows as "12" and -3.2 as "-4".
        m_mousePosStatus.LocalisationArguments = new string[2] { Math.Floor(_canvasSpaceX).ToString(), Math.Floor(_canvasSpaceY).ToString() };
      }
    }

    public void OnCanvasItemSelected(CanvasItem _item, bool _selected)
    {
      if (m_sequenceInfo != null)
      {
        m_sequenceInfo.LocalisationCaption = @"SequenceCanvas_SelectedItemStatus";
        // Shows the selected item's resource name, or an empty argument when the item or its id is
        // null.
        m_sequenceInfo.LocalisationArguments = new string[] { _item?.GetResourceId()?.name ?? "" };
      }
    }

    private void ClearSequenceInfo()
    {
      if (m_sequenceInfo != null)
      {
        m_sequenceInfo.LocalisationCaption = @"SequenceCanvas_SelectedItemStatus";
        m_sequenceInfo.LocalisationArguments = new string[] { "" };
      }
    }

    public void OnCanvasItemDeselected(CanvasItem _item, bool _selected)
    {
      // Any deselection blanks the info label, even if other items stay selected.
      ClearSequenceInfo();
    }

    public void OnCanvasSelectionCleared()
    {
      ClearSequenceInfo();
    }

    #endregion

    #region Editor Views

    /// <summary>
    /// The arrangement currently mounted under m_viewsRoot. FocusView, declared further down,
    /// separately tracks which pane receives shortcuts.
    /// </summary>
    private SView m_view;
    private ToggleButton m_design;
    private ToggleButton m_code;
    private ToggleButton m_split;
    private GUIBase m_viewsRoot;
    /// <summary>
    /// The code pane is created once by CreateCodeView and reused by the code and split
    /// arrangements. m_codeView and m_codeWindow always refer to the same object.
    /// </summary>
    private DocumentWindow m_codeWindow;
    private GUIBase m_designView;
    private GUIBase m_codeView;
    private Grid m_splitView;

    private void InitEditorViews()
    {
      WindowManager.OnFocusChange += FocusChanged;
    }

    private void DestroyEditorViews()
    {
      DestroyInactiveViews();

      WindowManager.OnFocusChange -= FocusChanged;
    }

    /// <summary>
    /// Keeps FocusView in step with the IDE's focus in two steps. While code is visible (Code or
    /// Split), activating the code window sets Code. Outside the pure Code view, a focused gadget
    /// that overlaps the views area and has the design pane among its FocusParent ancestors sets
    /// Design. For example, in Split, clicking a script tab gives Code and clicking the canvas
    /// gives Design again.
    /// </summary>
    private void FocusChanged(GUIBase _activegadget, GUIBase _activewindow)
    {
      if (FocusView != SView.Code)
      {
        if (m_view == SView.Code || m_view == SView.Split)
        {
          if (_activewindow == m_codeWindow)
          {
            FocusView = SView.Code;
            return;
          }
        }
      }

      if (m_view != SView.Code)
      {
        if (this.FocusView != SView.Design)
        {
          // If the editor lives in a tab that is not the active one, focus changes elsewhere must
          // not move this editor's focus back to Design.
          if (m_focusGadget is TabItem focusTab && focusTab.TabControlGadget.ActiveTab != focusTab)
            return;

          // The pattern test also guards against a null gadget or null clip rect. Only gadgets on
          // screen over this editor's views area are considered.
          if (_activegadget?.AbsoluteClipRect is rect viewRect && this.m_viewsRoot.AbsoluteContentRect.Overlaps(viewRect))
          {
            var viewPath = _activegadget;
            while (viewPath != null && viewPath != m_designView)
              viewPath = viewPath.FocusParent;

            if (viewPath == m_designView)
              FocusView = SView.Design;
          }
        }
      }
    }

    private void SwitchToDesignView()
    {
      if (m_view == SView.Design)
        return;

      // RemovePreviousView decides what to detach from the old m_view, so it runs before m_view is
      // overwritten.
      RemovePreviousView();

      m_design.ClickButton();
      m_view = SView.Design;
      FocusView = SView.Design;

      m_viewsRoot.AddChildGadget(m_designView);
      Ide.WindowManager.SetFocus(m_designView);
    }

    private void SwitchToCodeView(bool _acceptSplitView)
    {
      // && binds tighter than ||, so with _acceptSplitView true a split view already counts as
      // showing code and nothing changes. With false, Split switches to the pure code view.
      if (m_view == SView.Code || _acceptSplitView && m_view == SView.Split)
        return;

      RemovePreviousView();

      m_code.ClickButton();
      m_view = SView.Code;
      FocusView = SView.Code;

      if (m_codeView == null)
        CreateCodeView();

      m_viewsRoot.AddWindow(m_codeView);
      Ide.WindowManager.SetFocus(m_codeView);
    }

    private void SwitchToSplitView()
    {
      if (m_view == SView.Split)
        return;

      // Split does not set FocusView; FocusChanged updates it once the user clicks into either
      // pane.
      RemovePreviousView(); // Ensures we don't pull out any grouped views

      m_split.ClickButton();
      m_view = SView.Split;

      if (m_splitView == null)
        CreateSplitView();

      m_viewsRoot.AddChildGadget(m_splitView);

      if (m_codeView == null)
        CreateCodeView();

      // The grid holds the design pane in cell (0,0) and the code window in cell (0,1), with the
      // splitter created in CreateSplitView between them.
      m_splitView.AddChildGadget(m_designView, 0, 0);
      m_splitView.AddWindow(m_codeWindow, 0, 1);
    }

    /// <summary>
    /// Views are only detached, not destroyed, so the same gadgets can be mounted again by the next
    /// switch.
    /// </summary>
    private void RemovePreviousView()
    {
      if (m_view == SView.Code)
        m_codeView?.RemoveFromParent();
      else if (m_view == SView.Design)
        m_designView?.RemoveFromParent();
      else if (m_view == SView.Split)
      {
        m_codeView?.RemoveFromParent();
        m_designView?.RemoveFromParent();
        m_splitView?.RemoveFromParent();
      }
    }

    /// <summary>
    /// On close, destroys the views that are not currently mounted. When m_view is Split, nothing
    /// is destroyed here.
    /// </summary>
    private void DestroyInactiveViews()
    {
      if (m_view != SView.Split)
      {
        m_splitView?.Destroy();

        if (m_view != SView.Code)
          m_codeView?.Destroy();

        if (m_view != SView.Design)
          m_designView?.Destroy();
      }
    }

    private void CreateCodeView()
    {
      m_codeWindow = new DocumentWindow(false, "sequence_script_view_tab_control");
      m_codeWindow.CloseIfEmpty = false;

      m_codeView = m_codeWindow;
    }

    private void CreateSplitView()
    {
      // A two-cell grid with one vertical splitter between cells 0 and 1. The cell sizes can later
      // be overwritten by RestoreViewLayouts.
      var g = new Grid(2, 1);
      {
        g.StyleName = "sequence_script_view_split_grid";
        g.AddSplitter(eGUIDirection.Vertical, 0, 1).StyleName = "sequence_script_view_splitter";
      }
      m_splitView = g;
    }

    /// <summary>
    /// Hooked to the canvas's OnEditEvent. An event that already has a document tab is brought
    /// forward, and focus goes to that tab's window or its tab control. Otherwise a new tab is
    /// opened in this editor's code window, keyed by the track id and event id.
    /// </summary>
    private void OpenEventForEdit(CanvasItem _item, GMEvent _event, bool _focus)
    {
      var t = _item.Track;

      var path = _event.adapter<GMEventAdapter>().GetCodePath();
      var existingTab = DocumentTabItem.FindDocumentTab(_event.id, eDocumentType.eEvent);
      if (existingTab != null)
      {
        existingTab.ActivateTab();

        if (_focus)
        {
          var win = existingTab.GetParentWindow();
          // The code pane is shown (split accepted) only when the existing tab is inside this
          // editor's own code window.
          if (win == m_codeWindow)
            SwitchToCodeView(true);

          Ide.WindowManager.SetFocus(win ?? existingTab.TabControlGadget);
        }
      }
      else 
      {
        // Without focus, the code window is still created if missing, so the tab can open in the
        // background without changing the view.
        if (_focus)
          SwitchToCodeView(true);
        else if (m_codeView == null)
          CreateCodeView();

        m_codeWindow.OpenDocumentTab(t.id, _event.id, path);
      }
    }

    private void SaveViewLayouts(XmlDocument _xmlDoc, XmlElement _node)
    {
      // The arrangement is stored as its integer, for example Split becomes "2".
      _node.SetAttribute("ActiveView", ((int)m_view).ToString());

      m_codeWindow?.SaveLayout(_xmlDoc, _node);

      if (m_splitView != null)
      {
        // The stored value is "[" + cell(0,0) width + ", " + cell(0,1) width + "]". The second
        // entry is also a Width, of cell (0,1), despite its local name.
        var width = m_splitView.RetrieveGridCell(0, 0).Width.ToString();
        var height = m_splitView.RetrieveGridCell(0, 1).Width.ToString();

        _node.SetAttribute("SplitView", "[" + width + ", " + height + "]");
      }
    }

    private void RestoreViewLayouts(XmlNode _node)
    {
      // The code window is restored before the view switch, so a restored Code or Split
      // arrangement mounts a populated window.
      var codeWindowNode = _node.SelectSingleNode("DocumentWindow");
      if (codeWindowNode != null)
      {
        if (m_codeWindow == null)
          CreateCodeView();

        m_codeWindow?.RestoreLayout(codeWindowNode);
      }

      var activeViewAttr = _node.Attributes?["ActiveView"];
      // A missing or non-numeric ActiveView keeps the current view. A number outside the three
      // members breaks into the debugger instead of switching.
      if (activeViewAttr != null && activeViewAttr.Value != null && int.TryParse(activeViewAttr.Value, out var activeViewNum))
      {
        var activeView = (SView)activeViewNum;
        if (activeView == SView.Design)
          SwitchToDesignView();
        else if (activeView == SView.Code)
          SwitchToCodeView(false);
        else if (activeView == SView.Split)
          SwitchToSplitView();
        else
          YYDebug.BreakDebugger("Can't restore to unknown view");
      }

      var splitViewAttr = _node.Attributes?["SplitView"];
      if (!string.IsNullOrEmpty(splitViewAttr?.Value))
      {
        if (m_splitView == null)
          CreateSplitView();

        try
        {
          // The outer brackets are stripped and the rest is split at commas, so "[a, b]" gives "a"
          // and " b". A one-character value makes Substring throw, and a value without a comma
          // makes items[1] throw; both are caught and logged below.
          var items   = splitViewAttr.Value.Substring(1, splitViewAttr.Value.Length - 2).Split(',');
          var width0  = GridLayout.Parse(items[0]);
          var width1  = GridLayout.Parse(items[1]);
          m_splitView.GridColumnLayout = new[] { width0, width1 };
        }
        catch (Exception _e)
        {
          YYDebug.PrintException("Failed to parse sequence split view cell sizes", _e);
        }
      }
    }

    #endregion

    #region Playing

    private Button m_btnSplitKey;
    private Button m_btnDeleteKey;
    private Button m_btnNewKey;
    private Button m_btnAutoRecord;
    private Button m_btnEvents;
    private Button m_btnNewLabel;
    private Button m_btnNewMoment;
    private Button m_btnRewind;
    private Button m_btnPlay;
    private Button m_btnFastForward;
    private Button m_btnMenu;
    private ToggleButton m_btnPlaybackType;
    private ToggleButton m_btnTimeTypeDropdown;
    private NumericTextBox m_textHeadPosition;
    private NumericTextBox m_textSequenceLength;
    private NumericTextBox m_textSequenceFps;
    private Label m_labelSequenceFps;
    /// <summary>
    /// The playback head that SequencePlayback.Tick advances by reference. Rewind and fast forward
    /// reset it to -1, and Sequence_OnChange copies headPosition into it while stopped.
    /// </summary>
    private float m_animHead = -1f;

    private void InitialisePlayback()
    {
      // These playback events are static and shared by all editors, so each handler checks the
      // sequence, and Dispose unsubscribes them.
      SequencePlayback.OnRewind += PlaybackDidRewind;
      SequencePlayback.OnStop += PlaybackDidStop;
    }

    private void PlaybackDidStop(GMSequence _sequence)
    {
      if (_sequence == SequenceResource)
        StopSequence();
    }

    private void PlaybackDidRewind(GMSequence _sequence)
    {
      if (_sequence == SequenceResource)
        m_canvas.Rewind();
    }

    private void UpdateCanvasView()
    {
      m_canvas.DisplaySequence(SequenceResource.headPosition);
    }

    /// <summary>
    /// Rebuilds the dope sheet from the sequence and then redraws the canvas at the current head
    /// position. Callers use it after suppressed edits.
    /// </summary>
    private void BatchUpdate()
    {
      this.m_dopesheet.UpdateTracks(SequenceResource);
      this.UpdateCanvasView();
    }

    /// <summary>
    /// Every lookup may return null when the layout lacks that gadget, so each wiring below is
    /// guarded.
    /// </summary>
    private void InitialiseToolbar(GUIBase _gadget)
    {
      m_btnPlay = _gadget.FindGadget<Button>("btn_play");
      m_btnRewind = _gadget.FindGadget<Button>("btn_rewind");
      m_btnFastForward = _gadget.FindGadget<Button>("btn_fastforward");
      m_btnPlaybackType = _gadget.FindGadget<ToggleButton>("btn_playbacktype");
      m_btnMenu = _gadget.FindGadget<Button>("btn_menu");
      m_btnNewLabel = _gadget.FindGadget<Button>("btn_new_label");
      m_btnSplitKey = _gadget.FindGadget<Button>("btn_splitkey");
      m_btnDeleteKey = _gadget.FindGadget<Button>("btn_deletekey");
      m_btnNewKey = _gadget.FindGadget<Button>("btn_newkey");
      m_btnAutoRecord = _gadget.FindGadget<Button>("btn_autorecord");
      m_btnEvents = _gadget.FindGadget<Button>("btn_events");
      m_btnNewMoment = _gadget.FindGadget<Button>("moments_button");
      m_textHeadPosition = _gadget.FindGadget<NumericTextBox>("head_position");
      m_textSequenceLength = _gadget.FindGadget<NumericTextBox>("sequence_length");
      m_textSequenceFps = _gadget.FindGadget<NumericTextBox>("fps_text");
      m_labelSequenceFps = _gadget.FindGadget<Label>("fps_label");
      m_btnTimeTypeDropdown = _gadget.FindGadget<ToggleButton>("head_position_dropdown");

      // The menu button is removed and destroyed at once, so m_btnMenu is null afterwards and
      // later checks on it skip.
      if (m_btnMenu != null)
      {
        m_btnMenu.RemoveFromParent();
        m_btnMenu.Destroy();
        m_btnMenu = null;
      }

      if (m_btnPlaybackType != null)
      {
        m_btnPlaybackType.OnButtonClick += OnTogglePlaybackType;
        // On mouse up, Pressed is taken again from the sequence's playback setting, so the
        // toggle's own click state never sticks.
        m_btnPlaybackType.OnMouseUp += (_x, _y, _buttons) => m_btnPlaybackType.Pressed = SequenceResource.playback != 0;
        UpdatePlaybackTypeIcon();
      }

      if (m_btnRewind != null)
      {
        m_btnRewind.OnButtonClick += RewindSequence;
      }

      if (m_btnFastForward != null)
      {
        m_btnFastForward.OnButtonClick += FastForwardSequence;
      }

      if (m_btnPlay != null)
      {
        m_btnPlay.OnButtonClick += TogglePlaySequence;
      }

      m_canvas.OnMouseDown += CanvasMouseDown;

      // The resource's autoRecord is pushed into the views and the button before
      // OnButtonStateChange is subscribed, so setting Pressed here cannot trigger the handler.
      if (SequenceResource is GMSequence sequence)
      {
        AutoRecordChanged(sequence.autoRecord);

        if (m_btnAutoRecord != null)
          m_btnAutoRecord.Pressed = sequence.autoRecord;
      }

      if (m_btnAutoRecord != null)
        m_btnAutoRecord.OnButtonStateChange += AutoRecordChanged;

      if (m_btnNewKey != null)
      {
        m_btnNewKey.OnButtonClick += () =>
        {
          m_dopesheet.AddKey(m_dopesheet.Sequence.headPosition, null, true);
        };
      }

      if (m_btnSplitKey != null)
      {
        m_btnSplitKey.OnButtonClick += () =>
        {
          m_dopesheet.SplitKey(m_dopesheet.Sequence.headPosition, null, true);
        };
      }

      if (m_btnDeleteKey != null)
      {
        m_btnDeleteKey.OnButtonClick += () =>
        {
          m_dopesheet.RemoveKey(m_dopesheet.Sequence.headPosition);
        };
      }

      if (m_btnNewLabel != null)
      {
        m_btnNewLabel.OnButtonClick += AddNewBroadcastMessage;
      }

      if (m_btnEvents != null)
      {
        m_btnEvents.OnButtonClick += OnEventsClicked;
      }

      if (m_btnNewMoment != null)
      {
        m_btnNewMoment.OnButtonClick += AddNewMoment;
      }

      // When the canvas asks to apply auto-record, current deltas are recorded through
      // RecordKeyDeltas.
      m_canvas.OnApplyAutoRecord += ApplyAutoRecord;
      m_dopesheet.OnTracksUpdated += DopeSheet_TracksUpdated;
    }

    void OnEventsClicked()
    {
      EventsWindow.ShowWindow(this, null);
    }

    void AddNewMoment()
    {
      var p = this.SequenceResource.headPosition;
      // The store is cloned, or newly made when the sequence has none, outside the undoable
      // action. Only the assignment of the whole store inside the action changes the sequence.
      KeyframeStore<MomentsEventKeyframe> momentsStore = this.SequenceResource.moments?.CloneForUndoable(null) as KeyframeStore<MomentsEventKeyframe> ?? new KeyframeStore<MomentsEventKeyframe>();
      // A moment already at the head time is not duplicated, but editing still opens for it below.
      if (momentsStore.GetThisOrNull(p) == null)
      {
        UndoManager.DoUndoableAction("Add moment pin", SequenceResource, () =>
        {
          momentsStore.Add(p, 0, new MomentsEventKeyframe(), false, 1f);
          this.SequenceResource.moments = momentsStore;
        });
      }

      this.m_dopesheet.BeginEditMoment(p);
    }

    void OnTogglePlaybackType()
    {
      // Cycles Once → Loop → PingPong → Once. Any other value is left as it is. The change is
      // assigned directly, outside UndoManager.
      switch (SequenceResource.playback)
      {
      case eSequencePlayback.Once:
        SequenceResource.playback = eSequencePlayback.Loop;
        break;
      case eSequencePlayback.Loop:
        SequenceResource.playback = eSequencePlayback.PingPong;
        break;
      case eSequencePlayback.PingPong:
        SequenceResource.playback = eSequencePlayback.Once;
        break;
      }

      UpdatePlaybackTypeIcon();
    }

    void UpdatePlaybackTypeIcon()
    {
      // Loop and PingPong both show the button pressed; PingPong uses its own style.
      switch (SequenceResource.playback)
      {
      case eSequencePlayback.Once:
        m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
        m_btnPlaybackType.Pressed = false;
        break;
      case eSequencePlayback.Loop:
        m_btnPlaybackType.StyleName = "dopesheet_btn_playback";
        m_btnPlaybackType.Pressed = true;
        break;
      case eSequencePlayback.PingPong:
        m_btnPlaybackType.StyleName = "dopesheet_btn_playback_pingpong";
        m_btnPlaybackType.Pressed = true;
        break;
      }
    }

    void DopeSheet_TracksUpdated(List<IDopeSheetModel> _items)
    {
      // Any rebuild of the dope sheet tracks stops playback first.
      if (IsSequencePlaying)
        StopSequence();

      // With no items in the dope sheet, the transport, key and head-position controls are all
      // deactivated, and a non-empty list re-enables them.
      var isEmpty = _items.Count == 0;

      if (m_btnSplitKey != null)
        m_btnSplitKey.Deactivated = isEmpty;

      if (m_btnDeleteKey != null)
        m_btnDeleteKey.Deactivated = isEmpty;

      if (m_btnNewKey != null)
        m_btnNewKey.Deactivated = isEmpty;

      if (m_btnNewLabel != null)
        m_btnNewLabel.Deactivated = isEmpty;

      if (m_btnRewind != null)
        m_btnRewind.Deactivated = isEmpty;

      if (m_btnPlay != null)
        m_btnPlay.Deactivated = isEmpty;

      if (m_btnFastForward != null)
        m_btnFastForward.Deactivated = isEmpty;

      if (m_btnPlaybackType != null)
        m_btnPlaybackType.Deactivated = isEmpty;

      if (m_btnMenu != null)
        m_btnMenu.Deactivated = isEmpty;

      if (m_btnNewMoment != null)
        m_btnNewMoment.Deactivated = isEmpty;

      if (m_textHeadPosition != null)
        m_textHeadPosition.Deactivated = isEmpty;

      if (m_labelSequenceFps != null)
        m_labelSequenceFps.Deactivated = isEmpty;

      if (m_btnTimeTypeDropdown != null)
        m_btnTimeTypeDropdown.Deactivated = isEmpty;

      // Runs last so the key buttons' finer per-target state overrides the blanket value set
      // above.
      UpdateTrackPanelButtons();
    }

    void CanvasMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      // A canvas click during playback stops it only when the PauseClickCanvasPref preference is
      // on and the CircleButton flag is set.
      if (this.IsSequencePlaying && Preferences.PauseClickCanvasPref)
      {
        if ((_buttons & eMouseButtons.CircleButton) != 0)
        {
          StopSequence();

          // The converted position is used only to hit-test. A click on empty space clears the
          // selection, and a click on an item is replayed as a normal mouse-down with the original
          // coordinates, so it selects the item.
          this.m_canvas.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var x, out var y);
          if (!this.m_canvas.AnyItemUnderCursor(x, y))
            this.m_canvas.ClearSelectedItems(true);
          else
            this.m_canvas.Canvas_MouseDown(_mousex, _mousey, _buttons);
        }
      }
    }

    void ApplyAutoRecord()
    {
      // The canvas's current AutoRecord state is passed as the flag that decides whether keyframes
      // are created automatically.
      RecordKeyDeltas(m_canvas.AutoRecord);
    }

    private void Sequence_AutoRecordChanged(object _sender, string _property)
    {
      if (Sequence?.resource is GMSequence sequence)
        this.AutoRecordChanged(sequence.autoRecord);
    }

    /// <summary>
    /// Writes one auto-record state to the sequence, canvas and dope sheet. m_ignoreAutoRecord
    /// guards re-entry: setting sequence.autoRecord can fire the watcher
    /// Sequence_AutoRecordChanged, and a nested call returns at once instead of looping.
    /// </summary>
    void AutoRecordChanged(bool _state)
    {
      if (m_ignoreAutoRecord)
        return;

      m_ignoreAutoRecord = true;

      if ((this.Sequence.resource as GMSequence) is GMSequence sequence)
        sequence.autoRecord = _state;

      if (m_canvas != null)
        m_canvas.AutoRecord = _state;

      if (m_dopesheet != null)
        m_dopesheet.AutoRecord = _state;

      m_ignoreAutoRecord = false;
    }

    void TogglePlaySequence()
    {
      if (m_isSequencePlaying)
      {
        StopSequence();
      }
      else
      {
        PlaySequence();
      }
    }

    void MasterVolumeChanged(float _newvalue)
    {
      m_canvas.MasterVolume = _newvalue;
    }

    void RewindSequence()
    {
      StopSequence();

      m_animHead = -1;
      // The head returns to the start of the visible range, or 0 when no range is set.
      SequenceResource.headPosition = SequenceResource.visibleRange?.x ?? 0.0f;
      m_canvas.Rewind();
    }

    void FastForwardSequence()
    {
      StopSequence();

      m_animHead = -1;
      // The head is placed 0.0001 before the end so it stays inside the range; for example a
      // length of 60 with no visible range gives 59.9999.
      SequenceResource.headPosition = (SequenceResource.visibleRange?.y ?? SequenceResource.length) - 0.0001f;
      m_canvas.Rewind();
    }

    void PlaySequence()
    {
      // In Once mode, a head at or past the end is rewound first, so Play restarts. With length 60
      // and no range, a head at 59.9999 meets 59.9999 and goes back to 0.
      if (SequenceResource.playback == eSequencePlayback.Once)
      {
        var endTime = (SequenceResource.visibleRange?.y ?? SequenceResource.length) - 0.0001f;
        if (SequenceResource.headPosition >= endTime)
          RewindSequence();
      }

      this.IsSequencePlaying = true;

      if (m_btnPlay != null)
        m_btnPlay.StyleName = "dopesheet_btn_stop";

      // Track deltas are cleared when playback starts.
      m_dopesheet.ResetTrackDeltas(null);
    }

    void StopSequence()
    {
      // Stop always restores the play style and clears the flag. The property setter skips
      // notifications if playback was already stopped.
      if (m_btnPlay != null)
        m_btnPlay.StyleName = "dopesheet_btn_play";

      this.IsSequencePlaying = false;
    }

    void AddNewBroadcastMessage()
    {
      var p = this.SequenceResource.headPosition;
      // Same pattern as AddNewMoment, on the message event store: clone or create, add at the head
      // time only when free, assign the whole store inside the undoable action, then start editing
      // at that time.
      KeyframeStore<MessageEventKeyframe> evStore = this.SequenceResource.events?.CloneForUndoable(null) as KeyframeStore<MessageEventKeyframe> ?? new KeyframeStore<MessageEventKeyframe>();
      if (evStore.GetThisOrNull(p) == null)
      {
        UndoManager.DoUndoableAction("Add broadcast message", SequenceResource, () =>
        {
          evStore.Add(p, 0, new MessageEventKeyframe(), false, 1f);
          this.SequenceResource.events = evStore;
        });
      }

      this.m_dopesheet.BeginEditEvent(p);
    }

    void RecordKeyDeltas(bool _autoCreateKeyframe)
    {
      // The dope sheet's own change handling is paused during the record and its previous flag
      // restored afterwards. One UpdateTracks at the end then picks up everything recorded.
      var autoRecordIgnore = m_dopesheet.IgnoreChange;
      m_dopesheet.IgnoreChange = true;

      // The pre-record, record and post-record events fire in that order inside one undoable
      // canvas record, so listeners see one bracketed step.
      m_canvas?.DoUndoableRecord(false, () =>
      {
        m_canvas?.OnPreRecordSequenceState?.Throw();
        m_canvas?.OnRecordSequenceState?.Throw(new object[] { _autoCreateKeyframe });
        m_canvas?.OnPostRecordSequenceState?.Throw();
      });

      m_dopesheet.IgnoreChange = autoRecordIgnore;
      m_dopesheet.UpdateTracks(m_dopesheet.Sequence);
    }

    void UpdateTrackPanelButtons()
    {
      // Each key button is deactivated when its target list at the head position is empty, for
      // example New Key with no track that can take a key there.
      if (m_btnNewKey != null)
      {
        m_btnNewKey.Deactivated = m_dopesheet.GetTargetTracksForAddKey(m_dopesheet.Sequence.headPosition, true).Count == 0;
      }

      if (m_btnDeleteKey != null)
      {
        m_btnDeleteKey.Deactivated = m_dopesheet.GetTargetTracksForRemoveKey(m_dopesheet.Sequence.headPosition).Count == 0;
      }

      if (m_btnSplitKey != null)
      {
        m_btnSplitKey.Deactivated = m_dopesheet.GetTargetTracksForSplitKey(m_dopesheet.Sequence.headPosition, true, false).Count == 0;
      }
    }

    #endregion

    #region Event Interop
    /// <summary>
    /// Wires the canvas and dope sheet to each other through this module. Both canvas selection
    /// events go to Canvas_ItemSelectedChange, which reads the _selected flag, and these run
    /// alongside the status-bar handlers on the same events.
    /// </summary>
    private void InitialiseEventInterop()
    {
      m_dopesheet.OnAnimationCurveUpdated += OnAnimationCurveUpdated;
      m_dopesheet.OnTrackSelected += DopeSheet_SelectedTrack;
      m_dopesheet.OnTrackDeselected += DopeSheet_DeselectedTrack;
      m_dopesheet.OnTrackLocked += DopeSheet_LockedTrack;
      m_dopesheet.OnSelectedTrackListUpdated += DopeSheet_OnSelectedTrackListUpdated;
      m_dopesheet.OnKeySelected += DopeSheet_KeySelected;
      m_dopesheet.OnKeyDeselected += DopeSheet_KeyDeselected;
      m_dopesheet.OnTrackDeltaUpdated += DopeSheet_TrackDeltaUpdated;
      m_dopesheet.OnSelectionCleared += DopeSheet_SelectionCleared;
      m_dopesheet.OnPinSelected += DopeSheet_PinSelected;
      m_dopesheet.OnBeforeModifySequence += DopeSheet_BeforeModifySequence;
      m_dopesheet.OnAfterModifySequence += DopeSheet_AfterModifySequence;
      m_dopesheet.OnHeaderMouseDown += DopeSheet_HeaderMouseDown;
      m_dopesheet.OnRequestStopPlayback += DopeSheet_RequestStopPlayback;
      m_dopesheet.OnShowSharedAnimCurveWarning += ShowSharedCurveWarning;

      m_canvas.OnCanvasItemSelected += Canvas_ItemSelectedChange;
      m_canvas.OnCanvasItemDeselected += Canvas_ItemSelectedChange;
      m_canvas.OnCanvasItemDeltasChanged += Canvas_ItemDeltasChanged;
      m_canvas.OnSelectionCleared += Canvas_SelectionCleared;
      m_canvas.OnBeforeModifySequence += Canvas_BeforeModifySequence;
      m_canvas.OnAfterModifySequence += Canvas_AfterModifySequence;
      m_canvas.OnCanvasItemRepresentsNewKeyframe += Canvas_ItemRepresentsNewKeyframe;
      m_canvas.OnRenameTrack += Canvas_RenameTrack;
      m_canvas.OnShowTrackProperties += Canvas_ShowTrackProperties;
      m_canvas.OnFindInDopeSheet += Canvas_FindInDopeSheet;
      m_canvas.DopesheetGetNextColour += Canvas_GetNextColour;
      m_canvas.OnRefreshTracks += Canvas_RefreshTracks;
      m_canvas.OnShowSharedAnimCurveWarning += ShowSharedCurveWarning;
    }

    private static bool s_bTestShow = false;
    /// <summary>
    /// Static, so the warning is shown once per shared curve id across all editors for the rest of
    /// the session.
    /// </summary>
    static HashSet<IdReference> m_sharedAnimCurveWarningShown;

    /// <summary>
    /// Returns true only when a dialog was opened. Null arguments, embedded curves and curves
    /// already warned about (unless s_bTestShow is true) return false without a dialog.
    /// </summary>
    private bool ShowSharedCurveWarning(GMAnimCurve _animCurve, GMParameterTrack _track)
    {
      if(_animCurve == null || _track == null)
        return false;

      ConfirmDialog                 window  = null;

      if (!_animCurve.IsEmbedded)
      {
        if (m_sharedAnimCurveWarningShown == null)
          m_sharedAnimCurveWarningShown = new HashSet<IdReference>();

        if (m_sharedAnimCurveWarningShown.Contains(_animCurve.id) && s_bTestShow == false)
          return false;

        // Only one warning dialog is kept per editor; any earlier one is closed first.
        m_dialog?.Close();
        m_dialog = null;

        string message = null;
        window = ConfirmDialog.ShowDialog("SeqCurveEditExternalDialog", (_result) =>
        {
          if (_result == ConfirmDialog.eResult.Yes)
          {
            var trackAdapter  = _track.adapter<GMParameterTrackAdapter>();
            // On Yes, keys are converted to embedded only if the adapter exists and both curve and
            // track are still in the Normal state when the dialog answers.
            if (trackAdapter != null && _animCurve.State == ResourceState.Normal && _track.State == ResourceState.Normal)
            {
              trackAdapter.convertAnimCurveKeysToEmbedded();
            }
          }
        }, null, "SeqDopeSheet_IncompCurveTitle", message);

        m_dialog = window;

        if (m_dialog != null)
        {
          m_dialog.StyleName = "confirm_dialog_extra_large";
          m_dialog.ButtonTipMessage_Yes = "SeqDopeSheet_ExternalCurveDetailEmbed";
          m_dialog.ButtonTipMessage_No = "SeqDopeSheet_ExternalCurveDetailContinue";
          // The curve is marked as warned only when the dialog was created.
          m_sharedAnimCurveWarningShown.Add(_animCurve.id);
        }
      }

      return window != null;
    }

    private void OnAnimationCurveUpdated(string _property)
    {
      // Only "channels" or "points" changes redraw the canvas; other curve properties are ignored
      // here.
      if (_property == @"channels" || _property == @"points")
        UpdateCanvasView();
    }

    void SelectTrackHierarchy(SequenceTrackModel model, bool select)
    {
      var track = model.Track;
      // A parameter track that has a parent selects its parent's canvas item instead.
      if (track is GMParameterTrack && track.parentTrack != null)
        track = track.parentTrack;

      m_canvas.SelectCanvasItem(track, select, false);
    }

    void DopeSheet_RequestStopPlayback()
    {
      if (this.IsSequencePlaying)
        StopSequence();
    }

    void DopeSheet_HeaderMouseDown(float _key, bool _clamped)
    {
      if (this.IsSequencePlaying)
        StopSequence();

      this.SequenceResource.headPosition = _key;

      // While not clamped, the rest of the mouse gesture is routed to the HeadPin gadget.
      if (!_clamped)
        this.Ide.WindowManager.TransferGadgetMouseEvents(this.m_dopesheet.HeadPin); // Dragging playhead
    }

    void DopeSheet_SelectedTrack(IDopeSheetModel _model)
    {
      UpdateTrackPanelButtons();

      if (this.IsSequencePlaying)
        StopSequence();

      if (_model != null)
      {
        // The flag is saved and restored around the canvas selection, so Canvas_ItemSelectedChange
        // returns early and does not select in the dope sheet again.
        bool origSelState   = m_ignoreSelection;
        m_ignoreSelection   = true;
        SelectTrackHierarchy(_model as SequenceTrackModel, true);
        m_ignoreSelection   = origSelState;
      }
    }

    void DopeSheet_DeselectedTrack(IDopeSheetModel _model)
    {
      if (_model != null)
      {
        SelectTrackHierarchy(_model as SequenceTrackModel, false);
      }
    }

    void DopeSheet_LockedTrack(IDopeSheetModel _model, bool _locked)
    {
      UpdateTrackPanelButtons();
    }

    void DopeSheet_OnSelectedTrackListUpdated(IList<DopeSheetTrack> _selectedTracks)
    {
      UpdateTrackPanelButtons();

      // Only SequenceTrackModel entries carry tracks; other models in the list are skipped.
      var selectedTracks = new List<GMBaseTrack>();
      foreach (var i in _selectedTracks)
      {
        if (i.Model is SequenceTrackModel stm)
          selectedTracks.Add(stm.Track);
      }

      m_canvas.OnSelectedTrackListUpdated(selectedTracks);

      // Set transform gizmo to one track is selected
      // or a property track is selected.
      var gizmos = m_canvas.TransformGizmoList;
      if (gizmos?.Any() == true)
      {
        var curMode = m_canvas.TransformGizmoMode;
        var trackMode = gizmos[0].CurrentMode;
        var newMode = curMode;
        // Only a single selected Origin, Position, Rotation or Scale track forces a mode; for
        // example selecting only a Rotation track gives Rotate. Any other selection keeps the
        // canvas's current TransformGizmoMode.
        if (selectedTracks.Count == 1)
        {
          switch (selectedTracks[0].builtinName)
          {
          case eBuiltinTrack.Origin:
            newMode = eTransformGizmo.Origin;
            break;

          case eBuiltinTrack.Position:
            newMode = eTransformGizmo.Translate;
            break;

          case eBuiltinTrack.Rotation:
            newMode = eTransformGizmo.Rotate;
            break;

          case eBuiltinTrack.Scale:
            newMode = eTransformGizmo.Scale;
            break;

          default:
            break;
          }
        }

        // The first gizmo's mode stands for all of them; when it differs, every gizmo is updated
        // and the overlay redrawn.
        if (newMode != trackMode)
        {
          foreach (var gizmo in m_canvas.TransformGizmoList)
            gizmo.SetCurrentMode(newMode, false);

          m_canvas.RequireRenderEditor = true;
        }
      }
    }

    void DopeSheet_PinSelected()
    {
      if (this.IsSequencePlaying)
        StopSequence();
    }

    void DopeSheet_KeySelected(DopeSheetKey _key)
    {
      UpdateTrackPanelButtons();

      if (this.IsSequencePlaying)
        StopSequence();

      m_dopesheet.ResetTrackDeltas(null);

      if (!m_ignoreSelection)
      {
        m_ignoreSelection = true;
        // The cast assumes keys from this dope sheet are SequenceDopeSheetKey and throws
        // InvalidCastException otherwise. The final true adds to the canvas selection rather than
        // replacing it.
        m_canvas.SelectCanvasItem(((SequenceDopeSheetKey)_key).Track, true, true);
        m_ignoreSelection = false;
      }
    }

    void DopeSheet_KeyDeselected(DopeSheetKey _key)
    {
      UpdateTrackPanelButtons();

      m_dopesheet.ResetTrackDeltas(null);

      if (!m_ignoreSelection)
      {
        m_ignoreSelection = true;
        m_canvas.SelectCanvasItem(((SequenceDopeSheetKey)_key).Track, false, true);
        m_ignoreSelection = false;
      }
    }

    void DopeSheet_BeforeModifySequence()
    {
      // Pairs with DopeSheet_AfterModifySequence. Each push must be followed by one pop or canvas
      // updates stay paused.
      m_canvas.PushIgnoreChanges();

      if (this.IsSequencePlaying)
        StopSequence();
    }

    void DopeSheet_AfterModifySequence()
    {
      // The canvas is redrawn at the head pin only when PopIgnoreChanges returns true.
      if (m_canvas.PopIgnoreChanges())
        m_canvas.DisplaySequence(m_dopesheet.HeadPin.Key);
    }

    void DopeSheet_SelectionCleared()
    {
      UpdateTrackPanelButtons();

      if (!m_ignoreSelection)
      {
        m_ignoreSelection = true;
        // Clearing the canvas under the ignore flag stops Canvas_SelectionCleared from clearing
        // the dope sheet again.
        m_canvas.ClearSelectedItems(true);
        m_ignoreSelection = false;
      }
    }

    void Canvas_ItemSelectedChange(CanvasItem _item, bool _selected)
    {
      if (m_ignoreSelection)
        return;

      if (!(_item.Track is GMBaseTrack track))
        return;
      m_ignoreSelection = true;

      var resId   = track.id;
      // Items without a keyframe pass Guid.Empty as the key id.
      var kfId    = _item.Keyframe?.id ?? System.Guid.Empty;
      var trackHasKeys = track.adapter<GMTrackAdapter>().getKeyframeStore() != null;
      // On tracks that have a keyframe store, the matching key is selected, additively; tracks
      // without one are selected whole.
      if (_selected)
      {
        if (trackHasKeys)
          m_dopesheet.SelectKey(resId, kfId, isMult: true);
        else
          m_dopesheet.SelectTrack(resId, true, true);
      }
      else
      {
        if (trackHasKeys)
          m_dopesheet.DeselectKey(resId, kfId);
        else
          m_dopesheet.DeselectTrack(resId);
      }

      m_ignoreSelection = false;
    }

    void DopeSheet_TrackDeltaUpdated(GMBaseTrack _parentTrack, string _paramName, int _channel, object _value)
    {
      // Delta changes are relayed in both directions: dope sheet edits update the canvas item, and
      // canvas edits below update the dope sheet.
      m_canvas.TrackParameterDeltasUpdated(_parentTrack, _paramName, _channel, _value);
    }

    void Canvas_ItemDeltasChanged(CanvasItem _item, string _paramName, int _channel, object _value)
    {
      m_dopesheet.CanvasItemParameterDeltasUpdated(_item.Track, _paramName, _channel, _value);
    }

    void Canvas_SelectionCleared()
    {
      if (!m_ignoreSelection)
      {
        m_ignoreSelection = true;
        m_dopesheet.DeselectAll();
        m_ignoreSelection = false;
      }
    }

    void Canvas_BeforeModifySequence()
    {
      // The flag is saved in a field, so these Before and After calls must alternate; a second
      // Before without an After would overwrite the saved value.
      m_dopesheetIgnore = m_dopesheet.IgnoreChange;
      m_dopesheet.IgnoreChange = true;

      if (this.IsSequencePlaying)
        StopSequence();
    }

    void Canvas_AfterModifySequence()
    {
      m_dopesheet.IgnoreChange = m_dopesheetIgnore;
      // After the restore, one UpdateTracks picks up everything the canvas changed.
      m_dopesheet.UpdateTracks(m_dopesheet.Sequence);
    }

    void Canvas_ItemRepresentsNewKeyframe(CanvasItem _item, IKeyframe _old, IKeyframe _new)
    {
    }

    void Canvas_RenameTrack(CanvasItem _item)
    {
      // Destroyed items are ignored so a late callback cannot act on a removed canvas item.
      if (_item == null || _item.Destroyed)
        return;

      m_dopesheet.Rename(_item.Track.id);
    }

    void Canvas_FindInDopeSheet(CanvasItem _item)
    {
      if (_item == null || _item.Destroyed)
        return;

      this.m_dopesheet.Hierarchy.ShowItemInHierarchy(_item.Track.id);
    }

    Colour Canvas_GetNextColour()
    {
      return m_dopesheet.TrackColourRandomizer.NextColour();
    }

    void Canvas_ShowTrackProperties(CanvasItem _item)
    {
      if (_item == null || _item.Destroyed)
        return;

      // The dope sheet model is looked up by the item's track id to show that track's properties.
      var seqModel = m_dopesheet.GetSequenceTrackModel(_item.Track.id);
      seqModel.ShowProperties();
    }

    void Canvas_RefreshTracks()
    {
      m_dopesheet.UpdateTracks(m_dopesheet.Sequence);
    }
    #endregion

    #region Drag And Drop
    private void InitialiseDragAndDrop(GUIBase _target)
    {
      _target.OnWillAcceptDragGadget += TestDragGadget;
      _target.OnGadgetDropped += DragGadgetDropped;
    }

    private bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
      // A drag is accepted when any dragged gadget is tagged with an id that the sequence adapter
      // can turn into a track.
      return _draggadgets.Any(_g => _g.Tag is IdReference && m_sequence.adapter<GMSequenceAdapter>().canAddResource(_g.Tag as IdReference));
    }

    public void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
      // Focus returns to the editor first so later shortcuts act on it.
      this.Ide.WindowManager.SetFocus(m_focusGadget);

      /*
        1) istrack? then insert into that model, else use whole sequence
        2) replace all selected tracks (no multi sel drop currently)? then insert at the position, else at the end.
       */
      ResourceBase undoResource = null;
      ResourceList<GMBaseTrack> tracks = null;
      // When the last selected track has a parent, drops go into that parent's track list;
      // otherwise into the sequence's root list, and a new list is made when the sequence has
      // none.
      if (this.m_dopesheet.SelectedTracks != null && this.m_dopesheet.SelectedTracks.Count > 0)
      {
        var model = this.m_dopesheet.SelectedTracks.Last().Id.resource as GMBaseTrack;
        if (model?.parentTrack != null)
        {
          undoResource = model.parentTrack;
          tracks = model.parentTrack.tracks;
        }
      }

      if (undoResource == null)
      {
        undoResource = SequenceResource;
        tracks = SequenceResource.tracks ?? new ResourceList<GMBaseTrack>();
      }

      UndoManager.DoUndoableAction("Add tracks", undoResource, () =>
      {
        foreach (var drag in _draggadgets)
        {
          var resId = drag.Tag as IdReference;
          if (resId != null)
          {
            if (this.m_sequence.adapter<GMSequenceAdapter>().canAddResource(resId))
            {
              var track = this.m_sequence.adapter<GMSequenceAdapter>().createResourceTrack(resId, SequenceResource.headPosition);
              if (track != null)
              {
                // Find track index to add new track before
                var seltrackidx = 0;
                // The index is looked up again for each drop. With a selection, the new track goes
                // before the selected one, so drops A then B give [A, B, selected]. Without a
                // selection, or when the selected track is not in this list, each drop goes to
                // index 0, so A then B give [B, A, ...].
                if (this.m_dopesheet.SelectedTracks != null && this.m_dopesheet.SelectedTracks.Count > 0)
                {
                  var seltrack = this.m_dopesheet.SelectedTracks.Last().Id.resource as GMBaseTrack;
                  seltrackidx = tracks.IndexOf(seltrack);
                  if (seltrackidx == -1)
                    seltrackidx = 0;
                }

                tracks.Insert(seltrackidx, track);
                track.name = resId.name;
                track.adapter<GMTrackAdapter>().setTrackColour(this.m_dopesheet.TrackColourRandomizer.NextColour());

                // Only a drop that comes from a pressed drag sets a position: the mouse is
                // converted to canvas space and written as channels 0 and 1 of "position" at the
                // head pin time.
                if ((m_canvas.SysFlags & SystemFlags.HasDragPressed) != 0)
                {
                  m_canvas.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var x, out var y);
                  track.adapter<GMTrackAdapter>().setParameter("position", this.m_dopesheet.HeadPin.Key, 0, x, this.m_dopesheet.AutoRecord);
                  track.adapter<GMTrackAdapter>().setParameter("position", this.m_dopesheet.HeadPin.Key, 1, y, this.m_dopesheet.AutoRecord);

                  // Fix position visual in editor
                  var item = this.m_canvas.FindCanvasItem(track.id);
                  if (item != null)
                    item.DirtyPosition = true;
                }
              }
            }
          }
        }

        // The list is assigned back to its owner, which is needed when a new list was created for
        // a sequence that had none.
        var sequence = undoResource as GMSequence;
        if (sequence != null)
        {
          sequence.tracks = tracks;
          return;
        }

        var gbTrack = undoResource as GMBaseTrack;
        if (gbTrack != null)
        {
          gbTrack.tracks = tracks;
        }
      }, this);
    }

    #endregion

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~SequenceEditorModule()
    {
      Dispose(false);
    }

    /// <summary>
    /// Only the managed branch does any work or sets m_disposed; the finalizer path leaves the
    /// object unchanged.
    /// </summary>
    private void Dispose(bool _alsoManaged)
    {
      if (m_disposed)
        return;

      if (_alsoManaged)
      {
        SequencePlayback.OnRewind -= PlaybackDidRewind;
        SequencePlayback.OnStop -= PlaybackDidStop;

        if (this.Sequence != null)
          m_openEditors.Remove(this.Sequence);

        // Setting Sequence to null runs its setter, which stops resource watching and unbinds the
        // gadgets.
        this.Sequence = null;

        m_disposed = true;
      }
    }

    /// <summary>
    /// The saved layout identifies the sequence by name, and LoadProjectLayout finds the first
    /// sequence in the project with that name.
    /// </summary>
    const  string                                           LAYOUT_SEQUENCE_ID = "sequenceId";

    /// <summary>
    /// Static per-sequence store of the snappable container layout. It outlives individual editors,
    /// so a reopened editor gets its last arrangement back.
    /// </summary>
    private static Dictionary<IdReference, XmlNode>         SnappableWidgetLayouts = new Dictionary<IdReference, XmlNode>();

    /// <summary>
    /// Writes one SequenceEditor element holding the workspace chain (only when the focus gadget is
    /// inside a chain), the container, the canvas and the view layouts. Any exception is logged and
    /// the layout save continues without this editor.
    /// </summary>
    private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      if (this.Sequence == null)
        return;

      try
      {
        var seqId               = this.Sequence;

        // Create the SequenceEditor Element
        XmlElement seqElement   = _xmlDoc.CreateElement("SequenceEditor");
        _layoutNode.AppendChild(seqElement);
        seqElement.SetAttribute(LAYOUT_SEQUENCE_ID, seqId.name);

        var chain               = this.Ide.WindowManager.FindParentChain(m_focusGadget);
        if (chain != null)
        {
          new WorkspaceChainInfo(chain, @"WorkspaceChain").SaveLayout(_xmlDoc, seqElement);
        }

        m_snappableContainer.SaveProjectLayout(_xmlDoc, seqElement, "EditorContainer");
        m_canvas.SaveProjectLayout(_xmlDoc, seqElement, "Canvas");

        XmlElement viewsElement = _xmlDoc.CreateElement("Views");
        seqElement.AppendChild(viewsElement);
        this.SaveViewLayouts(_xmlDoc, viewsElement);
      }
      catch(Exception _ex)
      {
        Log.WriteLine(eLog.error, "SequenceModule:SaveProjectLayout exception:{0}", _ex.ToString());
      }
    }

    /// <summary>
    /// Reads every node up front but defers building the editor until the IDE finishes restoring
    /// the whole layout.
    /// </summary>
    private void LoadProjectLayout(XmlNode _xmlNode)
    {
      XmlNode rootNode          = _xmlNode;
      if (rootNode.Attributes == null)
        return;

      XmlAttribute sequenceAttr = rootNode.Attributes[LAYOUT_SEQUENCE_ID];
      string sequenceId         = string.Empty;
      if (sequenceAttr != null)
        sequenceId              = sequenceAttr.Value;

      // Get the current workspace, so we can add the grid to it:
      TabItem workspace         = this.Ide.WindowManager.CurrentWorkspace;

      // Get the workspace chain info
      XmlNode workspaceChainNode  = rootNode.SelectSingleNode("WorkspaceChain");
      WorkspaceChainInfo chainInfo = null;
      if (workspaceChainNode != null)
      {
        chainInfo = new WorkspaceChainInfo("WorkspaceChain");
        chainInfo.LoadLayout(workspaceChainNode);
      }

      // Get the canvas node:
      XmlNode canvasNode        = rootNode.SelectSingleNode("Canvas");
      XmlNode snappableNode     = rootNode.SelectSingleNode("EditorContainer");

      // Create the timeline editor window
      Action                      onCompleteRestore   = null;
      onCompleteRestore = () =>
      {
        // The handler removes itself first so it runs only once.
        IDE.OnCompleteLayoutRestore.RemoveThis();

        var controller          = ProjectInfo.Current?.GetResourcesByType<GMSequence>()?.Find(x => x.name == sequenceId)?.id;
        if (null != controller)
        {
          this.Sequence         = controller;

          // A saved workspace chain means the editor was a floating window; otherwise it is
          // rebuilt as a workspace tab.
          if (chainInfo == null)
            this.CreateWorkspaceEditor(true, workspace);
          else
            this.CreateWindowedEditor(true, workspace, chainInfo);

          this.InitNewEditor();

          if (snappableNode != null)
            m_snappableContainer.LoadProjectLayout(snappableNode);

          if (canvasNode != null)
            m_canvas.LoadProjectLayout(canvasNode);

          var viewsNode = rootNode.SelectSingleNode("Views");
          if (viewsNode != null)
            this.RestoreViewLayouts(viewsNode);
        }
        else
        {
          // When no sequence with the saved name exists, this module instance deactivates instead
          // of opening an empty editor.
          PluginManager.DeactivatePlugin(this.GetType(), this);
          return;
        }

        onCompleteRestore = null;
      };
      IDE.OnCompleteLayoutRestore += onCompleteRestore;

      // If the project closes before the layout restore finishes, the pending handler is
      // unsubscribed so it never runs against a closed project.
      IDE.OnProjectClosed += () =>
      {
        IDE.OnProjectClosed.RemoveThis();

        if (onCompleteRestore != null)
        {
          IDE.OnCompleteLayoutRestore -= onCompleteRestore;
          onCompleteRestore = null;
        }
      };
    }

    public SolbeTec.Plugins.ModulePackage Ide;

    public SolbeTec.Plugins.ModulePackage Package
    {
      get { return Ide; }
    }

    /// <summary>
    /// The track clipboard, filled by CopyTrack and read by Paste. It is null until the first copy.
    /// </summary>
    private List<CopyItem> m_copyBuffer;
    
    public IReadOnlyList<IdReference> GetResourceIds()
    {
      // An editor always serves exactly one resource id.
      return new[] { Sequence };
    }

    public string OpenCommand
    {
      get { return "open_sequence_editor"; }
    }

    #region Preferences
    static WeakEvent<EmptyCallback> OnPreferencesUpdated { get; set; }
    public static SequencePrefs Preferences { get; set; }
    
    /// <summary>
    /// Caches SequencePrefs in the static Preferences. Any changed setting whose key contains
    /// ".Sequences." reloads the cache and fires OnPreferencesUpdated, which each open editor
    /// handles in Module_PrefsUpdated.
    /// </summary>
    public static void PluginInitialised()
    {
      PreferencesManager.Register(typeof(SequencePrefs));
      Preferences = PreferencesManager.Get<SequencePrefs>();

      PreferencesManager.OnChange += _settings =>
      {
        if (_settings.Any(_s => _s.Contains(@".Sequences.")))
        {
          Preferences = PreferencesManager.Get<SequencePrefs>();
          OnPreferencesUpdated?.Throw();
        }
      };
    }
    #endregion

    #region Module Properties
    private bool m_isSequencePlaying;

    public WeakEvent<EmptyCallback> OnPlaybackChanged { get; set; }
    public bool IsSequencePlaying
    {
      get
      {
        return m_isSequencePlaying;
      }
      // Setting the same value does nothing. A real change is pushed to the canvas and then
      // announced through OnPlaybackChanged.
      private set
      {
        if (m_isSequencePlaying == value)
          return;

        m_isSequencePlaying = value;
        m_canvas.IsSequencePlaying = value;
        OnPlaybackChanged?.Throw();
      }
    }

    #endregion

    #region IResourceEditor interface
    private IdReference m_sequence;
    public IdReference Sequence
    {
      get { return m_sequence; }
      // Unhooks watchers and unbinds gadgets from the old sequence before binding the new one.
      // Setting null only unbinds. Gadgets that do not exist yet are skipped, which is why the
      // editor builders bind them explicitly later.
      private set
      {
        if (m_sequence != null)
        {
          m_sequence.resource.StopWatchingForChange(Sequence_OnChange);
          m_sequence.resource.StopWatchingForChange(Sequence_AutoRecordChanged, "autoRecord");
          m_sequence.resource.OnDeleted -= Sequence_OnDelete;
          if (m_focusGadget != null)
            m_focusGadget.UnbindModelObject(); 

          if (m_dopesheet != null)
            m_dopesheet.UnbindModelObject();

          if (m_canvas != null)
            m_canvas.UnbindModelObject();
        }
        m_sequence = value;
        if (m_sequence != null)
        {
          m_sequence.resource.StartWatchingForChange(Sequence_OnChange);
          m_sequence.resource.StartWatchingForChange(Sequence_AutoRecordChanged, "autoRecord");
          m_sequence.resource.OnDeleted += Sequence_OnDelete;
          if (m_focusGadget != null)
            m_focusGadget.BindModelObject(this.SequenceResource);

          if (m_dopesheet != null)
            m_dopesheet.BindModelObject(this.SequenceResource);

          if (m_canvas != null)
            m_canvas.BindModelObject(this.SequenceResource);
        }
      }
    }

    #endregion

    public GMSequence SequenceResource => this.Sequence?.resource as GMSequence;

    private SequenceDopeSheet m_dopesheet = null;
    private SequenceCanvas m_canvas = null;
    private SequenceCanvasContainer m_canvasContainer = null;
    private SnappableWidgetContainer m_snappableContainer = null;

    public const string CloseEditor = "close_sequence_editor";
    public const string HighlightSeqMomentSearchResult = "highlight_sequence_moment_search_result";

    /// <summary>
    /// Params[0] chooses the startup path: an XmlNode restores a saved layout, and a
    /// ResourceBookmark or a list of ids opens resources. A missing package or params, or nothing
    /// opened, deactivates this instance.
    /// </summary>
    public void Initialise(SolbeTec.Plugins.ModulePackage _ide)
    {
      this.Ide = _ide;
      if (this.Ide == null || this.Ide.Params == null)
      {
        PluginManager.DeactivatePlugin(typeof(SequenceEditorModule), this);
        return;
      }

      var node                    = this.Ide.Params[0] as XmlNode;
      if (node != null)
      {
        this.LoadProjectLayout(node);
      }
      else
      {
        IReadOnlyList<IdReference> scripts = this.Ide.Params[0] is ResourceBookmark bookmark ? new[] { bookmark._resourceId } : this.Ide.Params[0] as IReadOnlyList<IdReference>;
        if (!this.OpenResources(scripts, this.Ide))
          PluginManager.DeactivatePlugin(typeof(SequenceEditorModule), this);
      }
    }
    #region EdWindow
    private SolbeTec.GUI.Gadgets.TabItem    m_parentTab       = null;

    private bool                              m_ignoreAutoRecord;
    private bool                              m_ignoreSelection;
    private bool                              m_dopesheetIgnore;

    /// <summary>
    /// Use to highlight the items that matched the latest search term
    /// </summary>
    public void HighlightSearchTerm(Result _result)
    {
      // Dope sheet:
      if (_result.m_seqMomentKeyframe > -1)
      {
        this.m_dopesheet?.HighlightSearchTerm(_result);
      }

      // Events:
      if (_result.m_seqEventId > -1)
      {
        point pos = null;
        if (this.m_btnEvents != null && this.m_btnEvents.AbsoluteClipRect != null)
        {
          pos = new point(this.m_btnEvents.AbsoluteClipRect.left, this.m_btnEvents.AbsoluteClipRect.top);
        }
        EventsWindow.ShowWindow(this, pos);
      }
    }

    private bool OpenResources(IReadOnlyList<IdReference> controllers, SolbeTec.Plugins.ModulePackage _idePayload)
    {
      if (controllers == null || controllers.Count == 0)
        return false;

      var toOpen        = new List<IdReference>();
      // An optional search result is read from Params[3] and highlighted in editors that are
      // already open.
      var searchResult  = _idePayload.Params.Length >= 4 ? _idePayload.Params[3] as Result : null;
      foreach (var id in controllers)
      {
        if (m_openEditors.TryGetValue(id, out var editor))
        {
          // Ids that already have an editor only focus and pan to that editor.
          this.Ide.WindowManager.SetFocus(editor.m_focusGadget);
          this.Ide.WindowManager.PanToGadget(editor.m_focusGadget);

          if (searchResult != null)
            editor.HighlightSearchTerm(searchResult);
        }
        else
        {
          toOpen.Add(id);
        }
      }

      if (toOpen.Count > 0)
      {
        var workspace   = (this.Ide.Params.Length > 2 ? this.Ide.Params[2] as TabItem : null) ?? this.Ide.WindowManager.CurrentWorkspace;

        // This instance takes the first unopened id and opens as a new desktop tab, since it
        // passes null. The workspace from Params[2] or the current one is used only for the extra
        // ids.
        this.Sequence   = toOpen[0];
        this.CreateWorkspaceEditor(false, null);
        this.InitNewEditor();

        foreach (var id in toOpen.Skip(1))
          Command.execute("open_sequence_editor", new object[] { new List<IdReference> { id }, null, workspace });

        return true;
      }

      // Returning false when every id was already open makes Initialise deactivate this instance.
      return false;
    }

    private void InitNewEditor()
    {
      RegisterModuleToolbar();
      InitEditorViews();
    }

    private void RegisterModuleToolbar()
    {
      IList<SolbeTec.GUI.IGadget> toolbarLayout = this.Ide.WindowManager.CreateLayout("SequenceEditor_Toolbar");
      // The toolbar layout must be exactly one StackPanel; otherwise this instance deactivates.
      if (toolbarLayout == null || toolbarLayout.Count != 1 || !(toolbarLayout[0] is StackPanel))
      {
        YYDebug.MissingLayout("SequenceEditor_Toolbar");
        PluginManager.DeactivatePlugin(typeof(SequenceEditorModule), this);
        return;
      }

      var toolbar = (StackPanel)toolbarLayout[0];
      this.Ide.WindowManager.RegisterToolbar(toolbar);

      m_design  = toolbar.FindGadget<ToggleButton>("btn_design");
      m_code    = toolbar.FindGadget<ToggleButton>("btn_code");
      m_split   = toolbar.FindGadget<ToggleButton>("btn_split");

      // The three view buttons start deactivated and not rendered; their handlers are still
      // attached below.
      m_design.Deactivated  = true;
      m_code.Deactivated    = true;
      m_split.Deactivated   = true;

      m_design.AllowRender  = false;
      m_code.AllowRender    = false;
      m_split.AllowRender   = false;

      // Styles the given button as selected and un-presses and restyles the other two.
      Action<ToggleButton, ToggleButton, ToggleButton> activate = (_active, _other1, _other2) =>
      {
        _active.StyleName = "canvas_toolbar_flat_button_toolbar_selected";

        if (_other1 != null)
        {
          _other1.Pressed   = false;
          _other1.StyleName = "canvas_toolbar_flat_button_toolbar_not_selected";
        }

        if (_other2 != null)
        {
          _other2.Pressed   = false;
          _other2.StyleName = "canvas_toolbar_flat_button_toolbar_not_selected";
        }
      };

      if (m_design != null)
      {
        activate(m_design, m_split, m_code);
        m_design.Pressed = true;
        m_design.OnButtonStateChange += _pressed =>
        {
          if (_pressed)
          {
            activate(m_design, m_split, m_code);
            SwitchToDesignView();
          }
          else
          {
            // Releasing the active button is undone, so the three buttons act like radio buttons
            // with one always pressed.
            m_design.Pressed = true;
          }
        };
      }

      if (m_code != null)
      {
        m_code.OnButtonStateChange += _pressed =>
        {
          if (_pressed)
          {
            activate(m_code, m_design, m_split);
            SwitchToCodeView(false);
          }
          else
          {
            m_code.Pressed = true;
          }
        };
      }

      if (m_split != null)
      {
        m_split.OnButtonStateChange += _pressed =>
        {
          if (_pressed)
          {
            activate(m_split, m_design, m_code);
            SwitchToSplitView();
          }
          else
          {
            m_split.Pressed = true;
          }
        };
      }
    }

    private GUIBase m_focusGadget = null;
    /// <summary>
    /// Only Design lets the shortcut commands run; FocusChanged and the view switches update it.
    /// </summary>
    private SView FocusView = SView.Design;

    /// <summary>
    /// The dirty state last shown in a tab title; Tick compares it with the resource to know when
    /// to re-title.
    /// </summary>
    private bool m_bTitleDirty = false;

    // Save
    private void SaveModuleLayout()
    {
      // Nothing is stored for a deleted sequence or when the container is already destroyed.
      if(this.SequenceResource is ResourceBase resource)
      {
        if (resource.State == ResourceState.Deleted)
          return;

        if (m_snappableContainer == null || m_snappableContainer.Destroyed)
          return;

        // The container writes into a throwaway document under a "Dummy" root, and only the
        // element it adds is kept, keyed by sequence.
        var xml = new XmlDocument();
        var node = xml.CreateElement("Dummy");
        xml.AppendChild(node);
        m_snappableContainer.SaveProjectLayout(xml, node, "EditorContainer");
        XmlNodeList nodes = xml.SelectNodes("Dummy");
        SnappableWidgetLayouts[this.m_sequence] = nodes.Item(0).ChildNodes[0];
      }
    }
    private void LoadModuleLayout()
    {
      XmlNode node = null;
      // Sequences opened for the first time have no entry and keep the container's default layout.
      if (SnappableWidgetLayouts.TryGetValue(this.m_sequence, out node))
      {
        m_snappableContainer.LoadProjectLayout(node);
      }
    }

    // Window
    private void CreateWorkspaceEditor(bool _fromlayout, SolbeTec.GUI.Gadgets.TabItem _workspace = null)
    {
      IList<SolbeTec.GUI.IGadget> layout = this.Ide.WindowManager.CreateLayout("SequenceEditor_Layout");
      if (layout == null || layout.Count != 1)
      {
        YYDebug.MissingLayout("SequenceEditor_Layout");
        PluginManager.DeactivatePlugin(typeof(SequenceEditorModule), this);
        return;
      }

      // The tab is the given workspace or a new desktop tab named after the sequence; its panel
      // becomes the root for view switching.
      var window = _workspace ?? this.Ide.WindowManager.OpenDesktopTab(this.m_sequence.name);
      m_focusGadget = window;
      m_viewsRoot = window.TabPanel;
      ProjectLayout.RegisterForSave(m_viewsRoot, this, SaveProjectLayout, OpenCommand);
      Command.execute("register_bookmark_type", this, OpenCommand);

      GUIBase layoutRoot = (GUIBase)layout[0];
      window.AddChildGadget(layoutRoot);
      SetupEditor(layoutRoot);

      SetTitleIfAny(m_focusGadget);

      m_focusGadget.BindModelObject(this.SequenceResource);
      m_canvas.BindModelObject(this.SequenceResource);

      if (!_fromlayout)
      {
        // On a first open, the canvas zooms to fit once, at the first layout update with a
        // non-zero width; the handler then removes itself.
        m_canvas.OnLayoutUpdate += (_upd, _cont, _clip) =>
        {
          if (!_upd || _cont.w == 0)
            return;
          this.m_canvas.OnLayoutUpdate.RemoveThis();
          this.m_canvas.ZoomCentreFit(true);
        };

        this.Ide.WindowManager.SetFocus(this.m_canvas);
      }

      this.m_parentTab                  = this.m_focusGadget as TabItem;
      if (this.m_parentTab != null)
      {
        // Closing the tab stores the container layout into SnappableWidgetLayouts for the next
        // editor on this sequence.
        this.m_parentTab.OnTabClosing  += SaveModuleLayout;
      }

      // After save so it doesn't overwrite:
      LoadModuleLayout();
    }

    private void CreateWindowedEditor(bool _fromlayout, SolbeTec.GUI.Gadgets.TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
    {
      IList<SolbeTec.GUI.IGadget> layout = this.Ide.WindowManager.CreateLayout("SequenceEditor");
      if (layout == null || layout.Count != 1)
      {
        YYDebug.MissingLayout("SequenceEditor");
        PluginManager.DeactivatePlugin(typeof(SequenceEditorModule), this);
        return;
      }
      // The layout root is the floating window itself and also serves as the views root.
      m_focusGadget = (GUIBase)layout[0];
      m_viewsRoot = m_focusGadget;
      SetupEditor(m_focusGadget);
      SetTitleIfAny(m_focusGadget);
      ProjectLayout.RegisterForSave(m_focusGadget, this, SaveProjectLayout, OpenCommand);
      this.Ide.WindowManager.AddChainRoot(m_focusGadget, _workspace);
      this.Ide.WindowManager.SetFocus(m_focusGadget);
      this.Ide.WindowManager.PanToGadget(m_focusGadget);
      // A restored chain arrangement is applied after the window has joined the workspace chain.
      if (_chainInfo != null)
        this.Ide.WindowManager.FindParentChain(m_focusGadget).RestoreWorkspaceChainInfo(_chainInfo);

      if (!_fromlayout)
      {
        Window win = (Window)m_focusGadget;
        bool restored = false;
        // Until the window reports OnRestoreWindow, every layout update pans the canvas to the
        // sequence origin. After that, the next update pans once more and removes the handler.
        win.OnRestoreWindow += () =>
        {
          win.OnRestoreWindow.RemoveThis();
          restored = true;
        };

        m_canvas.OnLayoutUpdate += (_upd, _cont, _clip) =>
        {
          if (!_upd || _cont.w == 0)
            return;
          m_canvas.PanAreaZoom(PanDestination.Origin, this.SequenceResource.xorigin, this.SequenceResource.yorigin, 0.0f, false);

          if (restored)
            m_canvas.OnLayoutUpdate.RemoveThis();
        };
      }

      m_focusGadget.BindModelObject(this.SequenceResource);
      m_dopesheet.BindModelObject(this.SequenceResource);
      m_canvas.BindModelObject(this.SequenceResource);
    }
    
    private void SetupEditor(SolbeTec.GUI.GUIBase _gadget)
    {
      m_designView                     = _gadget;

      // The design pane is the given gadget when its LayoutID is "design_view", otherwise a child
      // with that name.
      if(m_designView.LayoutID?.Name != "design_view")
        m_designView                   = _gadget.FindGadget("design_view");

      m_canvasContainer               = new SequenceCanvasContainer();

      // One randomizer is shared by the canvas and the dope sheet, so new track colours come from
      // a single sequence of values.
      var randomizer = new HSVColourRandomizer(0.7f, 0.95f);

      m_canvas                     = new SequenceCanvas(true, true, true, this.Ide.WindowManager);
      m_canvas.TrackColourRandomizer = randomizer;
      // The canvas binds to the sequence's head position and the dope sheet to its track list.
      m_canvas.BindPropertyName    = "headPosition";
      m_canvas.OnEditEvent        += OpenEventForEdit;
      m_canvas.InitSmartGuides(Preferences.SmartGuidePrefs);
      m_canvasContainer.SetCanvas(m_canvas);

      m_dopesheet = new SequenceDopeSheet(this);
      m_dopesheet.TrackColourRandomizer = randomizer;
      m_dopesheet.BindPropertyName = "tracks";

      m_snappableContainer        = new SnappableWidgetContainer(this.Ide, this.m_focusGadget);
      m_designView.AddChildGadget(m_snappableContainer);
      m_snappableContainer.AddSnappableWidget(m_dopesheet, "Dopesheet");
      m_snappableContainer.AddNonSnappableWidget(m_canvasContainer);

      // m_focusGadget is cleared before CloseThisModule runs, so that call skips closing the
      // gadget and deactivates the plugin instead.
      m_focusGadget.OnDestroyed    += (SolbeTec.GUI.GUIBase _destroyed) => { this.m_focusGadget = null; this.CloseThisModule(); };
      // Add throws if another editor already holds this sequence.
      m_openEditors.Add(this.Sequence, this);

      // These run after the canvas and dope sheet exist because each one subscribes to their
      // events.
      InitialiseToolbar(m_focusGadget);
      InitialiseStatusBar(m_canvasContainer);
      InitialiseEventInterop();
      InitialiseDragAndDrop(m_canvas);
      InitialiseDragAndDrop(m_dopesheet.TracksContainer);
      InitialiseDragAndDrop(m_dopesheet.HierarchyContainer);
      InitialisePlayback();

      // The static event keeps this editor refreshed on preference changes until CloseThisModule
      // unsubscribes it.
      OnPreferencesUpdated        += Module_PrefsUpdated;
    }

    private void Module_PrefsUpdated()
    {
      if (m_canvas != null)
      {
        m_canvas.InitSmartGuides(Preferences.SmartGuidePrefs);
      }
    }

    [Function("sequence_editor_tick", "ide_tick", "sequence editor tick")]
    public void Tick()
    {
      // The title is refreshed whenever the resource's dirty state differs from the one last
      // shown.
      if (SequenceResource != null && SequenceResource.isDirty != m_bTitleDirty)
        SetTitleIfAny(m_focusGadget);

      if (!this.IsSequencePlaying)
        return;

      // While playing, the playback helper advances the sequence by the IDE frame time and updates
      // m_animHead by reference; -1 cast to the playback enum is passed as the last argument.
      SequencePlayback.Tick(SequenceResource, IDE.DeltaTime, ref m_animHead, (eSequencePlayback)(-1));
    }

    void SetTitleIfAny(GUIBase _window)
    {
      var win = _window as Window;
      if (win != null)
      {
        // A window gets the sequence name as localisation arguments, with no dirty marker.
        win.LocaliseArgs = new string[] { this.Sequence.name };
      }
      else
      {
        var tab = _window as TabItem;
        string str = this.Sequence.name;
        // A tab shows a trailing asterisk while the sequence is dirty, for example "Intro" becomes
        // "Intro*".
        if (this.Sequence.resource.isDirty)
          str += "*";

        m_bTitleDirty = this.Sequence.resource.isDirty;

        if (tab != null)
          tab.Label = str;
      }
    }

    private void Sequence_OnChange(object _sender, string _propertyname)
    {
      if (_propertyname == "name")
      {
        SetTitleIfAny(m_focusGadget);
      }
      else if (!IsSequencePlaying && _propertyname == "headPosition")
      {
        m_animHead = SequenceResource.headPosition;
        UpdateTrackPanelButtons();
      }
    }

    private void Sequence_OnDelete(object _sender)
    {
      this.CloseThisModule(); 
    }

    private ConfirmDialog m_dialog = null;
    private bool m_disposed = false;
    void CloseThisModule()
    {
      if (m_disposed)
        return;

      // Shared hooks, the toolbar, any warning dialog, the status bar handlers and the views are
      // released before the host gadget is closed.
      OnPreferencesUpdated -= Module_PrefsUpdated;

      Ide.WindowManager.RemoveToolbar();

      m_dialog?.Destroy();
      m_dialog = null;

      DestroyStatusBar();
      DestroyEditorViews();

      // The host is closed according to its kind. If that destroys it, its OnDestroyed handler
      // from SetupEditor clears m_focusGadget and calls back in, and that second pass reaches the
      // else branch and deactivates the plugin.
      if (m_focusGadget != null && !m_focusGadget.Destroyed)
      {
        if(m_focusGadget is Window win)
          win.Close(eWindowCloseReason.UserClosed);
        else if(m_focusGadget is TabItem tab)
          tab.TabControlGadget.CloseTab(tab);
        else
          m_focusGadget.Destroy();
      }
      else
      {
        PluginManager.DeactivatePlugin(typeof(SequenceEditorModule), this);
        return;
      }
    }
    
    [SolbeTec.Plugins.Attributes.Function("close_sequence_editor", "close_project_layout", "Close sequence editor", "function")]
    public void CloseSequenceEditor()
    {
      CloseThisModule();
    }

    [SolbeTec.Plugins.Attributes.Function("set_bookmark", "", "Set a bookmark", "function")]
    public SolbeTec.Utils.ResourceBookmark SetBookmark()
    {
      // The bookmark stores the active gadget (or window), this module and the sequence id;
      // Initialise accepts such a bookmark in Params[0] and reopens its resource.
      SolbeTec.Utils.ResourceBookmark bookmark = new SolbeTec.Utils.ResourceBookmark();
      bookmark._gadget = Ide.WindowManager.ActiveGadget ?? Ide.WindowManager.ActiveWindow;
      bookmark._owner = this;
      bookmark._resourceId = this.Sequence;
      return bookmark;
    }
    
    #endregion
  }
}
