/*
 * Loads PNG data into an 8-bit, four-channel pixel buffer, and can create blank images, resize,
 * clear, copy rectangles between images and write PNGs. Decoding converts greyscale, palette and
 * direct-colour rows into one flat buffer with channel offsets 2, 1, 0 holding the file's first,
 * second and third colour samples and offset 3 holding alpha. Save swaps offsets 0 and 2 back, so
 * a load followed by a save keeps the colours. Resize and Copy read and write that buffer
 * directly.
 */
using System;
using System.Runtime.InteropServices;
using Hjg.Pngcs;
using Hjg.Pngcs.Chunks;
using System.IO;

namespace GMAssetCompiler
{
    public class TelvoTia
    {
        /// <summary>
        /// Replaced by an 8-bit RGBA description after any decode, so Save writes 8-bit RGBA
        /// whatever the source depth was; null after an unrecognised stream, which makes Width and
        /// Height 0.
        /// </summary>
        private ImageInfo mImageInfo;
        /// <summary>
        /// Rows packed with no padding, Width * 4 bytes each; null when the stream was not
        /// recognised as PNG.
        /// </summary>
        private byte[] mPixels;

        /// <summary>
        /// The standard PNG file signature, compared against the first eight bytes of the stream.
        /// </summary>
        public static readonly byte[] PNG_ID_SIGNATURE = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern unsafe void CopyMemory(byte* dest, byte* src, uint count);

        public int Width { get { return mImageInfo != null ? mImageInfo.Cols : 0; } }
        public int Height { get { return mImageInfo != null ? mImageInfo.Rows : 0; } }
        public byte[] Pixels { get { return mPixels; } }

        /// <summary>
        /// The stream is rewound to where it started so the PNG reader sees the signature again. If
        /// the format is unknown, nothing is allocated and Pixels stays null.
        /// </summary>
        public TelvoTia(Stream _baseStream)
        {
            // read the header to find out what we've got here
            long streamStartPosition = _baseStream.Position;
            // If the stream holds fewer than 11 bytes, the unread tail stays zero, so the
            // signature check fails rather than reading stale data.
            byte[] header = new byte[11]; _baseStream.Read(header, 0, 11);
            _baseStream.Seek(streamStartPosition, SeekOrigin.Begin);

            if (SigMatch(header, PNG_ID_SIGNATURE))
            {
                ReadPNG(_baseStream);
            }
            else
            {
                Console.WriteLine("UnknownFileFormat");
            }
        }

        /// <summary>
        /// The new buffer is zero-filled, which gives a fully transparent black image.
        /// </summary>
        public TelvoTia(int _width, int _height)
        {
            mImageInfo = new ImageInfo(_width, _height, 8/*bit*/, true /*with alpha*/);
            mPixels = new byte[mImageInfo.Rows * _width * 4]; // RGBA
        }

