/*
 * Loads images of several formats from streams, files or unmanaged memory into one RGBA byte
 * buffer, writes that buffer back out as PNG, JPEG, BMP or ICO bytes, and cuts it into frames. The
 * private stream constructor matches the first bytes against the signature tables, rewinds, and
 * hands the stream to one format reader. Each reader fills mImageInfo (8-bit, with alpha) and
 * mPixels, and the GIF reader also fills mFrames and mPlaybackSpeed. A null mPixels marks a failed
 * load, which the static factories turn into a null result. The export, resize and strip methods
 * all read mPixels as top-down rows of Width*4 bytes.
 */
using BitMiracle.LibJpeg;
using BitMiracle.LibTiff.Classic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SolbeTec.FileAPI;

namespace SolbeTec.Core.Utils
{
    public class TelvoTia
    {
        /// <summary>
        /// TelvoTiaUtils.SigMatch compares these tables with the 11-byte header read in the stream
        /// constructor; the JPEG and EXIF end tables are matched at offset 6, every other table at
        /// offset 0.
        /// </summary>
        public static readonly byte[] PNG_ID_SIGNATURE = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        public static readonly byte[] JPG_START_SIGNATURE = new byte[] { 255, 216, 255, 224 };
        public static readonly byte[] JPG_END_SIGNATURE = new byte[] { 74, 70, 73, 70, 0 };
        public static readonly byte[] JPG_RAW_START_SIGNATURE = new byte[] { 255, 216, 255 };
        public static readonly byte[] EXIF_START_SIGNATURE = new byte[] { 255, 216, 255, 225 };
        public static readonly byte[] EXIF_END_SIGNATURE = new byte[] { 69, 120, 105, 102, 0 };
        public static readonly byte[] TIFF_SIGNATURE_LITTLE = new byte[] { 0x49, 0x49, 0x2a, 0x00 };
        public static readonly byte[] TIFF_SIGNATURE_BIG = new byte[] { 0x4d, 0x4d, 0x00, 0x2a };
        public static readonly byte[] TIFF_SIGNATURE_MDI = new byte[] { 0x45, 0x50, 0x2A, 0x00 };  // Microsoft Office Document Imaging Signature
        public static readonly byte[] GIF_SIGNATURE_87a = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 };
        public static readonly byte[] GIF_SIGNATURE_89a = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };
        public static readonly byte[] ICO_SIGNATURE = new byte[] { 0x00, 0x00, 0x01, 0x00 };
        public static readonly byte[] BMP_SIGNATURE = new byte[] { 66, 77 };    // First two bytes of BMP files should be "BM"

        /// <summary>
        /// Set only by ReadICO; Width and Height fall back to it when mImageInfo is null.
        /// </summary>
        private IcoImageContainer mIcoImage = null;
        /// <summary>
        /// Every reader builds this with 8 bits per channel and alpha, which matches the 4-byte
        /// layout of mPixels; GetBinaryFileAsPNG hands it unchanged to the PNG writer.
        /// </summary>
        private Hjg.Pngcs.ImageInfo mImageInfo = null;
        /// <summary>
        /// RGBA bytes, rows top to bottom, Width*4 bytes per row with no padding; null means the
        /// load failed.
        /// </summary>
        private byte[] mPixels = null;
        /// <summary>
        /// Filled only by ReadGIF, and element 0 is the same array as mPixels.
        /// </summary>
        private List<byte[]> mFrames = null;
        /// <summary>
        /// Frame delay taken from the GIF; stays 0 for every other format.
        /// </summary>
        private int mPlaybackSpeed = 0;    // (ms)
        private ImageFormat mFormat = ImageFormat.Unknown;

        public ImageFormat Format { get { return mFormat; } }
        /// <summary>
        /// mImageInfo wins when both are set; ReadICO sets both from the same icon size, so they
        /// agree.
        /// </summary>
        public int Width { get { return mImageInfo == null ? mIcoImage.Width : mImageInfo.Cols; } }
        public int Height { get { return mImageInfo == null ? mIcoImage.Height : mImageInfo.Rows; } }
        /// <summary>
        /// Non-GIF images report one frame, which GetPixelsByte and GetPixelsUint serve from
        /// mPixels.
        /// </summary>
        public int FrameCount { get { return mFrames == null ? 1 : mFrames.Count; } }
        public int PlaybackSpeed { get { return mPlaybackSpeed; } }

        /// <summary>
        /// Returns null when the file can't be opened or decoded, or when any exception is thrown
        /// while reading.
        /// </summary>
        public static TelvoTia FromFilename(string _filename)
        {
            TelvoTia image = null;
            // load image data from disk
            try
            {
                // The callback receives a StreamReader and decodes its BaseStream; wait() blocks
                // until the callback has run, so image is assigned before the return below.
                FileSystem.GetStream(_filename, delegate(object _r, object _ud)
                {
                    TelvoTia _image = TelvoTia.FromStream(((StreamReader)_r).BaseStream);
                    if (_image != null && _image.mPixels != null)
                    {
                        image = _image;
                    }
                }, null, 0, null).wait();
            }
            catch (Exception e)
            {
                // Only the message is printed; the caller just sees null.
                System.Console.WriteLine(e.Message);
            }

            return image;
        }

        /// <summary>
        /// The stream is left at its starting position only up to the point the chosen decoder
        /// reads it; the stream must support seeking.
        /// </summary>
        public static TelvoTia FromStream(Stream _baseStream)
        {
            TelvoTia image = new TelvoTia(_baseStream);
            return (image.mPixels == null ? null : image);
        }

        /// <summary>
        /// Reads _len bytes at _hBitmap as PNG or BMP; any other format, or a decode failure,
        /// yields null.
        /// </summary>
        public static TelvoTia FromClipboardData(IntPtr _hBitmap, long _len, ImageFormat _format)
        {
            TelvoTia image = new TelvoTia(_hBitmap, _len, _format);
            return (image.mPixels == null ? null : image);
        }

        public static string GetExtensionFilter()
        {
            // Lists the same extensions IsSupportedExtension accepts.
            return "*.png;*.gif;*.jpg;*.jpeg;*.tiff;*.ico;*.tif;*.bmp;*.2bp;*.mdi";
        }

        public static bool HasSupportedExtension(string _filename)
        {
            // IsSupportedExtension only matches strings that start with a dot, such as ".png".
            string extension = MacroPath.GetExtension(_filename);
            return IsSupportedExtension(extension);
        }

        public static bool IsSupportedExtension(string _extension)
        {
            if (!string.IsNullOrEmpty(_extension))
            {
                // Lower-casing makes the test case-insensitive: ".PNG" and ".Tif" return true;
                // null or empty returns false.
                string extension = _extension.ToLower();
                switch (extension)
                {
                    case ".bmp":
                    case ".gif":
                    case ".ico":
                    case ".jpeg":
                    case ".jpg":
                    case ".png":
                    case ".tif":
                    case ".tiff":
                    case ".2bp":
                    case ".mdi":
                        return true;
                }
            }
            return false;
        }

        public static bool IsImageSizeSupported(TelvoTia _image)
        {
            // Width and Height must be readable, so the image needs mImageInfo or mIcoImage set.
            return ImageManager.IsTextureSizeSupported(_image.Width, _image.Height);
        }

        /// <summary>
        /// The size check runs first, on the caller's values; only afterwards is a zero dimension
        /// raised to 1, so a 0x5 request gets a 1x5 image with a 20-byte buffer.
        /// </summary>
        public TelvoTia(int _width, int _height)
        {
            ImageManager.VerifyTextureSizeSupported(_width, _height, null);

            _width = (_width == 0) ? 1 : _width;
            _height = (_height == 0) ? 1 : _height;
            mImageInfo = new Hjg.Pngcs.ImageInfo(_width, _height, 8, true);
            // A new buffer is all zeros, so a blank image is transparent black.
            mPixels = new byte[_width * _height * 4];
        }

        public TelvoTia(int _width, int _height, uint[] _pixels)
            : this(_width, _height)
        {
            // Copies only on an exact size match: a 2x2 image needs exactly 4 uints (16 bytes). A
            // null, wrong-sized or zero-dimension source leaves the buffer zeroed. BlockCopy moves
            // the uints' bytes in memory order.
            if (_pixels != null && _width != 0 && _height != 0 && _pixels.Length * 4 == mPixels.Length)
            {
                System.Buffer.BlockCopy(_pixels, 0, mPixels, 0, mPixels.Length);
            }
        }

        public TelvoTia(int _width, int _height, byte[] _pixels)
            : this(_width, _height)
        {
            // Copies mPixels.Length bytes, so _pixels must hold at least width*height*4 bytes
            // after zero dimensions become 1; a shorter array makes BlockCopy throw.
            if (_pixels != null)
            {
                System.Buffer.BlockCopy(_pixels, 0, mPixels, 0, mPixels.Length);
            }
        }

        /// <summary>
        /// Leaves mPixels null for unknown formats and failed decodes, which FromStream turns into
        /// null.
        /// </summary>
        private TelvoTia(Stream _baseStream)
        {
            long startPosition = _baseStream.Position;

            // The furthest check reads the 5-byte end table at offset 6, which reaches byte 10, so
            // 11 bytes cover every test.
            byte[] header = new byte[11];   // File is an image file so it must be at least the 11 bytes here
            _baseStream.Read(header, 0, 11);
            // Rewinding lets each decoder read the file from its first byte.
            _baseStream.Seek(startPosition, SeekOrigin.Begin);

            // Order matters: JPEG headers with the two marker forms are tested before the looser
            // three-byte JPEG prefix, and BMP comes last because its two-byte signature is the
            // shortest.
            if (TelvoTiaUtils.SigMatch(header, PNG_ID_SIGNATURE))
            {
                mFormat = ImageFormat.PNG;
            }
            else if (TelvoTiaUtils.SigMatch(header, JPG_START_SIGNATURE) && TelvoTiaUtils.SigMatch(header, JPG_END_SIGNATURE, 6))
            {
                mFormat = ImageFormat.JPEG;
            }
            else if (TelvoTiaUtils.SigMatch(header, EXIF_START_SIGNATURE) && TelvoTiaUtils.SigMatch(header, EXIF_END_SIGNATURE, 6))
            {
                mFormat = ImageFormat.JPEG;
            }
            else if (TelvoTiaUtils.SigMatch(header, JPG_RAW_START_SIGNATURE))
            {
                mFormat = ImageFormat.JPEG;
            }
            else if (TelvoTiaUtils.SigMatch(header, TIFF_SIGNATURE_LITTLE) || TelvoTiaUtils.SigMatch(header, TIFF_SIGNATURE_BIG) || TelvoTiaUtils.SigMatch(header, TIFF_SIGNATURE_MDI))
            {
                mFormat = ImageFormat.TIFF;
            }
            else if (TelvoTiaUtils.SigMatch(header, GIF_SIGNATURE_87a))
            {
                mFormat = ImageFormat.GIF_87a;
            }
            else if (TelvoTiaUtils.SigMatch(header, GIF_SIGNATURE_89a))
            {
                mFormat = ImageFormat.GIF_89a;
            }
            else if (TelvoTiaUtils.SigMatch(header, ICO_SIGNATURE))
            {
                mFormat = ImageFormat.ICO;
            }
            else if (TelvoTiaUtils.SigMatch(header, BMP_SIGNATURE))
            {
                mFormat = ImageFormat.BMP;
            }
            else
            {
                // Returns before any reader runs, so mPixels stays null.
                StudioConsole.WriteLine(Language.GetString("TelvoTia_UnknownFileFormat"));
                mFormat = ImageFormat.Unknown;
                return;
            }

            // Unknown never reaches this switch because of the early return above.
            switch (mFormat)
            {
                case ImageFormat.PNG:
                    ReadPNG(_baseStream);
                    break;

                case ImageFormat.JPEG:
                    ReadJPEG(_baseStream);
                    break;

                case ImageFormat.TIFF:
                    ReadTIFF(_baseStream);
                    break;

                case ImageFormat.GIF_87a:
                case ImageFormat.GIF_89a:
                    ReadGIF(_baseStream);
                    break;

                case ImageFormat.ICO:
                    ReadICO(_baseStream);
                    break;

                case ImageFormat.BMP:
                    ReadBMP(_baseStream);
                    break;
            }
        }

        /// <summary>
        /// Wraps the unmanaged bytes in a stream without copying, so the memory must stay valid
        /// until the constructor returns; only PNG and BMP are decoded and other formats leave
        /// mPixels null.
        /// </summary>
        public unsafe TelvoTia(IntPtr _hBitmap, long _len, ImageFormat _format)
        {
            mFormat = _format;
            using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)_hBitmap.ToPointer(), _len))
            {
                switch (mFormat)
                {
                    case ImageFormat.PNG:
                        ReadPNG(stream);
                        break;

                    case ImageFormat.BMP:
                        // true makes ReadBMP skip the file header, so the data is read from its
                        // info header.
                        ReadBMP(stream, true);
                        break;

                    default:
                        System.Console.WriteLine("Unsupported format in TelvoTia(_hBitmap, _len, _format) constructor");
                        break;
                }
            }
        }

        /// <summary>
        /// When LoadBMP fails, neither mImageInfo nor mPixels is set, so the load counts as failed.
        /// </summary>
        private void ReadBMP(Stream _baseStream, bool _skipFileHeader = false)
        {
            BmpImage image = new BmpImage();

            if (image.LoadBMP(_baseStream, _skipFileHeader))
            {
                mImageInfo = new Hjg.Pngcs.ImageInfo(image.Width, image.Height, 8, true);
                mPixels = image.Pixels;
            }
        }

        private void ReadICO(Stream _baseStream)
        {
            // The container does the decoding; its size and pixels are copied into the shared
            // fields so Width, Height and export work as for other formats.
            mIcoImage = new IcoImageContainer(_baseStream);
            mImageInfo = new Hjg.Pngcs.ImageInfo(mIcoImage.Width, mIcoImage.Height, 8, true);
            mPixels = mIcoImage.Pixels;
        }

        /// <summary>
        /// Frame 0 becomes mPixels and the first entry of mFrames; later frames are appended in
        /// order, so frame indices match the GIF's.
        /// </summary>
        private void ReadGIF(Stream _baseStream)
        {
            GifImage gifImage = new GifImage(_baseStream);

            if (gifImage != null)
            {
                mPixels = gifImage.GetFramePixelsCopy(0);
                // A null first frame leaves every field unset, so the load counts as failed.
                if (mPixels != null)
                {
                    mImageInfo = new Hjg.Pngcs.ImageInfo((int)gifImage.Width, (int)gifImage.Height, 8, true);
                    mFrames = new List<byte[]>(gifImage.FrameCount);
                    mFrames.Add(mPixels);
                    for (int i = 1; i < gifImage.FrameCount; ++i)
                    {
                        mFrames.Add(gifImage.GetFramePixelsCopy(i));
                    }
                    mPlaybackSpeed = gifImage.PlaybackSpeed;   // (ms)
                }
            }
        }

        private void ReadTIFF(Stream _baseStream)
        {
            // The stream's ToString() only serves as the name LibTiff reports; TiffStream performs
            // the reads on _baseStream.
            Tiff tiff = Tiff.ClientOpen(_baseStream.ToString(), "r", _baseStream, new TiffStream());
            if (tiff != null)
            {
                // Non-positive or unsupported sizes close the file and return with mPixels null.
                int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

                // Test the dimensions
                if (width <= 0 || height <= 0 || !ImageManager.IsTextureSizeSupported(width, height))
                {
                    tiff.Close();
                    return;
                }

                // Read the TIFF image
                int numberOfTexels = height * width;
                // One int per pixel, filled by LibTiff.
                int[] raster = new int[numberOfTexels];
                // TOPLEFT puts row 0 at the top, matching the row order the other readers produce;
                // if the read fails mPixels stays null.
                if (tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                {
                    // store image
                    mImageInfo = new Hjg.Pngcs.ImageInfo(width, height, 8, true);
                    mPixels = new byte[numberOfTexels * 4];
                    int i = 0;
                    int pixelIndex = 0;
                    for (; i < numberOfTexels; ++i)
                    {
                        // the raster holds ABGR colour data
                        int rgba = raster[i];
                        // The low byte comes first: an int of 0xFF332211 becomes the bytes 11, 22,
                        // 33, FF, that is R, G, B, A.
                        mPixels[pixelIndex] = (byte)(rgba & 0xff);
                        mPixels[pixelIndex + 1] = (byte)((rgba >> 8) & 0xff);
                        mPixels[pixelIndex + 2] = (byte)((rgba >> 16) & 0xff);
                        mPixels[pixelIndex + 3] = (byte)((rgba >> 24) & 0xff);
                        pixelIndex += 4;
                    }
                }

                // The file is closed on the success path and on a failed raster read alike.
                tiff.Close();
            }
        }

        private void ReadJPEG(Stream _baseStream)
        {
            // Only a stream that starts with the JPEG start-of-image marker (FF D8) is decoded;
            // JpegImage reads it from the start.
            long start = _baseStream.Position;
            // The second ReadByte only runs when the first byte is 0xFF; the stream is rewound
            // either way.
            bool isJpeg = _baseStream.ReadByte() == 0xFF && _baseStream.ReadByte() == 0xD8;
            _baseStream.Seek(start, SeekOrigin.Begin);
            if (!isJpeg)
            {
                return;
            }

            JpegImage jpegImage = new JpegImage(_baseStream);

            // Write out the bitmap to a stream
            Stream outStream = new MemoryStream();
            // Decodes by writing the JPEG as a bitmap into memory and parsing that with ReadBMP,
            // so width, height and pixels come from BmpImage.
            jpegImage.WriteBitmap(outStream);
            outStream.Seek(0, SeekOrigin.Begin);

            ReadBMP(outStream);

            // Test the dimensions
            if (!ImageManager.IsTextureSizeSupported(mImageInfo.Cols, mImageInfo.Rows))
            {
                // An oversized image returns here without the alpha pass below.
                jpegImage.Dispose();
                return;
            }

            // Convert the pixels to always be 255 alpha
            if (mPixels != null)
            {
                // JPEG has no alpha, so every texel's fourth byte is set to 255.
                int texelCount = mPixels.Count() / 4;
                for (int i = 0; i < texelCount; ++i)
                {
                    mPixels[i * 4 + 3] = 255;
                }
            }

            jpegImage.Dispose();
        }

        private void ReadPNG(Stream _baseStream)
        {
            Hjg.Pngcs.PngReader pngReader = new Hjg.Pngcs.PngReader(_baseStream);
            // Keeps the caller's stream open after End(), since the caller owns it.
            pngReader.ShouldCloseStream = false;
            Hjg.Pngcs.ImageInfo imageInfo = pngReader.ImgInfo;
            // Four output bytes per column: 100 columns give a 400-byte row.
            int internalArrayStride = imageInfo.Cols * 4;
            bool hasAlpha = imageInfo.Alpha;
            int pixelIndex = 0;

            // To handle indexed colours correctly we need to do some extra work to get access to the required chunks from the file
            Hjg.Pngcs.Chunks.ChunksList chunksList = pngReader.GetChunksList();
            Hjg.Pngcs.Chunks.PngChunkPLTE pngChunkPLTE = (Hjg.Pngcs.Chunks.PngChunkPLTE)chunksList.GetById1("PLTE");
            Hjg.Pngcs.Chunks.PngChunkTRNS pngChunkTRNS = (Hjg.Pngcs.Chunks.PngChunkTRNS)chunksList.GetById1("tRNS");
            // Palette alpha applies only to indexed images that carry a tRNS chunk; palette
            // indices past its length stay opaque.
            int[] palletteAlpha = (pngChunkTRNS != null && imageInfo.Indexed ? pngChunkTRNS.GetPalletteAlpha() : null);
            int paletteCount = (pngChunkPLTE == null ? 0 : pngChunkPLTE.GetNentries());

            // The output is always 8-bit RGBA, whatever the source depth or colour type.
            mImageInfo = new Hjg.Pngcs.ImageInfo(imageInfo.Cols, imageInfo.Rows, 8, true);
            mPixels = new byte[imageInfo.Rows * internalArrayStride];

            try
            {
                for (int y = 0; y < imageInfo.Rows; ++y)
                {
                    Hjg.Pngcs.ImageLine pngLineData = pngReader.ReadRowByte(y);
                    // Packed rows are unpacked to one byte per sample, so the per-pixel code below
                    // reads whole bytes.
                    if (imageInfo.Packed)   // unsupported bit depths < 8 are always packed
                    {
                        pngLineData = pngLineData.unpackToNewImageLine();
                    }

                    byte[] pngLine = pngLineData.ScanlineB;

                    int pixelOffset = 0;
                    for (int x = 0; x < imageInfo.Cols; ++x)
                    {
                        if (imageInfo.Greyscale)
                        {
                            // The grey byte fills R, G and B; the alpha byte follows it when
                            // present, otherwise alpha is 255.
                            mPixels[pixelIndex] = mPixels[pixelIndex + 1] = mPixels[pixelIndex + 2] = pngLine[pixelOffset++];
                            mPixels[pixelIndex + 3] = (hasAlpha ? pngLineData.ScanlineB[pixelOffset++] : (byte)255);
                        }
                        else if (imageInfo.Indexed)
                        {
                            byte pixelValueIndex = pngLine[pixelOffset++];
                            // An index beyond the palette gives entry 0, which is black.
                            int palleteEntry = (pixelValueIndex < paletteCount ? pngChunkPLTE.GetEntry(pixelValueIndex) : 0);
                            // A palette entry holds red in bits 16-23, green in 8-15 and blue in
                            // 0-7.
                            mPixels[pixelIndex] = (byte)((palleteEntry >> 16) & 0xff);
                            mPixels[pixelIndex + 1] = (byte)((palleteEntry >> 8) & 0xff);
                            mPixels[pixelIndex + 2] = (byte)(palleteEntry & 0xff);
                            mPixels[pixelIndex + 3] = (palletteAlpha == null || pixelValueIndex >= palletteAlpha.Length ? (byte)255 : (byte)palletteAlpha[pixelValueIndex]);
                        }
                        else
                        {
                            // Truecolour rows hold R, G, B and then alpha when the image has it.
                            mPixels[pixelIndex] = pngLine[pixelOffset++];
                            mPixels[pixelIndex + 1] = pngLine[pixelOffset++];
                            mPixels[pixelIndex + 2] = pngLine[pixelOffset++];
                            mPixels[pixelIndex + 3] = (hasAlpha ? pngLineData.ScanlineB[pixelOffset++] : (byte)255);
                        }

                        pixelIndex += 4;
                    }
                }
            }
            catch (Exception e)
            {
                // The buffer is zeroed but stays non-null, so FromStream still returns the image,
                // as transparent black at full size.
                YYDebug.PrintException("TelvoTia Exception reading PNG.", e);
                int texelCount = imageInfo.Rows * internalArrayStride;
                for (int i = 0; i < texelCount; ++i)
                {
                    mPixels[i] = 0;
                }
            }
            pngReader.End();
        }

        public byte[] GetBinaryFile(ImageFormat _format)
        {
            // Only these four formats can be written; any other returns null.
            switch (_format)
            {
                case ImageFormat.BMP:
                    return GetBinaryFileAsBMP();

                case ImageFormat.PNG:
                    return GetBinaryFileAsPNG();

                case ImageFormat.JPEG:
                    return GetBinaryFileAsJPEG();

                case ImageFormat.ICO:
                    return GetBinaryFileAsICO();

                default:
                    break;
            }
            return null;
        }

        public void GetBinaryFileAsync(ImageFormat _format, TelvoTiaUtils.ConvertImageResult _result)
        {
            // The work and the result callback are both handled by
            // TelvoTiaUtils.ConvertImageAsync.
            TelvoTiaUtils.ConvertImageAsync(this, _format, _result);
        }

        private byte[] GetBinaryFileAsPNG()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // Create a new PNG image
                Hjg.Pngcs.PngWriter pngWriter = new Hjg.Pngcs.PngWriter(stream, mImageInfo);
                // mPixels rows already have the RGBA layout the writer expects, so each row is
                // copied byte for byte into pngData and written.
                int subWidth = Width * 4;
                byte[] pngData = new byte[subWidth];
                for (int y = 0; y < Height; ++y)
                {
                    int pngIndex = 0;
                    int index = y * subWidth;
                    for (int x = 0; x < Width; ++x)
                    {
                        pngData[pngIndex] = mPixels[index++];	// Red
                        pngData[pngIndex + 1] = mPixels[index++];	// Green
                        pngData[pngIndex + 2] = mPixels[index++];	// Blue
                        pngData[pngIndex + 3] = mPixels[index++];	// Alpha
                        pngIndex += 4;
                    }
                    pngWriter.WriteRowByte(pngData, y);
                }
                pngWriter.End();
                return stream.ToArray();
            }
        }

        private byte[] GetBinaryFileAsJPEG()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // index runs through all rows without a reset, which works because mPixels rows
                // carry no padding.
                int index = 0;
                SampleRow[] pixels = new SampleRow[Height];
                byte[] row = new byte[Width * 3];
                for (int y = 0; y < Height; ++y)
                {
                    int jpegIndex = 0;
                    for (int x = 0; x < Width; ++x)
                    {
                        row[jpegIndex] = mPixels[index++];	// Red
                        row[jpegIndex + 1] = mPixels[index++];	// Green
                        row[jpegIndex + 2] = mPixels[index++];	// Blue
                        // Skips alpha; the JPEG is written as three-channel RGB.
                        ++index;
                        jpegIndex += 3;
                    }
                    pixels[y] = new SampleRow(row, Width, 8, 3);
                }

                using (BitMiracle.LibJpeg.JpegImage image = new BitMiracle.LibJpeg.JpegImage(pixels, Colorspace.RGB))
                {
                    image.WriteJpeg(stream);
                    return stream.ToArray();
                }
            }
        }

        private byte[] GetBinaryFileAsBMP()
        {
            // Rows are padded to 4 bytes: Width 5 gives 15 bytes, rounded up to 16, so Height 10
            // gives imageLength 160 and fileSize 214.
            int lineLength = (Width * 3 + 3) / 4 * 4;           // 4 byte aligned
            int imageLength = lineLength * Height;              // e.g. 40,000 bytes
            int headerSize = 14;
            int infoSize = 40;
            int fileSize = headerSize + infoSize + imageLength; // e.g. filesize = 54 + 40,000 = 40,054 bytes
            using (MemoryStream stream = new MemoryStream(fileSize))
            {
                using (BinaryWriter bw = new BinaryWriter(stream))
                {
                    // write BMP header.
                    bw.Write((byte)66);    // "BM" => Bitmap, BMP v3
                    bw.Write((byte)77);
                    bw.Write(fileSize);
                    bw.Write(0);
                    // Pixel data starts right after the two headers, at byte 54.
                    bw.Write(headerSize + infoSize);

                    // write BitmapInfoHeader
                    bw.Write(40);		// 40 bytes
                    bw.Write(Width);
                    // A positive height means rows are stored bottom-up, hence the loop below
                    // starting at the last row.
                    bw.Write(Height);
                    bw.Write((ushort)1);	// 1 plane
                    bw.Write((ushort)24);	// 24 bits / texel
                    bw.Write((int)0);	// no compression
                    bw.Write((int)0);	// image size
                    bw.Write((int)0);
                    bw.Write((int)0);
                    bw.Write((int)0);	// colors used (whole)
                    bw.Write((int)0);	// use all colors

                    // image data - write back to front
                    byte[] line = new byte[lineLength];
                    for (int y = Height - 1; y >= 0; --y)
                    {
                        int lineIndex = 0;
                        int index = y * (Width * 4);
                        for (int x = 0; x < Width; ++x)
                        {
                            // BMP stores each pixel as blue, green, red; alpha is dropped.
                            line[lineIndex++] = mPixels[index + 2];
                            line[lineIndex++] = mPixels[index + 1];
                            line[lineIndex++] = mPixels[index];
                            index += 4;
                        }
                        bw.Write(line);
                    }
                    return stream.ToArray();
                }
            }
        }

        private byte[] GetBinaryFileAsICO()
        {
            // 256 is still allowed; the directory below stores it as 0.
            if (Width > 256 || Height > 256)
            {
                System.Console.WriteLine("ICO files do not support images larger than 256x256");
                return null;
            }

            int internalStride = Width * 4;
            // For a 16x16 icon: colour part 16*4*16 + 40 = 1064 bytes; the mask is (16+31)/32*32 =
            // 32 bits per row times 16 rows = 512 bits = 64 bytes, so dataSize is 1128.
            int colourSize = internalStride * Height + 40;  // pixels + header size
            int transparencyLenBits = (Width + 31) / 32 * 32 * Height;  // ICO files are 32-bit bitmaps that also have a 1-bit alpha mask underneath
            int transparencyLenBytes = transparencyLenBits / 8;
            int dataSize = colourSize + transparencyLenBytes;           // pixels + header_size + transparency_mask

            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(stream))
                {
                    // Directory
                    int width = (Width < 256 ? Width : 0);
                    int height = (Height < 256 ? Height : 0);
                    bw.Write((short)0);             // reserved field
                    bw.Write((short)1);             // always '1'
                    bw.Write((short)1);             // number of index images (i.e. just 1 for EvdaRen Studio)
                    bw.Write((byte)width);          // image width
                    bw.Write((byte)height);         // image height
                    bw.Write((byte)0);              // colour count in image
                    bw.Write((byte)0);              // reserved field
                    bw.Write((short)1);             // colour planes
                    bw.Write((short)32);            // bits per pixel
                    bw.Write(dataSize);             // image size
                    bw.Write(22);                   // image bitmap (16 directory header + 6 birmapfileheader bytes) = at byte 22

                    // BitmapInfoHeader
                    bw.Write(40);                   // header size
                    bw.Write(Width);                // image size
                    // The icon bitmap's height covers the colour rows plus the mask rows, so it is
                    // written as twice the image height.
                    bw.Write((int)(Height << 1));   // full height of image
                    bw.Write((short)1);             // orientation
                    bw.Write((short)32);            // bits per pixel
                    bw.Write((int)0);               // no compression
                    bw.Write((int)0);               // image size
                    bw.Write((int)0);               // colour count in image
                    bw.Write((int)0);
                    bw.Write((int)0);               // colour used
                    bw.Write((int)0);               // using all colours

                    // image visual data - write back to front!
                    byte[] line = new byte[internalStride];
                    for (int y = Height - 1; y >= 0; --y)
                    {
                        int lineIndex = 0;
                        int index = y * (Width * 4);
                        for (int x = 0; x < Width; ++x)
                        {
                            // Pixels are written as blue, green, red, alpha.
                            line[lineIndex++] = mPixels[index + 2];
                            line[lineIndex++] = mPixels[index + 1];
                            line[lineIndex++] = mPixels[index];
                            line[lineIndex++] = mPixels[index + 3];
                            index += 4;
                        }
                        bw.Write(line);
                    }

                    // transparency
                    BitArray transBits = new BitArray(transparencyLenBits, false);
                    byte[] transparencyBytes = new byte[transparencyLenBytes];
                    int bitPos = 0;
                    for (int y = Height - 1; y >= 0; --y)       // back to front
                    {
                        int index = y * (Width * 4);
                        for (int x = 0; x < Width; ++x)       // left to right
                        {
                            // Bits follow the colour rows bottom-up, Width bits per row placed one
                            // after another, and a bit is set where alpha is above 0.
                            transBits.Set(bitPos++, mPixels[index + 3] > 0);
                            index += 4;
                        }
                    }
                    // CopyTo packs eight bits into each byte of transparencyBytes.
                    transBits.CopyTo(transparencyBytes, 0);
                    bw.Write(transparencyBytes);

                    return stream.ToArray();
                }
            }
        }

        public TelvoTia GetResizedImage(int _width, int _height)
        {
            // The resized buffer goes through the byte-array constructor, so it must hold
            // _width*_height*4 bytes.
            byte[] resizedPixels = TelvoTiaUtils.ResizeImage(_width, _height, Width, Height, mPixels);
            return new TelvoTia(_width, _height, resizedPixels);
        }

        public TelvoTia GetCanvasResizedImage(int _width, int _height)
        {
            // Keeps the top-left overlap and leaves the rest transparent black: going from 4x4 to
            // 6x2 copies a 4x2 block, and columns 4 and 5 stay zero.
            TelvoTia image = new TelvoTia(_width, _height);
            int min_height = Math.Min(Height, _height);
            int min_width = Math.Min(Width, _width);
            for (int y = 0; y < min_height; ++y)
            {
                for (int x = 0; x < min_width; ++x)
                {
                    // Source and destination offsets each use their own image's width, since the
                    // two strides differ.
                    System.Buffer.BlockCopy(mPixels, (x + y * Width) * 4, image.mPixels, (x + y * _width) * 4, 4);
                }
            }
            return image;
        }

        public byte[] GetPixelsByte(int frameNumber = 0)
        {
            // Frame 0 returns the mPixels array itself, so writes to it change the image; an index
            // below 0 or at or past FrameCount returns null.
            if (frameNumber == 0)
            {
                return mPixels;
            }
            else if (frameNumber >= 0 && frameNumber < FrameCount)
            {
                return mFrames[frameNumber];
            }
            return null;
        }

        public uint[] GetPixelsUint(int frameNumber = 0)
        {
            uint[] uintArray = null;
            if (frameNumber == 0)
            {
                // Frame 0 is converted from mPixels, later frames from mFrames; out-of-range
                // indices return null.
                uintArray = TelvoTiaUtils.ByteToUintArray(Width, Height, mPixels);
            }
            else if (frameNumber >= 0 && frameNumber < FrameCount)
            {
                uintArray = TelvoTiaUtils.ByteToUintArray(Width, Height, mFrames[frameNumber]);
            }

            return uintArray;
        }

        public static IReadOnlyList<TelvoTia> GetImages(IReadOnlyList<string> _filenames)
        {
            // Files that fail to load are skipped, so the result can be shorter than _filenames
            // and its indices need not line up with it.
            List<TelvoTia> images = new List<TelvoTia>(_filenames.Count);
            foreach (string filename in _filenames)
            {
                TelvoTia image = TelvoTia.FromFilename(filename);
                if (image != null)
                {
                    images.Add(image);
                }
            }
            return images;
        }

        public static void GetDimensions(IEnumerable<TelvoTia> _images, out int _width, out int _height)
        {
            // An IList is enumerated as is, other sequences are copied to a list first; at least
            // one image is needed, because the first element is read before any check.
            var ennumerator = (_images as IList<TelvoTia> ?? _images.ToList()).GetEnumerator();

            ennumerator.MoveNext();
            TelvoTia image = ennumerator.Current;
            _width = image.Width;
            _height = image.Height;

            while (ennumerator.MoveNext())
            {
                image = ennumerator.Current;
                _width = Math.Max(_width, image.Width);
                _height = Math.Max(_height, image.Height);
            }
        }

        public static List<irect> GetStripFrameRects(StripImportParams _params, int _imageWidth, int _imageHeight)
        {
            List<irect> frames = new List<irect>();
            StripImportParams pars = _params;
            // Raising framesPerRow to at least 1 keeps the modulo and division below from dividing
            // by zero.
            int framesPerRow = Math.Min(pars.FramesPerRow, pars.MaxFramesPerRow(_imageWidth));
            framesPerRow = Math.Max(framesPerRow, 1);
            int frameCount = pars.FrameCount;
            for (int frameIndex = 0; frameIndex < frameCount; ++frameIndex)
            {
                // Frames fill rows left to right: with 4 per row, frame 5 is cell (1, 1) before
                // offsets, so with FrameWidth 32, HSeparation 2 and no offsets, x1 = 34.
                int hCell = frameIndex % framesPerRow + pars.HCellOffset;
                int vCell = frameIndex / framesPerRow + pars.VCellOffset;

                int x1 = hCell * (pars.FrameWidth + pars.HSeparation) + pars.HPixelOffset;
                int y1 = vCell * (pars.FrameHeight + pars.VSeparation) + pars.VPixelOffset;

                int x2 = x1 + pars.FrameWidth;
                int y2 = y1 + pars.FrameHeight;

                // Rectangles that only partly overlap the image are kept; FromRegion clips them
                // when copying.
                if (x2 > 0 && y2 > 0 && x1 < _imageWidth && y1 < _imageHeight)
                {
                    irect rect = new irect(x1, y1, x2, y2, false);
                    if (rect.w > 0 && rect.h > 0)
                    {
                        frames.Add(rect);
                    }
                }
            }
            return frames;
        }

        private static TelvoTia FromRegion(TelvoTia _srcImage, irect _region)
        {
            // A region with no overlap at all returns null, which GetStripFrames drops.
            if (_region.left >= _srcImage.Width || _region.right <= 0 ||
                _region.top >= _srcImage.Height || _region.bottom <= 0)
            {
                return null;
            }

            // The new image keeps the full region size; parts outside the source stay transparent
            // black.
            TelvoTia image = new TelvoTia(_region.w, _region.h);
            irect imageRect = new irect(_region.x, _region.y, _region.right, _region.bottom, false);

            int x1 = 0;
            int y1 = 0;
            // A negative x shifts the write start instead: x = -3, w = 10 gives x1 = 3, w = 7, x =
            // 0.
            if (imageRect.x < 0)
            {
                x1 -= imageRect.x;
                imageRect.w += imageRect.x;
                imageRect.x = 0;
            }

            if (imageRect.y < 0)
            {
                y1 -= imageRect.y;
                imageRect.h += imageRect.y;
                imageRect.y = 0;
            }

            if (imageRect.right > _srcImage.Width)
            {
                imageRect.right = _srcImage.Width;
            }

            if (imageRect.bottom > _srcImage.Height)
            {
                imageRect.bottom = _srcImage.Height;
            }
            // src and dst count pixels, so each copy below multiplies by 4 to get byte offsets.
            int src = imageRect.x + imageRect.y * _srcImage.Width;
            int dst = x1 + y1 * image.Width;

            int nPixels = imageRect.w;
            for (int i = 0; i < imageRect.h; ++i)
            {
                // Copies one clipped row per pass, then moves each offset down one row by its own
                // image's width.
                System.Buffer.BlockCopy(_srcImage.mPixels, src * 4, image.mPixels, dst * 4, nPixels * 4);
                src += _srcImage.Width;
                dst += image.Width;
            }
            return image;
        }

        public static IReadOnlyList<TelvoTia> GetStripFrames(TelvoTia _stripImage, StripImportParams _params)
        {
            // A null strip image gives an empty list.
            List<TelvoTia> frames = new List<TelvoTia>();

            if (_stripImage != null)
            {
                List<irect> rects = GetStripFrameRects(_params, _stripImage.Width, _stripImage.Height);
                foreach(var rect in rects)
                {
                    var image = TelvoTia.FromRegion(_stripImage, rect);
                    if (image != null)
                    {
                        frames.Add(image);
                    }
                }
            }
            return frames;
        }
    }
}
