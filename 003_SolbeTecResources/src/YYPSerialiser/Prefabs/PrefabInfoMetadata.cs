/*
 * Reads a project file and returns its package id and version, but only when its optional MetaData
 * section has PackageType "Prefab" together with PackageID and PackageVersion. Otherwise it
 * returns null.
 */
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;

namespace SolbeTec.Resources.YYPSerialiser.Prefabs;

public static class PrefabInfoMetaData
{
	public static PackageIdAndVersion? LoadFrom(string pathToYYP)
	{
		try
		{
			var contents = FileIO.ReadDataFile(pathToYYP)
						   ?? throw new YYPSerialiserException($"Failed to load project file '{pathToYYP}'.");
			var tree = GMSCJsonLibrary.GMSCJsonReader.ParseToDynamicTree(contents, pathToYYP);

			// Optional MetaData section:
			if (tree.Record.TryFindValueOf("MetaData", out var metaData))
			{
				var metaDataRec = metaData.Record;

				// In the metadata, these must be present:
				if (metaDataRec.TryFindValueOf("PackageType", out var packageType) &&
				    metaDataRec.TryFindValueOf("PackageID", out var packageId) &&
				    metaDataRec.TryFindValueOf("PackageVersion", out var version))
				{
					// In the metadata, package-type must appear and be 'prefab':
					if (packageType.StringIs("Prefab"))
					{
						var thisPackageIdString = (string)packageId.String!;
						var packageVersion = (string)version.String!;

						return new PackageIdAndVersion(thisPackageIdString, packageVersion);
					}
				}
			}

			return null;
		}
		catch (Exception e)
		{
			// Every failure, including the missing-file exception thrown above, is rewrapped as a
			// YYPSerialiserException that carries the path and only the inner message, so the
			// original exception is not kept.
			throw new YYPSerialiserException(pathToYYP + ": Error: " + e.Message);
		}
	}
}
