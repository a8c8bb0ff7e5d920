/*
 * Keeps a process-wide table of version-change step functions keyed by target type, starting
 * version and direction. Register adds entries and the locator singleton looks them up, so a step
 * must be registered before Find asks for it. Both adding a duplicate key and looking up an
 * unknown key throw YYPUpgradeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GMSCLibrary;

namespace YYPSerialiser.Upgrader;

public static class UpgradeManager
{
	/// <summary>
	/// Being a record struct, it compares all three fields by value, which lets it serve directly
	/// as the dictionary key.
	/// </summary>
	private record struct Registration(Type typeRequired, int versionFrom, VersionChangeStepDirection direction)
	{
		public string ErrorMessage
			=> $"type {typeRequired.Name} from version {versionFrom}, {direction}";
	}

	public static IVersionChangeFunctionLocator LocatorSingleton = new Locator();

	private static Dictionary<Registration, VersionChangeStepFunction> Changers =
		new Dictionary<Registration, VersionChangeStepFunction>();
	
	// This 'Register' function is 'static' across all of YYPSerialiser.
	public static void Register(Type typeRequired, int versionFrom, VersionChangeStepDirection direction,
		VersionChangeStepFunction stepChangeFunction)
	{
		var reg = new Registration(typeRequired, versionFrom, direction);
		// A second registration for the same type, version and direction throws instead of
		// replacing the first.
		if (Changers.TryGetValue(reg, out _))
			throw new YYPUpgradeException("GMSC UPGRADING: Already have a VersionChangeStepFunction registered for " + reg.ErrorMessage + ".");
			
		Changers.Add(reg, stepChangeFunction);
	}

	private class Locator : IVersionChangeFunctionLocator
	{
		public VersionChangeStepFunction Find(Type typeRequired, int versionFrom, VersionChangeStepDirection direction)
		{
			Registration reg = new Registration(typeRequired, versionFrom, direction);

			if(Changers.TryGetValue(reg, out var value))
				return value;
			
			// Find never returns null; a missing step surfaces as an exception naming the type,
			// version and direction.
			throw new YYPUpgradeException("GMSC UPGRADING: Cannot find a VersionChangeStepFunction for " + reg.ErrorMessage + ".");
		}
	}
}
