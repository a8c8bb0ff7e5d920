using System.IO;
using GMAssetCompiler;

namespace Bindings
{
	/// <summary>Writes one chunk's body for IFF.WriteChunks.</summary>
	public delegate void ChunkWriter<T>(T data, Stream stream, IFF iff);

	/// <summary>A chunk IFF.WriteChunks writes: its four-letter name, layout and body.</summary>
	public interface IIFFChunkHandler
	{
		IFFChunkType Type { get; }
		int Align { get; }
		int Offset { get; }
		string Name { get; }
		void Write(Stream stream, IFF iff);
	}
}
