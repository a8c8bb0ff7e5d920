using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace Gallanex.Example
{
    /// <summary>
    /// What the studio does around the plug-in, headless: start-up (the host stand-in's Studio),
    /// the resource adapters, loading the plug-in assembly, the frame loop, and the project the
    /// jobs work on (made from 003's sample project, saved by 003 and loaded back by it).
    /// </summary>
    public static class Host
    {
        private static bool ms_started;
        private static Assembly ms_plugin;

        public static void Start(string _root)
        {
            if (ms_started)
                return;
            ms_started = true;
            Studio.Start(_root);
            // The studio's drawing layer (008): textures, fonts, vertex formats (headless renderer stand-in).
            SolbeTec.Core.Utils.Memory.Initialise();
            SolbeTec.Graphics.Scene.Initialise();
            ResourceInfo.FindAllResourceAdapters();
            FendaRen.CodeEditor.Config.AddCodeLanguageDef("gml", new SolbeTec.TextEditor.GmlCodeDefinition());
        }

        /// <summary>Loads the plug-in assembly and registers its IPlugin classes.</summary>
        public static List<PluginConfig> LoadPlugin(string _assemblyFile)
        {
            Assembly assembly = ms_plugin = Assembly.LoadFrom(Path.GetFullPath(_assemblyFile));
            return assembly.GetTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => PluginManager.Register((IPlugin)Activator.CreateInstance(t))).ToList();
        }

        public static void Frames(int _count)
        {
            for (int i = 0; i < _count; ++i)
                Studio.Frame();
        }

        /// <summary>Runs frames until the condition holds (at most about 5 seconds).</summary>
        public static void FramesUntil(Func<bool> _done)
        {
            for (int i = 0; i < 500 && !_done(); ++i)
            {
                Studio.Frame();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Copies 003's sample project to the folder and adds what the editors work on: a sequence
        /// (length 60) with one sprite track keyed at 0, an animation curve with one channel of two
        /// points, an audio emitter and a vector sprite of one frame and layer; the studio saves it through 003.
        /// Returns the .yyp path.
        /// </summary>
        public static string MakeProject(string _folder)
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
            string sample = Path.Combine(AppContext.BaseDirectory, "SampleProject");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string dest = Path.Combine(_folder, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }
            string yyp = Path.Combine(_folder, "Sample.yyp");

            GMProject project = Studio.OpenProject(yyp);
            GMSprite player = (GMSprite)project.FindResourceByName("spr_player");

            GMSprite shape = new GMSprite { name = "spr_shape", type = eGMSpriteType.Vector, width = 64, height = 64 };
            shape.frames.Add(new GMSpriteFrame { name = Guid.NewGuid().ToString() });
            shape.layers.Add(new GMImageLayer { name = Guid.NewGuid().ToString(), displayName = "default" });
            GMAudioEmitter emitter = new GMAudioEmitter { name = "emt_main" };
            GMAnimCurve curve = new GMAnimCurve { name = "crv_fade" };
            GMAnimCurveChannel channel = new GMAnimCurveChannel { name = "alpha" };
            channel.points = new ResourceList<CurvePoint> { new CurvePoint(0f, 0f), new CurvePoint(1f, 1f) };
            curve.AddChannel(channel);
            GMSequence sequence = new GMSequence { name = "seq_intro", length = 60f, playbackSpeed = 60f };
            foreach (ResourceBase resource in new ResourceBase[] { shape, emitter, curve, sequence })
                project.AddResourceToProject(resource, project);
            GMBaseTrack track = sequence.adapter<GMSequenceAdapter>().createResourceTrack(player.id, 0f);
            track.name = player.name;
            sequence.tracks = new ResourceList<GMBaseTrack> { track };

            Studio.SaveProject();
            Studio.CloseProject();
            return yyp;
        }

        /// <summary>
        /// The asset inspector shows a resource: it asks the plug-in's inspector extension for the
        /// resource's type for its preview gadget (null when there is none).
        /// </summary>
        public static IInspectorPreviewGadget InspectorPreview(ResourceBase _resource)
        {
            InspectorResourceExt ext = ms_plugin.GetTypes().Where(t => typeof(InspectorResourceExt).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (InspectorResourceExt)Activator.CreateInstance(t, true)).FirstOrDefault(e => e.SupportedType == _resource.GetType());
            return ext != null && ext.HasPreviewGadget ? ext.GetPreviewGadget(_resource, null) : null;
        }

        public static T Resource<T>(string _name) where T : ResourceBase
        {
            return (T)ProjectInfo.Current.FindResourceByName(_name);
        }

        /// <summary>The window the module opened last with that layout name.</summary>
        public static Window FindWindow(string _name)
        {
            return WindowManager.Main.Windows.LastOrDefault(w => w.Name == _name);
        }
    }
}
