using System.Diagnostics;

namespace SolbeTec.Resources.YYPSerialiser.NoteTaking;

[DebuggerDisplay("{" + nameof(DebugBrowserSummary) + ",nq}")]
public class YYFile :
	GMSCLibrary.GMSCDeserialiserBase
{
	/// <summary>
	/// The full file-system path of the YY file being deserialised.
	///	   -> A YYFile is a wrapper for an item which is stored independently of the project file as its own disk-file.
	///	   -> When this is defaulted, FilePath is null.
	/// </summary>
	public readonly string? FilePath;

	public readonly SerialiserFileId FileId;

	public readonly InwardLinker? InwardLinker;

	[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
	string? DebugBrowserSummary => "ResourceBase full file path = " + this.FilePath;

	public YYFile(InwardLinker? inwardLinker, SerialiserFileId fileId, string filePath)
	{
		this.InwardLinker = inwardLinker;
		this.FileId = fileId;
		this.FilePath = filePath;
	}

	/// <summary>
	/// Default instance with no linker, a Null file id and a null path.
	/// </summary>
	public YYFile()
	{
		this.InwardLinker = default;
		this.FileId = SerialiserFileId.Null;
		this.FilePath = default;
	}
}
