/*
 * Loads one serialised file by id and parses it with a caller-supplied delegate, repairing the
 * file on disk when parsing fails. Each pass of the loop reads the bytes through the file-system
 * accessor. A reader or version-mismatch exception sends control to a recovery block, which first
 * tries a tidied reformat and then an automatic upgrade or downgrade, saves the result and loops
 * to parse again. When neither changes the bytes, the original exception is rethrown.
 */
using System.Collections.Immutable;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonLibrary.Versioning.Converting;
using GMSCLibrary;
using SolbeTec.Resources.YYPSerialiser.NoteTaking;
using SolbeTec.Resources.YYPSerialiser.Versioning;

namespace SolbeTec.Resources.YYPSerialiser.Loader;

public static class GenericTypeLoader
{
	/// <summary>
	/// Parsers hand back their result through the out parameter; a GMSCJsonReaderException or
	/// version-mismatch exception they throw starts the repair path.
	/// </summary>
	public delegate void ParseFileDelegate<T>(GMSCJsonReader rdr, out GMSCFileParseResult<T> result)
										where T : class;

	public static async Task<GMSCFileParseResult<T>> LoadFileAsync<T>(
		SerialiserFileId fileId,
		InwardLinker inwardLinker,
		ParseFileDelegate<T> parseFromFileImage,
		SerialiserFileSystemAccessor fileSystemAccessor,
		bool parsingDeveloperLeniencyMode,
		SerialiserSettings serialiserSettings)
		where T : class
	{
		var path = fileSystemAccessor.PathProvider.GetFileSystemPathFor(fileId);
		while (true)
		{
			// Read afresh on every pass, so after a repair the next parse uses whatever the
			// accessor now returns for this id.
			byte[]? fileImage = fileSystemAccessor.loadFileFunction(fileId);
			if (fileImage == null)
			{
				// A null ChooseExceptionOverNull gives FileNotFoundException; any other setting
				// gives LinkerMissingFileSkipException, which carries the path and id.
				if (serialiserSettings.ChooseExceptionOverNull == null)
				{
					throw new FileNotFoundException($"Failed to load file '"
					                                + path + "'.");
				}

				throw new LinkerMissingFileSkipException(path, fileId);
			}

			var file = new YYFile(inwardLinker, fileId, path);

			var rdr = new GMSCJsonReader("GMSC",
				fileImage, file, path) { ParsingDeveloperLeniencyMode = parsingDeveloperLeniencyMode };

			GMSCFileParseResult<T> result;
			GMSCJsonReaderException? gmscException = null;
			GMSCFastReaderRecordVersionMismatchException? versionMismatchException = null;
			try
			{
				parseFromFileImage(rdr, out result);
			}
			catch (GMSCJsonReaderException ex)
			{
				gmscException = ex;
				goto gmscErrorHandling;
			}
			catch (GMSCFastReaderRecordVersionMismatchException ex)
			{
				versionMismatchException = ex;
				goto gmscErrorHandling;
			}

			goto nonErrorExit;

		gmscErrorHandling:
			var sortedFileImage = GetSortedAndTidiedFileImage(fileImage);
			// Tidied bytes that differ suggest the failure came from formatting alone, so they are
			// saved and parsed again. Identical bytes, including the fallback when tidying fails,
			// mean the error is genuine.
			if (!fileImage.SequenceEqual(sortedFileImage))
			{
				// Write the sorted-form back to saved file and continue.
				fileSystemAccessor.saveFileFunction(fileId, sortedFileImage, false);
				fileImage = sortedFileImage;
				continue;
			}

			// No difference with a sorted-adjusted file, so really is an error!
			if (gmscException != null)
			{
				throw gmscException;
			}

			// gmscException is null here, so the version mismatch was the exception caught.
			// Conversion runs only if settings allow the direction needed; otherwise the mismatch
			// is rethrown below.
			if ((versionMismatchException!.NeedUpgrade && serialiserSettings.AllowAutomaticUpgrading) ||
			    (versionMismatchException.NeedDowngrade && serialiserSettings.AllowAutomaticDowngrading))
			{
				var applyMode = fileSystemAccessor.ApplyModeFor(fileId);
				var upgradedFileContent =
					GetVersionChangedFile(path, fileImage, versionMismatchException, serialiserSettings, typeof(T),
						applyMode);
				var upgradedFileBytes = upgradedFileContent.FileImage;

				// Identical bytes would meet the same mismatch on the next pass and loop forever,
				// so this is treated as an error.
				if (fileImage.SequenceEqual(upgradedFileBytes))
				{
					throw new Exception("Version change did not result in a different file: " + path);
				}

				fileSystemAccessor.saveFileFunction(fileId, upgradedFileBytes, true);
				// File-system changes from the conversion are applied after the new image is
				// saved, using the same apply mode.
				upgradedFileContent.ApplyFileSystemChanges(applyMode);
				fileImage = upgradedFileBytes;
				continue;
			}

			throw versionMismatchException;

		nonErrorExit:
			return result;
		}
	}

