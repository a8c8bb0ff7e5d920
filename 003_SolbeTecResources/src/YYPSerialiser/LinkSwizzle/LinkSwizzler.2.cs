using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerialiser.Dynamic;
using SolbeTec.Resources.YYPSerialiser.Dynamic.HarvestObjectsAndReferences;
using SolbeTec.Resources.YYPSerialiser.Loader;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public static class LinkSwizzler
{
	/// <summary>
	/// Loads the game first, so a project that cannot load on its own fails before any output file
	/// is written.
	/// </summary>
	public static void MakeSwizzleFileForGame(string pathToGameYYP, string outputFilePath,
		Action<string> emitProgressMessage, bool includeGroupingBanners)
	{
		string exceptionStage = "";

		// Records the current step so a wrapped exception reports where it failed.
		void stage(string message)
		{
			exceptionStage = message;
			emitProgressMessage(message);
		}

		try
		{
			stage($"Checking game will load unaided: {pathToGameYYP}");

			GMProject.LoadProjectBasic(pathToGameYYP, doPostChecks: false);

			stage($"Obtaining link-swizzle file lines for game: {pathToGameYYP}");
			(SerialiserFileId fileId, string lineContentWithProjectRelative)[] linesForMatchingYYPNodeFiles =
				SwizzleFileHarvester.GetSwizzleFileLinesFromGame(pathToGameYYP, ProjectInfo.PrefabCentralPaths);
			stage($"    - {linesForMatchingYYPNodeFiles.Length} x lines in file.");

			stage($"Saving out link-swizzle file: {outputFilePath}");
			FileIO.WriteAllLines(outputFilePath,
				SwizzleFileHarvester.GetStyledReportLines(linesForMatchingYYPNodeFiles, includeGroupingBanners));
		}
		catch (Exception e)
		{
			throw new LinkSwizzlerException(exceptionStage, e);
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
			stage($"Loading link-swizzle file {pathToSwizzleFile}");
			
			string[] allLines = FileIO.ReadAllLines(pathToSwizzleFile);
			
            stage($"Parsing link-swizzle file {pathToSwizzleFile}");
			SwizzleFile swizzleFile = SwizzleFile.FromFileLines(allLines, trimGroupingTags: true);

			/// 1) We must test the project will load unaided.
			/// 2) We can't test at the same time the project is being loaded in, because the images will be corrupt while files are
			/// going out and opened.
			/// 3) So we need to create an intermediary folder, place the project in it, and then apply the changes.
			/// 4) Then if things fail, delete everything we had been writing.

			stage($"Checking game will load unaided: {pathToGameYYP}");
			// Loading the untouched original first separates pre-existing load failures from
			// failures caused by the swizzle.
			GMProject.LoadProjectBasic(pathToGameYYP, doPostChecks: false);

			string temporaryFolder = "";
			try
			{
				// A random folder name under the temp path keeps concurrent runs from colliding.
				temporaryFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
				stage($"Creating temporary working folder: {temporaryFolder}");
				
				// Create a temporary Staging folder to copy the project to.
				Directory.CreateDirectory(temporaryFolder);


				string gameFolder = Path.GetDirectoryName(pathToGameYYP)!;

				stage($"Copying game file set to temporary working folder: {gameFolder} to {temporaryFolder}");
				// Copies all files recursively.
				FileIO.CopyFolder(gameFolder, temporaryFolder, searchPattern: null);

				// The write output function we pass to do this needs to accumulate all the paths actually written to.

				List<string> changedFilesAccumulator = new ();

				stage($"Applying adjustments to game copy in working folder {temporaryFolder}");

				SwizzleFileApplicator.Result applyResult = SwizzleFileApplicator.Apply(
					swizzleFile,
					temporaryFolder,
					writeOutput: (path, image) =>
					{
						// Only files actually written are recorded, so just these are copied back
						// over the original game.
						changedFilesAccumulator.Add(path);
						FileIO.WriteDataFile(path, image);
					});

				if (applyResult.errors.Any())
				{
					// Any applicator error aborts before the original folder is touched.
					throw new Exception(string.Join(Environment.NewLine, applyResult.errors));
				}

				// The yyp has to keep the same name in the main folder. We use the
				// true existing file name of the yyp.

				string projectFileName = Path.GetFileName(pathToGameYYP)!;

				string projectYYPInTemporaryFolder = Path.Combine(temporaryFolder, projectFileName);

				stage($"Testing if the adjusted game will re-load from working folder {projectYYPInTemporaryFolder}");
				// The original folder is changed only after the adjusted copy reloads
				// successfully.
				GMProject.LoadProjectBasic(projectYYPInTemporaryFolder, doPostChecks: false);

				stage($"Copying the successfully adjusted game files to the originating game folder {gameFolder}");
				FileCopier.CopyAll(temporaryFolder, changedFilesAccumulator, gameFolder);
			}
			finally
			{
				// Runs on success or failure; an empty path means the folder was never named, so
				// there is nothing to delete.
				CleanUp(temporaryFolder);
			}
		}
		catch (Exception e)
		{
			throw new LinkSwizzlerException(exceptionStage, e);
		}
	}

	private static void CleanUp(string temporaryFolder)
	{
		// The staging folder always needs removing.

		if (string.IsNullOrEmpty(temporaryFolder))
		{
			return;
		}

		FileIO.DeleteFolder(temporaryFolder);
	}
}
