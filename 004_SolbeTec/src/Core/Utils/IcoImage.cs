/*
 * Decodes one image of a Windows .ico file into a top-down array of four bytes per pixel in RGBA
 * order. The constructor reads the 16-byte directory entry at the stream's current position.
 * ReadPixelData must then be called with the same stream; it seeks to that entry's offset and
 * decodes one of two things. The first is an embedded bitmap body at 32, 24, 8, 4 or 1 bits per
 * pixel, with an optional AND mask. Anything that fails the header test is handed to TelvoTia.
 * Width, Height and Pixels expose the result; Pixels stays null until ReadPixelData has run.
 */
using System;
using System.IO;

namespace SolbeTec.Core.Utils
{
	class IcoImage
	{
		private int width;
		private int height;
		private byte paletteColourCount;
		private ushort color;
		private ushort bpp;
		private uint size;
		private uint offset;
		private BitmapInfoHeader icHeader;
		/// <summary>
		/// Four bytes per pixel with rows top to bottom; the bytes are in BGRA order while decoding
		/// and are swapped to RGBA at the end of ReadPixelData.
		/// </summary>
		private byte[] pixelData;

		public IcoImage(Stream _stream)
		{
			// Reads the entry fields from fixed offsets and skips byte 3; if the read comes up
			// short, the remaining buffer bytes stay zero.
			byte[] partialHeader = new byte[16];
			_stream.Read(partialHeader, 0, 16);
			// A stored 0 stands for 256, so width and height range from 1 to 256.
			this.width = partialHeader[0] == 0 ? 256 : (int)partialHeader[0];
			this.height = partialHeader[1] == 0 ? 256 : (int)partialHeader[1];
			this.paletteColourCount = partialHeader[2];
			this.color = BitConverter.ToUInt16(partialHeader, 4);
			this.bpp = BitConverter.ToUInt16(partialHeader, 6);
			this.size = BitConverter.ToUInt32(partialHeader, 8);
			this.offset = BitConverter.ToUInt32(partialHeader, 0xC);
		}

