using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using SolbeTec.Resources.Prefabs;
using SolbeTec.Resources.YYPSerialiser.Editing;
using SolbeTec.Resources.YYPSerialiser.Dynamic;
using SolbeTec.Resources.YYPSerialiser.Merging;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
	public static class LinkSwizzler
	{
		/// <summary>
		/// Refuses to harvest from a game that does not already load. Any failure is rethrown with
		/// the last stage message attached.
		/// </summary>
		public static void MakeSwizzleFileForGame(string pathToGameYYP, string outputFilePath, Action<string> emitProgressMessage, bool includeGroupingBanners)
		{
			string exceptionStage = "";

			// Records the current stage so the wrapping exception can say which step failed.
			void stage(string message)
			{
				exceptionStage = message;
				emitProgressMessage(message);
			}

			try
			{
				stage("Checking game will load unaided: " + pathToGameYYP);
				GMProject.LoadProjectBasic(pathToGameYYP, false);
				// There's no point synthesising a swizzle file out of a game that doesn't load properly to begin with.

				stage("Obtaining link-swizzle file lines for game: " + pathToGameYYP);
				var fileLinesWithFileId = SwizzleFileHarvester.GetSwizzleFileLinesFromGame(pathToGameYYP, ProjectInfo.PrefabCentralPaths);
				stage($"    - {fileLinesWithFileId.Length} x lines in file.");

				stage("Saving out link-swizzle file: " + outputFilePath);
				FileIO.WriteAllLines(outputFilePath, SwizzleFileHarvester.GetStyledReportLines(fileLinesWithFileId, includeGroupingBanners));
			}
			catch (Exception e)
			{
				throw new LinkSwizzlerException(exceptionStage, e);
			}
		}

		/// <summary>
		/// An empty path means no temporary folder was picked, so there is nothing to delete.
		/// </summary>
		private static void CleanUp(string temporaryFolder)
		{
			if (!string.IsNullOrEmpty(temporaryFolder))
			{
				FileIO.DeleteFolder(temporaryFolder);
			}
		}

		public static void Swizzle(string pathToGameYYP, string pathToSwizzleFile, Action<string> emitProgressMessage)
		{
			string exceptionStage = "";

			void stage(string message)
			{
				exceptionStage = message;
				emitProgressMessage(message);
			}

			try
			{
				stage("Loading link-swizzle file " + pathToSwizzleFile);
				string[] fileLines = FileIO.ReadAllLines(pathToSwizzleFile);

				stage("Parsing link-swizzle file " + pathToSwizzleFile);
				SwizzleFile swizzleFile = SwizzleFile.FromFileLines(fileLines, true);

				// Checking the user had a loadable project to begin with.  IF this fails, there's nothing left to do.
				stage("Checking game will load unaided: " + pathToGameYYP);
				GMProject.LoadProjectBasic(pathToGameYYP, false);

				// Declared outside the try so the finally block can clean up whatever was created.
				string temporaryWorkingFolder = "";
				try
				{
					// ⚙ Pick Temporary folder paths ⚙

					temporaryWorkingFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

					// ⚙ Create Temporary folder ⚙

					stage("Creating temporary working folder: " + temporaryWorkingFolder);
					Directory.CreateDirectory(temporaryWorkingFolder);

					// ⚙ Populate temporary folder, for modification in it ⚙

					string gameFolderPath = Path.GetDirectoryName(pathToGameYYP);

					stage("Copying game file set to temporary working folder: " + gameFolderPath + " to " + temporaryWorkingFolder);
					FileIO.CopyFolder(gameFolderPath, temporaryWorkingFolder, null);
					// The whole project folder needs to be copied because changes are dispersed to many other files within the project.
					// There is a separate locking issue because of the inability to rename folders while modifications are made in them.
					// You cannot commit the operation to rename prefab-specific folders to begin with, because the process of modifying
					// the files within the project requires loading the files, which fails if the folder names are unexpected.
					// This process effectively requires a temporary folder for staging the changes, in order for validity to be tested,
					// then for committing the changes to work if they pass.

					// ⚙ Apply changes, modifying the temporary folder contents ⚙

					List<string> changedFilesAccumulator = new List<string>();

					stage("Applying adjustments to game copy in working folder " + temporaryWorkingFolder);
					// Note that there is no back-up of game files.
					// If a failure occurs, the temporary folder is discarded.
					SwizzleFileApplicator.Result applyResult = SwizzleFileApplicator.Apply(swizzleFile, temporaryWorkingFolder, appendChangedFile);

					// Errors stop the run before the reload test and before any copy-back, so the
					// original game folder is never touched.
					if (applyResult.errors.Any())
					{
						// problems encountered applying
						throw new Exception(string.Join(Environment.NewLine, applyResult.errors));
					}


					// ⚙ Test the modified copy loads correctly in the working folder ⚙

					string gameYypFilename = Path.GetFileName(pathToGameYYP);
					// The copy mirrors the game folder, so the .yyp sits at the root of the
					// working folder under the same name.
					string testFilePath = Path.Combine(temporaryWorkingFolder, gameYypFilename);

					stage("Testing if the adjusted game will re-load from working folder " + testFilePath);
					GMProject.LoadProjectBasic(testFilePath, false);


					// This temporary staging area process is the simplest way to discard partially effective operations
					// for the game set as a whole if any encounter a problem with being adjusted.


					// ⚙ Copy modified files from the temporary working folder to the original game copy. ⚙

					stage("Copying the successfully adjusted game files to the originating game folder " + gameFolderPath);
					// This is the only step that writes into the original game folder, and it runs
					// only after the changed copy has reloaded.
					FileCopier.CopyAll(temporaryWorkingFolder, changedFilesAccumulator, gameFolderPath);

					// If there was an exception, temporary folder is cleaned up and the user's game copy remained as it was before
					void appendChangedFile(string path, byte[] image)
					{
						changedFilesAccumulator.Add(path);
						FileIO.WriteDataFile(path, image);
					}
				}
				finally
				{
					// ⚙ Delete the temporary folder at the end no matter what ⚙
					CleanUp(temporaryWorkingFolder);
				}
			}

			catch (Exception e)
			{
				throw new LinkSwizzlerException(exceptionStage, e);
			}
		}
	}

	internal static class FileCopier
	{
		/// <summary>
		/// Copies each listed file to the same relative location under the destination, overwriting
		/// any existing file. Throws if any file is outside the source root.
		/// </summary>
		public static void CopyAll(string sourceRootFolderPath, IEnumerable<string> sourceFiles, string destinationRootFolderPath)
		{
			// Ensure the source root folder path always ends with the platform-specific directory separator
			sourceRootFolderPath = Path.GetFullPath(sourceRootFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

			// Since we're dealing with directories, ensure the destination root folder path also ends with the platform-specific directory separator
			destinationRootFolderPath = Path.GetFullPath(destinationRootFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

			foreach (var filePath in sourceFiles)
			{
				// Get the full path of the file and check if it starts with the source root folder path
				string fullPath = Path.GetFullPath(filePath);
				if (!fullPath.StartsWith(sourceRootFolderPath, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidOperationException($"The file '{filePath}' is not located within the source root folder '{sourceRootFolderPath}'.");
				}

				// Create the destination path by combining the destination root folder path and the file's path relative to the source root folder
				string relativePath = fullPath.Substring(sourceRootFolderPath.Length);
				string destinationPath = Path.Combine(destinationRootFolderPath, relativePath);

				// Ensure the destination folder exists
				string destinationFolder = Path.GetDirectoryName(destinationPath);
				if (!Directory.Exists(destinationFolder))
				{
					Directory.CreateDirectory(destinationFolder);
				}

				// Copy the file to the destination path, overwriting if it already exists
				File.Copy(fullPath, destinationPath, true);
			}
		}
	}
}
