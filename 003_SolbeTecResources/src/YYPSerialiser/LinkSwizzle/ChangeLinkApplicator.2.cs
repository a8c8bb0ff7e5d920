using SolbeTec.Resources.YYPSerialiser.Dynamic;
using SolbeTec.Resources.YYPSerialiser.Dynamic.HarvestObjectsAndReferences;
using SolbeTec.Resources.Prefabs;
using GMSCJsonLibrary;
using GMSCJsonTree;
using GMSharedCoding;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public static class ChangeLinkApplicator
{
	/// <summary>
	/// Takes a yyp path and a package id (e.g. the part of the path before the '#') to swizzle into the YYP file
	/// to replace all those features with that name as a prefab link with another new feature package id.
	///
	/// This is basically a way of upgrading a defunct path name, or switching between beta/release without
	/// needing to take a snapshot of the project.
	///
	/// Return (whether everything saved successfully, how many YYP links were changed)
	/// </summary>
	public static (bool, int) ApplyLinkChange(string yypPath, PrefabCentralPaths prefabCentralPaths, string oldPackageMatchSpec, string newPackageIdAndVersion)
	{
		// A spec containing '-' must match the library name exactly; otherwise it matches every
		// version, e.g. "Complete" matches "Complete-3.0" but not "Completer-1".
		Func<PrefabLinkRecord, bool> isLinkToSwizzle;

		// Default behaviour if they don't specify the exact version we do a prefix look-up instead
		// you can't end a prefab name with a '-', so that works fine.
		//
		// This of course doesn't work well for e.g. matching the set of packages 'Complete-', only 'Complete-3.0' etc.
		// We can just have them type it two times if they want to change the whole of the Complete pack!
		if (oldPackageMatchSpec.Contains('-'))
		{
			isLinkToSwizzle = prefabLink => prefabLink.Library == oldPackageMatchSpec;
		}
		else
		{
			isLinkToSwizzle = prefabLink => prefabLink.Library.StartsWith(oldPackageMatchSpec + '-');
		}

		// We can only transform the user defined packages, we can't safely adapt any packages
		// in the prefab central paths.

		bool shouldScanFile(SerialiserFileId fileId, string filePath)
		{
			return fileId.IsUsersProject;
		}

		HarvestFilesResult<string> localProjectResources = HarvestObjectsAndReferences.HarvestFilesByCriteria(
			yypPath,
			prefabCentralPaths,
			emitWarning: null,
			shouldScanFile,
			includeFoundReferences: true);

		// 1) We filter the link records returned from the .yypnode file records, we filter by criteria.
		// 2) We copy out the settings, edit them, and then replace the LinksRecord if it is in the file.

		// I think we only need to accumulate the files that need to be saved, because 1) the prefab central
		// doesn't get saved back out, not even to reflect a name change (the package id should have been swizzled
		// to the right one for them anyway).

		// 2) The folders themselves have the same path on disk, this is a file name/link change tool.

		// First, accumulate all the file paths that will need rewriting.

		HashSet<string> pathsToRewrite = [];

		// Ordering by file id keeps the scan order stable from run to run.
		foreach (var tuple in localProjectResources.AllFiles.OrderBy(tuple => tuple.Item1))
		{
			SerialiserFileId fileId = tuple.Item1;
			var objectsAndRefs = tuple.Item2;

			if (!fileId.IsUsersProject)
				continue;

			foreach (HarvestedYYFile<string> harvestResult in objectsAndRefs)
			{
				string filePath = harvestResult.UserDefinedFileResult;

				// This is quite a cheap check until the test is positive, when we want to have the 
				// harvested file path string as the link record's replacement result.
				
				foreach (PrefabLinkRecord prefabLink in harvestResult.LinkRecords.PrefabLinksInFile)
				{
					if (isLinkToSwizzle(prefabLink))
					{
						// A file with several matching links is added only once, thanks to the
						// set.
						pathsToRewrite.Add(filePath);
					}
				}
			}
		}

		// Then swizzle all those files!

		int linksSwizzled = 0;
		bool allFilesSaved = true;

		// Files are rewritten in path order so console output and partial progress are
		// predictable.
		foreach (string path in pathsToRewrite.OrderBy(x => x))
		{
			byte[]? fileImage = FileIO.ReadDataFile(path);

			if (fileImage is null)
			{
				Console.WriteLine($"Unexpectedly could not read file to apply changes: {path}");
				// An unreadable file is reported through the returned flag, and the remaining
				// files are still processed.
				allFilesSaved = false;
				continue;
			}

			GMNode root = GMSCJsonReader.ParseToDynamicTree(fileImage, path);
			LinkRecords linkRecords = LinksParser.LinksFromTree(root, true);

			int currentFilePasteCount = 0;
			foreach (PrefabLinkRecord prefabLink in linkRecords.PrefabLinksInFile)
			{
				if (isLinkToSwizzle(prefabLink))
				{
					GMRecord link = prefabLink.link;

					// Our load function reads YYP links as name, path and link (name + path is redundant)
					GMNode name = link.ValueOf("name");
					GMNode path_ = link.ValueOf("path");

					// Name and path are rewritten only when the path names a .yyp, so they stay in
					// step with the new package id, e.g. "Lib-2.0" and "Lib-2.0.yyp".
					if (name is GMString && path_ is GMString {Value: var pathString} && pathString.EndsWith(".yyp"))
					{
						link.Replace("name", GMString.Of(newPackageIdAndVersion));
						link.Replace("path", GMString.Of(newPackageIdAndVersion + ".yyp"));
					}

					// Because path links can also be top-level, there is a chance the YY resource doesn't use name and path
					link.Replace("link", GMString.Of(newPackageIdAndVersion));

					// Counts links replaced, not files; one file can add several.
					linksSwizzled++;
					currentFilePasteCount++;
				}
			}

			Console.WriteLine($"    - Saving {currentFilePasteCount} changes to: {path}");
			{
				byte[] outputFileImage = root.ToUtf8JsonFileImage();
				// Each file is rewritten even if its count turns out to be zero.
				FileIO.WriteDataFile(path, outputFileImage);
			}

		}

		return (allFilesSaved, linksSwizzled);
	}
}
