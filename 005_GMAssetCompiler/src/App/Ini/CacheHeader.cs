/*
 * Builds and checks a fixed-layout binary cache header: five UInt32 values written in property
 * order by BinaryWriter, which is little-endian. The validity check looks only at the first two
 * values, which must be version 3 and cache version 1.
 */
using System;
using System.IO;

namespace App.Ini
{
	internal sealed class CacheHeader
	{
		public UInt32 VersionNumber { get; private set; }

		public UInt32 CacheVersionNumber { get; private set; }

		public UInt32 JsonSize { get; private set; }

		public UInt32 AtlasSize { get; private set; }

		public UInt32 NumTextures { get; private set; }

		/// <summary>
		/// VersionNumber and CacheVersionNumber are always set to 3 and 1 here, so every header
		/// built by this constructor passes IsValidHeader.
		/// </summary>
		public CacheHeader(UInt32 jsonSize, UInt32 atlasSize, UInt32 numTextures)
		{
			this.VersionNumber = 3U;
			this.CacheVersionNumber = 1U;
			this.JsonSize = jsonSize;
			this.AtlasSize = atlasSize;
			this.NumTextures = numTextures;
		}

		/// <summary>
		/// Produces exactly 20 bytes: 4 bytes for each of the five values. The version comes first,
		/// then the cache version, JSON size, atlas size and texture count.
		/// </summary>
		public Byte[] ToBytes()
		{
			MemoryStream memoryStream = new MemoryStream();
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
			binaryWriter.Write(this.VersionNumber);
			binaryWriter.Write(this.CacheVersionNumber);
			binaryWriter.Write(this.JsonSize);
			binaryWriter.Write(this.AtlasSize);
			binaryWriter.Write(this.NumTextures);
			Byte[] result = memoryStream.ToArray();
			memoryStream.Close();
			return result;
		}

		/// <summary>
		/// Reads only the first 8 bytes. Input shorter than that makes ReadUInt32 throw
		/// EndOfStreamException instead of returning false.
		/// </summary>
		public static Boolean IsValidHeader(Byte[] data)
		{
			Boolean result;
			using (MemoryStream memoryStream = new MemoryStream(data))
			{
				using (BinaryReader binaryReader = new BinaryReader(memoryStream))
				{
					UInt32 num = binaryReader.ReadUInt32();
					UInt32 num2 = binaryReader.ReadUInt32();
					if (num == 3U && num2 == 1U)
					{
						result = true;
					}
					else
					{
						result = false;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Holds the same values as the literals used by the constructor and by IsValidHeader.
		/// </summary>
		public const Int32 CurrentVersion = 3;

		public const Int32 CurrentCacheVersion = 1;
	}
}
