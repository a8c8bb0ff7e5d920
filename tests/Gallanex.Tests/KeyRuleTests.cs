using System.Linq;
using SolbeTec.GUI.Input;
using SolbeTec.Resources;
using Xunit;

namespace Gallanex.Tests
{
    /// <summary>The key rules the sequence editor's copy, paste and move shortcuts rest on.</summary>
    [Collection("studio")]
    public class KeyRuleTests
    {
        private readonly StudioFixture m_studio;

        public KeyRuleTests(StudioFixture _studio) { m_studio = _studio; }

        [Fact]
        public void Paste_WithNoTrackSelected_KeepsEachKeyOnItsTrackAndTheirDistance_AndReplacesAKeyThere()
        {
            var (sequence, _, dopesheet) = m_studio.OpenNewSequence("seq_paste");
            try
            {
                GMBaseTrack position = sequence.tracks.Single().tracks.Single();
                dopesheet.ClickTrack(position);
                foreach (float head in new[] { 5f, 8f, 30f })
                {
                    sequence.headPosition = head;
                    Keyboard.Press("F9");
                }
                dopesheet.DeselectAll();
                dopesheet.ClickKey(position, 5f);
                dopesheet.ClickKey(position, 8f, true);
                Keyboard.Press("CTRL+C");
                dopesheet.DeselectAll();
                dopesheet.ClickTracksArea();
                sequence.headPosition = 27f;
                Keyboard.Press("CTRL+V");
                Assert.Equal(new[] { 0f, 5f, 8f, 27f, 30f }, StudioFixture.Keys(position));
            }
            finally { m_studio.CloseSequenceEditors(); }
        }

        [Fact]
        public void Move_StaysOnWholeFramesInsideTheSequence_AndNeverOntoAnotherKey()
        {
            var (sequence, _, dopesheet) = m_studio.OpenNewSequence("seq_move");
            try
            {
                GMBaseTrack position = sequence.tracks.Single().tracks.Single();
                dopesheet.ClickTrack(position);
                sequence.headPosition = 55.4f;
                Keyboard.Press("F9");
                Assert.Equal(new[] { 0f, 55f }, StudioFixture.Keys(position));
                dopesheet.ClickKey(position, 55f);
                Keyboard.Press("CTRL+SHIFT+Right");
                Assert.Equal(new[] { 0f, 59f }, StudioFixture.Keys(position));
                for (int i = 0; i < 6; ++i)
                    Keyboard.Press("CTRL+SHIFT+Left");
                Assert.Equal(new[] { 0f, 9f }, StudioFixture.Keys(position));
            }
            finally { m_studio.CloseSequenceEditors(); }
        }
    }
}
