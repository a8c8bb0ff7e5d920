/*
 * Wraps a MemoryStream as a code buffer. WriteBytes passes each value to BinaryIO.WriteInt32 with
 * the stream. The other methods read or overwrite fixed-width values in place at byte offsets,
 * swapping byte order when Program.BigEndian is set. Static helpers pack and unpack words whose
 * top byte is an opcode and whose low 23 bits hold a branch offset scaled down by four.
 */
using System;

namespace App.ProjectFiles
{
	public sealed class ByteBuffer
	{
		private System.IO.MemoryStream memoryStream;

		public System.IO.MemoryStream Buffer
		{
			get
			{
				return this.memoryStream;
			}
			set
			{
				this.memoryStream = value;
			}
		}

		public ByteBuffer()
		{
			this.Buffer = new System.IO.MemoryStream();
		}

		public int ReadInt32(int offset)
		{
			byte[] buffer = this.Buffer.GetBuffer();
			if (GMAssetCompiler.Program.BigEndian)
			{
				buffer = new byte[]
				{
					buffer[offset + 3],
					buffer[offset + 2],
					buffer[offset + 1],
					buffer[offset]
				};
				offset = 0;
			}
			return System.BitConverter.ToInt32(buffer, offset);
		}

		public long ReadInt64(int offset)
		{
			byte[] buffer = this.Buffer.GetBuffer();
			if (GMAssetCompiler.Program.BigEndian)
			{
				buffer = new byte[]
				{
					buffer[offset + 7],
					buffer[offset + 6],
					buffer[offset + 5],
					buffer[offset + 4],
					buffer[offset + 3],
					buffer[offset + 2],
					buffer[offset + 1],
					buffer[offset]
				};
				offset = 0;
			}
			return System.BitConverter.ToInt64(buffer, offset);
		}

		public float ReadSingle(int offset)
		{
			byte[] buffer = this.Buffer.GetBuffer();
			if (GMAssetCompiler.Program.BigEndian)
			{
				buffer = new byte[]
				{
					buffer[offset + 3],
					buffer[offset + 2],
					buffer[offset + 1],
					buffer[offset]
				};
				offset = 0;
			}
			return System.BitConverter.ToSingle(buffer, offset);
		}

		public double ReadDouble(int offset)
		{
			byte[] buffer = this.Buffer.GetBuffer();
			if (GMAssetCompiler.Program.BigEndian)
			{
				buffer = new byte[]
				{
					buffer[offset + 7],
					buffer[offset + 6],
					buffer[offset + 5],
					buffer[offset + 4],
					buffer[offset + 3],
					buffer[offset + 2],
					buffer[offset + 1],
					buffer[offset]
				};
				offset = 0;
			}
			return System.BitConverter.ToDouble(buffer, offset);
		}

		public void WriteInt32(int offset, int value)
		{
			// Writes four bytes straight into the backing array without moving Position or growing
			// Length, so offset+3 must lie inside that array. JumpLabel uses this method to
			// rewrite branch words.
			byte[] buffer = this.Buffer.GetBuffer();
			if (GMAssetCompiler.Program.BigEndian)
			{
				buffer[offset] = (byte)(value >> 24 & 255);
				buffer[offset + 1] = (byte)(value >> 16 & 255);
				buffer[offset + 2] = (byte)(value >> 8 & 255);
				buffer[offset + 3] = (byte)(value & 255);
				return;
			}
			buffer[offset] = (byte)(value & 255);
			buffer[offset + 1] = (byte)(value >> 8 & 255);
			buffer[offset + 2] = (byte)(value >> 16 & 255);
			buffer[offset + 3] = (byte)(value >> 24 & 255);
		}

		public void WriteBytes(params int[] values)
		{
			foreach (int value in values)
			{
				Nintendo3DSAndUapTargets.BinaryIO.WriteInt32(this.Buffer, value);
			}
		}

		public static int PackNibblePair(int low, int high)
		{
			return (low | high << 4);
		}

		public static int PackHighBytes(int first, int second)
		{
			return (first << 24 | second << 16);
		}

		public static int PackThreeBytes(int first, int second, int third)
		{
			return (first << 24 | second << 16 | third << 8);
		}

		/// <summary>
		/// The offset is divided by four and masked to 23 bits, which leaves bit 23 clear. For
		/// example, an offset of -8 becomes -2 and is stored as 0x7FFFFE.
		/// </summary>
		public static int EncodeBranchWord(int opcode, int offset)
		{
			return (opcode << 24 | (offset >> 2 & 8388607));
		}

		public static int ExtractHighByte(int value)
		{
			return (value >> 24 & 255);
		}

		public static int ExtractByte2(int value)
		{
			return (value >> 16 & 255);
		}

		public static int DecodeBranchOffset(int value)
		{
			// The left shift by 9 drops the opcode byte and bit 23. The arithmetic right shift by
			// 7 then sign-extends the 23-bit field and multiplies it by four, so 0x7FFFFE decodes
			// back to -8.
			return value << 9 >> 7;
		}
	}
}
