using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gallanex.Example;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using Xunit;

namespace Gallanex.Tests
{
    /// <summary>The studio started once, with the plug-in loaded from Gallanex.dll and the example's project open.</summary>
    public sealed class StudioFixture : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "gallanex-tests-" + Guid.NewGuid().ToString("N"));

        public string Yyp { get; }

        public StudioFixture()
        {
            string root = m_root;
            Host.Start(root);
            Host.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Gallanex.dll"));
            Yyp = Host.MakeProject(Path.Combine(root, "project"));
            Studio.OpenProject(Yyp);
        }

        public void Dispose()
        {
            Studio.CloseProject();
            try { Directory.Delete(m_root, true); } catch (IOException) { }
        }

        /// <summary>A new sequence (length 60) open in the sequence editor, in the tab returned.</summary>
        public (GMSequence Sequence, TabItem Tab, SequenceDopeSheet DopeSheet) OpenNewSequence(string _name)
        {
            GMProject project = ProjectInfo.Current;
            GMSequence sequence = new GMSequence { name = _name, length = 60f, playbackSpeed = 60f };
            project.AddResourceToProject(sequence, project);
            Command.execute("open_sequence_editor", new List<IdReference> { sequence.id });
            Host.Frames(1);
            TabItem tab = SolbeTec.GUI.Panels.DesktopTabs.Tabs.Last();
            return (sequence, tab, tab.FindGadget<SequenceDopeSheet>("dopesheet"));
        }

        /// <summary>The user drags spr_player from the asset browser onto the sequence canvas of the tab.</summary>
        public static void DropSprite(TabItem _tab)
        {
            _tab.FindGadget<SequenceCanvas>("sequence_canvas").DropGadgets(new List<GUIBase> { new Label("spr_player") { Tag = Host.Resource<GMSprite>("spr_player").id } }, 0f, 0f);
        }

        /// <summary>Closes every sequence editor, so the next key press reaches only the next one.</summary>
        public void CloseSequenceEditors()
        {
            PluginManager.Execute("close_sequence_editor");
            Host.Frames(2);
        }

        public static float[] Keys(GMBaseTrack _track)
        {
            return _track.adapter<GMTrackAdapter>().getKeyframeStore().GetKeyframes().Select(k => k.Key).ToArray();
        }
    }

    [CollectionDefinition("studio", DisableParallelization = true)]
    public class StudioCollection : ICollectionFixture<StudioFixture>
    {
    }
}
