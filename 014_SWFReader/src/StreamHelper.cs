using System;
using System.IO;

namespace SWFReader
{
	/// <summary>
	/// Writes the YYS image: 32-bit values, little-endian unless SwfFile.BigEndian is set.
	/// </summary>
	public static class StreamHelper
	{
		public static void WriteInteger(Stream _s, int _value)
		{
			WriteBytes(_s, BitConverter.GetBytes(_value));
		}

		public static void WriteSingle(Stream _s, float _value)
		{
			WriteBytes(_s, BitConverter.GetBytes(_value));
		}

		// Pads with zero bytes until the stream position is a multiple of _alignment.
		public static void Align(Stream _s, int _alignment)
		{
			while ((_s.Position % _alignment) != 0)
			{
				_s.WriteByte(0);
			}
		}

		private static void WriteBytes(Stream _s, byte[] _bytes)
		{
			if (SwfFile.BigEndian == BitConverter.IsLittleEndian)
			{
				Array.Reverse(_bytes);
			}
			_s.Write(_bytes, 0, _bytes.Length);
		}
	}
}
