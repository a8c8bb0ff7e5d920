using System;
using System.Linq;

namespace SolbeTec.Resources.ExecutableCommandFramework;

/// <summary>
/// Command implementation layer for file watching capacities.
/// </summary>
public static class FileWatcherCommands
{
	/// <summary>
	/// Construct a command that disables file system watching while the command is active, and reenables
	/// it afterwards
	/// </summary>
	/// <param name = "project">Project on which the rule should be applied</param>
	/// <param name = "resources">Array of resources for which the rule will apply.</param>
	public static IExecutableCommand DisableWatchingOf(
        GMProject project,
        params ResourceBase[] resources)
	{
        // Ignoring is applied resource by resource. If a call throws partway, no unwinder is
        // returned, so the earlier resources stay ignored.
        return UnwindableCommand.Of(
            () => $"Disable file watching on {SummaryForDescription(project, resources)}",
            apply: () => {
				// The resources array is captured by reference, so changes to it before apply or
				// unwind change which resources are affected.
				foreach(var res in resources) {
					project.Watcher.IgnoreResource(res);
				}
			},
			unwind: () => {
				foreach(var res in resources) {
					project.Watcher.UnignoreResource(res);
				}
			});
	}


	/// <summary>Command that enables (reverses preceding "disable" call), on the outside boundar of
    /// behaviour change</summary>
	public static IExecutableCommand EnableWatchingOf(
        GMProject project,
        params ResourceBase[] resources)
	{
        // The exact inverse of DisableWatchingOf: apply unignores and unwind ignores again.
        return UnwindableCommand.Of(
            () => $"Enable file watching on {SummaryForDescription(project, resources)}",
            apply: () => {
				foreach(var res in resources) {
					project.Watcher.UnignoreResource(res);
				}
			},
			unwind: () => {
				foreach(var res in resources) {
					project.Watcher.IgnoreResource(res);
				}
			});
	}

	/// <summary>
	/// Keeps the description short: up to 4 names are listed; 5 or more show as a count, for
	/// example "proj: 7 x resources".
	/// </summary>
	private static string SummaryForDescription(GMProject project, ResourceBase[] resources) {
		string prefix = $"{project.name}: ";
		// An empty list still produces a description, and both watcher commands do nothing for it.
		if(resources.Length == 0) {
			return $"{prefix}Empty resource list?";
		}
		else if (resources.Length < 5) {
			return $"{prefix}{string.Join(",", resources.Select(res => res.name))}";
		}
		else return $"{prefix}{resources.Length} x resources";
	}

}
