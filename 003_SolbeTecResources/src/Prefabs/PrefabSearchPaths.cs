using System;
using System.Diagnostics.CodeAnalysis;

namespace SolbeTec.Resources.Prefabs;

//Model of paths and attributes used by PrefabFinder to admit prefab libraries for use.


/// <summary>
/// Prefab library search paths for prefab libraries accessible on a developer's or build
/// system's machine.
/// </summary>
public class PrefabSearchPaths
{
 
    /// <summary>
    /// May be null when no environment folder is configured, and consumers must handle that.
    /// </summary>
    public readonly PrefabCentralPaths? PrefabCentralPaths;

    /// <summary>Path to use for locating prefab library projects placed directly in the user's
    /// project prefab folder. Typically used for a collection of libraries in development or active modification.</summary>
    /// <remarks>
    /// Search paths are provided by static analysis on the project, by scanning the folders at
    /// various positions in the inputted path tree, one for each portion of the ID.
    /// 
    /// For example, sometimes teams will be working on libraries in the same parent namespace outside
    /// the central environment prefab folder: they will be tested and referenced from their
    /// own folder.
    /// 
    /// Where a library is available without a search path to the central prefab path, the
    /// prefab finder must navigate it by analysis instead. Practically, this means library projects
    /// will use search paths to avoid visiting every project file during testing.
    /// </remarks>
	public readonly string UserProjectPrefabPath;

	/// <remarks>See `PrefabCentralPaths` for more notes on the prefab search path model.</remarks>
	public PrefabSearchPaths([AllowNull] PrefabCentralPaths prefabCentralPaths, string userProjectPrefabPath)
	{
		// Both values are stored without checking.
		this.PrefabCentralPaths = prefabCentralPaths;
		UserProjectPrefabPath = userProjectPrefabPath;
	}


	/// <remarks>For use in error messages.  This format is suitable for multi-line display
	/// in message boxes or textblocks.</remarks>
	public string LocationsReport {
		get {
			string nl = Environment.NewLine;
			string user = UserProjectPrefabPath;
            string env = "<No environment path available>";
            
            // A whitespace-only environment path is treated the same as a missing one, so the
            // report never shows an empty ENV line.
            if(this.PrefabCentralPaths != null && !string.IsNullOrWhiteSpace(this.PrefabCentralPaths.EnvironmentPackagesFolderPath))
                env = PrefabCentralPaths.EnvironmentPackagesFolderPath;

            // The ENV label is padded with an extra space so both paths line up in the fixed-width
            // display.
            return $"- USER: {user}{nl}- ENV:  {env}";
		}
	}
}