	/// <summary>
	/// On any formatting failure the original array comes back, which makes the caller's comparison
	/// equal and sends it to the real error.
	/// </summary>
	private static byte[] GetSortedAndTidiedFileImage(byte[] originalFileImage)
	{
		try
		{
			return GMSCJsonTidier.Format(originalFileImage, "Internal-reformat-attempt", true);
		}
		catch (Exception)
		{
			// It doesn't really matter because the actual original file image is what is dealt with.
		}

		return originalFileImage;
	}

	/// <summary>
	/// Upgrades run in-process. Downgrades write the image to a temporary file, have ProjectTool
	/// rewrite it, read it back, and delete it in the finally block.
	/// </summary>
	private static ConvertedJsonFileInfo GetVersionChangedFile(string originalFilePath,
		byte[] originalFileImage, GMSCFastReaderRecordVersionMismatchException versionMismatchException,
		SerialiserSettings serialiserSettings, Type rootRecordType, VersionChangeApplyMode applyMode)
	{
		if (versionMismatchException.NeedUpgrade)
		{
			return DynamicVersionConverter.UpgradeSingleFileImageToThisCoreResourcesVersion(
				originalFileImage, originalFilePath, rootRecordType, applyMode);
		}

		if (versionMismatchException.NeedDowngrade)
		{
			var tempFilePath = Path.GetTempFileName();
			try
			{
				FileIO.WriteDataFile(tempFilePath, originalFileImage);

				// A downgrade needs ProjectToolAccessManager.Init to have registered a tool
				// beforehand.
				if (ProjectToolAccessManager.RunProjectTool == null)
				{
					throw new ProjectToolInvocationException(
						"Resource downgrade is needed, but ProjectTool cannot" +
						" be used in this context.");
				}

				var (success, processReturnCode, processOutputMessages) =
					ProjectToolAccessManager.RunProjectTool.FileChangeVersion(originalFilePath, tempFilePath, false);
				if (!success)
				{
						throw new ProjectToolInvocationException(
							"Operating system failed to start ProjectTool process");
				}

				if (processReturnCode != 0)
				{
					throw new ProjectToolInvocationException(
						string.Join(Environment.NewLine, processOutputMessages));
				}

				// Use the converted temp-file as the result image...
				var updatedFileBytes = FileIO.ReadDataFile(tempFilePath);

				if (updatedFileBytes == null)
				{
					throw new ProjectToolInvocationException(
						$"Cannot open ProjectTool output temp-file '{tempFilePath}'" +
						$" while processing file '{originalFilePath}'.");
				}

				if (updatedFileBytes.SequenceEqual(originalFileImage))
				{
					throw new ProjectToolInvocationException("ProjectTool " +
					                                         "unexpectedly made no changes" +
					                                         " while processing file '" +
					                                         originalFilePath + "'.");
				}

				return DynamicVersionConverter.SingleFileWithJsonChangeOnly(originalFilePath, updatedFileBytes);
			}
			finally
			{
				if (FileIO.CheckFileExists(tempFilePath))
					FileIO.DeleteFile(tempFilePath);
			}
		}

		throw new Exception("Could not ascertain upgrade or downgrade from version mismatch exception.");
	}
}

/// <summary>
/// Thrown for each ProjectTool failure in the downgrade path; GetHeading returns the same fixed
/// heading for all of them.
/// </summary>
public class ProjectToolInvocationException
	: Exception, IExceptionHeading
{
	public ProjectToolInvocationException(string message) : base(message)
	{
	}

	public ProjectToolInvocationException(string message, Exception innerException)
		: base(message, innerException)
	{
	}

	public string GetHeading()
	{
		return "Instances where ProjectTool failed";
	}
}
