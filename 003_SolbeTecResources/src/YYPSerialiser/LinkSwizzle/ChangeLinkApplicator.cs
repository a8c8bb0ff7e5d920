using GMSCJsonLibrary;
using GMSCJsonTree;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.Dynamic;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
	/// <summary>
	/// Repoints a game's prefab links from an old package to a new package identifier by rewriting
	/// the game's own files in place.
	/// </summary>
	public static class ChangeLinkApplicator
	{
		public static (bool completedOk, int numChangesMade) ApplyLinkChange(string yypPath, PrefabCentralPaths prefabCentralPaths, string oldPackageMatchSpec, string newPackageIdAndVersion)
		{
			bool isVersionGiven = PackageIdentifierParser.CanParse(oldPackageMatchSpec);
			// With only a name given, the '-' stops "com.x" from also matching "com.xy-1.0" while
			// still matching "com.x-1.0" and "com.x-2.3". With a version given, leftMatch stays
			// empty and is not used.
			string leftMatch = isVersionGiven ? "" : oldPackageMatchSpec + "-";

			var harvest = HarvestObjectsAndReferences.HarvestFilesByCriteria(yypPath, prefabCentralPaths, null, shouldScanFile, true);

			// A set, so a file holding several matching links is rewritten only once. That single
			// rewrite handles every matching link in the file.
			HashSet<string> filesToModify = new HashSet<string>();

			foreach ((var fileId, var harvestedFilesInFile) in harvest.AllFiles.OrderBy(tuple => tuple.FileId))
			{
				if (!fileId.IsUsersProject)
					continue;

				foreach (var harvestedFile in harvestedFilesInFile)
				{
					var filePath = harvestedFile.UserDefinedFileResult;

					foreach (var prefabLink in harvestedFile.LinkRecords.PrefabLinksInFile)
					{
						if (isLinkOfInterest(prefabLink))
						{
							filesToModify.Add(filePath);
						}
					}
				}
			}

			int numChangesMade = 0;
			bool aggregateCompletedOk = true;

			// Sorted so files are visited in a stable order. A file that fails does not stop the
			// rest; it only clears the overall success flag.
			foreach (var filePath in filesToModify.OrderBy(x => x))
			{
				(bool fileCompletedOk, int fileNumChangesMade) = RewriteMatchingPrefabLinksInFile(filePath, isLinkOfInterest, newPackageIdAndVersion);
				if (!fileCompletedOk)
				{
					aggregateCompletedOk = false;
				}
				numChangesMade += fileNumChangesMade;
			}

			return (aggregateCompletedOk, numChangesMade);


			// Scan method ignores the prefabs in the local prefabs folder because: The default import in the project is already
			// to the latest version. There shouldn't be any other references to old package names with other versions in them.
			// In fact, including the prefabs folder in the scan would almost certainly hit files that
			// we explicitly do NOT want to change - the original exported identifier link spec.

			bool shouldScanFile(SerialiserFileId fileId, string filePath)
			{
				return fileId.IsUsersProject;
			}

			bool isLinkOfInterest(PrefabLinkRecord prefabLink)
			{
				if (isVersionGiven)
				{
					return prefabLink.Library == oldPackageMatchSpec; // exact identifier given
				}
				else
				{
					return prefabLink.Library.StartsWith(leftMatch); // just the name, hence match version(s)
				}
			}
		}

		public static (bool completedOk, int numChangesMade) ApplyLinkChangeByDirectScan(string yypPath, string oldPackageMatchSpec, string newPackageIdAndVersion)
		{
			// Note: The form for this function does not have availability of ProjectInfo and PrefabCentralPaths where the other method holds them,
			// so it is safer to go with what is quick and of no risk.

			bool isVersionGiven = PackageIdentifierParser.CanParse(oldPackageMatchSpec);
			string leftMatch = isVersionGiven ? "" : oldPackageMatchSpec + "-";

			string gameFolderPath = FileIO.FolderName(yypPath);
			string localPrefabsFolderPlusSlash = FileIO.PathCombine(gameFolderPath, "prefabs").Replace('\\', '/') + "/"; // trailing '/' forces it to be a folder

			// Backslashes are turned into '/' on both sides of the comparison, so Windows-style
			// paths are excluded from the prefabs folder too.
			IOrderedEnumerable<string> allFilesInGameOutsidePrefabsFolder = Directory
				.EnumerateFiles(gameFolderPath, "*", SearchOption.AllDirectories)
				.Where(p => Path.GetExtension(p) is ".yy" or ".yyp")
				.Where(p => !p.Replace('\\', '/').StartsWith(localPrefabsFolderPlusSlash))
				.OrderBy(x => x);

			// Visit files and make changes as necessary

			int numChangesMade = 0;
			bool aggregateCompletedOk = true;

			foreach (var filePath in allFilesInGameOutsidePrefabsFolder)
			{
				(bool fileCompletedOk, int fileNumChangesMade) = RewriteMatchingPrefabLinksInFile(filePath, isLinkOfInterest, newPackageIdAndVersion);
				if (!fileCompletedOk)
				{
					aggregateCompletedOk = false;
				}
				numChangesMade += fileNumChangesMade;
			}

			return (aggregateCompletedOk, numChangesMade);

			// local functions

			bool isLinkOfInterest(PrefabLinkRecord prefabLink)
			{
				if (isVersionGiven)
				{
					return prefabLink.Library == oldPackageMatchSpec; // exact identifier given
				}
				else
				{
					return prefabLink.Library.StartsWith(leftMatch); // just the name, hence match version(s)
				}
			}
		}

		/// <summary>
		/// Returns (false, 0) only when the read yields null. Matching links are counted whether or
		/// not their name and path were also rewritten.
		/// </summary>
		private static (bool completedOk, int numChangesMade) RewriteMatchingPrefabLinksInFile(string filePath, Func<PrefabLinkRecord, bool> isLinkOfInterest, string newPackageIdAndVersion)
		{
			byte[]? readFileImage = FileIO.ReadDataFile(filePath);
			if (readFileImage == null)
			{
				MessageIO.ShowInfo("Unexpectedly could not read file to apply changes: " + filePath);
				return (false, 0);
			}

			GMNode initialJsonTree = GMSCJsonLibrary.GMSCJsonReader.ParseToDynamicTree(readFileImage, filePath);

			var linkRecords = LinksParser.LinksFromTree(initialJsonTree, true);

			int numChangesMade = 0;

			foreach (var prefabLink in linkRecords.PrefabLinksInFile)
			{
				if (isLinkOfInterest(prefabLink))
				{
					var linkToPackRecord = prefabLink.link;

					var nameNode = linkToPackRecord.ValueOf("name");
					var pathNode = linkToPackRecord.ValueOf("path");

					// Name and path are replaced only when both are strings and the path points at
					// a .yyp file. The "link" value is replaced for every matching link.
					if (nameNode is GMString && pathNode is GMString pathString)
					{
						if (pathString.Value.EndsWith(".yyp"))
						{
							linkToPackRecord.Replace("name", GMString.Of(newPackageIdAndVersion));
							linkToPackRecord.Replace("path", GMString.Of(newPackageIdAndVersion + ".yyp"));
						}
					}

					linkToPackRecord.Replace("link", GMString.Of(newPackageIdAndVersion));

					numChangesMade++;
				}
			}

			// The file is written back only when something changed, so files without matches keep
			// their exact bytes.
			if (numChangesMade > 0)
			{
				MessageIO.ShowInfo($"    - Saving {numChangesMade} changes to: " + filePath);
				byte[] saveFileImage = initialJsonTree.ToUtf8JsonFileImage();
				FileIO.WriteDataFile(filePath, saveFileImage);
			}

			return (true, numChangesMade);
		}
	}
}
