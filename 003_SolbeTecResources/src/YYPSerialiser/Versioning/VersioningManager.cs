using GMSCJsonLibrary.Versioning;

namespace SolbeTec.Resources.YYPSerialiser.Versioning;

public static class VersioningManager
{
	/// <summary>
	/// TypeVersionList describing ALL structures in the outgoing C# code.  It is set by
	/// RegisterAllResourceVersions().
	///
	/// If this differs from the decompiled GMS
	/// resource YY files, then the resource-tree of the deserialised C# classes will automatically
	/// be converted to match this CS typeVersionList at load time before deserialisation of the
	/// tree-image into typed classes. This conversion also happens in the other direction, where
	/// a tree is converted to match the GMS resource typeVersionList before writing-out the
	/// in-memory C#'s resource tree.
	/// </summary>
	public static TypeVersionList? ResourceTypeVersions { set; get; }

	/// <summary>
	/// Looks up version-change step functions in the registered UpgradeFunctions.
	/// </summary>
	public class VersionStepFunctionLocator : IVersionStepFunctionLocator
	{
		public VersionChangeStepFunction? Find(string typeName, int versionFrom,
			VersionChangeStepDirection direction)
		{
			var registration = new VersionChangeFunctionRegistration(
				typeName, versionFrom, direction);
			// Returns null when no step function is registered for this type, version and
			// direction.
			return VersioningManager.UpgradeFunctions.GetValueOrDefault(registration);
		}

		public VersionChangeStepFunction? Find(VersionChangeFunctionRegistration registration)
		{
			return VersioningManager.UpgradeFunctions.Find(registration);
		}
	}

	/// <summary>
	/// The locator reads UpgradeFunctions on every call, so it sees the dictionary that
	/// RegisterAllVersionChangeFunctions puts in place.
	/// </summary>
	public static VersionStepFunctionLocator Locator { get; } = new VersionStepFunctionLocator();

	public static FileConversionFunctionDictionary UpgradeFunctions { set; get; } = new();

	public static int NumberOfRegistrations => VersioningManager.UpgradeFunctions.Count;

	public static void RegisterAllVersionChangeFunctions()
	{
		// Replaces the whole dictionary. Anything added to the previous instance is dropped.
		VersioningManager.UpgradeFunctions = DynamicVersionConverter.
			FindResourceUpgradeFunctions();
	}

	public static void RegisterAllResourceVersions()
	{
		// Versions are harvested from this assembly only.
		VersioningManager.ResourceTypeVersions =
			TypeVersionList.HarvestFromAssembly(typeof(VersioningManager).Assembly);
	}
}
