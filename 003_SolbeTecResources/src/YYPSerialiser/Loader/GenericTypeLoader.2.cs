/*
 * Loads one file through a caller-supplied parse delegate, and repairs the file on disk and tries
 * again when parsing fails. LoadFileAsync reads the image through the file-system accessor. It
 * wraps the image in a GMSCJsonReader whose YYFile context holds the file id, path and
 * InwardLinker, then hands the reader to the delegate. On a JSON or version-mismatch error it
 * first tries a key-sorted reformat. For a version mismatch the settings allow, it then tries an
 * in-process upgrade or a downgrade through ProjectTool, saving the changed image and parsing
 * again. Failures it cannot repair are thrown as the original exception or as one of the two
 * exception types below.
 */
using System;
using System.Threading.Tasks;
using GMSCJsonLibrary;
using GMSCJsonReaderLibrary;
using GMSCLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCLibrary.Common.FileIO;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using SolbeTec.Resources.YYPSerialiser.NoteTaking;
using SolbeTec.Resources.YYPSerialiser.Versioning;

namespace SolbeTec.Resources.YYPSerialiser.Loader
{
	public static class GenericTypeLoader
	{
		/// <summary>
		/// Parse callback that reads the root record from rdr and reports it through result. Only
		/// GMSCJsonReaderException and GMSCFastReaderRecordVersionMismatchException enter the
		/// repair-and-retry loop; any other exception passes straight out of LoadFileAsync.
		/// </summary>
		public delegate void ParseFileDelegate<T>(
                GMSCJsonReader rdr,
                out GMSCFileParseResult<T> result)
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
            // (1) Load file-image from disk
            var filePath = fileSystemAccessor.PathProvider.GetFileSystemPathFor(fileId);

            GMSCFileParseResult<T> parseResult;
            // The loop ends only at the break after a successful parse or at a throw; every repair
            // path saves a changed image and continues.
            while (true)
            {
                // Each pass loads the image again through loadFileFunction, so a retry parses
                // whatever the accessor now returns for fileId.
                var fileImage = fileSystemAccessor.loadFileFunction(fileId);

                if (fileImage == null)
                {
                    // A null ChooseExceptionOverNull reports the missing file as
                    // FileNotFoundException; any other value raises
                    // LinkerMissingFileSkipException, whose heading says references to the file
                    // will be null.
                    if (serialiserSettings.ChooseExceptionOverNull == null)
                        throw new FileNotFoundException($"Failed to load file '{filePath}'.");
                    throw new LinkerMissingFileSkipException(filePath, fileId);
                }


                var inwardLinkerNullable = inwardLinker as InwardLinker;
                var yyFile = new YYFile(inwardLinkerNullable, fileId, filePath: filePath);
                var rdr = new GMSCJsonReader("GMSC", fileImage, yyFile, filePath: filePath);
                rdr.ParsingDeveloperLeniencyMode = parsingDeveloperLeniencyMode;

                GMSCJsonReaderException? jsonReadException = null;
                GMSCFastReaderRecordVersionMismatchException? versionMismatchException = null;
                try
                {
                    parseFromFileImage(rdr, out parseResult);
                    break;
                }
                catch (GMSCJsonReaderException jsonEx)
                {
                    jsonReadException = jsonEx;
                }
                catch (GMSCFastReaderRecordVersionMismatchException v)
                {
                    versionMismatchException = v;
                }

            /* On error, we give workspace the chance to update its disk image & retry. */
                var updatedFileImage = GetSortedAndTidiedFileImage(fileImage);
                // The tidy step runs before the code checks which error occurred, so a version
                // mismatch in a badly ordered file gets a reformat retry first. If Format throws,
                // the original array comes back, this compares equal, and the error-specific
                // handling runs.
                var tidyingInitiated = !updatedFileImage.SequenceEqual(fileImage);
                // Tidied bytes are saved with isJSON false, while the version-changed save below
                // passes true.
                if (tidyingInitiated)
                {
                    // write back the tidied file and retry
                    fileSystemAccessor.saveFileFunction(fileId, updatedFileImage, /* isJSON: */ false);
                    fileImage = updatedFileImage;
                    continue;
                }
                else if (jsonReadException != null)
                    throw jsonReadException;
                else if ((versionMismatchException.NeedUpgrade && serialiserSettings.AllowAutomaticUpgrading)
                         || (versionMismatchException.NeedDowngrade && serialiserSettings.AllowAutomaticDowngrading))
                {
                    // Reached only for a version mismatch whose direction is allowed: an upgrade
                    // needs AllowAutomaticUpgrading and a downgrade needs
                    // AllowAutomaticDowngrading. A mismatch the settings do not allow falls
                    // through to the rethrow at the end of the loop.
                    var upgradedFileImage = GetVersionChangedFileImage(filePath, fileImage, versionMismatchException, serialiserSettings, rootRecordType: typeof(T));
                    // An unchanged result would only send the same failing image round the loop
                    // again, so it is raised as an error.
                    if (upgradedFileImage.SequenceEqual(fileImage))
                    {
                        throw new Exception($"Version change did not result in a different file: {filePath}");
                    }
                    else
                    {
                        fileSystemAccessor.saveFileFunction(fileId, upgradedFileImage, /* isJSON: */ true);
                        fileImage = upgradedFileImage;
                        continue;
                    }
                }

                throw versionMismatchException;
            }

