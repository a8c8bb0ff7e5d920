/*
 * Registers the plugin. Its command, bound to CTRL+SHIFT+Q and opening DnDMakerModule, is added
 * only for internal developers, so other users get the config with no command.
 */
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.IDE;
using SolbeTec.Plugins;

namespace DnDMaker
{
	/// <summary>
	/// This is the main class for the plugin.
	/// </summary>
  public sealed class DnDMakerPlugin : IPlugin
  {
  	internal const string PluginCommand = "start_dnd_maker";

    public PluginConfig Initialise()
    {
        PluginConfig config =  new PluginConfig("DnD Maker", "A helper application to create and edit Drag and Drop.", false);
    	if (CurrentUser.InternalDeveloper)
    	{
		    config.AddCommand(PluginCommand, "key(CTRL+SHIFT+Q)", "Open the Drag and Drop maker application.", "create", typeof(DnDMakerModule));
	    }
	    return config;
    }
  }
}
