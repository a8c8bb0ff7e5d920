using GMSCJsonTree;

namespace GMSCJsonLibrary;

/// <summary>
/// Builds the record of one object while it is written; custom body writers
/// (ExtensionsForWriter.ExtendedWriterFunctions) add their fields to its Record.
/// </summary>
public class GMSCJsonWriter
{
	public readonly GMRecord Record;

	public GMSCJsonWriter(GMRecord record) { Record = record; }
}

/// <summary>Rewrites a JSON file image in the writer's layout.</summary>
public static class GMSCJsonTidier
{
	/// <summary>
	/// Parses and rewrites the image; with sortJsonKeys the fields of every record are put in
	/// ordinal order, which keeps a "$Type" tag first.
	/// </summary>
	public static byte[] Format(byte[] fileImage, string filePathForMessages, bool sortJsonKeys)
	{
		var tree = GMSCJsonReader.ParseToDynamicTree(fileImage, filePathForMessages);
		if (sortJsonKeys) tree = Sort(tree);
		return tree.ToUtf8JsonFileImage();
	}

	static GMNode Sort(GMNode node)
	{
		switch (node)
		{
			case GMRecord r:
				var sorted = new GMRecord { ContainedInFile = r.ContainedInFile };
				foreach (var f in r.OrderBy(f => f.Name, StringComparer.Ordinal))
					sorted.Add(f.Name, Sort(f.Node));
				return sorted;
			case GMArray a:
				return GMArray.From(a.Select(Sort));
			default:
				return node;
		}
	}
}
