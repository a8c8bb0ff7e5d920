/*
 * Holds a bitmap as width, height and a byte array of four bytes per pixel, loaded from an image
 * file or from a versioned binary stream. MergeAlpha takes alpha from a second bitmap, and Bitmap
 * copies the bytes into a new image object on each access.
 */
using System;
using Nintendo3DSAndUapTargets;
using System.Linq;
using System.IO;

namespace GMAssetCompiler
{
    public sealed class GMBitmap32
    {
        public GMBitmap32(string _filename)
        {
            // Load the file here as TelvoTia lets us get an embedded Icc profile
            TelvoTia telvoTia = null;
            try
            {
                using (FileStream fileStream = new FileStream(_filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    telvoTia = new TelvoTia(fileStream);
                }
            }
            catch (Exception)
            {
                // A file that fails to load is logged and replaced by a 16×16 image, so the
                // constructor still yields a size and pixels.
                Program.Out.WriteLine("Failed to load image {0}", _filename);
                telvoTia = new TelvoTia(16, 16);
            }

            Width = telvoTia.Width;
            Height = telvoTia.Height;
            Data = telvoTia.Pixels;
        }

        public GMBitmap32(Stream _s)
        {
            int version = BinaryIO.ReadInt(_s);
            if (version == 540)
            {
                bool valid = BinaryIO.ReadBoolean(_s);
                if (!valid)
                {
                    // When the flag is false, Width and Height stay 0 and Data stays null. The
                    // Bitmap getter then skips the copy.
                    return;
                }

                Width = BinaryIO.ReadInt(_s);
                Height = BinaryIO.ReadInt(_s);

                Data = BinaryIO.ReadZlibCompressed(_s);
            }
            else if (version == 800)
            {
                Width = BinaryIO.ReadInt(_s);
                Height = BinaryIO.ReadInt(_s);

                // Version 800 has no validity flag, and its pixels are stored QOI-encoded inside
                // the zlib data.
                Data = BinaryIO.ReadZlibCompressedQOI(_s);
            }
        }

        /// <summary>
        /// Only the overlapping region changes. Each pixel's alpha becomes the smaller of the other
        /// bitmap's alpha and the average of its first three bytes. For example, 90,120,150 with
        /// alpha 255 gives an average of 120, so the alpha becomes 120.
        /// </summary>
        public void MergeAlpha(GMBitmap32 _o)
        {
            int w = Math.Min(Width, _o.Width);
            int h = Math.Min(Height, _o.Height);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The two bitmaps can differ in width, so each index uses its own row stride.
                    int idx = (x * 4) + (y * Width * 4);
                    int idx2 = (x * 4) + (y * _o.Width * 4);
                    int avg = (_o.Data[idx2] + _o.Data[idx2 + 1] + _o.Data[idx2 + 2]) / 3;
                    Data[idx + 3] = (byte)Math.Min((int) _o.Data[idx2 + 3], avg);
                }
            }
        }

        /// <summary>
        /// Each get builds a new image, so edits to the returned image are not written back to
        /// Data.
        /// </summary>
        public TelvoTia Bitmap
        {
            get
            {
                TelvoTia image = new TelvoTia(Width, Height);
                if (Data != null)
                    Array.Copy(Data, image.Pixels, Data.Length);
                return image;
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] Data { get; private set; }
    }
}
