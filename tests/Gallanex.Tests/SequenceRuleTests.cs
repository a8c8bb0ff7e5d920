/*
 * Each test drives the sequence editor through the shared studio fixture, which xUnit builds once
 * for the "studio" collection and passes to the constructor. Every test opens a new sequence,
 * drops the sprite onto its canvas, acts through dopesheet clicks, key presses or canvas events,
 * and asserts on the sequence's tracks or the dopesheet selection. The `finally` blocks close the
 * editors whether or not an assertion fails.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Input;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace Gallanex.Tests
{
    /// <summary>Rules of the sequence editor's own code (001).</summary>
    [Collection("studio")]
    public class SequenceRuleTests
    {
        private readonly StudioFixture m_studio;

        public SequenceRuleTests(StudioFixture _studio) { m_studio = _studio; }

        [Fact]
        public void PastingAGroupCopiedWithItsChild_PastesTheGroupOnce_WithTheChildInIt()
        {
            var (sequence, tab, dopesheet) = m_studio.OpenNewSequence("seq_group_paste");
            try
            {
                StudioFixture.DropSprite(tab);
                dopesheet.ClickTrack(sequence.tracks.Single());
                PluginManager.Execute("sequence_editor_group_selected");
                GMBaseTrack group = sequence.tracks.Single();
                dopesheet.ClickTrack(group);
                // The second click passes true, so the group and its child are both selected when
                // CTRL+C copies.
                dopesheet.ClickTrack(group.tracks.Single(), true);
                Keyboard.Press("CTRL+C");
                Keyboard.Press("CTRL+V");
                // The paste adds one top-level track, so there are two groups and no loose copy of
                // the child.
                Assert.Equal(2, sequence.tracks.Count);
                // Each top-level track must be a group whose only child is the sprite's track, so
                // the child is inside the pasted group and not pasted a second time.
                Assert.All(sequence.tracks, t => Assert.Equal("spr_player", Assert.IsType<GMGroupTrack>(t).tracks.Single().name));
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void ACanvasItemWithoutATrack_LeavesTheSelectionSyncOn()
        {
            var (sequence, tab, dopesheet) = m_studio.OpenNewSequence("seq_trackless");
            try
            {
                StudioFixture.DropSprite(tab);
                SequenceCanvas canvas = tab.FindGadget<SequenceCanvas>("sequence_canvas");
                dopesheet.ClickTrack(sequence.tracks.Single());
                // GetUninitializedObject builds the item without running any constructor, so all
                // its fields hold default values and it carries no track.
                canvas.OnCanvasItemSelected.Throw((CanvasItem)RuntimeHelpers.GetUninitializedObject(typeof(CanvasItem)), true);
                canvas.ClickItem(null);
                // An empty selection after clicking empty canvas shows that the canvas still
                // passes selections on to the dopesheet after the trackless item.
                Assert.Empty(dopesheet.SelectedTracks);
            }
            finally { m_studio.CloseSequenceEditors(); }
        }
    }
}
