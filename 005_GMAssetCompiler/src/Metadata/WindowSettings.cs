/*
 * Loads window settings from a binary stream whose leading version number picks the layout. With
 * 800, everything after the version is read through a decompressed stream and the closing text is
 * a plain byte array. With 600, the text is read as compressed bytes instead. With any other
 * version, Text stays null. The XML constructor sets nothing.
 */
namespace Metadata
{
	using System.IO;
	using System.Text;
	using System.Xml;
	using GMAssetCompiler;
	using Nintendo3DSAndUapTargets;

	public sealed class WindowSettings
	{
		public int BackgroundColour
		{
			get;
			private set;
		}

		public bool Mimic
		{
			get;
			private set;
		}

		public string Caption
		{
			get;
			private set;
		}

		public int Left
		{
			get;
			private set;
		}

		public int Top
		{
			get;
			private set;
		}

		public int Width
		{
			get;
			private set;
		}

		public int Height
		{
			get;
			private set;
		}

		public bool Border
		{
			get;
			private set;
		}

		public bool Sizable
		{
			get;
			private set;
		}

		public bool OnTop
		{
			get;
			private set;
		}

		public bool Modal
		{
			get;
			private set;
		}

		public string Text
		{
			get;
			private set;
		}

		public WindowSettings(GMAssets assets, XmlNode node)
		{
		}

		public WindowSettings(GMAssets assets, Stream stream)
		{
			int num = BinaryIO.ReadInt32(stream);
			if (num == 800)
			{
				stream = BinaryIO.ReadCompressedStream(stream);
			}
			// The fields are read in this fixed order, so reordering these calls would misalign
			// every later value.
			this.BackgroundColour = BinaryIO.ReadInt32(stream);
			this.Mimic = BinaryIO.ReadBool(stream);
			this.Caption = BinaryIO.ReadString(stream);
			this.Left = BinaryIO.ReadInt32(stream);
			this.Top = BinaryIO.ReadInt32(stream);
			this.Width = BinaryIO.ReadInt32(stream);
			this.Height = BinaryIO.ReadInt32(stream);
			this.Border = BinaryIO.ReadBool(stream);
			this.Sizable = BinaryIO.ReadBool(stream);
			this.OnTop = BinaryIO.ReadBool(stream);
			this.Modal = BinaryIO.ReadBool(stream);
			byte[] buffer = null;
			if (num == 600)
			{
				buffer = BinaryIO.ReadCompressedBytes(stream);
			}
			else if (num == 800)
			{
				buffer = BinaryIO.ReadByteArray(stream);
			}
			if (buffer != null)
			{
				MemoryStream memoryStream = new MemoryStream(buffer);
				StringBuilder stringBuilder = new StringBuilder();
				while (memoryStream.Position != memoryStream.Length)
				{
					// Each byte widens to the char with the same code, so 0xE9 becomes 'é'; no
					// multibyte decoding happens.
					stringBuilder.Append((char)((ushort)memoryStream.ReadByte()));
				}
				this.Text = stringBuilder.ToString();
			}
		}
	}
}
