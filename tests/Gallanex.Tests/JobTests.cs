/*
 * Drives the studio's editors through their GUI objects, commands and key presses inside one
 * shared studio from StudioFixture, provided by the studio collection. Most tests open a new
 * sequence with OpenNewSequence, which yields the resource, its editor tab and the dopesheet. They
 * act through sprite drops, clicks and Keyboard.Press, then check the resource, undo and the
 * editors' state. Those tests close the sequence editors in finally, so the next test does not
 * start inside them. The rest open the curve, emitter and shape editors by command, check the
 * inspector preview, or read the registered preferences.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gallanex.Example;
using Gallanex.Modules.AnimCurve;
using Gallanex.Modules.AudioEmitter;
using Gallanex.Modules.Sequence;
using Gallanex.Modules.ShapeViewer;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Input;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace Gallanex.Tests
{
    [Collection("studio")]
    public class JobTests
    {
        /// <summary>
        /// The fixture is shared by the whole studio collection, so changes one test leaves in the
        /// studio are seen by the next.
        /// </summary>
        private readonly StudioFixture m_studio;

        public JobTests(StudioFixture _studio) { m_studio = _studio; }

        [Fact]
        public void SequenceEditor_DroppedSprites_GoWhereTheSelectionSays_AndAreGrouped()
        {
            var (sequence, tab, dopesheet) = m_studio.OpenNewSequence("seq_tracks");
            try
            {
                // Opening the sequence must load a sequence editor module bound to that resource.
                Assert.NotNull(PluginManager.Modules.OfType<SequenceEditorModule>().FirstOrDefault(m => m.SequenceResource == sequence));
                StudioFixture.DropSprite(tab);
                StudioFixture.DropSprite(tab);
                GMBaseTrack a = sequence.tracks[0], b = sequence.tracks[1];
                // Each dropped sprite becomes its own track, named after the sprite, in drop
                // order.
                Assert.All(sequence.tracks, t => Assert.Equal("spr_player", t.name));
                dopesheet.ClickTrack(a);
                // Passing true adds b to the selection instead of replacing a, so grouping takes
                // both tracks.
                dopesheet.ClickTrack(b, true);
                PluginManager.Execute("sequence_editor_group_selected");
                // Grouping replaces the two top-level tracks with one group holding a and then b.
                GMBaseTrack group = Assert.IsType<GMGroupTrack>(sequence.tracks.Single());
                Assert.Equal(new[] { a, b }, group.tracks);
                Assert.Equal("Group", group.name); // SequenceTrackGroupName in the studio's english.csv

                // With b selected inside the group, the next drop lands in the group after b
                // rather than at the top level. One undo removes just that track.
                dopesheet.ClickTrack(b);
                StudioFixture.DropSprite(tab);
                Assert.Equal(3, group.tracks.Count);
                Assert.Same(b, group.tracks[2]);
                UndoManager.Undo();
                Assert.Equal(new[] { a, b }, group.tracks);
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void SequenceEditor_KeyShortcuts_AddMoveCopyPaste_UndoAndDelete()
        {
            var (sequence, tab, dopesheet) = m_studio.OpenNewSequence("seq_keys");
            try
            {
                StudioFixture.DropSprite(tab);
                GMBaseTrack track = sequence.tracks.Single();
                dopesheet.ClickTrack(track);
                sequence.headPosition = 10f;
                // F9 adds a key at the head, 10, beside the key at 0 that the track already has.
                // CTRL+Right moves the selected key from 10 to 11, CTRL+C copies it, and CTRL+V
                // pastes it at the new head, 20.
                Keyboard.Press("F9");
                dopesheet.ClickKey(track, 10f);
                Keyboard.Press("CTRL+Right");
                Keyboard.Press("CTRL+C");
                sequence.headPosition = 20f;
                Keyboard.Press("CTRL+V");
                Assert.Equal(new[] { 0f, 11f, 20f }, StudioFixture.Keys(track));
                // Undo removes only the pasted key.
                UndoManager.Undo();
                Assert.Equal(new[] { 0f, 11f }, StudioFixture.Keys(track));

                dopesheet.ClickKey(track, 11f);
                // Delete acts on the selection: a selected key removes only that key, and a
                // selected track removes the whole track.
                Keyboard.Press("Delete");
                Assert.Equal(new[] { 0f }, StudioFixture.Keys(track));
                dopesheet.ClickTrack(track);
                Keyboard.Press("Delete");
                Assert.Empty(sequence.tracks);
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void SequenceEditor_DefaultKeys_ReachTheirFunctions()
        {
            var (sequence, tab, dopesheet) = m_studio.OpenNewSequence("seq_functions");
            try
            {
                StudioFixture.DropSprite(tab);
                SequenceCanvas canvas = tab.FindGadget<SequenceCanvas>("sequence_canvas");
                // R puts every transform gizmo in rotate mode. G toggles the grid, and the result
                // of Keyboard.Press must name toggle_grid. CTRL+G turns snapping on, F2 starts
                // editing the tab's title, and F10 flips auto-record.
                Keyboard.Press("R");
                Assert.All(canvas.TransformGizmoList, g => Assert.Equal(eTransformGizmo.Rotate, g.CurrentMode));
                bool grid = canvas.GridSettings.DisplayGrid;
                Assert.Contains("toggle_grid", Keyboard.Press("G"));
                Assert.NotEqual(grid, canvas.GridSettings.DisplayGrid);
                Keyboard.Press("CTRL+G");
                Assert.True(canvas.GridSettings.SnapToGrid);
                Keyboard.Press("F2");
                Assert.True(tab.EditingTitle);
                bool autoKey = sequence.autoRecord;
                Keyboard.Press("F10");
                Assert.NotEqual(autoKey, sequence.autoRecord);

                // Space with the head at the end restarts playback from 0, and a single frame of
                // playback moves the head forward again.
                sequence.headPosition = sequence.length;
                Keyboard.Press("Space");
                Assert.Equal(0f, sequence.headPosition);
                Host.Frames(1);
                Assert.True(sequence.headPosition > 0f);
                Keyboard.Press("Space");
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void SequenceEditor_EventsButton_NamesAFunctionPerEvent_AndTheSaveWritesThem()
        {
            var (sequence, tab, _) = m_studio.OpenNewSequence("seq_events");
            try
            {
                // The events list has seven rows. create_button names a function for each event
                // from the sequence's name and the event's name, as seq_events_event_step shows.
                tab.FindGadget<Button>("btn_events").Click();
                EventsWindow events = WindowManager.Main.Find<EventsWindow>();
                Assert.Equal(7, events.FindGadget<ListBox>("list_box").Items.Count);
                events.FindGadget<Button>("create_button").Click();
                Assert.Equal("seq_events_event_step", sequence.eventToFunction[SequenceEventConstants.step]);
                // The script's path is taken before saving. The save is then awaited frame by
                // frame until the file holds the create function.
                string script = Host.Resource<GMScript>("seq_events_Events").adapter<GMScriptAdapter>().GetScriptPath();
                Studio.SaveProject();
                Host.FramesUntil(() => File.Exists(script) && File.ReadAllText(script).Contains("function seq_events_event_create()"));
                Assert.Contains("function seq_events_event_create()", File.ReadAllText(script));
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void SequenceEditor_HeaderClickMovesTheHead_PlaybackStopsAtTheEnd_SelectionsSyncTheViews()
        {
            var (sequence, tab, dopesheet) = m_studio.OpenNewSequence("seq_sync");
            try
            {
                StudioFixture.DropSprite(tab);
                GMBaseTrack track = sequence.tracks.Single();
                SequenceCanvas canvas = tab.FindGadget<SequenceCanvas>("sequence_canvas");
                SequenceEditorModule module = PluginManager.Modules.OfType<SequenceEditorModule>().Single(m => m.SequenceResource == sequence);
                dopesheet.ClickTrack(track);
                // Clicking the header at 10 moves the head there, so F9 adds a key at 10.
                dopesheet.ClickHeader(10f);
                Keyboard.Press("F9");
                Assert.Equal(new[] { 0f, 10f }, StudioFixture.Keys(track));
                dopesheet.ClickKey(track, 10f);
                // A key selected in the dopesheet selects its track's item on the canvas.
                // Selection on the canvas flows the other way too: clicking nothing empties the
                // dopesheet's selected keys, and clicking the item selects its key.
                Assert.Same(track, canvas.SelectedItems.Single().Track);
                canvas.ClickItem(null);
                Assert.Empty(dopesheet.Tracks.SelectedKeys);
                canvas.ClickItem(track);
                Assert.Same(track, dopesheet.Tracks.SelectedKeys.Single().Track);

                // From 59.5, one frame of playback leaves the head at 60, and the module no longer
                // reports that it is playing.
                dopesheet.ClickHeader(59.5f);
                Keyboard.Press("Space");
                Host.Frames(1);
                Assert.Equal(60f, sequence.headPosition);
                Assert.False(module.IsSequencePlaying);
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void EventsWindow_TakesAFunctionOfTheScripts_RefusesAnUnknownName_TheCrossClearsIt()
        {
            var (sequence, tab, _) = m_studio.OpenNewSequence("seq_function_box");
            try
            {
                tab.FindGadget<Button>("btn_events").Click();
                // Items[0] is the row for the create event. scr_hello is accepted, while
                // scr_goodbye is refused without replacing it and lights the red error indicator.
                // The cross then clears the name to an empty string.
                GUIBase create = WindowManager.Main.Find<EventsWindow>().FindGadget<ListBox>("list_box").Items[0];
                FunctionTextBox box = create.FindGadget<FunctionTextBox>("function_name_textbox");
                box.TypeAndEnter("scr_hello");
                box.TypeAndEnter("scr_goodbye");
                Assert.Equal("scr_hello", sequence.eventToFunction[SequenceEventConstants.create]);
                Assert.True(create.FindGadget<Image>("red_error_indicator").AllowRender);
                create.FindGadget<Button>("function_delete").Click();
                Assert.Equal("", sequence.eventToFunction[SequenceEventConstants.create]);
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void SequenceEditor_MomentButton_AddsOneMomentAtTheHead_Undoably()
        {
            var (sequence, tab, _) = m_studio.OpenNewSequence("seq_moments");
            try
            {
                StudioFixture.DropSprite(tab);
                sequence.headPosition = 30f;
                Button moment = tab.FindGadget<Button>("moments_button");
                // A second click at the same head position adds no second moment, so one undo
                // leaves none.
                moment.Click();
                moment.Click();
                Assert.Equal(30f, sequence.moments.GetKeyframes().Single().Key);
                UndoManager.Undo();
                Assert.Empty(sequence.moments.GetKeyframes());
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void ProjectLayout_SavedWithEditorsOpen_IsRestoredWhenTheProjectOpensAgain()
        {
            // The sequence and the new curve and emitter resources exist before the save, so the
            // saved layout can refer to them.
            m_studio.OpenNewSequence("seq_layout");
            GMProject project = ProjectInfo.Current;
            project.AddResourceToProject(new GMAnimCurve { name = "crv_layout" }, project);
            project.AddResourceToProject(new GMAudioEmitter { name = "emt_layout" }, project);
            try
            {
                Command.execute("open_curve_editor", new List<IdReference> { Host.Resource<GMAnimCurve>("crv_layout").id });
                Command.execute("open_audio_emitter_editor", new List<IdReference> { Host.Resource<GMAudioEmitter>("emt_layout").id });
                Command.execute("yy_open_shape_viewer", new List<IdReference> { Host.Resource<GMSprite>("spr_shape").id });
                Studio.SaveProject();
                Studio.CloseProject();
                Studio.OpenProject(m_studio.Yyp);
                // After closing and reopening, the sequence editor is bound to seq_layout again,
                // its tab is last, and each other editor window is restored on its resource.
                Assert.Same(Host.Resource<GMSequence>("seq_layout"), PluginManager.FindModule<SequenceEditorModule>().SequenceResource);
                Assert.Equal("seq_layout", SolbeTec.GUI.Panels.DesktopTabs.Tabs.Last().Label);
                Assert.Same(Host.Resource<GMAnimCurve>("crv_layout"), Host.FindWindow("AnimCurveEditor").Model);
                Assert.Contains(WindowManager.Main.Windows, w => w.Name == "AudioEmitterEditor" && w.Model == Host.Resource<GMAudioEmitter>("emt_layout"));
                Assert.Contains(WindowManager.Main.Windows, w => w.Name == "ShapeViewerEditor" && w.Model == Host.Resource<GMSprite>("spr_shape"));
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void InspectorExtension_GivesASequenceItsPreview()
        {
            GMSequence sequence = Host.Resource<GMSequence>("seq_intro");
            // A sequence gets a preview gadget whose Source is that sequence, while a sprite gets
            // no preview.
            SequencePreviewGadget preview = Assert.IsType<SequencePreviewGadget>(Host.InspectorPreview(sequence));
            Assert.Same(sequence, preview.Source);
            Assert.Null(Host.InspectorPreview(Host.Resource<GMSprite>("spr_player")));
        }

        [Fact]
        public void CurveEditor_OpensOnTheCurve_TitleFollowsItsName_ClosingSavesIt()
        {
            GMAnimCurve curve = Host.Resource<GMAnimCurve>("crv_fade");
            Command.execute("open_curve_editor", new List<IdReference> { curve.id });
            Assert.NotNull(PluginManager.FindModule<AnimationCurveModule>());
            Window window = Host.FindWindow("AnimCurveEditor");
            Assert.Same(curve, window.Model);
            // Renaming through the name box updates the window's title argument. Closing the
            // window and letting one frame pass unloads the module and leaves the curve not dirty.
            window.FindGadget<TextBox>("name").EnterValue("crv_test");
            Assert.Equal("crv_test", window.LocaliseArgs[0]);
            window.Close();
            Host.Frames(1);
            Assert.Null(PluginManager.FindModule<AnimationCurveModule>());
            Assert.False(curve.isDirty);
        }

        [Fact]
        public void EmitterEditor_ChangesAValue_AndItsTitleFollows()
        {
            GMAudioEmitter emitter = Host.Resource<GMAudioEmitter>("emt_main");
            Command.execute("open_audio_emitter_editor", new List<IdReference> { emitter.id });
            Assert.NotNull(PluginManager.FindModule<AudioEmitterModule>());
            Window window = Host.FindWindow("AudioEmitterEditor");
            // Entering a name renames the emitter itself and updates the title argument.
            window.FindGadget<TextBox>("name").EnterValue("emt_test");
            Assert.Equal("emt_test", emitter.name);
            Assert.Equal("emt_test", window.LocaliseArgs[0]);
        }

        [Fact]
        public void ShapeViewer_OpensOnAVectorSprite()
        {
            // Two sprites are passed, but only one shape viewer module opens, on spr_shape.
            Command.execute("yy_open_shape_viewer", new List<IdReference> { Host.Resource<GMSprite>("spr_shape").id, Host.Resource<GMSprite>("spr_player").id });
            Assert.Single(PluginManager.Modules.OfType<ShapeViewerModule>());
            Assert.Equal("spr_shape", Host.FindWindow("ShapeViewerEditor").LocaliseArgs[0]);
        }

        [Fact]
        public void SequencePrefs_AreRegisteredWithThePreferences()
        {
            // The sequence preferences can be read under cloud.Sequences keys with the values
            // shown, and the module exposes its own preference object.
            Assert.True(PreferencesManager.Get<bool>("cloud.Sequences.Stop Playback Canvas Click"));
            Assert.Equal(1000, PreferencesManager.Get<int>("cloud.Sequences.Overlap Selection Delay"));
            Assert.Equal(6, SequenceEditorModule.Preferences.TranslationPathInsertionMargin);
        }
    }
}
