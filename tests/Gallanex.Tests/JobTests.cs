using System.Collections.Generic;
using System.Linq;
using Gallanex.Example;
using Gallanex.Modules.AnimCurve;
using Gallanex.Modules.AudioEmitter;
using Gallanex.Modules.Sequence;
using Gallanex.Modules.ShapeViewer;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Input;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace Gallanex.Tests
{
    [Collection("studio")]
    public class JobTests
    {
        private readonly StudioFixture m_studio;

        public JobTests(StudioFixture _studio) { m_studio = _studio; }

        [Fact]
        public void SequenceEditor_AddTrackAndKey_MoveCopyPasteUndo_ChangesTheSequence()
        {
            var (sequence, _, dopesheet) = m_studio.OpenNewSequence("seq_job");
            try
            {
                Assert.NotNull(PluginManager.Modules.OfType<SequenceEditorModule>().FirstOrDefault(m => m.SequenceResource == sequence));
                GMBaseTrack position = sequence.tracks.Single().tracks.Single(t => t.name == "position");
                dopesheet.ClickTrack(position);
                sequence.headPosition = 10f;
                Keyboard.Press("F9");
                dopesheet.ClickKey(position, 10f);
                Keyboard.Press("CTRL+Right");
                Keyboard.Press("CTRL+C");
                sequence.headPosition = 20f;
                Keyboard.Press("CTRL+V");
                Assert.Equal(new[] { 0f, 11f, 20f }, StudioFixture.Keys(position));
                UndoManager.Undo();
                Assert.Equal(new[] { 0f, 11f }, StudioFixture.Keys(position));
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void CurveEditor_AddsAPointToAChannel()
        {
            GMAnimCurve curve = Host.Resource<GMAnimCurve>("crv_fade");
            Command.execute("open_curve_editor", new List<IdReference> { curve.id });
            Assert.NotNull(PluginManager.FindModule<AnimationCurveModule>());
            int before = curve.GetChannel(0).points.Count;
            Host.FindWindow("AnimCurveEditor").FindGadget<AnimCurveGadget>("curve_view").AddPoint(0, 0.75f, 0.5f);
            Assert.Equal(before + 1, curve.GetChannel(0).points.Count);
        }

        [Fact]
        public void EmitterEditor_ChangesAValue_AndItsTitleFollows()
        {
            GMAudioEmitter emitter = Host.Resource<GMAudioEmitter>("emt_main");
            Command.execute("open_audio_emitter_editor", new List<IdReference> { emitter.id });
            Assert.NotNull(PluginManager.FindModule<AudioEmitterModule>());
            Window window = Host.FindWindow("AudioEmitterEditor");
            window.FindGadget<TextBox>("name").EnterValue("emt_test");
            Assert.Equal("emt_test", emitter.name);
            Assert.Equal("emt_test", window.LocaliseArgs[0]);
        }

        [Fact]
        public void ShapeViewer_OpensOnAVectorSprite()
        {
            Command.execute("yy_open_shape_viewer", new List<IdReference> { Host.Resource<GMSprite>("spr_shape").id, Host.Resource<GMSprite>("spr_player").id });
            Assert.Single(PluginManager.Modules.OfType<ShapeViewerModule>());
            Assert.Equal("spr_shape", Host.FindWindow("ShapeViewerEditor").LocaliseArgs[0]);
        }

        [Fact]
        public void SequencePrefs_AreRegisteredWithThePreferences()
        {
            Assert.True(PreferencesManager.Get<bool>("cloud.Sequences.Stop Playback Canvas Click"));
            Assert.Equal(1000, PreferencesManager.Get<int>("cloud.Sequences.Overlap Selection Delay"));
            Assert.Equal(6, SequenceEditorModule.Preferences.TranslationPathInsertionMargin);
        }

        [Fact]
        public void DefaultKey_ReachesItsFunction()
        {
            var (_, canvas, _) = m_studio.OpenNewSequence("seq_keys");
            try
            {
                bool before = canvas.GridSettings.DisplayGrid;
                Assert.Contains("toggle_grid", Keyboard.Press("G"));
                Assert.NotEqual(before, canvas.GridSettings.DisplayGrid);
            }
            finally { m_studio.CloseSequenceEditors(); }
        }
    }
}
