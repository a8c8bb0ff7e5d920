/*
 * Tracks one named branch target inside a ByteBuffer. Offsets of 32-bit words that branch to the
 * target collect in Patches. When Mark supplies the target's address, each collected word is
 * rewritten with its relative offset and the list is emptied.
 */
using System.Collections.Generic;
using App.ProjectFiles;

namespace App.Ini
{
	internal sealed class JumpLabel
	{
		private ByteBuffer bytes;

		private string label;

		private long address;

		private List<int> patches;

		private bool marked;

		private int breakCount;

		public ByteBuffer Bytes
		{
			get
			{
				return this.bytes;
			}
			set
			{
				this.bytes = value;
			}
		}

		public string Label
		{
			get
			{
				return this.label;
			}
			set
			{
				this.label = value;
			}
		}

		public long Address
		{
			get
			{
				return this.address;
			}
			set
			{
				this.address = value;
			}
		}

		public List<int> Patches
		{
			get
			{
				return this.patches;
			}
			set
			{
				this.patches = value;
			}
		}

		public bool Marked
		{
			get
			{
				return this.marked;
			}
			set
			{
				this.marked = value;
			}
		}

		public int BreakCount
		{
			get
			{
				return this.breakCount;
			}
			set
			{
				this.breakCount = value;
			}
		}

		public JumpLabel(string labelName, ByteBuffer buffer)
		{
			this.Label = labelName;
			this.Address = 0L;
			this.Patches = new List<int>();
			this.Marked = false;
			this.BreakCount = 0;
			this.Bytes = buffer;
		}

		public void Mark(long labelAddress)
		{
			this.Address = labelAddress;
			this.Marked = true;
			this.ApplyPatches();
		}

		public void ApplyPatches()
		{
			foreach (int patch in this.Patches)
			{
				// The distance runs from the patched word to the label, and the word keeps its top
				// byte. For example, a label at 0x40 and a patch at 0x10 give an offset of 48,
				// which is stored as 12 in the low 23 bits.
				int offset = (int)(this.Address - (long)patch);
				int word = ByteBuffer.EncodeBranchWord(ByteBuffer.ExtractHighByte(this.Bytes.ReadInt32(patch)), offset);
				this.Bytes.WriteInt32(patch, word);
			}
			this.Patches.Clear();
		}
	}
}
