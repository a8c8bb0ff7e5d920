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
        public static int Main(string[] _args)
        {
            try { return Run(_args); }
            catch (Exception e) { Console.WriteLine(e); return 1; }
        }

        static int Run(string[] _args)
        {
            string root = Path.GetFullPath(_args.Length > 0 ? _args[0] : Path.Combine(Path.GetTempPath(), "gallanex-example"));
            Directory.CreateDirectory(root);
            Host.Start(root);
            List<PluginConfig> configs = Host.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Gallanex.dll"));
            Console.WriteLine("plug-in: " + string.Join(", ", configs.Select(c => c.Name)) + "; commands: " + string.Join(", ", configs.SelectMany(c => c.Commands).Select(c => c.TriggerEvent)));
            Check(PreferencesManager.Get<int>("machine.Sequences.Translation Path Insertion") == 6, "SequencePrefs registered with the preferences (translation path margin 6)");

            string yyp = Host.MakeProject(Path.Combine(root, "project"));
            Studio.OpenProject(yyp);
            Console.WriteLine("project loaded by 003: " + yyp);

            Sequence();
            Curve();
            Emitter();
            ShapeViewer();
            Reload(yyp);
            Console.WriteLine("all jobs done");
            return 0;
        }

        static void Sequence()
        {
            GMSequence sequence = Host.Resource<GMSequence>("seq_intro");
            GMSprite player = Host.Resource<GMSprite>("spr_player");
            Command("open_sequence_editor", new List<IdReference> { sequence.id });
            SequenceEditorModule module = PluginManager.FindModule<SequenceEditorModule>();
            Check(module != null && module.SequenceResource == sequence, "open_sequence_editor opened the sequence editor on seq_intro");
            TabItem tab = SolbeTec.GUI.Panels.DesktopTabs.Tabs.Last();
            SequenceCanvas canvas = tab.FindGadget<SequenceCanvas>("sequence_canvas");
            SequenceDopeSheet dopesheet = tab.FindGadget<SequenceDopeSheet>("dopesheet");
            int tracksBefore = sequence.tracks.Count;

            // Add a track: the user drags spr_player from the asset browser onto the canvas.
            canvas.DropGadgets(new List<GUIBase> { new Label("spr_player") { Tag = player.id } }, 10f, 20f);
            GMBaseTrack track = sequence.tracks.First();
            GMBaseTrack position = track.tracks.First(t => t.name == "position");
            Check(sequence.tracks.Count == tracksBefore + 1 && track is GMGraphicTrack, "dropping spr_player added a sprite track (" + sequence.tracks.Count + " tracks)");

            // Add a key: select the position track, play head to frame 10, F9.
            dopesheet.ClickTrack(position);
            sequence.headPosition = 10f;
            Keyboard.Press("F9");
            Check(Keys(position).SequenceEqual(new[] { 0f, 10f }), "F9 added a key at frame 10 (keys " + Show(Keys(position)) + ")");

            // Move it: click the key, CTRL+Right moves it a frame on.
            dopesheet.ClickKey(position, 10f);
            Keyboard.Press("CTRL+Right");
            Check(Keys(position).SequenceEqual(new[] { 0f, 11f }), "CTRL+Right moved the key to frame 11 (keys " + Show(Keys(position)) + ")");

            // Copy it and paste it at frame 20.
            Keyboard.Press("CTRL+C");
            sequence.headPosition = 20f;
            Keyboard.Press("CTRL+V");
            Check(Keys(position).SequenceEqual(new[] { 0f, 11f, 20f }), "CTRL+C, CTRL+V pasted it at frame 20 (keys " + Show(Keys(position)) + ")");

            // Undo the paste.
            UndoManager.Undo();
            Check(Keys(position).SequenceEqual(new[] { 0f, 11f }), "undo took the pasted key away (keys " + Show(Keys(position)) + ")");

            // A default key reaches its function: G toggles the canvas grid.
            bool grid = canvas.GridSettings.DisplayGrid;
            List<string> ran = Keyboard.Press("G");
            Check(ran.Contains("toggle_grid") && canvas.GridSettings.DisplayGrid != grid, "the G key ran toggle_grid ([InputDefault] to [Function]): grid " + canvas.GridSettings.DisplayGrid);
            Check(sequence.isDirty, "seq_intro is changed (unsaved)");
        }

        static void Curve()
        {
            GMAnimCurve curve = Host.Resource<GMAnimCurve>("crv_fade");
            Command("open_curve_editor", new List<IdReference> { curve.id });
            Window window = Host.FindWindow("AnimCurveEditor");
            Check(PluginManager.FindModule<AnimationCurveModule>() != null && window != null, "open_curve_editor opened the curve editor on crv_fade");
            int before = curve.GetChannel(0).points.Count;
            window.FindGadget<AnimCurveGadget>("curve_view").AddPoint(0, 0.5f, 0.25f);
            Check(curve.GetChannel(0).points.Count == before + 1 && curve.GetChannel(0).points[1].x == 0.5f, "a point (0.5, 0.25) was added to channel alpha (" + curve.GetChannel(0).points.Count + " points)");
        }

        static void Emitter()
        {
            GMAudioEmitter emitter = Host.Resource<GMAudioEmitter>("emt_main");
            Command("open_audio_emitter_editor", new List<IdReference> { emitter.id });
            Window window = Host.FindWindow("AudioEmitterEditor");
            Check(PluginManager.FindModule<AudioEmitterModule>() != null && window != null, "open_audio_emitter_editor opened the emitter editor on emt_main");
            window.FindGadget<TextBox>("name").EnterValue("emt_ambient");
            Check(emitter.name == "emt_ambient" && window.LocaliseArgs[0] == "emt_ambient", "the name typed in the editor renamed the emitter and its window title: " + emitter.name);
        }

        static void ShapeViewer()
        {
            GMSprite shape = Host.Resource<GMSprite>("spr_shape");
            Command("yy_open_shape_viewer", new List<IdReference> { shape.id });
            Window window = Host.FindWindow("ShapeViewerEditor");
            Check(PluginManager.FindModule<ShapeViewerModule>() != null && window != null && window.LocaliseArgs[0] == "spr_shape", "yy_open_shape_viewer opened the shape viewer on spr_shape");
        }

        /// <summary>The studio saves the project; 003 loads it again with the editors' changes.</summary>
        static void Reload(string _yyp)
        {
            Host.Save(ProjectInfo.Current);
            Studio.OpenProject(_yyp);
            GMSequence sequence = Host.Resource<GMSequence>("seq_intro");
            GMBaseTrack position = sequence.tracks.First().tracks.First(t => t.name == "position");
            Check(sequence.tracks.Count == 2 && Keys(position).SequenceEqual(new[] { 0f, 11f }), "saved and loaded again: seq_intro has the new track, its position keys " + Show(Keys(position)));
            Check(Host.Resource<GMAnimCurve>("crv_fade").GetChannel(0).points.Count == 3, "saved and loaded again: crv_fade has 3 points");
            Check(Host.Resource<GMAudioEmitter>("emt_ambient") != null, "saved and loaded again: the emitter is emt_ambient");
        }

        static void Command(string _name, params object[] _args)
        {
            SolbeTec.Plugins.Command.execute(_name, _args);
            Host.Frames(2);
        }

        static float[] Keys(GMBaseTrack _track)
        {
            return _track.adapter<GMTrackAdapter>().getKeyframeStore().GetKeyframes().Select(k => k.Key).ToArray();
        }

        static string Show(float[] _keys) { return string.Join(", ", _keys); }

        static void Check(bool _ok, string _what)
        {
            Console.WriteLine((_ok ? "  yes: " : "  NO: ") + _what);
            if (!_ok)
                throw new Exception("check failed: " + _what);
        }
    }
}
