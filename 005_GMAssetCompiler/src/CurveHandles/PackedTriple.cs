/*
 * Holds three mutable UInt32 fields and serialises them as 12 bytes, each value written
 * little-endian by BinaryWriter in the order FirstValue, SecondValue, ThirdValue.
 */
using System;
using System.IO;

namespace CurveHandles
{
	public sealed class PackedTriple
	{
		public UInt32 FirstValue;

		public UInt32 SecondValue;

		public UInt32 ThirdValue;

		public PackedTriple(UInt32 firstValue, UInt32 secondValue, UInt32 thirdValue)
		{
			this.FirstValue = firstValue;
			this.SecondValue = secondValue;
			this.ThirdValue = thirdValue;
		}

		/// <summary>
		/// Example: (1, 2, 3) yields 01 00 00 00 02 00 00 00 03 00 00 00.
		/// </summary>
		public Byte[] ToBytes()
		{
			MemoryStream memoryStream = new MemoryStream();
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
			binaryWriter.Write(this.FirstValue);
			binaryWriter.Write(this.SecondValue);
			binaryWriter.Write(this.ThirdValue);
			Byte[] result = memoryStream.ToArray();
			memoryStream.Close();
			return result;
		}
	}
}
