/*
 * Turns a writer delegate and its data into a chunk handler, so IFF.WriteChunks can emit any
 * payload through one interface. Every constructor forces the AlignedStart flag on. Alignment
 * defaults to 16 bytes and the offset to zero.
 */
using System;
using System.IO;
using Bindings;
using GMAssetCompiler;

namespace Chunks
{
	internal sealed class DelegateChunk<T> : IIFFChunkHandler
	{
		private ChunkWriter<T> writer;
		private T data;
		private IFFChunkType type;
		private int align;
		private int offset;
		private string name;
		public IFFChunkType Type => this.type;
		public int Align => this.align;
		public int Offset => this.offset;
		public string Name => this.name;

		internal DelegateChunk(string name, ChunkWriter<T> writer, T data, IFFChunkType type) : this(name, writer, data, type | IFFChunkType.AlignedStart, 16, 0)
		{
		}

		internal DelegateChunk(string name, ChunkWriter<T> writer, T data, IFFChunkType type, int align) : this(name, writer, data, type | IFFChunkType.AlignedStart, align, 0)
		{
		}

		internal DelegateChunk(string name, ChunkWriter<T> writer, T data, IFFChunkType type, int align, int offset)
		{
			this.writer = writer;
			this.data = data;
			this.type = (type | IFFChunkType.AlignedStart);
			this.align = align;
			this.offset = offset;
			this.name = name;
		}

		public void Write(Stream stream, IFF iff)
		{
			// Null data, possible only for a reference or nullable T, writes no bytes, so the
			// chunk gets an empty body after its name and size.
			if (this.data != null)
			{
				this.writer(this.data, stream, iff);
				return;
			}
			Console.WriteLine("no data");
		}
	}
}
