/*
 * Builds the plugin's configuration with a single command whose "create" action constructs a
 * SourceControlStatus module, which does the status tracking.
 */
namespace SolbeTec.Plugins.SourceControlStatus
{
    public class SourceControlStatusPlugin:IPlugin
    {
        public PluginConfig Initialise()
        {
            PluginConfig config = new PluginConfig( "Source Control Status", "Source Control Status System", false );
            
            config.AddCommand("source_control_status", "source_control_git_status", "Source Control Status", "create", typeof(SourceControlStatus) );

            return config;
        }
    }
}
