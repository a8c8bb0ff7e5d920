/*
 * Holds one bitmap entry of the dictionary and turns it into a 32-bit ARGB System.Drawing.Bitmap.
 * The SetImageData, SetAlphaData and SetColourTableData overloads copy raw bytes or expand colour
 * arrays into 4-byte R,G,B,A groups. GetDecodedBitmap later reads those buffers as bitmaptype,
 * width and height direct. Encoded types (JPEG, PNG, GIF) go to GDI+ and are replaced by a 16x16
 * white image when decoding fails, while lossless types are unpacked pixel by pixel through locked
 * bits. Write serialises only the header values, never the pixel, alpha or palette buffers.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace SWFReader
{
    public sealed class Bitmap : DictionaryItem
    {
        private eBitmapType bb;
        private byte[] bc;
        private byte[] bd;
        private byte[] be;
        private int bf;
        private int bg;
        private int bh;

        /// <summary>
        /// Selects the branch GetDecodedBitmap takes; a value with no case there makes that method
        /// return null. The default constructor leaves it at the enum's zero value.
        /// </summary>
        public eBitmapType bitmaptype
        {
            get
            {
                return bb;
            }
            set
            {
                bb = value;
            }
        }

        /// <summary>
        /// Layout as GetDecodedBitmap reads it: whole encoded file bytes for the JPEG, PNG and GIF
        /// types, one palette index per pixel with rows padded to 4 bytes for the 8-bit types, and
        /// 4 bytes per pixel in R,G,B,A order for the 15, 24 and 32-bit types.
        /// </summary>
        public byte[] imagedata
        {
            get
            {
                return bc;
            }
            set
            {
                bc = value;
            }
        }

        /// <summary>
        /// Zlib-compressed alpha plane read only by the eJPEGWithAlpha case; once decompressed it
        /// must hold at least one byte per pixel of the decoded image, row after row.
        /// </summary>
        public byte[] alphadata
        {
            get
            {
                return bd;
            }
            set
            {
                bd = value;
            }
        }

        /// <summary>
        /// Palette of 4-byte R,G,B,A entries, indexed by the bytes of imagedata in the two 8-bit
        /// lossless cases.
        /// </summary>
        public byte[] colourtabledata
        {
            get
            {
                return be;
            }
            set
            {
                be = value;
            }
        }

        /// <summary>
        /// Sizes the output for the lossless types and, for the 8-bit types, sets the padded row
        /// pitch; the JPEG-with-alpha case uses the decoded image's own size instead.
        /// </summary>
        public int width
        {
            get
            {
                return bf;
            }
            set
            {
                bf = value;
            }
        }

        public int height
        {
            get
            {
                return bg;
            }
            set
            {
                bg = value;
            }
        }

        public int tpeindex
        {
            get
            {
                return bh;
            }
            set
            {
                bh = value;
            }
        }

        /// <summary>
        /// ItemType is assigned after the base constructor has set eInvalid, so an item built this
        /// way reports eBitmap; tpeindex starts at -1 rather than 0.
        /// </summary>
        public Bitmap()
        {
            ItemType = eDictionaryItemType.eBitmap;
            imagedata = null;
            alphadata = null;
            colourtabledata = null;
            width = 0;
            height = 0;
            tpeindex = -1;
        }

        /// <summary>
        /// Deep copy: each non-null buffer gets a fresh array, so changing one bitmap's bytes
        /// cannot affect the other, and a null buffer stays null. The base constructor copies
        /// ItemType and Id.
        /// </summary>
        public Bitmap(Bitmap _src)
            : base(_src)
        {
            bitmaptype = _src.bitmaptype;
            if (_src.imagedata != null)
            {
                imagedata = new byte[_src.imagedata.Length];
                Buffer.BlockCopy(_src.imagedata, 0, imagedata, 0, _src.imagedata.Length);
            }
            if (_src.alphadata != null)
            {
                alphadata = new byte[_src.alphadata.Length];
                Buffer.BlockCopy(_src.alphadata, 0, alphadata, 0, _src.alphadata.Length);
            }
            if (_src.colourtabledata != null)
            {
                colourtabledata = new byte[_src.colourtabledata.Length];
                Buffer.BlockCopy(_src.colourtabledata, 0, colourtabledata, 0, _src.colourtabledata.Length);
            }
            width = _src.width;
            height = _src.height;
            tpeindex = _src.tpeindex;
        }

        /// <summary>
        /// Keeps a private copy rather than the caller's array; a null _src throws when its Length
        /// is read.
        /// </summary>
        public void SetImageData(byte[] _src)
        {
            imagedata = new byte[_src.Length];
            Buffer.BlockCopy(_src, 0, imagedata, 0, _src.Length);
        }

        /// <summary>
        /// Expands each 15-bit colour to a 4-byte R,G,B,A group with alpha 255. Each channel is
        /// shifted left by 3 to reach the 8-bit range, e.g. 31 becomes 248 and 16 becomes 128; the
        /// low three bits stay zero, so full intensity is 248, not 255.
        /// </summary>
        public void SetImageData(SWFRGB15[] _src)
        {
            int num = _src.Length;
            imagedata = new byte[num * 4];
            int num2 = 0;
            while (num2 < num)
            {
                imagedata[num2 * 4] = (byte)(_src[num2].red << 3);
                imagedata[num2 * 4 + 1] = (byte)(_src[num2].green << 3);
                imagedata[num2 * 4 + 2] = (byte)(_src[num2].blue << 3);
                imagedata[num2 * 4 + 3] = 255;
                num2++;
            }
        }

        /// <summary>
        /// Same 4-byte R,G,B,A layout as the other overloads, channels copied unchanged and alpha
        /// forced to 255 so every pixel is opaque.
        /// </summary>
        public void SetImageData(SWFRGB[] _src)
        {
            int num = _src.Length;
            imagedata = new byte[num * 4];
            int num2 = 0;
            while (num2 < num)
            {
                imagedata[num2 * 4] = _src[num2].red;
                imagedata[num2 * 4 + 1] = _src[num2].green;
                imagedata[num2 * 4 + 2] = _src[num2].blue;
                imagedata[num2 * 4 + 3] = 255;
                num2++;
            }
        }

        /// <summary>
        /// Keeps each colour's own alpha, so the buffer holds 4 * _src.Length bytes in R,G,B,A
        /// order.
        /// </summary>
        public void SetImageData(SWFRGBA[] _src)
        {
            int num = _src.Length;
            imagedata = new byte[num * 4];
            int num2 = 0;
            while (num2 < num)
            {
                imagedata[num2 * 4] = _src[num2].red;
                imagedata[num2 * 4 + 1] = _src[num2].green;
                imagedata[num2 * 4 + 2] = _src[num2].blue;
                imagedata[num2 * 4 + 3] = _src[num2].alpha;
                num2++;
            }
        }

        /// <summary>
        /// Copies the alpha bytes still compressed; they are decompressed only when the
        /// eJPEGWithAlpha case of GetDecodedBitmap runs.
        /// </summary>
        public void SetAlphaData(byte[] _src)
        {
            alphadata = new byte[_src.Length];
            Buffer.BlockCopy(_src, 0, alphadata, 0, _src.Length);
        }

        /// <summary>
        /// Builds the palette as 4-byte entries so index n sits at byte offset 4n; colours without
        /// alpha get 255.
        /// </summary>
        public void SetColourTableData(SWFRGB[] _src)
        {
            int num = _src.Length;
            colourtabledata = new byte[num * 4];
            int num2 = 0;
            while (num2 < num)
            {
                colourtabledata[num2 * 4] = _src[num2].red;
                colourtabledata[num2 * 4 + 1] = _src[num2].green;
                colourtabledata[num2 * 4 + 2] = _src[num2].blue;
                colourtabledata[num2 * 4 + 3] = 255;
                num2++;
            }
        }

        /// <summary>
        /// Palette variant that keeps each entry's alpha, which the 8-bit decoding cases put in the
        /// top byte of the output pixel.
        /// </summary>
        public void SetColourTableData(SWFRGBA[] _src)
        {
            int num = _src.Length;
            colourtabledata = new byte[num * 4];
            int num2 = 0;
            while (num2 < num)
            {
                colourtabledata[num2 * 4] = _src[num2].red;
                colourtabledata[num2 * 4 + 1] = _src[num2].green;
                colourtabledata[num2 * 4 + 2] = _src[num2].blue;
                colourtabledata[num2 * 4 + 3] = _src[num2].alpha;
                num2++;
            }
        }

        /// <summary>
        /// Emits the base fields (ItemType, then Id) followed by type, width, height and tpeindex
        /// as integers, in that order, which any reader must follow.
        /// </summary>
        public override void Write(Stream _s)
        {
            base.Write(_s);
            StreamHelper.WriteInteger(_s, (int)bitmaptype);
            StreamHelper.WriteInteger(_s, width);
            StreamHelper.WriteInteger(_s, height);
            StreamHelper.WriteInteger(_s, tpeindex);
        }

        /// <summary>
        /// Returns a new 32-bit image, or null when imagedata is null or bitmaptype has no case.
        /// For encoded types a decoding exception is swallowed and a 16x16 bitmap cleared to
        /// Color.FromArgb(-1), opaque white with all 32 bits set, is returned instead, so a corrupt
        /// entry still yields an image.
        /// </summary>
        public System.Drawing.Bitmap GetDecodedBitmap(byte[] _jpegtables)
        {
            if (imagedata == null)
            {
                return null;
            }
            switch (bitmaptype)
            {
                case eBitmapType.eJPEGNoHeader:
                    // With tables supplied, they are placed in front of the image bytes and the
                    // joined buffer is decoded; every path in this branch returns, so the code
                    // below it runs only when _jpegtables is null.
                    if (_jpegtables != null)
                    {
                        byte[] array = new byte[_jpegtables.Length + imagedata.Length];
                        Array.Copy(_jpegtables, 0, array, 0, _jpegtables.Length);
                        Array.Copy(imagedata, 0, array, _jpegtables.Length, imagedata.Length);
                        MemoryStream memoryStream = new MemoryStream(array);
                        System.Drawing.Bitmap bitmap = null;
                        try
                        {
                            bitmap = new System.Drawing.Bitmap(memoryStream);
                            return bitmap;
                        }
                        catch (Exception)
                        {
                            bitmap = new System.Drawing.Bitmap(16, 16, PixelFormat.Format32bppArgb);
                            Graphics graphics = Graphics.FromImage(bitmap);
                            try
                            {
                                graphics.Clear(Color.FromArgb(-1));
                                return bitmap;
                            }
                            finally
                            {
                                if (graphics != null)
                                {
                                    ((IDisposable)graphics).Dispose();
                                }
                            }
                        }
                    }
                    // Without tables imagedata is decoded on its own, with the same white
                    // placeholder on failure.
                    MemoryStream memoryStream2 = new MemoryStream(imagedata);
                    System.Drawing.Bitmap bitmap2 = null;
                    try
                    {
                        bitmap2 = new System.Drawing.Bitmap(memoryStream2);
                        return bitmap2;
                    }
                    catch (Exception)
                    {
                        bitmap2 = new System.Drawing.Bitmap(16, 16, PixelFormat.Format32bppArgb);
                        Graphics graphics2 = Graphics.FromImage(bitmap2);
                        try
                        {
                            graphics2.Clear(Color.FromArgb(-1));
                            return bitmap2;
                        }
                        finally
                        {
                            if (graphics2 != null)
                            {
                                ((IDisposable)graphics2).Dispose();
                            }
                        }
                    }
                case eBitmapType.eJPEG:
                {
                    MemoryStream memoryStream3 = new MemoryStream(imagedata);
                    System.Drawing.Bitmap bitmap3 = null;
                    try
                    {
                        bitmap3 = new System.Drawing.Bitmap(memoryStream3);
                        return bitmap3;
                    }
                    catch (Exception)
                    {
                        bitmap3 = new System.Drawing.Bitmap(16, 16, PixelFormat.Format32bppArgb);
                        Graphics graphics3 = Graphics.FromImage(bitmap3);
                        try
                        {
                            graphics3.Clear(Color.FromArgb(-1));
                            return bitmap3;
                        }
                        finally
                        {
                            if (graphics3 != null)
                            {
                                ((IDisposable)graphics3).Dispose();
                            }
                        }
                    }
                }
                // The colour image is decoded first; if that fails the placeholder is returned and
                // alphadata is never touched.
                case eBitmapType.eJPEGWithAlpha:
                {
                    MemoryStream memoryStream4 = new MemoryStream(imagedata);
                    System.Drawing.Bitmap bitmap4 = null;
                    try
                    {
                        bitmap4 = new System.Drawing.Bitmap(memoryStream4);
                    }
                    catch (Exception)
                    {
                        bitmap4 = new System.Drawing.Bitmap(16, 16, PixelFormat.Format32bppArgb);
                        Graphics graphics4 = Graphics.FromImage(bitmap4);
                        try
                        {
                            graphics4.Clear(Color.FromArgb(-1));
                            return bitmap4;
                        }
                        finally
                        {
                            if (graphics4 != null)
                            {
                                ((IDisposable)graphics4).Dispose();
                            }
                        }
                    }
                    // The output takes the decoded image's size, not the width and height
                    // properties, so the alpha plane must cover bitmap4.Width * bitmap4.Height
                    // bytes.
                    int width = bitmap4.Width;
                    int height = bitmap4.Height;
                    System.Drawing.Bitmap bitmap5 = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
                    // Decompressed anew on each call into one alpha byte per pixel, rows unpadded,
                    // read below at i * width + j.
                    byte[] array2 = Ionic.Zlib.ZlibStream.UncompressBuffer(alphadata);
                    // Locking as Format24bppRgb makes GDI+ present every pixel as 3 bytes in B,G,R
                    // memory order, whatever format the decoder produced.
                    BitmapData bitmapData = bitmap4.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    BitmapData bitmapData2 = bitmap5.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    unsafe
                    {
                        byte* ptr = (byte*)bitmapData.Scan0;
                        uint* ptr2 = (uint*)bitmapData2.Scan0;
                        for (int i = 0; i < height; i++)
                        {
                            // ptr is a byte pointer, so adding i * Stride moves i rows; ptr2 is a
                            // uint pointer, so its offset is Stride / 4 elements, the same number
                            // of bytes.
                            byte* srcline = (byte*)(ptr + (ulong)i * (ulong)((long)bitmapData.Stride));
                            uint* destline = (uint*)(ptr2 + (ulong)i * (ulong)((long)bitmapData2.Stride / 4L));
                            int num = i * width;
                            for (int j = 0; j < width; j++)
                            {
                                // Packs B | G<<8 | R<<16 | A<<24, which on a little-endian machine
                                // is stored as B,G,R,A, the Format32bppArgb byte order; e.g.
                                // B=0x10, G=0x20, R=0x30 and alpha 0x80 give 0x80302010.
                                destline[j] = (uint)(srcline[j * 3] | srcline[j * 3 + 1] << 8 | srcline[j * 3 + 2] << 16 | array2[num + j] << 24);
                            }
                        }
                    }
                    bitmap5.UnlockBits(bitmapData2);
                    return bitmap5;
                }
                case eBitmapType.ePNG:
                {
                    MemoryStream memoryStream5 = new MemoryStream(imagedata);
                    System.Drawing.Bitmap bitmap6 = null;
                    try
                    {
                        bitmap6 = new System.Drawing.Bitmap(memoryStream5);
                        return bitmap6;
                    }
                    catch (Exception)
                    {
                        bitmap6 = new System.Drawing.Bitmap(16, 16, PixelFormat.Format32bppArgb);
                        Graphics graphics5 = Graphics.FromImage(bitmap6);
                        try
                        {
                            graphics5.Clear(Color.FromArgb(-1));
                            return bitmap6;
                        }
                        finally
                        {
                            if (graphics5 != null)
                            {
                                ((IDisposable)graphics5).Dispose();
                            }
                        }
                    }
                }
                case eBitmapType.eGIF:
                {
                    MemoryStream memoryStream6 = new MemoryStream(imagedata);
                    System.Drawing.Bitmap bitmap7 = null;
                    try
                    {
                        bitmap7 = new System.Drawing.Bitmap(memoryStream6);
                        return bitmap7;
                    }
                    catch (Exception)
                    {
                        bitmap7 = new System.Drawing.Bitmap(16, 16, PixelFormat.Format32bppArgb);
                        Graphics graphics6 = Graphics.FromImage(bitmap7);
                        try
                        {
                            graphics6.Clear(Color.FromArgb(-1));
                            return bitmap7;
                        }
                        finally
                        {
                            if (graphics6 != null)
                            {
                                ((IDisposable)graphics6).Dispose();
                            }
                        }
                    }
                }
                case eBitmapType.eLossless8bit:
                {
                    // Index rows are padded to a multiple of 4 bytes, so the pitch rounds width
                    // up: width 5 gives (5+3)&-4 = 8, and row k starts at byte 8k while only its
                    // first 5 bytes are read.
                    int num2 = width + 3 & -4;
                    System.Drawing.Bitmap bitmap8 = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData bitmapData3 = bitmap8.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    unsafe
                    {
                        uint* ptr3 = (uint*)bitmapData3.Scan0;
                        for (int k = 0; k < height; k++)
                        {
                            uint* destline2 = (uint*)(ptr3 + (ulong)k * (ulong)((long)bitmapData3.Stride / 4L));
                            int num3 = num2 * k;
                            for (int l = 0; l < width; l++)
                            {
                                // Each index selects a 4-byte palette entry, e.g. index 2 reads
                                // bytes 8..11 as R,G,B,A; colourtabledata must be set and hold an
                                // entry for every index present, or the access throws.
                                int num4 = this.imagedata[num3 + l] * 4;
                                // Reorders the R,G,B,A entry into A<<24 | R<<16 | G<<8 | B, the
                                // value a Format32bppArgb pixel has when read as a uint.
                                destline2[l] = (uint)((int)this.colourtabledata[num4 + 3] << 24 | (int)this.colourtabledata[num4] << 16 | (int)this.colourtabledata[num4 + 1] << 8 | (int)this.colourtabledata[num4 + 2]);
                            }
                        }
                    }
                    bitmap8.UnlockBits(bitmapData3);
                    return bitmap8;
                }
                case eBitmapType.eLossless15bit:
                {
                    System.Drawing.Bitmap bitmap9 = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData bitmapData4 = bitmap9.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    unsafe
                    {
                        uint* ptr4 = (uint*)bitmapData4.Scan0;
                        // No row padding here: the offset runs on across rows, 4 bytes per pixel,
                        // so imagedata needs at least width * height * 4 bytes in R,G,B,A order.
                        int num5 = 0;
                        for (int m = 0; m < height; m++)
                        {
                            uint* destline3 = (uint*)(ptr4 + (ulong)m * (ulong)((long)bitmapData4.Stride / 4L));
                            for (int n = 0; n < width; n++)
                            {
                                // Same R,G,B,A to ARGB packing as the palette cases, e.g. bytes
                                // 0x30,0x20,0x10,0xFF become 0xFF302010.
                                destline3[n] = (uint)((int)this.imagedata[num5 + 3] << 24 | (int)this.imagedata[num5] << 16 | (int)this.imagedata[num5 + 1] << 8 | (int)this.imagedata[num5 + 2]);
                                num5 += 4;
                            }
                        }
                    }
                    bitmap9.UnlockBits(bitmapData4);
                    return bitmap9;
                }
                // Same loop as the 15-bit case; both read 4-byte R,G,B,A groups like those the
                // SWFRGB15 and SWFRGB overloads of SetImageData produce.
                case eBitmapType.eLossless24bit:
                {
                    System.Drawing.Bitmap bitmap10 = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData bitmapData5 = bitmap10.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    unsafe
                    {
                        uint* ptr5 = (uint*)bitmapData5.Scan0;
                        int num6 = 0;
                        for (int num7 = 0; num7 < height; num7++)
                        {
                            uint* destline4 = (uint*)(ptr5 + (ulong)num7 * (ulong)((long)bitmapData5.Stride / 4L));
                            for (int num8 = 0; num8 < width; num8++)
                            {
                                destline4[num8] = (uint)((int)this.imagedata[num6 + 3] << 24 | (int)this.imagedata[num6] << 16 | (int)this.imagedata[num6 + 1] << 8 | (int)this.imagedata[num6 + 2]);
                                num6 += 4;
                            }
                        }
                    }
                    bitmap10.UnlockBits(bitmapData5);
                    return bitmap10;
                }
                // Same code as eLossless8bit: output alpha always comes from the palette entry, so
                // the two types differ only in what the palette holds.
                case eBitmapType.eLossless8bitA:
                {                    
                    int num9 = width + 3 & -4;
                    System.Drawing.Bitmap bitmap11 = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData bitmapData6 = bitmap11.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    unsafe
                    {
                        uint* ptr6 = (uint*)bitmapData6.Scan0;
                        for (int num10 = 0; num10 < height; num10++)
                        {
                            uint* destline5 = (uint*)(ptr6 + (ulong)num10 * (ulong)((long)bitmapData6.Stride / 4L));
                            int num11 = num9 * num10;
                            for (int num12 = 0; num12 < width; num12++)
                            {
                                int num13 = imagedata[num11 + num12] * 4;
                                destline5[num12] = (uint)((int)colourtabledata[num13 + 3] << 24 | (int)colourtabledata[num13] << 16 | (int)colourtabledata[num13 + 1] << 8 | (int)colourtabledata[num13 + 2]);
                            }
                        }
                    }
                    bitmap11.UnlockBits(bitmapData6);
                    return bitmap11;
                }
                // Same unpadded 4-byte loop as the 15 and 24-bit cases, alpha taken from the
                // fourth byte of each group.
                case eBitmapType.eLossless32bit:
                {
                    System.Drawing.Bitmap bitmap12 = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData bitmapData7 = bitmap12.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    unsafe
                    {
                        uint* ptr7 = (uint*)bitmapData7.Scan0;
                        int num14 = 0;
                        for (int num15 = 0; num15 < height; num15++)
                        {
                            uint* destline6 = (uint*)(ptr7 + (ulong)num15 * (ulong)((long)bitmapData7.Stride / 4L));
                            for (int num16 = 0; num16 < width; num16++)
                            {
                                destline6[num16] = (uint)((int)this.imagedata[num14 + 3] << 24 | (int)this.imagedata[num14] << 16 | (int)this.imagedata[num14 + 1] << 8 | (int)this.imagedata[num14 + 2]);
                                num14 += 4;
                            }
                        }
                    }
                    bitmap12.UnlockBits(bitmapData7);
                    return bitmap12;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reports an empty box at the origin whatever _mat is, the same values the base class
        /// gives.
        /// </summary>
        public override void CalculateBounds(Matrix33 _mat, out int _minX, out int _maxX, out int _minY, out int _maxY)
        {
            _minX = 0;
            _maxX = 0;
            _minY = 0;
            _maxY = 0;
        }
    }
}
