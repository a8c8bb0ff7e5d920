/*
 * Process-wide registries of resource type versions and version-change functions, filled by the
 * two Register methods before the conversion code reads them.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using GMSCJsonLibrary.Versioning;

namespace SolbeTec.Resources.YYPSerialiser.Versioning;

public static class VersioningManager
{
	/// <summary>
	/// Null until RegisterAllResourceVersions collects the versions from this assembly.
	/// </summary>
	public static TypeVersionList ResourceTypeVersions { get; set; }

	public static int NumberOfRegistrations => UpgradeFunctions.Count;

	public static void RegisterAllVersionChangeFunctions()
	{
		UpgradeFunctions = DynamicVersionConverter.FindResourceUpgradeFunctions();
	}

	public static void RegisterAllResourceVersions()
	{
		ResourceTypeVersions = TypeVersionList.HarvestFromAssembly(typeof(VersioningManager).Assembly);
	}

	/// <summary>
	/// Starts empty, so NumberOfRegistrations is 0 until RegisterAllVersionChangeFunctions replaces
	/// the dictionary.
	/// </summary>
	public static FileConversionFunctionDictionary UpgradeFunctions { get; set; } = new();

	public static VersionStepFunctionLocator Locator { get; } = new();

	public class VersionStepFunctionLocator : IVersionStepFunctionLocator
	{
        /// <summary>
        /// Looks up a step by type name, starting version and direction, and gets null when none is
        /// registered. It reads UpgradeFunctions on every call, so a later re-registration is seen.
        /// </summary>
        public VersionChangeStepFunction? Find(string typeName, int versionFrom, VersionChangeStepDirection direction)
        {
            VersionChangeFunctionRegistration registrationKey = new(typeName, versionFrom, direction);
            var fun = VersioningManager.UpgradeFunctions.GetValueOrDefault(registrationKey);
            return fun;
        }
        
        public VersionChangeStepFunction? Find(VersionChangeFunctionRegistration registration) => VersioningManager.UpgradeFunctions.Find(registration);
	}
}
