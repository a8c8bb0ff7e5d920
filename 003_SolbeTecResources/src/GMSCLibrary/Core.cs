namespace GMSCLibrary;

/// <summary>An exception that groups under a heading in error reports.</summary>
public interface IExceptionHeading
{
	string GetHeading();
}

/// <summary>
/// The context a file is parsed in. Hosts derive from it (YYFile) and the Resolve/NotifyCreated
/// extension methods read it.
/// </summary>
public class GMSCDeserialiserBase
{
}

/// <summary>The result of parsing one file: the tree, and what the reader noted for the linker.</summary>
public class GMSCFileParseResult<T> where T : class
{
	public readonly T Tree;
	public readonly GMSCDeserialiserBase Deserialiser;
	public readonly List<object> UserNotes;
	public readonly List<GMSCJsonLibrary.DeferredLinkAction> OutwardLinkingActions;

	public GMSCFileParseResult(T tree, GMSCDeserialiserBase deserialiser, List<object> userNotes,
		List<GMSCJsonLibrary.DeferredLinkAction> outwardLinkingActions)
	{
		Tree = tree;
		Deserialiser = deserialiser;
		UserNotes = userNotes;
		OutwardLinkingActions = outwardLinkingActions;
	}

	public int LinkingActionsCount => OutwardLinkingActions.Count;

	/// <summary>The file cannot be used on its own: it holds links still to be resolved.</summary>
	public bool RequiresFixes => LinkingActionsCount > 0;
}

/// <summary>The head of a record being read: its "$Type" tag and version, and where it starts.</summary>
public readonly record struct RecordHeader(string TypeName, int Version, long Position);

/// <summary>
/// A record in a file is of another version than the code reads; the file needs upgrading
/// (file older) or downgrading (file newer).
/// </summary>
public class GMSCFastReaderRecordVersionMismatchException : Exception, IExceptionHeading
{
	public readonly string TypeName;
	public readonly int FileVersion;
	public readonly int CodeVersion;

	public GMSCFastReaderRecordVersionMismatchException(string typeName, int fileVersion, int codeVersion, string where)
		: base($"{where}: record '{typeName}' is version {fileVersion}, but version {codeVersion} is read.")
	{
		TypeName = typeName;
		FileVersion = fileVersion;
		CodeVersion = codeVersion;
	}

	public bool NeedUpgrade => FileVersion < CodeVersion;
	public bool NeedDowngrade => FileVersion > CodeVersion;

	public string GetHeading() => "Resources of another version";
}
