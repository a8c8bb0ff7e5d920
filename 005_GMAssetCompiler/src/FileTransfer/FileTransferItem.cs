/*
 * Describes one file to transfer, with source and destination names, asset kind and optional
 * destination group; constructor overloads chain, each building on the previous.
 */
namespace FileTransfer
{
	using App.Compiler.Options;

	public sealed class FileTransferItem
	{
		public string SourceFileName { get; set; }

		public string DestFileName { get; set; }

		public AssetKind Type { get; set; }

		public string DestGroup { get; set; }

		public FileTransferItem(string fileName)
		{
			this.SourceFileName = fileName;
			// The destination name starts equal to the source name, and the kind defaults to File
			// until an overload overrides it.
			this.DestFileName = fileName;
			this.Type = AssetKind.File;
		}

		public FileTransferItem(string fileName, AssetKind kind) : this(fileName)
		{
			this.Type = kind;
		}

		public FileTransferItem(string fileName, AssetKind kind, string destGroup) : this(fileName, kind)
		{
			this.DestGroup = destGroup;
		}
	}
}