            return parseResult;
        }

        /// <summary>
        /// On any exception from GMSCJsonTidier.Format, the input array itself is returned, so
        /// callers detect "no change" with SequenceEqual.
        /// </summary>
        static byte[] GetSortedAndTidiedFileImage(byte[] originalFileImage)
        {
            try
            {
                var tidiedFileImage = GMSCJsonTidier.Format(originalFileImage, "Internal-reformat-attempt", sortJsonKeys: true);
                return tidiedFileImage;
            }
            catch (Exception)
            {
                return originalFileImage;
            }
        }


        /// <summary>
        /// Builds a re-versioned image for a mismatch the caller has already approved. Upgrades run
        /// in memory on the bytes, and downgrades go through the external ProjectTool by way of a
        /// temporary file. Throws when the exception flags neither direction.
        /// </summary>
        static byte[] GetVersionChangedFileImage(
            string originalFilePath,
            byte[] originalFileImage,
            GMSCFastReaderRecordVersionMismatchException versionMismatchException,
            SerialiserSettings serialiserSettings,
            Type rootRecordType
            )
        {
            if (versionMismatchException.NeedUpgrade)
            {
                return DynamicVersionConverter.UpgradeSingleFileImageToThisCoreResourcesVersion(
                    originalFileImage,
                    originalFilePath,
                    rootRecordType);
            }
            else if (versionMismatchException.NeedDowngrade)
            {
                // Path.GetTempFileName creates an empty file, and the finally block deletes it
                // whether the tool succeeds or throws.
                var tempFile = Path.GetTempFileName();
                try
                {
                    // The original bytes are copied into the temp file. The tool gets
                    // originalFilePath as source and the temp file as destination, and its result
                    // is read back from the temp file.
                    FileIO.WriteDataFile(tempFile, originalFileImage);

                    // RunProjectTool stays null until ProjectToolAccessManager.Init is called, so
                    // any downgrade fails in a host that never registers a tool.
                    if (ProjectToolAccessManager.RunProjectTool == null)
                        throw new ProjectToolInvocationException("Resource downgrade is needed, but ProjectTool cannot be used in this context.");

                    (bool isSuccessfulStart, int exitCode, ImmutableArray<string> cmdOutput) =
                        ProjectToolAccessManager.RunProjectTool.FileChangeVersion(originalFilePath, tempFile,
                            attachDebug: false);

                    if (!isSuccessfulStart)
                        throw new ProjectToolInvocationException("Operating system failed to start ProjectTool process");
                    
                    // With a non-zero exit code, the tool's output lines, joined by newlines,
                    // become the exception message.
                    if (exitCode != 0)
                        throw new ProjectToolInvocationException(string.Join(Environment.NewLine, cmdOutput));

                    var updatedFileImage = FileIO.ReadDataFile(tempFile);
                    if (updatedFileImage == null)
                        throw new ProjectToolInvocationException($"Cannot open ProjectTool output temp-file '{tempFile}' while processing file '{originalFilePath}'.");
                    
                    if (updatedFileImage.SequenceEqual(originalFileImage))
                        throw new ProjectToolInvocationException($"ProjectTool unexpectedly made no changes while processing file '{originalFilePath}'.");
                    else
                        return updatedFileImage;
                }
                finally
                {
                    if (FileIO.CheckFileExists(tempFile))
                        FileIO.DeleteFile(tempFile);
                }
            }
            else
            {
                throw new Exception("Could not ascertain upgrade or downgrade from version mismatch exception.");
            }
        }
	}





    /// <summary>
    /// Raised when ProjectTool cannot be used, cannot start or fails. GetHeading supplies the group
    /// title that IExceptionHeading reports these under.
    /// </summary>
    public class ProjectToolInvocationException : Exception, IExceptionHeading
    {
        public ProjectToolInvocationException(string message) : base(message) { }
        public ProjectToolInvocationException(string message, Exception innerException) : base(message, innerException) { }

        public string GetHeading() => "Instances where ProjectTool failed";
    }


    /// <summary>
    /// Raised for a missing file when ChooseExceptionOverNull is set. It holds the path and id, and
    /// builds Message from FilePath instead of passing a message to the base constructor.
    /// </summary>
    public class LinkerMissingFileSkipException : Exception, IExceptionHeading
    {
        public readonly string FilePath;
        public readonly SerialiserFileId FileId;

        public LinkerMissingFileSkipException(string filePath, SerialiserFileId fileId) : base()
        {
            this.FileId = fileId;
            FilePath = filePath;
        }

    public override string Message => $"Missing file skipped for linking: {FilePath}";
    public string GetHeading() => $"Files skipped for linking:  References will be null.";
}
}
