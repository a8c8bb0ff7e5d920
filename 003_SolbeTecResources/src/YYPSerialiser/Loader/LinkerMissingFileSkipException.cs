using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.Loader;

/// <summary>
/// Exception thrown to signal to LinkingBot that is attempting the scan a file
/// that has now been deleted or moved, and therefore cannot complete its task.
/// This class acts as a safer alternative to returning null.
/// </summary>
public class LinkerMissingFileSkipException : Exception, IExceptionHeading
{
	public readonly string FilePath;

	public readonly SerialiserFileId FileId;

	/// <summary>
	/// No message is passed to the base class. Message is overridden to report the path.
	/// </summary>
	public LinkerMissingFileSkipException(string filePath, SerialiserFileId fileId)
	{
		this.FileId = fileId;
		this.FilePath = filePath;
	}

	public override string Message => "Missing file skipped for linking: " + this.FilePath;

	/// <summary>
	/// Heading used to group these skips in a report. Links to the skipped files end up null.
	/// </summary>
	public string GetHeading() => "Files skipped for linking:  References will be null.";
}
