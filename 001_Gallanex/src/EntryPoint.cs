/*
 * Registers the plugin with its host. Initialise builds a plugin configuration, adds four commands
 * that each bind a command name to a module type, runs the sequence editor's static setup, and
 * returns the configuration.
 */
using SolbeTec.Plugins;

namespace Gallanex
{
    public sealed class EntryPoint : IPlugin
    {
        public PluginConfig Initialise()
        {
            PluginConfig config = new PluginConfig("Sequences", "This plugin adds Gallanex to Wonderland", false);

            config.AddCommand("wonderland_edit_sequence", "open_sequence_editor", "Edits a sequence resource", "create", typeof(Modules.Sequence.SequenceEditorModule));
            config.AddCommand("wonderland_edit_animation_curve", "open_curve_editor", "Edits an animation curve resource", "create", typeof(Modules.AnimCurve.AnimationCurveModule));
            config.AddCommand("wonderland_edit_audio_emitter", "open_audio_emitter_editor", "Edits an audio emitter resource", "create", typeof(Modules.AudioEmitter.AudioEmitterModule));
            config.AddCommand("wonderland_shape_viewer", "yy_open_shape_viewer", "View a vector sprite in a window", "create", typeof(Modules.ShapeViewer.ShapeViewerModule));

            // This runs before the configuration is returned, so the sequence editor's setup is
            // done by the time the host gets the commands.
            Modules.Sequence.SequenceEditorModule.PluginInitialised();

            return config;
        }
    }
}