		public void ReadPixelData(Stream _stream)
		{
			_stream.Seek(this.offset, SeekOrigin.Begin);
			// Clamps the read to what the stream holds past the offset and to int range, so an
			// oversized size field yields a shorter buffer; EnsureAvailable then checks that
			// buffer before each decode.
			long available = Math.Max (0L, _stream.Length - (long)this.offset);
			int readCount = (int)Math.Min ((long)this.size, Math.Min (available, (long)int.MaxValue));
			byte[] pixelBuf = (new BinaryReader (_stream)).ReadBytes (readCount);
			int index;

			// A leading little-endian 40 is the size of a BITMAPINFOHEADER, and that is the test
			// used to tell a bitmap body from any other encoded image.
			if (pixelBuf.Length >= 40 && pixelBuf [0] == 40 && pixelBuf [1] == 0 && pixelBuf [2] == 0 && pixelBuf [3] == 0)
			{
				// Probably a BMP image data
				this.icHeader = new BitmapInfoHeader ();
				this.icHeader.biSize = BitConverter.ToUInt32 (pixelBuf, 0);
				this.icHeader.biWidth = BitConverter.ToUInt32 (pixelBuf, 4);
				this.icHeader.biHeight = BitConverter.ToUInt32 (pixelBuf, 8);
				this.icHeader.biPlanes = BitConverter.ToUInt16 (pixelBuf, 12);
				this.icHeader.biBitCount = BitConverter.ToUInt16 (pixelBuf, 14);
				this.icHeader.biCompression = (Compression)BitConverter.ToUInt32 (pixelBuf, 16);
				this.icHeader.biSizeImage = BitConverter.ToInt32 (pixelBuf, 20);
				this.icHeader.biXPelsPerMeter = BitConverter.ToUInt32 (pixelBuf, 24);
				this.icHeader.biYPelsPerMeter = BitConverter.ToUInt32 (pixelBuf, 28);
				this.icHeader.biClrUsed = BitConverter.ToUInt32 (pixelBuf, 32);
				this.icHeader.biClrImportant = BitConverter.ToUInt32 (pixelBuf, 36);

				// The output size comes from the directory entry's dimensions, at four bytes per
				// pixel.
				this.pixelData = new byte[this.height * this.width * 4];

				// Only uncompressed data is decoded; any other compression leaves an all-zero
				// image of the entry's size and returns before the channel swap.
				if (this.icHeader.biCompression != Compression.BI_RGB) {
					Console.WriteLine ("Unsupported .ico compression type: {0}", this.icHeader.biCompression);
					for (int i = 0; i < this.pixelData.Length; i++) {
						this.pixelData [i] = 0;
					}
					return;
				}

				// Pixel data begins after the 40-byte header; the palette cases move current past
				// their palette so that it points at the index bits.
				int current = 40;
				// In an .ico bitmap the header height counts the colour rows plus the mask rows,
				// so a header height that differs from the entry height means a mask follows;
				// 32-bit data keeps its own alpha and skips the mask.
				bool isOutlined = this.icHeader.biBitCount < 32 && !(this.height == this.icHeader.biHeight);
				int cAddress, pixel;
				// Read pixel data
				switch (this.icHeader.biBitCount) {
				case 32:
					{
						EnsureAvailable (pixelBuf, current + this.width * this.height * 4);
						for (int w = 0; w < this.width; ++w) {
							for (int h = 0; h < this.height; ++h) {
								cAddress = (w + h * this.width) * 4;
								// Bitmap rows are stored bottom-up, so output row h reads source
								// row height-h-1; for example, with width and height 16, w=2 and
								// h=0 reads source pixel 2+15*16=242, which is byte 968.
								index = (w + (height - h - 1) * width) * 4;
								this.pixelData [cAddress] = pixelBuf [current + index + 0];
								this.pixelData [cAddress + 1] = pixelBuf [current + index + 1];
								this.pixelData [cAddress + 2] = pixelBuf [current + index + 2];
								this.pixelData [cAddress + 3] = pixelBuf [current + index + 3];
							}
						}
					}
					break;
				case 24:
					{
						EnsureAvailable (pixelBuf, current + this.width * this.height * 3);
						for (int w = 0; w < this.width; ++w) {
							for (int h = 0; h < this.height; ++h) {
								cAddress = (w + h * this.width) * 4;
								// Same bottom-up row mapping as the 32-bit case, but at three
								// bytes per source pixel.
								index = (w + (height - h - 1) * width) * 3;
								this.pixelData [cAddress] = pixelBuf [current + index + 0];
								this.pixelData [cAddress + 1] = pixelBuf [current + index + 1];
								this.pixelData [cAddress + 2] = pixelBuf [current + index + 2];
								// 24-bit data has no alpha, so every pixel starts opaque; the mask
								// below may then clear it.
								this.pixelData [cAddress + 3] = (byte)255;
							}
						}
					}
					break;
				case 8:
					{
						// A 256-entry palette of 4-byte entries (1024 bytes) comes before the
						// indices, and each index byte is multiplied by 4 to reach its entry.
						int palIndex = current;
						current += 1024;
						EnsureAvailable (pixelBuf, current + this.width * this.height);
						{
							for (int w = 0; w < this.width; ++w) {
								for (int h = 0; h < this.height; ++h) {
									cAddress = (w + h * this.width) * 4;
									index = w + (height - h - 1) * width;
									pixel = pixelBuf [current + index] * 4;
									this.pixelData [cAddress] = pixelBuf [palIndex + pixel + 0];
									this.pixelData [cAddress + 1] = pixelBuf [palIndex + pixel + 1];
									this.pixelData [cAddress + 2] = pixelBuf [palIndex + pixel + 2];
									this.pixelData [cAddress + 3] = 255;
								}
							}
						}
					}
					break;
				case 4:
					{
						int palIndex = current;
						// 16 palette entries of 4 bytes each, so 64 bytes.
						current += (1 << (int)this.icHeader.biBitCount) * 4;
						EnsureAvailable (pixelBuf, current + (this.width * this.height + 1) / 2);
						{
							for (int w = 0; w < this.width; ++w) {
								for (int h = 0; h < this.height; ++h) {
									cAddress = (w + h * this.width) * 4;
									index = (w + (height - h - 1) * width);
									pixel = pixelBuf [current + index / 2];
									// Two pixels share one byte, with the even-indexed pixel in
									// the high nibble; for example, index 5 reads byte 2 and keeps
									// its low four bits.
									if (index % 2 == 0) {
										pixel = ((pixel >> 4) & 0xF);
									} else {
										pixel = pixel & 0xF;
									}
									pixel *= 4;
									this.pixelData [cAddress] = pixelBuf [palIndex + pixel + 0];
									this.pixelData [cAddress + 1] = pixelBuf [palIndex + pixel + 1];
									this.pixelData [cAddress + 2] = pixelBuf [palIndex + pixel + 2];
									this.pixelData [cAddress + 3] = 255;
								}
							}
						}
					}
					break;

				case 1:
						{
							int palIndex = current;
							// Two 4-byte palette entries, so 8 bytes.
							current += 8;

							int widthExt = width;

							// Each 1-bit row is padded to a multiple of 32 bits; for example,
							// width 20 becomes 32 bits, which is 4 bytes per row.
							for (; widthExt % 32 != 0; ++widthExt)
							{
							}

							EnsureAvailable (pixelBuf, current + widthExt * this.height / 8);

							for (int w = 0; w < this.width; ++w) {
								for (int h = 0; h < this.height; ++h) {
									cAddress = (w + h * this.width) * 4;
									index = (w + (height - h - 1) * widthExt);
									pixel = pixelBuf [current + index / 8];
									// Bit 7 of each byte is the leftmost pixel; the shift can use
									// w instead of index because every padded row starts on a byte
									// boundary.
									int shift = 7 - w % 8;
									pixel = (pixel >> shift) & (1);
									pixel *= 4;
									this.pixelData [cAddress] = pixelBuf [palIndex + pixel + 0];
									this.pixelData [cAddress + 1] = pixelBuf [palIndex + pixel + 1];
									this.pixelData [cAddress + 2] = pixelBuf [palIndex + pixel + 2];
									this.pixelData [cAddress + 3] = 255;
								}
							}
						}
					break;
				}
				// read in the outline data
				if (isOutlined) {
					// The AND mask follows the colour rows at one bit per pixel, with each row
					// padded to 32 bits; a set bit makes its pixel transparent.
					int s;

					// adjust for preceding scanline data
					s = width * (int)this.icHeader.biBitCount;
					for (; s % 32 != 0; ++s) {
					}
					// Skips past the colour rows by rounding their width in bits up to 32; for
					// example, width 16 at 4 bpp is 64 bits, so 8 bytes per row and 128 bytes for
					// 16 rows. For the palette formats, current already points past the palette.
					current += s * this.height / 8;

					// mask around to next 4 byte value
					s = width;
					// Pads mask rows the same way; for example, width 20 becomes 32 bits, so 4
					// bytes per mask row.
					for (; s % 32 != 0; ++s) {
					}

					EnsureAvailable (pixelBuf, current + s * this.height / 8);

					for (int w = 0; w < this.width; ++w) {
						for (int h = 0; h < this.height; ++h) {
							cAddress = (w + h * this.width) * 4 + 3;
							int shift = 7 - w % 8;
							int mod = (w + (height - h - 1) * s) / 8;
							pixel = (pixelBuf [current + mod] >> shift) & 1;
							// Multiplying alpha by 1 minus the mask bit keeps it at 255 when the
							// bit is clear and sets it to 0 when the bit is set.
							this.pixelData [cAddress] *= (byte)(1 - pixel);
						}
					}
				}
			}
			else
			{
				// Probably a PNG data
				_stream.Seek(this.offset, SeekOrigin.Begin);
                // Seeks back to the offset because the read above already consumed those bytes;
                // the stream is decoded from there, and width and height are replaced by the
                // decoded image's size.
                TelvoTia image = TelvoTia.FromStream(_stream);
				this.width = image.Width;
				this.height = image.Height;
				this.pixelData = image.GetPixelsByte(0);
			}

			// ICO images are BGRA, we want RGBA
			for (int i = 0; i < this.pixelData.Length; i += 4) {
				// Runs after both branches, swapping bytes 0 and 2 of every pixel and leaving
				// green and alpha in place.
				byte temp;
				// Buffer blue value
				temp = this.pixelData [i + 0];
				// Copy red to blue
				this.pixelData [i + 0] = this.pixelData [i + 2];
				// Write buffered blue
				this.pixelData [i + 2] = temp;
			}

		}

		/// <summary>
		/// Throws InvalidDataException when a decode would read past the buffer; a negative end is
		/// rejected as well.
		/// </summary>
		private static void EnsureAvailable(byte[] _buffer, int _end)
		{
			if (_end < 0 || _end > _buffer.Length) {
				throw new InvalidDataException ("Truncated .ico image data");
			}
		}

		public int Width {
			get {
				return this.width;
			}
		}

		public int Height {
			get {
				return this.height;
			}
		}

		/// <summary>
		/// Returns the internal array itself, so a caller's changes to it affect this instance.
		/// </summary>
		public byte[] Pixels {
			get {
				return this.pixelData;
			}
		}
	}
}