        /// <summary>
        /// Reads _sig.Length bytes of _header starting at _offset, so the header must be at least
        /// that long past the offset.
        /// </summary>
        static bool SigMatch(byte[] _header, byte[] _sig, int _offset = 0)
        {
            for (int i = 0, n = _sig.Length; i < n; i++)
            {
                if (_header[i + _offset] != _sig[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each source pixel becomes four output bytes, written at a running index j that crosses
        /// row boundaries because the output has no padding.
        /// </summary>
        void ReadPNG(Stream _baseStream)
        {
            PngReader pngr = new PngReader(_baseStream);
            // Leaves closing to the caller, for example the using block in LoadBitmap.
            pngr.ShouldCloseStream = false; // so we don't implicitly close the base stream
            ImageInfo imi = pngr.ImgInfo;

            int outputStride = imi.Cols * 4; // RGBA
            bool hasAlpha = imi.Alpha; // RGB has implicit solid alpha
            int j = 0;

            ChunksList chunks = pngr.GetChunksList();
            PngChunkPLTE palette = (PngChunkPLTE)chunks.GetById1("PLTE");
            PngChunkTRNS transparency = (PngChunkTRNS)chunks.GetById1("tRNS");

            // Palette transparency is used only for indexed images; greyscale or RGB tRNS data is
            // ignored here.
            int[] alphaTable = (transparency != null && imi.Indexed) ? transparency.GetPalletteAlpha() : null;
            int paletteEntries = (palette != null) ? palette.GetNentries() : 0;

            mImageInfo = new ImageInfo(imi.Cols, imi.Rows, 8/*bit*/, true /*with alpha*/);
            mPixels = new byte[imi.Rows * outputStride];

            for (int i = 0; i < imi.Rows; i++)
            {
                ImageLine line = pngr.ReadRowByte(i);
                // Bit depths below 8 are unpacked so each sample takes its own byte and n advances
                // by one per sample.
                if (imi.Packed)
                {
                    line = line.unpackToNewImageLine();
                }
                byte[] scanline = line.ScanlineB;
                int n = 0;

                for (int k = 0; k < imi.Cols; k++)
                {
                    if (imi.Greyscale)
                    {
                        // grayscale result : r == g == b
                        mPixels[j] = mPixels[j + 1] = mPixels[j + 2] = scanline[n++];
                        // With an alpha channel the row holds two samples per pixel, grey then
                        // alpha; without one, alpha is forced opaque.
                        mPixels[j + 3] = hasAlpha ? line.ScanlineB[n++] : (byte)255;
                    }
                    else if (imi.Indexed)
                    {
                        byte index = scanline[n++];
                        // An index past the palette's end yields colour 0, so its three colour
                        // bytes are zero.
                        int color = (index < paletteEntries) ? palette.GetEntry(index): 0;

                        // Bits 16 to 23 of the entry go to offset 2, bits 0 to 7 to offset 0.
                        mPixels[j + 2] = (byte)((color >> 16) & 0xFF);
                        mPixels[j + 1] = (byte)((color >> 8) & 0xFF);
                        mPixels[j + 0] = (byte)((color >> 0) & 0xFF);
                        // Entries beyond the tRNS table are opaque; with a 3-entry table, index 5
                        // gets 255.
                        mPixels[j + 3] = (alphaTable == null || index >= alphaTable.Length) ? (byte)255 : (byte)alphaTable[index];
                    }
                    else 
                    {
                        // The first sample of the row goes to offset 2 and the third to offset 0.
                        mPixels[j + 2] = scanline[n++];
                        mPixels[j + 1] = scanline[n++];
                        mPixels[j + 0] = scanline[n++];
                        mPixels[j + 3] = hasAlpha ? line.ScanlineB[n++] : (byte)255;
                    }
                    j += 4; // RGBA
                }
            }
            // Finishes reading the PNG; the stream is still left open.
            pngr.End();
        }

        /// <summary>
        /// Out-of-range coordinates read as 0, so samples near the border blend in zeros for every
        /// channel, alpha included.
        /// </summary>
        byte getpixel(int x, int y, int channel)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height)
            {
                return 0;
            }
            return mPixels[y * 4 * Width + 4 * x + channel];
        }

        /// <summary>
        /// Each destination pixel maps back to source position (j * x_ratio, i * y_ratio).
        /// Shrinking 64 to 32 gives x_ratio 2, so column 5 samples source column 10 with x_diff 0.
        /// </summary>
        public TelvoTia Resize(int _newWidth, int _newHeight)
        {
            TelvoTia pResult = new TelvoTia(_newWidth, _newHeight);
            // Bicubic interpolation
            float x_ratio = Width / (float)_newWidth;
            float y_ratio = Height / (float)_newHeight;
                           
            int pixels_channels = 4;
            int dest_stride = _newWidth * pixels_channels;

            double[] out_pixels = new double[5];

            for (int i = 0; i < _newHeight; i++)
            {
                for (int j = 0; j < _newWidth; j++)
                {
                    // Integer part picks the base sample and the fraction becomes the
                    // interpolation weight.
                    int w = (int)(x_ratio * j);
                    int h = (int)(y_ratio * i);
                    float x_diff = (x_ratio * j) - w;
                    float y_diff = (y_ratio * i) - h;

                    for (int channel = 0; channel < pixels_channels; channel++)
                    {
                        for (int row = 0; row < 4; ++row)
                        {
                            // Rows h-1 to h+2 around the base row are each interpolated
                            // horizontally into out_pixels[row].
                            int y = h - 1 + row;
                            double col1 = getpixel(w, y, channel);
                            double col0 = getpixel(w - 1, y, channel) - col1;
                            double col2 = getpixel(w + 1, y, channel) - col1;
                            double col3 = getpixel(w + 2, y, channel) - col1;

                            // Cubic through four samples taken relative to col1; at x_diff 0 the
                            // result is exactly col1.
                            double a = -Math.Pow(3, -1) * col0 + col2 - Math.Pow(6, -1) * col3;
                            double b = col0 / 2 + col2 / 2;
                            double c = -Math.Pow(6, -1) * col0 - col2 / 2 + col3 * (Math.Pow(6, -1));

                            out_pixels[row] = col1 + a * x_diff + b * x_diff * x_diff + c * x_diff * x_diff * x_diff;

                            // The vertical pass reuses the same coefficient formulas on
                            // out_pixels[0..3]. It runs on every row iteration and overwrites the
                            // same destination byte, so the value kept is the one from row 3,
                            // after all four entries for this channel are filled.
                            col0 = out_pixels[0] - out_pixels[1];
                            col2 = out_pixels[2] - out_pixels[1];
                            col3 = out_pixels[3] - out_pixels[1];
                            col1 = out_pixels[1];
                            a = -Math.Pow(3, -1) * col0 + col2 - Math.Pow(6, -1) * col3;
                            b = col0 / 2 + col2 / 2;
                            c = -Math.Pow(6, -1) * col0 - col2 / 2 + col3 * (Math.Pow(6, -1));

                            double out_val = col1 + a * y_diff + b * y_diff * y_diff + c * y_diff * y_diff * y_diff;

                            // Clamped to 0..255 before the cast, which then truncates: 300.2
                            // becomes 255, 12.7 becomes 12.
                            if (out_val < 0.0)
                            {
                                out_val = 0.0;
                            }
                            if (out_val > 255.0)
                            {
                                out_val = 255.0;
                            }
                            pResult.mPixels[i * dest_stride + j * pixels_channels + channel] = (byte)out_val;
                        }
                    }
                }
            }

            return pResult;
        }

        /// <summary>
        /// Zeroes every channel, leaving transparent black.
        /// </summary>
        public void Clear()
        {
            Array.Clear(mPixels, 0, mPixels.Length);
        }

        public void Save(string _filename)
        {
            // FileMode.Create replaces any existing file of that name.
            using (FileStream fs = new FileStream(_filename, FileMode.Create))
            {
                Save(fs);
            }
        }

        /// <summary>
        /// A single row buffer is reused for every row. Offsets 0 and 2 are swapped back so that
        /// PNG rows come out red, green, blue, alpha.
        /// </summary>
        public void Save(Stream _stream)
        {
            PngWriter pngw = new PngWriter(_stream, mImageInfo);
            pngw.ShouldCloseStream = false; // so we don't implicitly close the base stream

            int onLineStride = Width * 4;
            byte[] onLine = new byte[onLineStride];

            for (int i = 0; i < Height; ++i)
            {
                int n = 0;
                int j = i * onLineStride;
                for (int k = 0; k < Width; ++k)
                {
                    onLine[n + 2] = mPixels[j++];
                    onLine[n + 1] = mPixels[j++];
                    onLine[n + 0] = mPixels[j++];
                    onLine[n + 3] = mPixels[j++];
                    n += 4;
                }

                pngw.WriteRowByte(onLine, i);            
            }

            // Completes the PNG; the caller still owns and must close the stream.
            pngw.End();
        }

        /// <summary>   
        /// Copy the bits from another image
        /// </summary>   
        /// <param name="_srcImage">The source image</param>   
        /// <param name="_destX">x-coordinate of the copied portion on this image</param>   
        /// <param name="_destY">y-coordinate of the copied portion on this image</param>    
        /// <param name="_offsX">x-coordinate of the portion of the source image to copy. Origin is upper-left corner.</param>   
        /// <param name="_offsY">y-coordinate of the portion of the source image to copy. Origin is upper-left corner.</param>   
        /// <param name="_width">Width of the portion of the source image to copy.</param>   
        /// <param name="_height">Height of the portion of the source image to copy.</param>  
        public unsafe void Copy(TelvoTia _srcImage, int _destX, int _destY, int _offsX, int _offsY, int _width, int _height)
        {
            // crop size, non-negative
            int visibleWidth = (_offsX + _width) < _srcImage.Width ? _width : (_srcImage.Width - _offsX);
            int visibleHeight = (_offsY + _height) < _srcImage.Height ? _height : (_srcImage.Height - _offsY);

            if (visibleWidth < 0) visibleWidth = 0;
            if (visibleHeight < 0) visibleHeight = 0;

            visibleWidth = (_destX + visibleWidth) < Width ? visibleWidth : (Width - _destX);
            visibleHeight = (_destY + visibleHeight) < Height ? visibleHeight : (Height - _destY);

            if (visibleWidth < 0) visibleWidth = 0;
            if (visibleHeight < 0) visibleHeight = 0;

            // rare case
            if ((visibleWidth * visibleHeight) <= 0)
            {
                return;
            }

            // Both arrays are pinned so the raw pointers stay valid while rows are copied.
            fixed (byte* destBitsP = Pixels)
            {
                int destStride = Width * 4;

                fixed (byte* srcBitsP = _srcImage.Pixels)
                {
                    int srcStride = _srcImage.Width * 4;

                    byte* destP = destBitsP + (destStride * _destY) + (_destX * 4);
                    byte* srcP = srcBitsP + (srcStride * _offsY) + (_offsX * 4);

                    // rows 
                    uint cols = (uint)(visibleWidth * 4); // RGBA

                    // Rows are copied one at a time because source and destination strides differ
                    // unless the widths match.
                    for (int j = 0; j < visibleHeight; j++)
                    {
                        // copy line by line
                        Buffer.MemoryCopy(srcP, destP, cols, cols);
                        destP += destStride;
                        srcP += srcStride;
                    }
                }
            }
        }

        /// <summary>
        /// Any failure, including the InvalidDataException for an unrecognised format, is logged
        /// and replaced by a transparent 16x16 image, so callers always get an image back.
        /// </summary>
        public static TelvoTia LoadBitmap(string _sourceFile)
        {
            TelvoTia pBitmap = null;
            try
            {
                using (FileStream fs = new FileStream(_sourceFile, FileMode.Open))
                {
                    pBitmap = new TelvoTia(fs);
                    if (pBitmap.Pixels == null)
                    {
                        throw new InvalidDataException("UnknownFileFormat");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("could not open file {0}, using blank 16x16 replacement : {1}", _sourceFile, ex.Message);
                pBitmap = new TelvoTia(16, 16);
            }

            return pBitmap;
        }

        /// <summary>
        /// Unlike LoadBitmap there is no fallback; an unrecognised stream yields an image whose
        /// Pixels is null.
        /// </summary>
        public static TelvoTia FromStream(Stream _stream)
        {
            return new TelvoTia(_stream);
        }
    }

}
