/*
 * Reads a project file as JSON and returns its package ID and version when its MetaData record
 * marks it as a Prefab package, or null otherwise.
 */
using System;
using SolbeTec.Resources.Prefabs;
using GMSCJsonLibrary;
using GMSCJsonTree;

namespace YYPSerialiser.Prefabs;

public static class PrefabInfoMetaData
{
	public static PackageIdAndVersion? LoadFrom(string pathToYYP)
	{
		try
		{
			var fileImage = SolbeTec.Resources.FileIO.ReadDataFile(pathToYYP);

			if (fileImage is null)
				throw new YYPSerialiserException($"Failed to load project file '{pathToYYP}'.");

			var parseResult = GMSCJsonReader.ParseToDynamicTree(fileImage);
			// All three keys must be present and PackageType must equal "Prefab"; a missing key or
			// any other package type gives null rather than an error.
			if (parseResult
			          .Record.TryFindValueOf("MetaData", out var metadataTreeNode)
			    && metadataTreeNode.Record is var metadata
			    && metadata
			          .TryFindValueOf("PackageType", out var packageType)
			    && metadata
			          .TryFindValueOf("PackageID", out var packageId)
			    && metadata
			          .TryFindValueOf("PackageVersion", out var packageVersion)
			    && packageType.StringIs("Prefab"))
			{
				return new(packageId.String!, packageVersion.String!);
			}

			return null;
		}
		catch (Exception e)
		{
			// The file-load failure above is caught here too, so its message ends up with the path
			// prefixed a second time.
			throw new YYPSerialiserException($"{pathToYYP}: Error: {e.Message}");
		}
	}
}
