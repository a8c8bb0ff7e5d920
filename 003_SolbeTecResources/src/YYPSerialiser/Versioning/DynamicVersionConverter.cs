/*
 * Converts resource JSON file images between versions. A single file can be upgraded against the
 * version list registered in VersioningManager, or an already rewritten image can be wrapped as a
 * change with no file-system updates. For a whole project, HarvestFiles runs a per-file processor
 * with the given worker concurrency, and each result is held as a candidate. Only candidates with
 * a new image or file-system changes are returned. FindResourceUpgradeFunctions builds the
 * function dictionary that VersioningManager registers.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using GMSCJsonTree;
using GMSCLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonLibrary.Versioning.Converting;
using SolbeTec.Resources.YYPSerialiser.Dynamic;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.YYPSerialiser.Versioning;

namespace SolbeTec.Resources.YYPSerialiser.Versioning;

public static class DynamicVersionConverter
{

	/// <summary>
	/// Upgrade the given file image, and apply the result if that is requested.
	/// </summary>
	/// <param name="fileImage"></param>
	/// <param name="pathToReportIfError">file-path for error messages</param>
	/// <param name="rootRecordType">normally typeof(TRes)...  But for prefab.json it is typeof(PrefabMetadata) and for
	/// export_prefab.json it is typeof(PrefabExportMetadata)</param>
	/// <param name="applyMode">iff ToFile, then the upgraded file will be written over the existing file.
	/// Other modes are currently not used by the serialiser, but may be used by other tools.</param>
	/// <returns>A skeleton of conversion-result data.  Only the FileImage value is actually produced by this function.</returns>
	/// <exception cref="YYPSerialiserException"></exception>
	public static ConvertedJsonFileInfo UpgradeSingleFileImageToThisCoreResourcesVersion(
		byte[] fileImage,
		string pathToReportIfError,
		Type rootRecordType,
		VersionChangeApplyMode applyMode)
	{
		var versionList = VersioningManager.ResourceTypeVersions;
		var functions = VersioningManager.UpgradeFunctions;
		// The type name is the class name prefixed with '$'; for example, typeof(PrefabMetadata)
		// gives "$PrefabMetadata", the same form the project conversion passes for prefab.json.
		var typeName = "$" + rootRecordType.Name;
		var (conversionResult, isResultUpToDate, convertedFileImageBytes) =
			DynamicFileConversion.ConvertFileImageWithVersioningHelper(fileImage, pathToReportIfError, versionList,
				functions, typeName, applyMode);
		// An upgrade is requested only after a version mismatch, so a result that is not up to
		// date is reported as an error rather than returned.
		if (!isResultUpToDate)
		{
			throw new YYPSerialiserException($"{pathToReportIfError}: No version changes seen in file?");
		}

		var upgradedFileInfo = new ConvertedJsonFileInfo(pathToReportIfError, convertedFileImageBytes,
			FileIO.FolderName(pathToReportIfError),
			conversionResult.FileSystemChanges);

		return upgradedFileInfo;
	}

	// Alias version of the above function to reflect the versatility of ConvertedJsonFileInfo.
	// See also the ApplyToDisk() functions of ConvertedJsonFileInfo.
	public static ConvertedJsonFileInfo SingleFileWithJsonChangeOnly(string filePath, byte[] fileImage) =>
		new ConvertedJsonFileInfo(
			filePath,
			fileImage,
			FileIO.FolderName(filePath),
			ImmutableList<VersionChangeFileSystemUpdate>.Empty);


	/// <summary>
	/// Per-file result of a project conversion; a null image means the converted bytes were not
	/// kept.
	/// </summary>
	private class ConversionCandidateFile
	{
		public readonly string Path;
		public readonly byte[]? UpdatedYYFileImage;
		public readonly ImmutableList<VersionChangeFileSystemUpdate> FileSystemChanges;

		public ConversionCandidateFile(string path, byte[]? updatedFileImage, 
			ImmutableList<VersionChangeFileSystemUpdate> fileSystemChanges)
		{
			this.Path = path;
			this.UpdatedYYFileImage = updatedFileImage;
			this.FileSystemChanges = fileSystemChanges;
		}

		/// <summary>
		/// True when there is a new image to write or at least one file-system change; a null image
		/// with one change still counts.
		/// </summary>
		public bool NeedsChangesApplying =>
			this.UpdatedYYFileImage != null || this.FileSystemChanges.Any();
	}


	/// <summary>
	/// FileProcessor runs once per file id and returns its candidate together with the converted
	/// tree. The results are then filtered down to the files needing changes.
	/// </summary>
	public static ConvertedResourceFiles ConvertProjectFilesAndPrefabLibrariesToVersionGiven(
		string yypPath, SerialiserFilePathProvider pathProvider, int workerConcurrency,
		TypeVersionList versionList,
		IVersionStepFunctionLocator fileConversionFunctions,
		VersionChangeApplyMode applyMode)
	{
		(ConversionCandidateFile, GMNode)[] FileProcessor(SerialiserFileId fileId)
		{
			var list = new List<(ConversionCandidateFile, GMNode tree)>();
			var path = pathProvider.GetFileSystemPathFor(fileId);
			ProcessFile(path);
			return list.ToArray();

			void ProcessFile(string path)
			{
				byte[]? fileImage = FileIO.ReadDataFile(path);

				if (fileImage == null)
				{
					throw new FileNotFoundException($"Cannot convert version of missing file '{path}'.");
				}
				
				string? typeName = null;
				// Only a file whose relative path is exactly prefab.json gets an explicit root
				// type name; every other file passes null.
				if (fileId.ResourceRelPath == "prefab.json")
				{
					typeName = "$PrefabMetadata";
				}

				var (conversionResult, isResultUpToDate, convertedFileImageBytes) =
					DynamicFileConversion.ConvertFileImageWithVersioningHelper(fileImage, path, versionList,
						fileConversionFunctions, typeName, applyMode);

				// The converted bytes are kept only when the result is up to date. Otherwise the
				// image is null, and only file-system changes can mark the file as changed.
				var updatedFile = new ConversionCandidateFile(path,
					isResultUpToDate ? convertedFileImageBytes : null,
					conversionResult.FileSystemChanges);

				list.Add((updatedFile, conversionResult.ResultTree));
			}
		}


		// Each AllFiles entry pairs a group with its harvested files, whose UserDefinedFileResult
		// is the candidate built above.
		HarvestObjectsAndReferences.HarvestFilesResult<ConversionCandidateFile> processedFiles =
			HarvestObjectsAndReferences.HarvestFiles(
				yypPath, pathProvider, FileProcessor,
				workerConcurrency, versionList, false);

		var convertedFiles = new List<ConvertedJsonFileInfo>();

		foreach (var item in processedFiles.AllFiles)
		{
			foreach (var harvestedFile in item.Item2)
			{
				if (harvestedFile.UserDefinedFileResult.NeedsChangesApplying)
				{
					var path = harvestedFile.UserDefinedFileResult.Path;
					var workingFolder = FileIO.FolderName(path);

					var convertedFileInfo = new ConvertedJsonFileInfo(path, 
						harvestedFile.UserDefinedFileResult.UpdatedYYFileImage,
						workingFolder,
						harvestedFile.UserDefinedFileResult.FileSystemChanges);

					convertedFiles.Add(convertedFileInfo);
				}
			}
		}
		
		// The scanned count covers every file processed, while the list holds only the files
		// needing changes, so the two can differ.
		return new ConvertedResourceFiles(processedFiles.TotalFilesScanned, convertedFiles);
	}
	
	#region Package-level Constructor Methods of FileConversionFunctionDictionary

	/// <summary>
	/// Function types come from every registered SerialiseInfo entry plus the two prefab metadata
	/// root types named in the upgrade method's documentation.
	/// </summary>
	public static FileConversionFunctionDictionary FindResourceUpgradeFunctions()
	{
		var types = SerialiseInfo.Infos.Values.Select(metadata => metadata.type).ToArray();
		var ret = FileConversionFunctionDictionary.FromTypes(types);
		ret.AddFunctionsFromType(typeof(PrefabMetadata));
		ret.AddFunctionsFromType(typeof(PrefabExportMetadata));
		return ret;
	}
	
	#endregion
}
