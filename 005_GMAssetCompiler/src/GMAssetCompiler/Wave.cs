/*
 * Holds a sound asset's bytes and decides whether they are usable. Ogg data is accepted unchecked.
 * Other data goes through ParseHeader, which compares two byte-swapped four-byte ids, reads format
 * fields at fixed offsets 20 to 35, then has FindDataChunk walk the chunk list by overlaying
 * ChunkHeader on the buffer. Parsing succeeds only when a chunk with the expected id is found. On
 * any failure, Data is replaced by 128 zero bytes, so later users still get a buffer.
 */
using System;

namespace GMAssetCompiler
{
	public sealed class Wave
	{
		public byte[] Data;
		public string Name;
		private const int DefaultFrequency = 22050;
		private const int DefaultChannels = 1;
		private const int DefaultBitsPerSample = 16;
		private int dataOffset;
		private int dataSize;
		private ushort channels;
		private uint sampleRate;
		private uint byteRate;
		private ushort blockAlign;
		private ushort bitsPerSample;
		private ushort formatTag;
		private bool valid;
		public bool Valid
		{
			get
			{
				return valid;
			}
			set
			{
				valid = value;
			}
		}
		public Wave(IFF _iff, byte[] _wave, string _name, bool bOggData)
		{
			Data = _wave;
			Name = _name;
			Valid = false;
			if (_wave != null)
			{
				if (bOggData)
				{
					Valid = true;
				}
				else
				{
					Valid = ParseHeader();
				}
			}
			if (!Valid)
			{
				Data = new byte[128];
			}
		}
		/// <summary>
		/// Reverses byte order: 0x11223344 becomes 0x44332211.
		/// </summary>
		private uint SwapEndian(uint value)
		{
			return value >> 24 & 255u | (value >> 8 & 65280u) | ((value & 255u) << 24) | ((value & 65280u) << 8);
		}
		/// <summary>
		/// Starts at the uint stored at byte 16 plus 20, which is just past a first chunk that
		/// follows the 12-byte header, and steps by each chunk's size plus its 8-byte header.
		/// Example: a stored size of 16 starts the scan at 36; a match there declaring 1000 bytes
		/// in a 500-byte buffer gives offset 44 and size 456. Buffers under 20 bytes, or with no
		/// match, leave offset -1.
		/// </summary>
		private unsafe void FindDataChunk(byte[] buffer, out int size, out int offset)
		{
			int length = buffer.Length;
			size = 0;
			offset = -1;
			if (length < 20)
			{
				return;
			}
			fixed (byte* start = &buffer[0])
			{
				Wave.ChunkHeader* chunk = (Wave.ChunkHeader*)start;
				long position = (long)(*chunk).FirstChunkOffset + 20L;
				// The walk ends once fewer than 8 bytes remain for a chunk header.
				while (position + 8L <= (long)length)
				{
					chunk = (Wave.ChunkHeader*)(start + position);
					if ((*chunk).ChunkId == 1635017060u)
					{
						offset = (int)position + 8;
						long available = (long)length - (long)offset;
						size = (int)Math.Min((long)(*chunk).ChunkSize, available);
						return;
					}
					position += (long)(*chunk).ChunkSize + 8L;
				}
			}
		}
		private bool ParseHeader()
		{
			// BitConverter throws if Data is shorter than 12 bytes, and the format reads below
			// need 36; both ids are byte-swapped before comparison with the constants.
			uint riffId = BitConverter.ToUInt32(Data, 0);
			uint riffSize = BitConverter.ToUInt32(Data, 4);
			uint waveId = BitConverter.ToUInt32(Data, 8);
			riffId = SwapEndian(riffId);
			waveId = SwapEndian(waveId);
			bool result;
			if (riffId != 1380533830u)
			{
				result = false;
			}
			else
			{
				if (waveId != 1463899717u)
				{
					result = false;
				}
				else
				{
					uint fmtId = BitConverter.ToUInt32(Data, 12);
					uint fmtSize = BitConverter.ToUInt32(Data, 16);
					// Assumes the format fields sit right after the 12-byte header and an 8-byte
					// chunk header.
					formatTag = BitConverter.ToUInt16(Data, 20);
					fmtId = SwapEndian(fmtId);
					channels = BitConverter.ToUInt16(Data, 22);
					sampleRate = BitConverter.ToUInt32(Data, 24);
					byteRate = BitConverter.ToUInt32(Data, 28);
					blockAlign = BitConverter.ToUInt16(Data, 32);
					bitsPerSample = BitConverter.ToUInt16(Data, 34);
					FindDataChunk(this.Data, out this.dataSize, out this.dataOffset);
					result = this.dataOffset >= 0;
				}
			}
			return result;
		}
		/// <summary>
		/// With sequential layout, laying this over the buffer start makes FirstChunkOffset the
		/// uint at byte 16, and laying it at a chunk position makes ChunkId and ChunkSize that
		/// chunk's first 8 bytes.
		/// </summary>
		public struct ChunkHeader
		{
			public uint ChunkId;
			public uint ChunkSize;
			public uint HeaderPadding;
			public uint HeaderFlags;
			public uint FirstChunkOffset;
			public short ChannelInfo;
			public short BitInfo;
			public uint StartPosition;
			public uint EndPosition;
			public short LoopInfoA;
			public short LoopInfoB;
			public uint AltStart;
			public uint AltEnd;
		}
	}
}
