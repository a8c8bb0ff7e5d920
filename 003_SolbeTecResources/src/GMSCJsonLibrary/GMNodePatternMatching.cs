using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;

namespace GMSCJsonLibrary;

/// <summary>Recognises versioned records ("$Type":"vN" as the first field) in a JSON tree.</summary>
public static class GMNodePatternMatching
{
	public static bool IsDollarVersioned(GMRecord record) => record.IsClassAndVersionTagPresent(out _, out _);

	/// <summary>The type name (without the dollar) and version of a versioned record; false for another record.</summary>
	public static bool GetTypeAndVersion(GMRecord record, out string typeName, out int version)
	{
		if (record.IsClassAndVersionTagPresent(out string classString, out string versionString))
		{
			typeName = classString.Substring(1);
			version = TypeAndVersion.ParseVersionString(versionString);
			return true;
		}
		typeName = null;
		version = 0;
		return false;
	}
}
