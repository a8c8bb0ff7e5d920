/*
 * Drives a plug-in through its editors headlessly and proves each step: Run starts the host, loads
 * Gallanex.dll, builds and opens the sample project, then calls the jobs in a fixed order and
 * returns 0. The order matters because later jobs check state that earlier ones left behind:
 * Reload expects the keys, moment, event functions and names set by Sequence, Curve and Emitter,
 * and Restored expects the editor layout saved by Reload. Each job acts as a user through
 * commands, key presses and clicks, then calls Check, which prints a line and throws on failure,
 * so the first failed check ends the run and Main returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gallanex.Modules.AnimCurve;
using Gallanex.Modules.AudioEmitter;
using Gallanex.Modules.Sequence;
using Gallanex.Modules.ShapeViewer;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Input;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace Gallanex.Example
{
    /// <summary>
    /// Plays the studio for the Gallanex plug-in: loads Gallanex.dll, opens a project 003 loads and
    /// runs what a user does in its four editors, printing what changes in the resources.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point; any exception, including a failed Check, is printed and turned into exit
        /// code 1, so a caller can tell a full run (0) from an aborted one.
        /// </summary>
        public static int Main(string[] _args)
        {
            try { return Run(_args); }
            catch (Exception e) { Console.WriteLine(e); return 1; }
        }

        static int Run(string[] _args)
        {
            // The first argument, if any, is the studio root; otherwise a gallanex-example folder
            // under the temp path is used, made absolute so later Path.Combine calls do not depend
            // on the current directory.
            string root = Path.GetFullPath(_args.Length > 0 ? _args[0] : Path.Combine(Path.GetTempPath(), "gallanex-example"));
            Directory.CreateDirectory(root);
            Host.Start(root);
            // The plug-in is loaded from beside the executable; each IPlugin class found is
            // registered and its config returned, and the line below prints their names and
            // command triggers.
            List<PluginConfig> configs = Host.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Gallanex.dll"));
            Console.WriteLine("plug-in: " + string.Join(", ", configs.Select(c => c.Name)) + "; commands: " + string.Join(", ", configs.SelectMany(c => c.Commands).Select(c => c.TriggerEvent)));
            // Reading the preference proves the plug-in's sequence preferences were registered at
            // load, before any project is open; the expected translation path margin is 6.
            Check(PreferencesManager.Get<int>("machine.Sequences.Translation Path Insertion") == 6, "SequencePrefs registered with the preferences (translation path margin 6)");

            // MakeProject deletes and rebuilds this folder each run, so every run starts from the
            // same project state.
            string yyp = Host.MakeProject(Path.Combine(root, "project"));
            Studio.OpenProject(yyp);
            Console.WriteLine("project loaded by 003: " + yyp);

            Sequence();
            Curve();
            Emitter();
            ShapeViewer();
            Reload(yyp);
            Restored();
            Console.WriteLine("all jobs done");
            return 0;
        }

        /// <summary>
        /// Opens seq_intro in the sequence editor and works its canvas and dope sheet; tracks, keys
        /// and selection carry over from one step to the next, so the steps cannot be reordered
        /// without changing the expected values.
        /// </summary>
        static void Sequence()
        {
            GMSequence sequence = Host.Resource<GMSequence>("seq_intro");
            Command("open_sequence_editor", new List<IdReference> { sequence.id });
            SequenceEditorModule module = PluginManager.FindModule<SequenceEditorModule>();
            Check(module != null && module.SequenceResource == sequence, "open_sequence_editor opened the sequence editor on seq_intro");
            // The editor opens in a new desktop tab, taken here as the last one, and its gadgets
            // are found by their layout names.
            TabItem tab = SolbeTec.GUI.Panels.DesktopTabs.Tabs.Last();
            SequenceCanvas canvas = tab.FindGadget<SequenceCanvas>("sequence_canvas");
            SequenceDopeSheet dopesheet = tab.FindGadget<SequenceDopeSheet>("dopesheet");
            GMBaseTrack first = sequence.tracks.Single();

            // Add a track: the user drags spr_player from the asset browser onto the canvas.
            Drop(canvas);
            // With no track selected the drop goes to the top, so index 0 is the new track and the
            // one MakeProject created moves to index 1.
            GMBaseTrack dropped = sequence.tracks[0];
            Check(sequence.tracks.Count == 2 && dropped is GMGraphicTrack && dropped.name == "spr_player" && sequence.tracks[1] == first, "dropping spr_player with no track selected put a track named spr_player at the top of the sequence");

            // Group both tracks (the dope sheet's menu command).
            dopesheet.ClickTrack(dropped);
            // The second argument adds to the selection instead of replacing it, so both tracks
            // are selected when the group command runs.
            dopesheet.ClickTrack(first, true);
            PluginManager.Execute("sequence_editor_group_selected");
            GMBaseTrack group = sequence.tracks.Single();
            Check(group is GMGroupTrack && group.tracks.SequenceEqual(new[] { dropped, first }) && SolbeTec.Core.Utils.Language.HasString("SequenceTrackGroupName") && group.name == SolbeTec.Core.Utils.Language.GetString("SequenceTrackGroupName"),
                "sequence_editor_group_selected put both tracks into a group named from the language file (" + group.name + ")");

            // Drop again with a track of the group selected: the new track goes into the group, above it; undo takes it out.
            dopesheet.ClickTrack(first);
            Drop(canvas);
            Check(group.tracks.Count == 3 && group.tracks[1].name == "spr_player" && group.tracks[2] == first, "dropping with a track of the group selected put the new track into the group above it (" + group.tracks.Count + " tracks)");
            // Undo reverses only the last drop, leaving the group as it was before it.
            UndoManager.Undo();
            Check(group.tracks.SequenceEqual(new[] { dropped, first }), "undo took the dropped track out of the group again");

            // Keys: select the track, click the dope sheet's header at frame 10 (001 moves the play head there), F9; click the key, CTRL+Right moves it on.
            dopesheet.ClickTrack(first);
            // The header click moves the play head to frame 10 and F9 keys the selected track
            // there, so its keys go from {0} to {0, 10}; CTRL+Right then moves the clicked key one
            // frame on, to 11.
            dopesheet.ClickHeader(10f);
            Keyboard.Press("F9");
            Check(Keys(first).SequenceEqual(new[] { 0f, 10f }), "a click on the header at frame 10 put the play head there (" + sequence.headPosition + "); F9 added a key at it (keys " + Show(Keys(first)) + ")");
            dopesheet.ClickKey(first, 10f);
            Keyboard.Press("CTRL+Right");
            Check(Keys(first).SequenceEqual(new[] { 0f, 11f }), "CTRL+Right moved the key to frame 11 (keys " + Show(Keys(first)) + ")");

            // Copy it and paste it at frame 20; undo the paste.
            Keyboard.Press("CTRL+C");
            dopesheet.ClickHeader(20f);
            Keyboard.Press("CTRL+V");
            Check(Keys(first).SequenceEqual(new[] { 0f, 11f, 20f }), "CTRL+C, CTRL+V pasted it at the play head, frame 20 (keys " + Show(Keys(first)) + ")");
            // Undo removes only the pasted key at 20, leaving {0, 11}.
            UndoManager.Undo();
            Check(Keys(first).SequenceEqual(new[] { 0f, 11f }), "undo took the pasted key away (keys " + Show(Keys(first)) + ")");

            // Delete with a key clicked removes the key; with a track clicked, the track.
            dopesheet.ClickKey(first, 11f);
            Keyboard.Press("Delete");
            Check(Keys(first).SequenceEqual(new[] { 0f }), "Delete with the key at 11 clicked removed the key (keys " + Show(Keys(first)) + ")");
            // The dropped track still lives in the group; deleting it leaves first as the group's
            // only track.
            dopesheet.ClickTrack(dropped);
            Keyboard.Press("Delete");
            Check(group.tracks.SequenceEqual(new[] { first }), "Delete with a track clicked removed the track (the group holds " + group.tracks.Count + ")");

            // These helpers continue on the same tab and tracks, so the state they leave (keys {0,
            // 1}, two groups, a moment at 30, event functions) is what Reload later expects after
            // saving.
            Selection(canvas, dopesheet, group, first);
            Shortcuts(sequence, canvas, dopesheet, tab, group, first);
            Playback(sequence, canvas, dopesheet, tab);
            EventsAndMoments(sequence, tab);
            IInspectorPreviewGadget preview = Host.InspectorPreview(sequence);
            // The pattern match both type-checks the gadget and checks that it previews this same
            // sequence.
            Check(preview is SequencePreviewGadget gadget && gadget.Source == sequence, "the asset inspector got a preview gadget of seq_intro from the plug-in's inspector extension");
            Check(sequence.isDirty, "seq_intro is changed (unsaved)");
        }

        /// <summary>What the user selects in one view, 001 selects in the other.</summary>
        static void Selection(SequenceCanvas _canvas, SequenceDopeSheet _dopesheet, GMBaseTrack _group, GMBaseTrack _track)
        {
            // Clicking the item on the canvas selects its key in the dope sheet, not its track;
            // the check reads that key's frame for the message.
            _canvas.ClickItem(_track);
            Check(_dopesheet.Tracks.SelectedKeys.Single().Track == _track, "clicking spr_player on the canvas selected its key at " + _dopesheet.Tracks.SelectedKeys.Single().Keyframe.Key + " in the dope sheet");
            _canvas.ClickItem(_group);
            Check(_dopesheet.SelectedTracks.Single().Track == _group && _dopesheet.Tracks.SelectedKeys.Count == 0, "clicking the group on the canvas selected its track in the dope sheet and let go of the key");
            // The second argument marks a CTRL+click, which toggles the group off instead of
            // selecting it.
            _canvas.ClickItem(_group, true);
            Check(_dopesheet.SelectedTracks.Count == 0, "CTRL+clicking the group on the canvas deselected its track in the dope sheet");
            _dopesheet.ClickKey(_track, 0f);
            Check(_canvas.SelectedItems.Single().Track == _track, "clicking spr_player's key in the dope sheet selected spr_player on the canvas");
            _dopesheet.ClickTrack(_group);
            Check(_canvas.SelectedItems.Single().Track == _group, "clicking the group's track in the dope sheet selected the group on the canvas, and only it");
            // A null item stands for a click on empty canvas.
            _canvas.ClickItem(null);
            Check(_dopesheet.SelectedTracks.Count == 0 && _dopesheet.Tracks.SelectedKeys.Count == 0, "a click on empty canvas cleared the dope sheet's selection");
        }

        /// <summary>The sequence editor's other default keys: each reaches its [Function].</summary>
        static void Shortcuts(GMSequence _sequence, SequenceCanvas _canvas, SequenceDopeSheet _dopesheet, TabItem _tab, GMBaseTrack _group, GMBaseTrack _track)
        {
            // Each pair is a key and the gizmo mode it should set on every transform gizmo of the
            // canvas.
            foreach (var tool in new[] { ("T", eTransformGizmo.Translate), ("S", eTransformGizmo.Scale), ("R", eTransformGizmo.Rotate), ("Y", eTransformGizmo.Origin) })
            {
                Keyboard.Press(tool.Item1);
                Check(_canvas.TransformGizmoList.All(g => g.CurrentMode == tool.Item2), "the " + tool.Item1 + " key set the canvas tool to " + tool.Item2);
            }
            Keyboard.Press("G");
            Check(_canvas.GridSettings.DisplayGrid && _canvas.ZoomWidget.GridToggleButton.Pressed, "G (toggle_grid) showed the grid and pressed its button");
            Keyboard.Press("CTRL+G");
            Check(_canvas.GridSettings.SnapToGrid && _canvas.ZoomWidget.GridSettingsGadget.SnapToGrid.Checked, "CTRL+G (toggle_grid_snap) turned grid snapping on and ticked its box");
            Keyboard.Press("CTRL+Equals");
            // Zoom is read after zooming in and after zooming out; the second CTRL+= makes the
            // zoom differ from 1 again so CTRL+Enter has something to reset.
            float zoomed = _canvas.Zoom;
            Keyboard.Press("CTRL+Minus");
            float unzoomed = _canvas.Zoom;
            Keyboard.Press("CTRL+Equals");
            Keyboard.Press("CTRL+Enter");
            Check(zoomed > 1f && unzoomed == 1f && _canvas.Zoom == 1f, "CTRL+= zoomed the canvas in (" + zoomed + "), CTRL+- out (" + unzoomed + "), CTRL+Enter reset it");
            // The rulers setting is read first so the check works whichever value the preferences
            // held before the toggle.
            bool rulers = SequenceEditorModule.Preferences.SmartGuidePrefs.EnableRulers;
            Keyboard.Press("CTRL+R");
            Check(PreferencesManager.Get<bool>("machine.Sequences.Smart Guides.EnableRulers") == !rulers, "CTRL+R (toggle_canvas_rulers) set the rulers preference to " + !rulers);

            // Selection is cleared so F2 meets the nothing-selected case that the check covers.
            _dopesheet.DeselectAll();
            Keyboard.Press("F2");
            Check(_tab.EditingTitle, "F2 with nothing selected started renaming the sequence's tab");

            // F7 splits the key under the play head (the key at 0 stretched to 2 frames first).
            _dopesheet.ClickKey(_track, 0f);
            // With the key at 0 clicked, SHIFT+] stretches it to two frames; the play head is then
            // put at 1, inside that key, so F7 splits it into keys at 0 and 1.
            Keyboard.Press("SHIFT+BracketRight");
            _dopesheet.ClickHeader(1f);
            Keyboard.Press("F7");
            Check(Keys(_track).SequenceEqual(new[] { 0f, 1f }), "SHIFT+] stretched the key at 0 and F7 split it at the play head (keys " + Show(Keys(_track)) + ")");

            // The old value is kept so the check holds whichever way auto key started.
            bool autoKey = _sequence.autoRecord;
            Keyboard.Press("F10");
            Check(_sequence.autoRecord == !autoKey, "F10 (sequence_toggle_autokey) switched the sequence's auto key " + (autoKey ? "off" : "on"));

            // Space at the end of a sequence played once starts it from the start.
            SequenceEditorModule module = PluginManager.FindModule<SequenceEditorModule>();
            // The head goes to the sequence's length, frame 60, which is the end case Space
            // handles by rewinding.
            _dopesheet.ClickHeader(_sequence.length);
            Keyboard.Press("Space");
            Check(module.IsSequencePlaying && _sequence.headPosition == 0f, "Space at the end of seq_intro (played once) rewound it to 0 and played it");
            // One frame of playback moves the head past 0, proving it is playing before Space
            // stops it.
            Host.Frames(1);
            float head = _sequence.headPosition;
            Keyboard.Press("Space");
            Check(head > 0f && !module.IsSequencePlaying, "a frame on the head is at " + head + "; Space stopped it");

            // Cut the group with its track and paste it back; duplicate it. (A paste takes copied
            // keys before copied tracks: CTRL+C on the group first lets go of the key copied above.)
            _dopesheet.ClickTrack(_group);
            // After the cut, _group and _track are no longer in the sequence; the pasted group is
            // a new track and is compared to _track by name only.
            Keyboard.Press("CTRL+C");
            Keyboard.Press("CTRL+X");
            Check(_sequence.tracks.Count == 0, "CTRL+X cut the group out of the sequence");
            Keyboard.Press("CTRL+V");
            GMBaseTrack pasted = _sequence.tracks.Single();
            Check(pasted is GMGroupTrack && pasted.tracks.Single().name == _track.name, "CTRL+V pasted the group back with its track");
            _dopesheet.ClickTrack(pasted);
            // Duplicating leaves two groups at the top level, which Reload expects to find after
            // loading.
            Keyboard.Press("CTRL+D");
            Check(_sequence.tracks.Count == 2, "CTRL+D duplicated the group (" + _sequence.tracks.Count + " tracks)");
        }

        /// <summary>At the end, the playback stops a sequence played once and takes a looped one back to the start; a click on the header stops it.</summary>
        static void Playback(GMSequence _sequence, SequenceCanvas _canvas, SequenceDopeSheet _dopesheet, TabItem _tab)
        {
            // The header click at length - 0.5, frame 59.5, leaves half a frame, so one frame of
            // playback reaches the end.
            SequenceEditorModule module = PluginManager.FindModule<SequenceEditorModule>();
            _dopesheet.ClickHeader(_sequence.length - 0.5f);
            Keyboard.Press("Space");
            Host.Frames(1);
            Check(!module.IsSequencePlaying && _sequence.headPosition == _sequence.length, "played once from frame 59.5, the playback stopped at the end (frame " + _sequence.headPosition + ") and the editor stopped playing");
            // This toggle switches the playback type to looped; the canvas's displayed frame is
            // kept to show in the message.
            _tab.FindGadget<ToggleButton>("btn_playbacktype").ClickButton();
            float shown = _canvas.DisplayedKey;
            Keyboard.Press("Space");
            Host.Frames(1);
            Check(module.IsSequencePlaying && _sequence.headPosition == 0f && _canvas.DisplayedKey == 0f, "played looped (" + _sequence.playback + ") from the end, the playback went back to frame 0 and the editor's canvas shows frame " + _canvas.DisplayedKey + " (before: " + shown + ")");
            // The loop runs one more frame before the header click at length + 20, frame 80, which
            // the check expects to stop playback and leave the head at 60.
            Host.Frames(1);
            _dopesheet.ClickHeader(_sequence.length + 20f);
            Check(!module.IsSequencePlaying && _sequence.headPosition == _sequence.length, "a click on the header past the end stopped the play and put the head at the end (frame " + _sequence.headPosition + ")");
        }

        /// <summary>The events button: the events window lists the sequence's events and creates a function for each; the moment button adds a moment.</summary>
        static void EventsAndMoments(GMSequence _sequence, TabItem _tab)
        {
            // The events window is found through the window manager, not the tab.
            _tab.FindGadget<Button>("btn_events").Click();
            EventsWindow events = WindowManager.Main.Find<EventsWindow>();
            Check(events != null && events.FindGadget<ListBox>("list_box").Items.Count == 7, "the events button opened the events window with the 7 events of a sequence");
            // Create gives each event a function named seq_intro_event_ plus the event name and
            // adds the script seq_intro_Events that Reload later expects on disk.
            events.FindGadget<Button>("create_button").Click();
            Check(_sequence.eventToFunction[SequenceEventConstants.create] == "seq_intro_event_create" && Host.Resource<GMScript>("seq_intro_Events") != null,
                "Create named a function for each event (create: " + _sequence.eventToFunction[SequenceEventConstants.create] + ") and added the script seq_intro_Events");

            // The create event's box: a function a script of the project declares is taken, a name no script declares is refused, the cross clears it.
            GUIBase create = events.FindGadget<ListBox>("list_box").Items[0];
            FunctionTextBox box = create.FindGadget<FunctionTextBox>("function_name_textbox");
            box.TypeAndEnter("scr_hello");
            Check(_sequence.eventToFunction[SequenceEventConstants.create] == "scr_hello", "typing scr_hello (the script scr_hello's function) into the create event's box made it the create event's function");
            box.TypeAndEnter("scr_goodbye");
            Check(_sequence.eventToFunction[SequenceEventConstants.create] == "scr_hello" && box.TextColour == SolbeTec.Core.Utils.Colour.Red && create.FindGadget<Image>("red_error_indicator").AllowRender,
                "typing scr_goodbye (no script declares it) was refused: the box turned red, its error mark shows, the create event's function stayed " + _sequence.eventToFunction[SequenceEventConstants.create]);
            box.FindGadget<Button>("function_delete").Click();
            Check(_sequence.eventToFunction[SequenceEventConstants.create] == "" && box.TextColour != SolbeTec.Core.Utils.Colour.Red && !create.FindGadget<Image>("red_error_indicator").AllowRender,
                "the box's cross emptied it and cleared the create event's function (now \"" + _sequence.eventToFunction[SequenceEventConstants.create] + "\") and the error mark");

            // The play head is set to 30 because the moment button adds its moment at the play
            // head.
            _tab.FindGadget<SequenceDopeSheet>("dopesheet").ClickHeader(30f);
            Button moment = _tab.FindGadget<Button>("moments_button");
            moment.Click();
            // A second press at the same frame adds no second moment.
            moment.Click();
            Check(_sequence.moments.GetKeyframes().Select(k => k.Key).SequenceEqual(new[] { 30f }), "the moment button added one moment at the play head, frame 30 (pressed twice)");
            UndoManager.Undo();
            Check(_sequence.moments.GetKeyframes().Count == 0, "undo took the moment away");
            // The moment is added again after the undo, so the project is saved with one moment at
            // 30 as Reload checks.
            moment.Click();
        }

        /// <summary>The user drags spr_player from the asset browser onto the canvas.</summary>
        static void Drop(SequenceCanvas _canvas)
        {
            // A Label tagged with spr_player's id represents the asset-browser entry being
            // dragged; it is dropped at canvas position (10, 20).
            _canvas.DropGadgets(new List<GUIBase> { new Label("spr_player") { Tag = Host.Resource<GMSprite>("spr_player").id } }, 10f, 20f);
        }

        /// <summary>
        /// Opens crv_fade in the curve editor, renames it to crv_alpha through the name box, and
        /// closes the window; the check after closing expects the module gone and the curve saved.
        /// </summary>
        static void Curve()
        {
            GMAnimCurve curve = Host.Resource<GMAnimCurve>("crv_fade");
            Command("open_curve_editor", new List<IdReference> { curve.id });
            Window window = Host.FindWindow("AnimCurveEditor");
            Check(PluginManager.FindModule<AnimationCurveModule>() != null && window.Model == curve && window.LocaliseArgs[0] == "crv_fade", "open_curve_editor opened the curve editor on crv_fade");
            window.FindGadget<TextBox>("name").EnterValue("crv_alpha");
            Check(window.LocaliseArgs[0] == "crv_alpha", "renamed to crv_alpha, the curve editor's title followed");
            window.Close();
            // A frame lets the studio finish the close before the module and dirty flag are
            // checked.
            Host.Frames(1);
            Check(PluginManager.FindModule<AnimationCurveModule>() == null && !curve.isDirty, "closing the curve editor saved crv_alpha and closed the module");
        }

        /// <summary>
        /// The emitter editor is renamed but left open, so its window is still open when Reload
        /// saves the layout and Restored can find it reopened.
        /// </summary>
        static void Emitter()
        {
            GMAudioEmitter emitter = Host.Resource<GMAudioEmitter>("emt_main");
            Command("open_audio_emitter_editor", new List<IdReference> { emitter.id });
            Window window = Host.FindWindow("AudioEmitterEditor");
            Check(PluginManager.FindModule<AudioEmitterModule>() != null && window != null, "open_audio_emitter_editor opened the emitter editor on emt_main");
            window.FindGadget<TextBox>("name").EnterValue("emt_ambient");
            Check(emitter.name == "emt_ambient" && window.LocaliseArgs[0] == "emt_ambient", "the name typed in the editor renamed the emitter and its window title: " + emitter.name);
        }

        /// <summary>
        /// The shape viewer is opened on the vector sprite made by MakeProject and left open for
        /// the saved layout.
        /// </summary>
        static void ShapeViewer()
        {
            GMSprite shape = Host.Resource<GMSprite>("spr_shape");
            Command("yy_open_shape_viewer", new List<IdReference> { shape.id });
            Window window = Host.FindWindow("ShapeViewerEditor");
            Check(PluginManager.FindModule<ShapeViewerModule>() != null && window != null && window.LocaliseArgs[0] == "spr_shape", "yy_open_shape_viewer opened the shape viewer on spr_shape");
        }

        /// <summary>
        /// The user opens the curve editor again and saves (the studio writes the project and its
        /// layout), closes the project and opens it: 003 loads the editors' changes again.
        /// </summary>
        static void Reload(string _yyp)
        {
            // Reopening the curve editor puts its window in the layout the save writes, which
            // Restored later checks.
            Command("open_curve_editor", new List<IdReference> { Host.Resource<GMAnimCurve>("crv_alpha").id });
            // The script's path is taken while the project is still open, before it is saved and
            // closed.
            string script = Host.Resource<GMScript>("seq_intro_Events").adapter<GMScriptAdapter>().GetScriptPath();
            Studio.SaveProject();
            // The plug-in writes the event functions' script when told the project is saved; the studio runs on until it is written.
            Host.FramesUntil(() => File.Exists(script) && File.ReadAllText(script).Contains("function seq_intro_event_create()"));
            // If the wait ran out without the file, ReadAllText throws or the check fails, and
            // either way the run stops.
            Check(File.ReadAllText(script).Contains("function seq_intro_event_step()"), "the save wrote the event function stubs to " + script);
            Studio.CloseProject();
            // EditorWindows matches windows whose names end in Editor, which covers the three
            // editor windows opened above.
            Check(PluginManager.Modules.Count == 0 && EditorWindows().Count == 0, "closing the project closed the four editors");
            Studio.OpenProject(_yyp);
            GMSequence sequence = Host.Resource<GMSequence>("seq_intro");
            // The first top-level group holds one track, the pasted spr_player, whose keys {0, 1}
            // come from the stretch and split in Shortcuts.
            GMBaseTrack track = sequence.tracks.First().tracks.Single();
            Check(sequence.tracks.Count == 2 && Keys(track).SequenceEqual(new[] { 0f, 1f }), "saved and loaded again: seq_intro has its two groups, the track's keys " + Show(Keys(track)));
            Check(!sequence.autoRecord && sequence.moments.GetKeyframes().Single().Key == 30f && sequence.eventToFunction[SequenceEventConstants.step] == "seq_intro_event_step", "saved and loaded again: auto key off, the moment at 30, the event functions");
            Check(Host.Resource<GMAnimCurve>("crv_alpha") != null, "saved and loaded again: the curve is crv_alpha");
            Check(Host.Resource<GMAudioEmitter>("emt_ambient") != null, "saved and loaded again: the emitter is emt_ambient");
        }

        /// <summary>What the studio restored from the saved layout when the project opened: 001's editors, each on its resource of the reopened project.</summary>
        static void Restored()
        {
            // Nothing reopens the editors after the project loads, so any module or window found
            // here came from the saved layout.
            SequenceEditorModule module = PluginManager.FindModule<SequenceEditorModule>();
            TabItem tab = SolbeTec.GUI.Panels.DesktopTabs.Tabs.Last();
            Check(module?.SequenceResource == Host.Resource<GMSequence>("seq_intro") && tab.Label == "seq_intro" && tab.FindGadget<SequenceCanvas>("sequence_canvas").GridSettings.DisplayGrid,
                "the layout reopened the sequence editor on seq_intro in its tab " + tab.Label + ", its canvas showing the grid as saved");
            // Each tuple is a window name, the resource it should show and the module type that
            // should be running for it.
            foreach (var editor in new[] { ("AnimCurveEditor", "crv_alpha", typeof(AnimationCurveModule)), ("AudioEmitterEditor", "emt_ambient", typeof(AudioEmitterModule)), ("ShapeViewerEditor", "spr_shape", typeof(ShapeViewerModule)) })
            {
                Window window = Host.FindWindow(editor.Item1);
                Check(PluginManager.Modules.Any(m => m.GetType() == editor.Item3) && window?.Model == Host.Resource<ResourceBase>(editor.Item2) && window.LocaliseArgs[0] == editor.Item2,
                    "the layout reopened " + editor.Item3.Name + " in window " + editor.Item1 + " on " + (window?.Model as ResourceBase)?.name);
            }
        }

        /// <summary>
        /// Lists windows whose names end in Editor; Reload expects none left after the project is
        /// closed.
        /// </summary>
        static List<Window> EditorWindows()
        {
            return WindowManager.Main.Windows.Where(w => w.Name != null && w.Name.EndsWith("Editor")).ToList();
        }

        /// <summary>
        /// Runs a plug-in command, then two frames so the editor it opens has a module and window
        /// before the caller looks them up.
        /// </summary>
        static void Command(string _name, params object[] _args)
        {
            SolbeTec.Plugins.Command.execute(_name, _args);
            Host.Frames(2);
        }

        /// <summary>
        /// Returns a track's key frame positions in the order the keyframe store gives them; the
        /// checks compare them to ordered arrays such as {0, 11}.
        /// </summary>
        static float[] Keys(GMBaseTrack _track)
        {
            return _track.adapter<GMTrackAdapter>().getKeyframeStore().GetKeyframes().Select(k => k.Key).ToArray();
        }

        static string Show(float[] _keys) { return string.Join(", ", _keys); }

        /// <summary>
        /// A failed check prints NO and then throws, so the run stops at the first failure and
        /// later jobs never see a broken state.
        /// </summary>
        static void Check(bool _ok, string _what)
        {
            Console.WriteLine((_ok ? "  yes: " : "  NO: ") + _what);
            if (!_ok)
                throw new Exception("check failed: " + _what);
        }
    }
}
