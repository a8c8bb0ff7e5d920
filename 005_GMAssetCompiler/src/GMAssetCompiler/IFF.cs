/*
 * Builds an IFF-style file by queuing chunk handlers, then emitting a FORM header followed by each
 * chunk as name, size placeholder and body. While bodies are written, WriteString and
 * WriteReference leave four-byte zero slots and record each slot's position under its target
 * object in references. Strings are pooled, so identical text maps to one StringEntry and one
 * reference key. A non-seekable output is staged in a temporary file and copied over at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using App.CopyGroups;
using App.Tree;
using Bindings;
using Chunks;
using FileTransfer;
using Nintendo3DSAndUapTargets;

namespace GMAssetCompiler
{
	/// <summary>
	/// An IFF file builder.
	/// </summary>
	public sealed class IFF
	{
		public List<IIFFChunkHandler> chunkHandlers;
		public Dictionary<object, List<StreamReference>> references;

		public List<StringEntry> Strings { get; private set; }
		public Dictionary<string, int> StringCheck { get; private set; }

		public List<FileTransferItem> ExternalFiles { get; set; }
		public Dictionary<string, uint> ExternalFileAttributes { get; set; }

		
		public IFF()
		{
			chunkHandlers = new List<IIFFChunkHandler>();
			Strings = new List<StringEntry>();
			StringCheck = new Dictionary<string, int>();
			references = new Dictionary<object, List<StreamReference>>();
		}

		public long ResolveZeroSite(object o)
		{
			return 0;
		}

		public void PatchReferences(Stream s, object o, long site)
		{
			List<StreamReference> locs = null;
			if (references.TryGetValue(o, out locs))
			{
				foreach (StreamReference loc in locs)
					BinaryIO.WriteUInt32Position(s, loc.Site);
			}
		}

		/// <summary>
		/// Interns by text: the first "a" gets id 0 and "b" then gets id 1; a later "a" returns
		/// Strings[0], the same instance.
		/// </summary>
		public StringEntry GetOrAddString(string p)
		{
			int id = -1;
			StringEntry so = null;
			if (!StringCheck.TryGetValue(p, out id))
			{
				so = new StringEntry(p);
				id = Strings.Count;
				Strings.Add(so);
				StringCheck.Add(p, id);
			}

			return Strings[id];
		}

		public void WriteString(Stream s, string str)
		{
			if (str == null)
			{
				BinaryIO.WriteInt32(s, 0);
				return;
			}

			if (str == "Demo21.project") Program.Out.WriteLine("");

			StringEntry io = GetOrAddString(str);
			WriteReference(s, io);
		}

		public void WriteReference(Stream s, object a)
		{
			if (a == null)
			{
				BinaryIO.WriteInt32(s, 0);
				return;
			}

			List<StreamReference> locs = null;
			if (!references.TryGetValue(a, out locs))
			{
				locs = new List<StreamReference>();
				references.Add(a, locs);
			}

			// Each call appends a site, so an object referenced three times has three positions;
			// the position is taken before the zero is written, so it marks the slot itself.
			locs.Add(new StreamReference(s.Position, a));
			BinaryIO.WriteInt32(s, 0);
		}

		public void AddChunk<T>(string name, ChunkWriter<T> call, T data, IFFChunkType type)
		{
			DelegateChunk<T> cn = new DelegateChunk<T>(name, call, data, type);
			this.chunkHandlers.Add(cn);
		}

		public void AddChunkWithAlign<T>(string name, ChunkWriter<T> call, T data, IFFChunkType type, int align)
		{
			DelegateChunk<T> cn = new DelegateChunk<T>(name, call, data, type, align);
			this.chunkHandlers.Add(cn);
		}

		public void AddChunkWithAlignAndOffset<T>(string name, ChunkWriter<T> call, T data, IFFChunkType type, int align, int offset)
		{
			DelegateChunk<T> cn = new DelegateChunk<T>(name, call, data, type, align, offset);
			this.chunkHandlers.Add(cn);
		}

		public void WriteChunks(Stream s, TextWriter watcher)
		{
			string path = Program.GetTempFile();
			Stream emitStream = s;
			if (!s.CanSeek) emitStream = new FileStream(path, FileMode.Create);

			// OrderBy is stable, so chunks keep their insertion order within each
			// Linear/Shared/Trailing flag combination.
			var order = this.chunkHandlers.OrderBy(x => x.Type & (IFFChunkType.Linear | IFFChunkType.Shared | IFFChunkType.Trailing));

			BinaryIO.WriteChars(emitStream, "FORM");
			long sizeStart = BinaryIO.WriteSizePlaceholder(emitStream);

			long previousChunkSizeLocation = -1;
			foreach (var w in order)
			{
				// Padding is written before the previous size is closed, so it counts toward the
				// previous chunk; the first chunk is never padded.
				if (previousChunkSizeLocation > 0)
				{
					if ((w.Type & IFFChunkType.AlignedStart) != 0)
					{
						// The mask assumes Align is a power of two: with 16, position 0x25 gets 11
						// zero bytes to reach 0x30.
						int align = w.Align - 1;
						while ((emitStream.Position & align) != 0) emitStream.WriteByte(0);
					}

					if ((w.Type & IFFChunkType.OffsetStart) != 0)
					{
						// Pads until the position's remainder equals Offset, e.g. Align 16 with
						// Offset 4 moves 0x30 to 0x34; Offset must be below Align for this loop to
						// end.
						int align = w.Align - 1;
						while ((emitStream.Position & align) != w.Offset) emitStream.WriteByte(0);
					}

					BinaryIO.WriteSize(emitStream, previousChunkSizeLocation);
				}


				if (watcher != null) watcher.WriteLine("Writing Chunk... {0}", w.Name);
				BinaryIO.WriteChars(emitStream, w.Name);
				previousChunkSizeLocation = BinaryIO.WriteSizePlaceholder(emitStream);
				w.Write(emitStream, this);
			}

			BinaryIO.WriteSize(emitStream, previousChunkSizeLocation);
			BinaryIO.WriteSize(emitStream, sizeStart);

			if (!s.CanSeek)
			{
				emitStream.Close();
				var foo = File.ReadAllBytes(path);
				s.Write(foo, 0, foo.Length);
				emitStream.Dispose();
			}
		}
	}
}
