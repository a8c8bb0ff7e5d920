using System.Text;

namespace ArrayAccess
{
	/// <summary>The checksum ExpressionState keys its expressions by (CRC-32 of the UTF-8 text).</summary>
	internal static class Crc32
	{
		private static uint[] table;

		public static uint Compute(string text)
		{
			if (table == null)
			{
				uint[] t = new uint[256];
				for (uint i = 0; i < 256; i++)
				{
					uint c = i;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					t[i] = c;
				}
				table = t;
			}
			uint crc = 0xFFFFFFFFu;
			foreach (byte b in Encoding.UTF8.GetBytes(text))
				crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			return ~crc;
		}
	}
}
