/*
 * Registers the Git source control plugin. Each AddCommand binds a command id and an event name to
 * a module type with the "create" kind. The preferences type is registered before the config is
 * returned.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.Plugins;

namespace SolbeTec.Plugins.SourceControlGit
{
  public class SourceControlGitPlugin : IPlugin
  {
    public PluginConfig Initialise()
    {
      PluginConfig cfg = new PluginConfig("Source Control (Git)", "Use Git for Source Control");
      cfg.AddCommand("source_control_git_conflicts", "source_control_conflicts", "Source Control (Git) Conflicts", "create", typeof(SourceControlGitConflicts));
      cfg.AddCommand("source_control_git_clone", "source_control_clone", "Source Control (Git) Clone Repository", "create", typeof(SourceControlGitClone));
      cfg.AddCommand("source_control_git_log", "source_control_log", "Source Control (Git) Show Log", "create", typeof(SourceControlGitLog));
      cfg.AddCommand("source_control_git_commit", "source_control_commit", "Source Control (Git) Commit", "create", typeof(SourceControlGitCommit));
      // Only the core SourceControlGit module is tied to start_screen_ready. The conflict, clone,
      // log and commit modules hang off their source_control_* events.
      cfg.AddCommand("source_control_git", "start_screen_ready", "Source Control (Git)", "create", typeof(SourceControlGit));

      PreferencesManager.Register(typeof(Preferences.SourceControlGitPreferences));

      return cfg;
    }
  }
}
