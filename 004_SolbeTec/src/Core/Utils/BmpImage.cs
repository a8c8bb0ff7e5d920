/*
 * Decodes a BMP image from a stream into m_pixels, a byte array of width*height*4 bytes with one
 * red, green, blue, alpha quad per pixel. LoadBMP optionally skips the 14-byte file header, then
 * reads the header size and uses it to pick one of the nested header classes. Each of those
 * constructors reads its fields in file order from the shared BinaryReader, so field order must
 * match the byte layout. ReadPixels reads any masks or palette that follow, decodes each row
 * through the header's Decode methods or the colour table, and writes rows in reverse order. Width
 * and Height read through the stored header, so they need a load that reached ReadPixels or the
 * placeholder path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SolbeTec.Core.Utils
{
    class BmpImage
    {
        /// <summary>
        /// Values of the header's compression field. Decoding branches only on BI_RGB (zero),
        /// BI_BITFIELDS and BI_ALPHABITFIELDS, and DecompressData turns the RLE values into a
        /// failure for palette images.
        /// </summary>
        enum Compression : uint
        {
            BI_RGB = 0x0,
            BI_RLE8 = 0x1,
            BI_RLE4 = 0x2,
            BI_BITFIELDS = 0x3,
            BI_JPEG = 0x4,
            BI_PNG = 0x5,
            BI_ALPHABITFIELDS = 0x6,
            BI_CMYK = 0xB,
            BI_CMYKRLE8 = 0xC,
            BI_CMYKRLE4 = 0xD
        }

        /// <summary>
        /// One colour-space endpoint: three 32-bit values, 12 bytes read in X, Y, Z order.
        /// </summary>
        private class CIEXYZ
        {
            uint X;
            uint Y;
            uint Z;

            public CIEXYZ(BinaryReader _reader)
            {
                X = _reader.ReadUInt32();
                Y = _reader.ReadUInt32();
                Z = _reader.ReadUInt32();
            }
        }

        /// <summary>
        /// Red, green and blue endpoints read back to back, 3 * 12 = 36 bytes of the V4 header.
        /// </summary>
        private class CIEXYZTRIPLE
        {
            CIEXYZ ciexyzRed;
            CIEXYZ ciexyzGreen;
            CIEXYZ ciexyzBlue;

            public CIEXYZTRIPLE(BinaryReader _reader)
            {
                ciexyzRed = new CIEXYZ(_reader);
                ciexyzGreen = new CIEXYZ(_reader);
                ciexyzBlue = new CIEXYZ(_reader);
            }
        }

        /// <summary>
        /// Fields shared by every header type. Each derived constructor fills them, and ReadPixels
        /// reads them to choose how to decode.
        /// </summary>
        private class HEADERBASE
        {
            // Main getter
            internal int Width { get { return m_width; } }
            internal int Height { get { return m_height; } }
            // Modifiable values
            internal int m_width;
            internal int m_height;
            internal int m_numColourPlanes;
            internal int m_numBitsPerPixel;
            /// <summary>
            /// Number of palette entries stored in the file. ReadPixels keeps at most 2^bits of
            /// them and seeks past the rest.
            /// </summary>
            internal UInt32 m_numColoursInPalette;
            /// <summary>
            /// True when palette entries are 4 bytes wide, false for the 3-byte entries of the core
            /// header. This changes both ReadColourTable's read size and the skip size in
            /// ReadPixels.
            /// </summary>
            internal bool m_colourTableHasAlpha;

            /// <summary>
            /// The base version returns null, meaning this header type has no 16-bit decoding of
            /// its own.
            /// </summary>
            internal virtual byte[] Decode16Bit(UInt16 _16bitColour)
            {
                return null;
            }
        }

        private class BITMAPCOREHEADER : HEADERBASE
        {
            /// <summary>
            /// The core header is 12 bytes including the size field already read by LoadBMP: four
            /// 16-bit fields here, so width and height can never be negative.
            /// </summary>
            public BITMAPCOREHEADER(BinaryReader _reader)
            {
                m_width = _reader.ReadUInt16();
                m_height = _reader.ReadUInt16();
                m_numColourPlanes = _reader.ReadUInt16();
                m_numBitsPerPixel = _reader.ReadUInt16();
                // A core header has no palette-count field, so the count is the full range for the
                // bit depth, e.g. 8 bits gives 1 << 8 = 256 entries.
                m_numColoursInPalette = (uint)1 << m_numBitsPerPixel;
                m_colourTableHasAlpha = false;
            }
        }

        private class BITMAPINFOHEADER : HEADERBASE
        {
            internal Compression m_compressionMethod;
            protected UInt32 m_rawBitmapDataSize;
            protected Int32 m_xPixelsPerMeter;
            protected Int32 m_yPixelsPerMeter;
            protected UInt32 m_numImportantColours;
            protected UInt32 m_redMask;
            protected UInt32 m_greenMask;
            protected UInt32 m_blueMask;
            protected UInt32 m_bitfieldsAlphaMask;
            protected byte m_redShift;
            protected byte m_greenShift;
            protected byte m_blueShift;
            protected byte m_bitfieldsAlphaShift;
            protected double m_redScalar;
            protected double m_blueScalar;
            protected double m_greenScalar;
            protected double m_bitfieldsAlphaScalar;

            /// <summary>
            /// Reads the 36 bytes that follow the 4-byte size field, making 40 in all. Derived
            /// headers call this first and then read their extra fields.
            /// </summary>
            internal BITMAPINFOHEADER(BinaryReader _reader)
            {
                m_width = _reader.ReadInt32();
                m_height = _reader.ReadInt32();
                m_numColourPlanes = _reader.ReadUInt16();
                m_numBitsPerPixel = _reader.ReadUInt16();
                m_compressionMethod = (Compression)_reader.ReadUInt32();
                m_rawBitmapDataSize = _reader.ReadUInt32();
                m_xPixelsPerMeter = _reader.ReadInt32();
                m_yPixelsPerMeter = _reader.ReadInt32();
                m_numColoursInPalette = _reader.ReadUInt32();
                m_numImportantColours = _reader.ReadUInt32();
                // A stored count of zero means the default palette size of 2^bits, e.g. 4 bits
                // gives 16.
                if(m_numColoursInPalette == 0)
                {
                    m_numColoursInPalette = (uint)1 << m_numBitsPerPixel;
                }
                m_colourTableHasAlpha = true;
            }

            /// <summary>
            /// Reads the three colour masks that follow a 40-byte header when compression is
            /// BI_BITFIELDS. For each mask it stores the shift to its lowest set bit and a scalar
            /// that maps the mask's range onto 0..255. E.g. green mask 0x7E0 gives shift 5, range
            /// 0x3F = 63, scalar 255/63 ≈ 4.05.
            /// </summary>
            internal void ReadMasks(BinaryReader _reader)
            {
                m_redMask = _reader.ReadUInt32();
                m_greenMask = _reader.ReadUInt32();
                m_blueMask = _reader.ReadUInt32();
                m_redShift = GetShift(m_redMask);
                m_greenShift = GetShift(m_greenMask);
                m_blueShift = GetShift(m_blueMask);
                m_redScalar = 255d / (m_redMask >> m_redShift);
                m_blueScalar = 255d / (m_blueMask >> m_blueShift);
                m_greenScalar = 255d / (m_greenMask >> m_greenShift);
            }

            /// <summary>
            /// BI_ALPHABITFIELDS stores a fourth, alpha mask directly after the three colour masks,
            /// so ReadMasks must run first to keep the stream in step.
            /// </summary>
            internal void ReadMasks_WithAlpha(BinaryReader _reader)
            {
                ReadMasks(_reader);
                m_bitfieldsAlphaMask = _reader.ReadUInt32();
                m_bitfieldsAlphaShift = GetShift(m_bitfieldsAlphaMask);
                m_bitfieldsAlphaScalar = 255d / (m_bitfieldsAlphaMask >> m_bitfieldsAlphaShift);
            }

            /// <summary>
            /// With BI_RGB each 5-bit field (bits 10–14, 5–9 and 0–4) is scaled from 0..31 to
            /// 0..255 by 255/31 ≈ 8.23, truncated by the byte cast, e.g. 16 becomes 131 and 31
            /// becomes 255. The array is returned in the order the locals are listed.
            /// </summary>
            internal override byte[] Decode16Bit(UInt16 _16bitColour)
            {
                if((uint)m_compressionMethod == 0)
                {
                    float scalar = 255.0f / 31.0f;
                    float blue = Math.Min(255.0f, ((_16bitColour >> 10) & 0x1F) * scalar);
                    float green = Math.Min(255.0f, ((_16bitColour >> 5) & 0x1F) * scalar);
                    float red = Math.Min(255.0f, (_16bitColour & 0x1F) * scalar);
                    return new byte[] { (byte)red, (byte)green, (byte)blue, (byte)255 };
                }
                else if(m_compressionMethod == Compression.BI_BITFIELDS)
                {
                    // Uses the masks, shifts and scalars set by ReadMasks or a V2+ constructor.
                    // The result is in blue, green, red, alpha order, matching the indices
                    // ReadPixels reads.
                    byte red = GetComponent(_16bitColour & m_redMask, m_redShift, m_redScalar);
                    byte green = GetComponent(_16bitColour & m_greenMask, m_greenShift, m_greenScalar);
                    byte blue = GetComponent(_16bitColour & m_blueMask, m_blueShift, m_blueScalar);
                    return new byte[] { blue, green, red, (byte)255 };
                }
                return null;
            }

            /// <summary>
            /// Returns blue, green, red, alpha. Any other compression value yields null.
            /// </summary>
            internal virtual byte[] Decode32Bit(uint _32bitColour)
            {
                if((uint)m_compressionMethod == 0)
                {
                    // BI_RGB keeps the low three bytes as-is, e.g. 0x00112233 gives red 0x11,
                    // green 0x22, blue 0x33, and alpha is always 255 here.
                    uint red = (_32bitColour >> 16) & 0xFF;
                    uint green = (_32bitColour >> 8) & 0xFF;
                    uint blue = _32bitColour & 0xFF;
                    return new byte[] { (byte)blue, (byte)green, (byte)red, (byte)255 };
                }
                else if(m_compressionMethod == Compression.BI_BITFIELDS)
                {
                    byte red = GetComponent(_32bitColour & m_redMask, m_redShift, m_redScalar);
                    byte green = GetComponent(_32bitColour & m_greenMask, m_greenShift, m_greenScalar);
                    byte blue = GetComponent(_32bitColour & m_blueMask, m_blueShift, m_blueScalar);
                    return new byte[] { blue, green, red, (byte)255 };
                }
                else if(m_compressionMethod == Compression.BI_ALPHABITFIELDS)
                {
                    // Like BI_BITFIELDS but with the extra alpha mask from ReadMasks_WithAlpha, so
                    // alpha comes from the pixel instead of being fixed at 255.
                    byte red = GetComponent(_32bitColour & m_redMask, m_redShift, m_redScalar);
                    byte green = GetComponent(_32bitColour & m_greenMask, m_greenShift, m_greenScalar);
                    byte blue = GetComponent(_32bitColour & m_blueMask, m_blueShift, m_blueScalar);
                    byte alpha = GetComponent(_32bitColour & m_bitfieldsAlphaMask, m_bitfieldsAlphaShift, m_bitfieldsAlphaScalar);
                    return new byte[] { blue, green, red, alpha };
                }
                return null;
            }

            protected static byte GetComponent(UInt32 _maskedColour, byte _shift, double _scalar)
            {
                // Shifts the masked value down to start at bit 0 and scales it. Convert.ToInt32
                // rounds to the nearest integer, with ties going to even, and the result is
                // clamped to 255, e.g. 5-bit value 31 * (255/31) gives 255.
                return (byte)Math.Min(Convert.ToInt32((_maskedColour >> _shift) * _scalar), 0xFF);
            }

            /// <summary>
            /// Counts trailing zero bits of the mask, e.g. 0xF800 gives 11. A zero mask returns 0,
            /// which also stops the loop from running forever.
            /// </summary>
            protected byte GetShift(UInt32 _mask)
            {
                byte shift = 0;
                if(_mask != 0)
                {
                    while((_mask & 1) == 0)
                    {
                        _mask >>= 1;
                        ++shift;
                    }
                }
                return shift;
            }
        }

        /** Identical to BITMAPINFOHEADER, except it has slightly different extensions, so the base part is read the same way
         *  and only the extended header needs parsing here. */
        private class BITMAPCOREHEADER2 : BITMAPINFOHEADER
        {
            /// <summary>
            /// Extra fields of the 64-byte header: four 16-bit and four 32-bit values, 24 bytes
            /// after the 40 read by the base constructor.
            /// </summary>
            ushort m_resUnit;
            ushort m_reserved;
            ushort m_orientation;
            ushort m_halftoning;
            uint m_halftoneSize1;
            uint m_halftoneSize2;
            uint m_colourSpace;
            uint m_appData;
            internal BITMAPCOREHEADER2(BinaryReader _reader) : base(_reader)
            {
                m_resUnit = _reader.ReadUInt16();
                m_reserved = _reader.ReadUInt16();
                m_orientation = _reader.ReadUInt16();
                m_halftoning = _reader.ReadUInt16();
                m_halftoneSize1 = _reader.ReadUInt32();
                m_halftoneSize2 = _reader.ReadUInt32();
                m_colourSpace = _reader.ReadUInt32();
                m_appData = _reader.ReadUInt32();
            }
        }

        /// <summary>
        /// Here the three colour masks are part of the header itself, 40 + 12 = 52 bytes. Shift and
        /// scalar are derived the same way as in ReadMasks.
        /// </summary>
        private class BITMAPV2INFOHEADER : BITMAPINFOHEADER
        {
            internal BITMAPV2INFOHEADER(BinaryReader _reader) : base(_reader)
            {
                m_redMask = _reader.ReadUInt32();
                m_greenMask = _reader.ReadUInt32();
                m_blueMask = _reader.ReadUInt32();
                m_redShift = GetShift(m_redMask);
                m_greenShift = GetShift(m_greenMask);
                m_blueShift = GetShift(m_blueMask);
                m_redScalar = 255d / (m_redMask >> m_redShift);
                m_blueScalar = 255d / (m_blueMask >> m_blueShift);
                m_greenScalar = 255d / (m_greenMask >> m_greenShift);
            }
        }

        private class BITMAPV3INFOHEADER : BITMAPV2INFOHEADER
        {
            /// <summary>
            /// Alpha mask held in the header (56 bytes in all). Zero means the header gives no
            /// alpha channel, which both Decode32Bit and ReadPixels test.
            /// </summary>
            protected UInt32 m_alphaMask;
            protected byte m_alphaShift;
            protected double m_alphaScalar;

            internal BITMAPV3INFOHEADER(BinaryReader _reader) : base(_reader)
            {
                m_alphaMask = _reader.ReadUInt32();
                m_alphaShift = GetShift(m_alphaMask);
                m_alphaScalar = 255d / (m_alphaMask >> m_alphaShift);
            }
            /// <summary>
            /// Takes the base decoding and replaces only the alpha byte, and only when the header
            /// has a nonzero alpha mask. Under BI_RGB alpha is the top byte; under BI_BITFIELDS it
            /// is extracted through the mask.
            /// </summary>
            internal override byte[] Decode32Bit(uint _32bitColour)
            {
                byte[] results = base.Decode32Bit(_32bitColour);
                if(results != null)
                {
                    if(m_alphaMask != 0)
                    {
                        if((uint)m_compressionMethod == 0u)
                        {
                            results[3] = (byte)((_32bitColour >> 24) & 0xFF);
                        }
                        else if(m_compressionMethod == Compression.BI_BITFIELDS)
                        {
                            results[3] = GetComponent(_32bitColour & m_alphaMask, m_alphaShift, m_alphaScalar);
                        }
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Adds colour-space data: 4 + 36 + 12 bytes on top of the 56-byte V3 layout gives 108, the
        /// size LoadBMP dispatches on.
        /// </summary>
        private class BITMAPV4HEADER : BITMAPV3INFOHEADER
        {
            protected UInt32 m_csType;
            protected CIEXYZTRIPLE m_endPoints;
            protected UInt32 m_redGamma;
            protected UInt32 m_greenGamma;
            protected UInt32 m_blueGamma;

            internal BITMAPV4HEADER(BinaryReader _reader) : base(_reader)
            {
                m_csType = _reader.ReadUInt32();
                m_endPoints = new CIEXYZTRIPLE(_reader);
                m_redGamma = _reader.ReadUInt32();
                m_greenGamma = _reader.ReadUInt32();
                m_blueGamma = _reader.ReadUInt32();
            }

            /// <summary>
            /// ReadPixels uses this to decide whether BI_BITFIELDS masks must still be read from
            /// the stream after this header.
            /// </summary>
            internal bool HasNoAlphaMask()
            {
                return m_alphaMask == 0;
            }
        }


        /// <summary>
        /// Adds four 32-bit fields to the V4 layout: 108 + 16 = 124 bytes.
        /// </summary>
        private class BITMAPV5HEADER : BITMAPV4HEADER
        {
            protected UInt32 m_intent;
            protected UInt32 m_profileData;
            protected UInt32 m_profileSize;
            protected UInt32 m_reserved;

            internal BITMAPV5HEADER(BinaryReader _reader) : base(_reader)
            {
                m_intent = _reader.ReadUInt32();
                m_profileData = _reader.ReadUInt32();
                m_profileSize = _reader.ReadUInt32();
                m_reserved = _reader.ReadUInt32();
            }

            /// <summary>
            /// Only BI_BITFIELDS is decoded. Every other compression returns the starting bytes
            /// unchanged after logging.
            /// </summary>
            internal override byte[] Decode16Bit(UInt16 _16bitColour)
            {
                // Starting value returned for compressions not handled below, in the blue, green,
                // red, alpha slot order that ReadPixels reads.
                byte[] empty = new byte[] { 255, 0, 0, 255 };
                switch(m_compressionMethod)
                {
                    case Compression.BI_BITFIELDS:
                    {                        
                        // Components are written in Blue/Green/Red/Alpha order.
                        empty[0] = GetComponent(_16bitColour & m_blueMask, m_blueShift, m_blueScalar);
                        empty[1] = GetComponent(_16bitColour & m_greenMask, m_greenShift, m_greenScalar);
                        empty[2] = GetComponent(_16bitColour & m_redMask, m_redShift, m_redScalar);
                        // With no alpha mask the pixel is opaque; otherwise alpha is extracted
                        // like the colour channels.
                        empty[3] = m_alphaMask == 0u ? (byte)255u : GetComponent(_16bitColour & m_alphaMask, m_alphaShift, m_alphaScalar);
                    }
                    break;
                    default:
                    {
                        Log.WriteLine(eLog.Userlevel, "Compression method {0} not implemented, returning red pixel." + m_compressionMethod);
                    }
                    break;
                }
                return empty;
            }
        }

        /// <summary>
        /// Set only at the end of a pixel read or on the placeholder paths. Width and Height depend
        /// on it.
        /// </summary>
        private HEADERBASE mHeader;
        /// <summary>
        /// Output pixels, four bytes per pixel in red, green, blue, alpha order. The first row read
        /// from the stream is stored in the last output row.
        /// </summary>
        private byte[] m_pixels;
        /// <summary>
        /// Filled only for 1, 2, 4 and 8-bit images: four bytes per entry in the file's blue,
        /// green, red order plus alpha.
        /// </summary>
        private byte[] m_colourTable;
        #region GetSet
        public int Width { get { return mHeader.Width; } }
        public int Height { get { return mHeader.Height; } }
        public byte[] Pixels { get { return m_pixels; } }
        public byte[] ColourTable { get { return m_colourTable; } }

        #endregion GetSet
        // NOTE: In studio, we always use origin of bottom left, even for bitmaps, which in their native terms is top left.
        //       As such, you'll see some nasty writing to memory to make sure the output has the right orientation
        internal bool LoadBMP(System.IO.Stream _baseStream, bool _skipFileHeader = false)
        {
            // leaveOpen is true, so disposing the reader leaves the caller's stream open for
            // further use.
            using(BinaryReader reader = new BinaryReader(_baseStream, Encoding.ASCII, true))
            {
                bool success = true;
                if(!_skipFileHeader)
                {
                    // The 14-byte file header is read and discarded. The pixel-data offset is not
                    // used, so pixel data is read directly after the header, masks and palette.
                    reader.ReadChars(2);        // Unused file type chars - should just be BM or BA
                    reader.ReadUInt32();        // Whole file size
                    reader.ReadUInt16();        // Reserved1
                    reader.ReadUInt16();        // Reserved2
                    reader.ReadUInt32();        // Offset from start of file to the pixel array
                }
                // The header size tells us which header type follows.
                uint headerSize = reader.ReadUInt32();
                // The info-header size is the only thing that tells the header types apart, e.g.
                // 108 selects V4. Any unknown size makes the load fail.
                switch(headerSize)
                {
                    case 40:        //BITMAPINFOHEADER
                        BITMAPINFOHEADER bmpBase = new BITMAPINFOHEADER(reader);
                        success = ReadPixels(reader, bmpBase, _skipFileHeader);
                        break;
                    case 12:        //BITMAPCOREHEADER
                        BITMAPCOREHEADER bmpCore = new BITMAPCOREHEADER(reader);
                        success = ReadPixels(reader, bmpCore, _skipFileHeader);
                        break;
                    case 124:       //BITMAPV5HEADER
                        BITMAPV5HEADER bmpBase5 = new BITMAPV5HEADER(reader);
                        success = ReadPixels(reader, bmpBase5, _skipFileHeader);
                        break;
                    case 108:       //BITMAPV4HEADER
                        BITMAPV4HEADER bmpBase4 = new BITMAPV4HEADER(reader);
                        success = ReadPixels(reader, bmpBase4, _skipFileHeader);
                        break;
                    case 64:        //BITMAPCOREHEADER2
                        BITMAPCOREHEADER2 bmpCore2 = new BITMAPCOREHEADER2(reader);
                        // For these three header types the pixel data is not read. A placeholder
                        // of the header's size is generated instead, and the header is still
                        // stored so Width and Height work.
                        success = GeneratePlaceholderImage(bmpCore2.Width, bmpCore2.Height);
                        mHeader = bmpCore2;
                        Log.WriteLine(eLog.Userlevel, "BMP with header type BITMAPCOREHEADER2 not yet implemented");                        
                        break;
                    case 52:        //BITMAPV2INFOHEADER
                        BITMAPV2INFOHEADER bmpBase2 = new BITMAPV2INFOHEADER(reader);
                        success = GeneratePlaceholderImage(bmpBase2.Width, bmpBase2.Height);
                        mHeader = bmpBase2;
                        Log.WriteLine(eLog.Userlevel, "BMP with header type BITMAPV2INFOHEADER not yet implemented");
                        break;
                    case 56:        //BITMAPV3INFOHEADER
                        BITMAPV3INFOHEADER bmpBase3 = new BITMAPV3INFOHEADER(reader);
                        success = GeneratePlaceholderImage(bmpBase3.Width, bmpBase3.Height);
                        mHeader = bmpBase3;
                        Log.WriteLine(eLog.Userlevel, "BMP with header type BITMAPV3INFOHEADER not yet implemented");
                        break;
                    default:
                        success = false;
                        Log.WriteLine(eLog.Userlevel, "Attempting to read an invalid bmp file");
                        break;
                }
                return success;
            }
        }

        private bool IsValidSize(int _width, int _height)
        {
            // Size limits come from ImageManager. On rejection a localized message goes to the
            // studio console and no pixel buffer is allocated.
            if(!ImageManager.IsTextureSizeSupported(_width, _height))
            {
                StudioConsole.WriteLine(Language.GetString("TelvoTia_ImageTooLarge"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills a width*height buffer without touching the stream and returns false only when the
        /// size check rejects it.
        /// </summary>
        private bool GeneratePlaceholderImage(int _width, int _height)
        {
            if(!IsValidSize(_width, _height))
            {
                return false;
            }
            int totalSize = _width * _height * 4;
            m_pixels = new byte[totalSize];
            int pixelIndex = 0;
            for(int y = 0; y < _height; ++y)
            {
                for(int x = 0; x < _width; ++x)
                {
                    // Bytes 0xFF, 0, 0, 0xFF per pixel, which in the red, green, blue, alpha
                    // layout of m_pixels is opaque red.
                    m_pixels[pixelIndex++] = 0xFF;
                    m_pixels[pixelIndex++] = 0x0;
                    m_pixels[pixelIndex++] = 0x0;
                    m_pixels[pixelIndex++] = 0xFF;
                }
            }
            return true;
        }

        /// <summary>
        /// Read in the pixel data that follows the header.
        /// </summary>
        /// <param name="_reader"></param>
        /// <param name="_header"></param>
        /// <param name="_skippedFileHeader"></param>
        private bool ReadPixels(BinaryReader _reader, HEADERBASE _header, bool _skippedFileHeader)
        {
            // Width and height are used as stored, and the buffer below is width*height*4 bytes
            // whatever the bit depth.
            int width = _header.Width;
            int height = _header.Height;
            int bits = _header.m_numBitsPerPixel;

            if(!IsValidSize(width, height))
            {
                return false;
            }
            int totalSize = width * height * 4;
            m_pixels = new byte[totalSize];
            switch(bits)
            {
                case 16:
                {
                    // Only an info header or later has compression. Masks are read from the stream
                    // here only for BI_BITFIELDS headers older than V4, since V4 and V5 already
                    // read them in their constructors.
                    BITMAPINFOHEADER infoHeader = _header as BITMAPINFOHEADER;
                    if(infoHeader != null)
                    {
                        if(infoHeader.m_compressionMethod == Compression.BI_BITFIELDS)
                        {                            
                            BITMAPV4HEADER h4 = _header as BITMAPV4HEADER;
                            if(h4 == null)
                            {
                                infoHeader.ReadMasks(_reader);
                            }
                        }
                    }
                    // Rows are padded to a multiple of 4 bytes, e.g. 16 bits and width 3 gives (48
                    // + 31) / 32 * 4 = 8 bytes, of which 6 hold pixels.
                    int rowWidth = (bits * width + 31) / 32 * 4;
                    for(int r = 0; r < height; ++r)
                    {
                        // Row r of the stream goes to output row height-1-r, e.g. with height 10
                        // the first row read fills row 9.
                        int pixelLine = (height - 1 - r) * (width * 4);
                        int skipper = rowWidth;
                        for(int c = 0; c < width; ++c)
                        {
                            UInt16 rgbint16bit = _reader.ReadUInt16();
                            // Decode16Bit is virtual, so the header type decides the decoding.
                            // Index 2 is written as red, which matches the blue-first arrays of
                            // the bitfield paths.
                            byte[] newPixels = _header.Decode16Bit(rgbint16bit);
                            m_pixels[pixelLine++] = newPixels[2];     // r
                            m_pixels[pixelLine++] = newPixels[1];     // g
                            m_pixels[pixelLine++] = newPixels[0];     // b
                            m_pixels[pixelLine++] = newPixels[3];     // a
                            // Counts the bytes left in the padded row after each 2-byte pixel. In
                            // the width-3 example 8 - 6 = 2 bytes are skipped by the seek after
                            // the row.
                            skipper -= 2;
                        }
                        _reader.BaseStream.Seek(skipper, SeekOrigin.Current);
                    }
                }
                break;
                case 24:    // Intentional drop-through!
                case 32:
                {
                    // 3 bytes per pixel for 24-bit and 4 for 32-bit. Both use the same padded-row
                    // read.
                    int bytesPerColour = bits / 8;
                    // E.g. 24 bits and width 5 gives (120 + 31) / 32 * 4 = 16 bytes per row: 15 of
                    // pixel data and 1 of padding.
                    int rowWidth = (bits * width + 31) / 32 * 4;
                    BITMAPINFOHEADER infoHeader = _header as BITMAPINFOHEADER;
                    if(infoHeader != null)
                    {
                        if(infoHeader.m_compressionMethod == Compression.BI_BITFIELDS)
                        {
                            BITMAPV4HEADER h4 = _header as BITMAPV4HEADER;
                            // Don't read the masks if we have a  Win4 header which has it's own masks.
                            if(h4 == null || h4.HasNoAlphaMask())
                            {
                                // Masks follow the header unless it is a V4 or V5 header with a
                                // nonzero alpha mask.
                                infoHeader.ReadMasks(_reader);
                            }
                        }
                        else if(infoHeader.m_compressionMethod == Compression.BI_ALPHABITFIELDS)
                        {
                            // Alpha bitfields always read four masks from the stream here.
                            infoHeader.ReadMasks_WithAlpha(_reader);
                        }
                    }
                    for(int r = 0; r < height; ++r)
                    {
                        // Each row is read whole, padding included, so the stream stays aligned
                        // for the next row.
                        var line = _reader.ReadBytes(rowWidth);
                        int pixelLine = (height - 1 - r) * (width * 4);
                        for(int i = 0; i < width; ++i)
                        {
                            int pixel = i * bytesPerColour;
                            if(bits == 32)
                            {
                                // Rebuilds the little-endian 32-bit value from the row bytes, e.g.
                                // bytes 33 22 11 00 give 0x00112233, and hands it to the header's
                                // Decode32Bit.
                                int col32bit = (line[pixel + 3] << 24 | line[pixel + 2] << 16 | line[pixel + 1] << 8 | line[pixel]);
                                var converted = infoHeader.Decode32Bit((uint)col32bit);
                                m_pixels[pixelLine++] = converted[2];     // r
                                m_pixels[pixelLine++] = converted[1];     // g
                                m_pixels[pixelLine++] = converted[0];     // b
                                m_pixels[pixelLine++] = converted[3];     // a
                            }
                            else                            
                            {
                                // 24-bit pixels are stored blue, green, red, so the bytes are
                                // reordered directly and alpha is set opaque.
                                m_pixels[pixelLine++] = line[pixel + 2];  // r
                                m_pixels[pixelLine++] = line[pixel + 1];  // g
                                m_pixels[pixelLine++] = line[pixel + 0];  // b
                                m_pixels[pixelLine++] = 0xFF;             // a
                            }
                        }
                    }
                }
                break;

                // Intentional drop-through
                case 4:
                case 8:
                case 1:
                case 2:
                {
                    // Firstly process colour table. Only the first 2^bits entries can be addressed by the pixel data,
                    // any further entries in the file are skipped.
                    uint addressableColours = (uint)1 << bits;
                    // Only the first 2^bits palette entries can be indexed by pixel data, so any
                    // further stored entries are not kept.
                    uint storedColours = Math.Min(_header.m_numColoursInPalette, addressableColours);
                    ReadColourTable(_reader, storedColours, _header.m_colourTableHasAlpha);
                    // Skips the unused entries so pixel data starts at the right place, e.g. 20
                    // stored entries for 4 bits keeps 16 and seeks 4 * 4 = 16 bytes.
                    uint skippedColours = _header.m_numColoursInPalette - storedColours;
                    if(skippedColours > 0)
                    {
                        long entrySize = _header.m_colourTableHasAlpha ? 4 : 3;
                        _reader.BaseStream.Seek(skippedColours * entrySize, SeekOrigin.Current);
                    }
                    // Indices at or above this count fall outside the stored palette and become
                    // transparent black below.
                    int paletteSize = m_colourTable.Length / 4;
                    // Secondly decompress pixel data into a stream we can read from...
                    BinaryReader decodedData = DecompressData(_reader, _header);
                    // DecompressData returns null for RLE compression, so such images fail after
                    // the palette has already been read.
                    if(decodedData == null)
                    {
                        StudioConsole.WriteLine(Language.GetString("TelvoTia_BmpRleNotSupported"));
                        return false;
                    }
                    // Thirdly, process it.
                    int rowWidth = (bits * width + 31) / 32 * 4;
                    // Index extraction works from the high bits down, e.g. 4 bits gives bitMask
                    // 0xF and maskStart 4, so the high nibble is the first pixel of each byte. For
                    // 8 bits maskStart is 0 and every pixel takes a whole byte.
                    int bitMask = (1 << bits) - 1;
                    int maskStart = (8 - bits);
                    for(int r = 0; r < height; ++r)
                    {                                                
                        // Read one padded row of palette indices
                        byte[] mem = decodedData.ReadBytes(rowWidth);
                        // Same reversed row order as the other depths: stream row r lands in
                        // output row height-1-r.
                        int memIt = (height - 1 - r) * (width * 4);
                        int rowIt = 0;
                        // mem holds one padded row, so its first byte exists whenever rowWidth is
                        // at least 1.
                        byte element = mem[rowIt];
                        int mask = maskStart;
                        for(int c = 0; c < width; ++c)
                        {                            
                            // mask is the right-shift for the current pixel. It falls by bits
                            // after each pixel, e.g. 7, 6 ... 0 for 1-bit data, and moves to the
                            // next byte after shift 0.
                            int shifted = element >> mask;
                            int colIdx = shifted & bitMask;
                            if(colIdx < paletteSize)
                            {
                                // Palette entries are blue, green, red, alpha, so they are swapped
                                // into the red-first output layout.
                                m_pixels[memIt++] = m_colourTable[colIdx * 4 + 2];   // r
                                m_pixels[memIt++] = m_colourTable[colIdx * 4 + 1];   // g
                                m_pixels[memIt++] = m_colourTable[colIdx * 4 + 0];   // b
                                m_pixels[memIt++] = m_colourTable[colIdx * 4 + 3];   // a
                            }
                            else
                            {
                                m_pixels[memIt++] = 0;
                                m_pixels[memIt++] = 0;
                                m_pixels[memIt++] = 0;
                                m_pixels[memIt++] = 0;
                            }
                            if(mask == 0)
                            {
                                mask = maskStart;
                                rowIt++;
                                // Stops reading past the padded row when the last pixel uses the
                                // last byte of the row.
                                if(rowIt < rowWidth)
                                {
                                    element = mem[rowIt];
                                }
                            }
                            else 
                            {
                                mask -= bits;
                            }
                        }
                    }
                }
                break;
                default:
                {
                    // Other bit depths only log. m_pixels keeps the zero bytes it was allocated
                    // with, and the method still stores the header and returns true.
                    Log.WriteLine(eLog.Critical, "Palettised .bmp files not supported");
                }
                break;
            }

            // Kept so Width and Height reflect the image just decoded.
            mHeader = _header;
            return true;
        }

        /// <summary>
        /// No decompression is done here: the same reader comes back for uncompressed data and for
        /// core headers, which carry no compression field, and null for the RLE methods.
        /// </summary>
        BinaryReader DecompressData(BinaryReader _reader, HEADERBASE _header)
        {
            BinaryReader reader = _reader;
            var infoHeader = _header as BITMAPINFOHEADER;
            if(infoHeader != null)
            {
                switch(infoHeader.m_compressionMethod)
                {
                    case Compression.BI_RLE4:
                    case Compression.BI_CMYKRLE4:
                    case Compression.BI_RLE8:
                    case Compression.BI_CMYKRLE8:
                        reader = null;
                        break;
                }
            }
            return reader;
        }

        /// <summary>
        /// ICO loading is not handled: this always returns false without reading the stream.
        /// </summary>
        internal bool LoadICO(System.IO.Stream _baseStream)
        {
            return false;
        }

        /// <summary>
        /// Allocates four bytes per entry, replacing any earlier table, and reads 3 or 4 bytes per
        /// entry depending on _readAlpha.
        /// </summary>
        void ReadColourTable(BinaryReader _reader, UInt32 _colourCount, bool _readAlpha = true)
        {
            m_colourTable = new byte[_colourCount * 4];
            uint i = 0;
            uint j = 0;
            while(i < _colourCount)
            {
                m_colourTable[j++] = _reader.ReadByte();
                m_colourTable[j++] = _reader.ReadByte();
                m_colourTable[j++] = _reader.ReadByte();
                m_colourTable[j++] = _readAlpha ? _reader.ReadByte() : (byte)255;
                // Every stored entry ends with alpha 255. When _readAlpha is true the file's
                // fourth byte is still consumed, so the stream stays aligned with the palette
                // layout.
                m_colourTable[j - 1] = 255;
                ++i;
            }
        }
    }
}
