/*
 * Parses the bodies of individual SWF tag kinds with a BitwiseBinaryReader. Each Parse first runs
 * the SWFBaseTag header read, which leaves Size as the body length, and then reads the body fields
 * in file order. Numbered variants either inherit their parent's Parse unchanged or branch on
 * their runtime type. Font and shape variants that need a different body call ParseHeader so that
 * only the header is read and not the parent's body. Raw byte blocks are clamped to the bytes left
 * in the stream. The sprite tag hands the reader back to SWFFileParser.ParseTags to read nested
 * tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Text;

namespace SWFReader
{
    /// <summary>
    /// Body is a 2-byte character id followed by JPEG bytes filling the rest of the tag.
    /// </summary>
    public class SWFDefineBitsTag : SWFBaseTag
    {
        public UInt16 CharacterID;
        public byte[] JPEGData;

        public SWFDefineBitsTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            CharacterID = _br.ReadUInt16();

            // The character ID is part of the tag data, so subtract its 2 bytes
            JPEGData = _br.ReadBytes(BoundedLength(_br, (long)Size - 2));

            return ok;
        }

        /// <summary>
        /// Throws on a negative length, otherwise clamps to the bytes left in the stream and to
        /// int.MaxValue. Example: with 40 bytes left, a request for 100 returns 40. A tag with Size
        /// 1 gives -1 and throws.
        /// </summary>
        private static int BoundedLength(BitwiseBinaryReader _br, long _length)
        {
            if (_length < 0)
                throw new InvalidDataException("Tag length is negative");
            long avail = Math.Max(0, _br.BaseStream.Length - _br.BaseStream.Position);
            return (int)Math.Min(Math.Min(_length, avail), int.MaxValue);
        }
    }

    /// <summary>
    /// Same body layout as its base, so it reuses the inherited Parse.
    /// </summary>
    public class SWFDefineBitsJPEG2Tag : SWFDefineBitsTag
    {
        public SWFDefineBitsJPEG2Tag()
        {
        }
    }

    /// <summary>
    /// Body is a character id, a 4-byte offset, offset bytes of image data, then alpha data filling
    /// the rest.
    /// </summary>
    public class SWFDefineBitsJPEG3Tag : SWFBaseTag
    {
        public UInt16 CharacterID;

        public byte[] ImageData; // SWF10+
        public byte[] BitmapAlphaData; // SWF8+

        public SWFDefineBitsJPEG3Tag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            CharacterID = _br.ReadUInt16();

            // Held as long so the range check and the subtraction below cannot wrap a uint.
            long alphadataoffset = _br.ReadUInt32();
            // The 6 bytes of id and offset must fit, and the image must not run past the body.
            // Example: with Size 106, an offset of 80 gives 80 image bytes and 106 - 80 - 6 = 20
            // alpha bytes, while an offset of 101 throws.
            if (Size < 6 || alphadataoffset > (long)Size - 6)
                throw new InvalidDataException("DefineBitsJPEG3 alpha data offset is out of range");
            ImageData = _br.ReadBytes(BoundedLength(_br, alphadataoffset));

            BitmapAlphaData = _br.ReadBytes(BoundedLength(_br, (long)Size - alphadataoffset - 6));

            return ok;
        }

        private static int BoundedLength(BitwiseBinaryReader _br, long _length)
        {
            if (_length < 0)
                throw new InvalidDataException("Tag length is negative");
            long avail = Math.Max(0, _br.BaseStream.Length - _br.BaseStream.Position);
            return (int)Math.Min(Math.Min(_length, avail), int.MaxValue);
        }
    }

    /// <summary>
    /// Reads a zlib-compressed lossless bitmap. Format 3 fills ColourTable and ColourPixelData with
    /// palette indices, while formats 4 and 5 fill BitmapPixelData. Any other format leaves the
    /// arrays null and reads nothing past the height.
    /// </summary>
    public class SWFDefineBitsLosslessTag : SWFBaseTag
    {
        public UInt16 CharacterID;
        public byte BitmapFormat;
        public UInt16 BitmapWidth;
        public UInt16 BitmapHeight;
        public SWFColour[] ColourTable;

        public byte[] ColourPixelData;
        public SWFColour[] BitmapPixelData;

        public SWFDefineBitsLosslessTag()
        {
            ColourTable = null;
            ColourPixelData = null;
            BitmapPixelData = null;
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            // Position just after the header, so the bytes consumed by the fixed fields can be
            // subtracted from Size.
            long datastart = _br.BaseStream.Position;

            CharacterID = _br.ReadUInt16();
            BitmapFormat = _br.ReadByte();
            BitmapWidth = _br.ReadUInt16();
            BitmapHeight = _br.ReadUInt16();

            if (BitmapFormat == 3)
            {
                // Byte-8 palette, plus data
                int colourtablesize = _br.ReadByte() + 1;

                int stepbytes = 3;
                // The runtime type decides the entry width: RGBA (4 bytes) for the Lossless2
                // subclass, RGB (3 bytes) otherwise.
                if (this is SWFDefineBitsLossless2Tag)
                    stepbytes = 4;

                long pos = _br.BaseStream.Position;
                // Everything left in the body is compressed data. Example: with Size 500 and 8
                // bytes read since datastart, 492 bytes are inflated.
                long sizeleft = (long)Size - (pos - datastart);
                byte[] tmp = Ionic.Zlib.ZlibStream.UncompressBuffer(_br.ReadBytes(BoundedLength(_br, sizeleft)));

                // The colour table, plus rows padded to a multiple of 4 bytes, where the last row
                // only needs its real width. Example: width 5, height 3 and 256 RGB entries need
                // 768 + 8*2 + 5 = 789 bytes.
                long needed = colourtablesize * stepbytes;
                if (BitmapWidth > 0 && BitmapHeight > 0)
                    needed += (long)((BitmapWidth + 3) & ~3) * (BitmapHeight - 1) + BitmapWidth;
                CheckDataLength(tmp, needed);

                // Parse the color table
                if (this is SWFDefineBitsLossless2Tag)
                {
                    ColourTable = new SWFRGBA[colourtablesize];
                    for (int i = 0; i < colourtablesize; i++)
                    {
                        ColourTable[i] = new SWFRGBA(tmp[i * stepbytes], tmp[i * stepbytes + 1], tmp[i * stepbytes + 2], tmp[i * stepbytes + 3]);
                    }
                }
                else
                {
                    ColourTable = new SWFRGB[colourtablesize];
                    for (int i = 0; i < colourtablesize; i++)
                    {
                        ColourTable[i] = new SWFRGB(tmp[i * stepbytes], tmp[i * stepbytes + 1], tmp[i * stepbytes + 2]);
                    }
                }

                // Padding is dropped here, so the result is exactly width*height palette indices,
                // stored unresolved.
                ColourPixelData = new byte[BitmapWidth * BitmapHeight];

                // Width rounded up to a multiple of 4, so width 5 becomes 8.
                int rowsize = ((BitmapWidth + 3) & ~3);
                for (int y = 0; y < BitmapHeight; y++)
                {
                    // Pixel rows start after the colour table.
                    int xstart = colourtablesize * stepbytes + rowsize * y;

                    for (int x = 0; x < BitmapWidth; x++)
                    {
                        ColourPixelData[y * BitmapWidth + x] = tmp[xstart + x];
                    }
                }
            }
            else if (BitmapFormat == 4 || BitmapFormat == 5)
            {
                long pos = _br.BaseStream.Position;
                long sizeleft = (long)Size - (pos - datastart);
                byte[] tmp = Ionic.Zlib.ZlibStream.UncompressBuffer(_br.ReadBytes(BoundedLength(_br, sizeleft)));

                if (BitmapWidth > 0 && BitmapHeight > 0)
                {
                    // Format 4 uses 2 bytes per pixel with rows padded to an even pixel count;
                    // format 5 uses 4 bytes per pixel unpadded. Example: width 3 and height 2 need
                    // (4*1 + 3)*2 = 14 bytes in format 4 and 3*2*4 = 24 bytes in format 5.
                    long needed = BitmapFormat == 4
                        ? ((long)((BitmapWidth + 1) & ~1) * (BitmapHeight - 1) + BitmapWidth) * 2
                        : (long)BitmapWidth * BitmapHeight * 4;
                    CheckDataLength(tmp, needed);
                }

                if (BitmapFormat == 4)
                {
                    // 15bit colour
                    BitmapPixelData = new SWFRGB15[BitmapWidth * BitmapHeight];
                    // Format 4 is taken here for both the base and the Lossless2 type, because it
                    // is tested before the runtime type.
                    int rowsize = ((BitmapWidth + 1) & ~1); // in pixels, 2 bytes each

                    for (int y = 0; y < BitmapHeight; y++)
                    {
                        int xstart = rowsize * y;
                        for (int x = 0; x < BitmapWidth; x++)
                        {
                            int xpos = (xstart + x) * 2;

                            BitmapPixelData[y * BitmapWidth + x] = new SWFRGB15(tmp[xpos], tmp[xpos + 1]);
                        }
                    }
                }
                else if (this is SWFDefineBitsLossless2Tag)
                {
                    // 32-bit ARGB premultiplied alpha
                    BitmapPixelData = new SWFRGBA[BitmapWidth * BitmapHeight];
                    int rowsize = BitmapWidth; // in pixels, 4 bytes each

                    for (int y = 0; y < BitmapHeight; y++)
                    {
                        int xstart = rowsize * y;
                        for (int x = 0; x < BitmapWidth; x++)
                        {
                            int xpos = (xstart + x) * 4;

                            // Source bytes are alpha, red, green, blue; the constructor receives
                            // the first byte last.
                            BitmapPixelData[y * BitmapWidth + x] = new SWFRGBA(tmp[xpos + 1], tmp[xpos + 2], tmp[xpos + 3], tmp[xpos]);
                        }
                    }
                }
                else
                {
                    // 24-bit colour
                    BitmapPixelData = new SWFRGB[BitmapWidth * BitmapHeight];
                    int rowsize = BitmapWidth; // in pixels, 4 bytes each

                    for (int y = 0; y < BitmapHeight; y++)
                    {
                        int xstart = rowsize * y;
                        for (int x = 0; x < BitmapWidth; x++)
                        {
                            int xpos = (xstart + x) * 4;

                            // The first byte of each 4-byte pixel is skipped, and the remaining
                            // three give the colour.
                            BitmapPixelData[y * BitmapWidth + x] = new SWFRGB(tmp[xpos + 1], tmp[xpos + 2], tmp[xpos + 3]);
                        }
                    }
                }
            }

            return ok;
        }

        private static int BoundedLength(BitwiseBinaryReader _br, long _length)
        {
            if (_length < 0)
                throw new InvalidDataException("Tag length is negative");
            long avail = Math.Max(0, _br.BaseStream.Length - _br.BaseStream.Position);
            return (int)Math.Min(Math.Min(_length, avail), int.MaxValue);
        }

        /// <summary>
        /// Throws rather than let the pixel loops index past the inflated buffer.
        /// </summary>
        private static void CheckDataLength(byte[] _data, long _needed)
        {
            if (_data.Length < _needed)
                throw new InvalidDataException("Bitmap data is shorter than its dimensions require");
        }
    }

    /// <summary>
    /// Has no members of its own; the base Parse checks for this type to switch to 4-byte palette
    /// entries and ARGB pixels.
    /// </summary>
    public class SWFDefineBitsLossless2Tag : SWFDefineBitsLosslessTag
    {
        public SWFDefineBitsLossless2Tag()
        {
        }
    }

    /// <summary>
    /// Text field definition whose optional fields follow a 16-bit flag word. The constructor's
    /// defaults stand for fields that are absent; FontClass stays null when HasFontClass is false.
    /// </summary>
    public class SWFDefineEditTextTag : SWFBaseTag
    {
        // Header
        public UInt16 CharacterID;
        public SWFRect Bounds;

        // Fields
        public bool HasText; // Whether the field contains text
        public bool WordWrap; // true -> word wrap, false -> no wrap
        public bool Multiline; // true -> multiline, false -> single line
        public bool Password; // true -> password mode, display as asterisks
        public bool ReadOnly; // true -> read-only, false -> read-write
        public bool HasTextColour; // Whether it has a text colour set
        public bool HasMaxLength; // true -> field has a maximum length
        public bool HasFont; // false -> uses default font with default size
        public bool HasFontClass; // true -> a font class name is present
        public bool AutoSize; // true -> resize, false -> fixed
        public bool HasLayout; // true -> has layout info below (align, margins, leading). false if no layout info.
        public bool NoSelect; // true -> non-selectable
        public bool Border; // true -> has border around
        public bool WasStatic; // true -> static flash, false -> dynamic
        public bool HTML; // true -> HTML, false -> simple text
        public bool UseOutlines; // true -> use embedded glyphs

        public UInt16 FontID; // Only valid if HasFont = true
        public string FontClass; // Only present if HasFontClass is true
        public UInt16 FontHeight; // Only present if HasFont is true
        public SWFRGBA TextColour; // Only valid if HasTextColour is true
        public UInt16 MaxLength; // Only valid if HasMaxLength is true

        // If HasLayout is true
        public byte Align; // align left, right, center, justified
        public UInt16 LeftMargin;
        public UInt16 RightMargin;
        public UInt16 Indent;
        public Int16 Leading;

        public string VariableName;

        public string InitialText;

        public SWFDefineEditTextTag()
        {
            FontID = 0;
            FontHeight = 0;
            TextColour = new SWFRGBA();
            MaxLength = 0;

            Align = 0;
            LeftMargin = 0;
            RightMargin = 0;
            Indent = 0;
            Leading = 0;

            InitialText = "";
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            CharacterID = _br.ReadUInt16();

            Bounds = new SWFRect();
            Bounds.Parse(_br);

            // Sixteen flag bits in fixed order; reordering these lines changes which bit each
            // field gets.
            HasText = _br.ReadBooleanBit();
            WordWrap = _br.ReadBooleanBit();
            Multiline = _br.ReadBooleanBit();
            Password = _br.ReadBooleanBit();
            ReadOnly = _br.ReadBooleanBit();
            HasTextColour = _br.ReadBooleanBit();
            HasMaxLength = _br.ReadBooleanBit();
            HasFont = _br.ReadBooleanBit();
            HasFontClass = _br.ReadBooleanBit();
            AutoSize = _br.ReadBooleanBit();
            HasLayout = _br.ReadBooleanBit();
            NoSelect = _br.ReadBooleanBit();
            Border = _br.ReadBooleanBit();
            WasStatic = _br.ReadBooleanBit();
            HTML = _br.ReadBooleanBit();
            UseOutlines = _br.ReadBooleanBit();

            // Discards any leftover bits of a partly read byte before the byte-level optional
            // fields.
            _br.Align();

            if (HasFont)
            {
                FontID = _br.ReadUInt16();
            }
            if (HasFontClass)
            {
                FontClass = _br.ReadUTF8String();
            }
            // FontHeight comes after FontClass even though both FontID and FontHeight depend on
            // HasFont, so the two checks stay separate.
            if (HasFont)
            {
                FontHeight = _br.ReadUInt16();
            }
            if (HasTextColour)
            {
                TextColour = new SWFRGBA();
                TextColour.Parse(_br);
            }
            if (HasMaxLength)
            {
                MaxLength = _br.ReadUInt16();
            }
            if (HasLayout)
            {
                Align = _br.ReadByte();
                LeftMargin = _br.ReadUInt16();
                RightMargin = _br.ReadUInt16();
                Indent = _br.ReadUInt16();
                Leading = _br.ReadInt16();
            }

            // The variable name is always present, even when the field has no text.
            VariableName = _br.ReadUTF8String();

            if (HasText)
            {
                InitialText = _br.ReadUTF8String();
            }

            return ok;
        }
    }

    /// <summary>
    /// Glyph font with a table of 2-byte offsets followed by one shape per glyph. The offsets are
    /// stored, but the shapes are read one after another without seeking.
    /// </summary>
    public class SWFDefineFontTag : SWFBaseTag
    {
        public UInt16 FontID; // ID for this tag

        public UInt32[] OffsetTable;
        public List<SWFShape> GlyphShapeTable;

        public SWFDefineFontTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);

            FontID = _br.ReadUInt16();

            // Peek the number of glyphs (divided offset of first glyph since it is really byte count)
            UInt32 NumGlyphs = (UInt32)(_br.PeekUInt16() / 2);

            OffsetTable = new UInt32[NumGlyphs];
            for (int i = 0; i < NumGlyphs; i++)
            {
                OffsetTable[i] = _br.ReadUInt16();
            }

            // Parse NumGlyphs glyph shapes
            GlyphShapeTable = new List<SWFShape>();
            for (int i = 0; i < NumGlyphs; i++)
            {
                SWFShape glyph = new SWFShape();
                // The tag code is passed so the shape parser can vary by tag kind.
                glyph.Parse(_br, Type);
                GlyphShapeTable.Add(glyph);
            }

            return ok;
        }

        /// <summary>
        /// Runs only SWFBaseTag.Parse. Subclasses use it because base.Parse from them would also
        /// read this class's body layout.
        /// </summary>
        protected bool ParseHeader(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }
    }

    /// <summary>
    /// Extended font with flags, a name, variable-width offset and code tables, and an optional
    /// layout block. Font3 shares this parser.
    /// </summary>
    public class SWFDefineFont2Tag : SWFDefineFontTag
    {
        public bool HasLayout;
        public bool ShiftJIS;
        public bool SmallText;
        public bool ANSI;
        public bool WideOffsets;
        public bool WideCodes;
        public bool Italic;
        public bool Bold;
        public byte LanguageCode;
        public byte NameLen;
        public byte[] Name;
        public UInt16 NumGlyphs;
        public UInt32 CodeTableOffset;
        public UInt16[] CodeTable;

        // Following used only when HasLayout is true
        public UInt16 Ascent;
        public UInt16 Descent;
        public Int16 Leading;
        public Int16[] AdvanceTable;
        public List<SWFRect> BoundsTable;
        public UInt16 KerningCount;

        public List<SWFKerningRecord> KerningTable;

        public SWFDefineFont2Tag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // Reads only the tag header, bypassing SWFDefineFontTag's body parsing.
            bool ok = ParseHeader(_br);

            FontID = _br.ReadUInt16();

            // Eight flag bits fill exactly one byte before the Align.
            HasLayout = _br.ReadBooleanBit();
            ShiftJIS = _br.ReadBooleanBit();
            SmallText = _br.ReadBooleanBit();
            ANSI = _br.ReadBooleanBit();
            WideOffsets = _br.ReadBooleanBit();
            WideCodes = _br.ReadBooleanBit();
            Italic = _br.ReadBooleanBit();
            Bold = _br.ReadBooleanBit();
            _br.Align();
            LanguageCode = _br.ReadByte();
            NameLen = _br.ReadByte();

            // Name is kept as raw bytes of length NameLen, with no decoding.
            Name = _br.ReadBytes((int)NameLen);

            NumGlyphs = _br.ReadUInt16();

            // Handle variable sized table fields
            OffsetTable = new UInt32[NumGlyphs];
            // Offsets are 4 bytes each when WideOffsets is set, otherwise 2.
            for (int i = 0; i < NumGlyphs; i++)
            {
                if (WideOffsets)
                    OffsetTable[i] = _br.ReadUInt32();
                else
                    OffsetTable[i] = _br.ReadUInt16();
            }

            if (WideOffsets)
                CodeTableOffset = _br.ReadUInt32();
            else
                CodeTableOffset = _br.ReadUInt16();

            // Parse NumGlyphs glyph shapes
            GlyphShapeTable = new List<SWFShape>();
            // Shapes are read directly after the code table offset; CodeTableOffset is not used to
            // seek.
            for (int i = 0; i < NumGlyphs; i++)
            {
                SWFShape glyph = new SWFShape();
                glyph.Parse(_br, Type);
                GlyphShapeTable.Add(glyph);
            }

            // Parse the code table - maps glyph enums to unicode
            CodeTable = new UInt16[NumGlyphs];
            // Codes are 2 bytes each when WideCodes is set, otherwise 1, and are stored widened to
            // UInt16.
            for (int i = 0; i < NumGlyphs; i++)
            {
                if (WideCodes)
                    CodeTable[i] = _br.ReadUInt16();
                else
                    CodeTable[i] = _br.ReadByte();
            }

            // Ascent through KerningTable stay unset when HasLayout is false.
            if (HasLayout)
            {
                Ascent = _br.ReadUInt16();
                Descent = _br.ReadUInt16();
                Leading = _br.ReadInt16();

                AdvanceTable = new Int16[NumGlyphs];
                for (int i = 0; i < NumGlyphs; i++)
                {
                    AdvanceTable[i] = _br.ReadInt16();
                }

                BoundsTable = new List<SWFRect>();
                for (int i = 0; i < NumGlyphs; i++) // NumGlyphs rects
                {
                    SWFRect rect = new SWFRect();
                    rect.Parse(_br);
                    BoundsTable.Add(rect);
                }

                KerningCount = _br.ReadUInt16();
                KerningTable = new List<SWFKerningRecord>();
                for (int i = 0; i < KerningCount; i++)
                {
                    SWFKerningRecord rec = new SWFKerningRecord();
                    // Each kerning record is told the code width so its two codes are read with
                    // the same size as the code table.
                    rec.Parse(_br, WideCodes);
                    KerningTable.Add(rec);
                }
            }

            return ok;
        }
    }

    /// <summary>
    /// Same layout as its base, parsed by the inherited Parse.
    /// </summary>
    public class SWFDefineFont3Tag : SWFDefineFont2Tag
    {
        public SWFDefineFont3Tag()
        {
        }
    }

    /// <summary>
    /// Shape definition: id, bounds, then a styled shape whose reading the shape parser adjusts by
    /// the tag code.
    /// </summary>
    public class SWFDefineShapeTag : SWFBaseTag
    {
        public UInt16 ShapeId;
        public SWFRect ShapeBounds;
        public SWFShapeWithStyle Shape;

        public SWFDefineShapeTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            ShapeId = _br.ReadUInt16();
            ShapeBounds = new SWFRect();
            ShapeBounds.Parse(_br);

            // Parse the shape structure, using type SHAPEWITHSTYLE
            Shape = new SWFShapeWithStyle();
            Shape.Parse(_br, Type);

            return ok;
        }

        /// <summary>
        /// Lets Shape4 read the header alone without running this class's body parse.
        /// </summary>
        protected bool ParseHeader(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }
    }

    public class SWFDefineShape2Tag : SWFDefineShapeTag
    {
        public SWFDefineShape2Tag()
        {
        }
    }

    public class SWFDefineShape3Tag : SWFDefineShapeTag
    {
        public SWFDefineShape3Tag()
        {
        }
    }

    /// <summary>
    /// Adds edge bounds and one byte of flags between the shape bounds and the shape records.
    /// </summary>
    public class SWFDefineShape4Tag : SWFDefineShapeTag
    {
        public SWFRect EdgeBounds;

        public bool UsesFillWindingRules;

        public bool UsesNonScalingStrokes;
        public bool UsesScalingStrokes;

        public SWFDefineShape4Tag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            // Only the header is read here; the whole body is parsed below in Shape4 order.
            bool ok = ParseHeader(_br);
            ShapeId = _br.ReadUInt16();
            ShapeBounds = new SWFRect();
            ShapeBounds.Parse(_br);

            EdgeBounds = new SWFRect();
            EdgeBounds.Parse(_br);

            // Five reserved bits plus the three flags make one byte, leaving the reader aligned
            // for the shape.
            _br.ReadUInt(5); // Reserved, must be 0
            UsesFillWindingRules = _br.ReadBooleanBit();
            UsesNonScalingStrokes = _br.ReadBooleanBit();
            UsesScalingStrokes = _br.ReadBooleanBit();

            // Parse the shape structure, using type SHAPEWITHSTYLE
            Shape = new SWFShapeWithStyle();
            Shape.Parse(_br, Type);

            return ok;
        }
    }

    /// <summary>
    /// Sound definition: id, a packed format byte, a sample count and the raw sound bytes.
    /// </summary>
    public class SWFDefineSoundTag : SWFBaseTag
    {
        public UInt16 Id;
        public byte Format;
        public float SampleRate;
        public bool SoundSize; // false = 8 bit, true = 16 bit
        public bool SoundType; // false = mono, true = stereo
        public UInt32 SampleCount;
        public byte[] SoundData;

        public SWFDefineSoundTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);

            // Id (2), the packed byte (1) and the sample count (4) take 7 bytes, so a shorter body
            // cannot hold them.
            if (Size < 7)
                throw new InvalidDataException("DefineSound tag is too short");

            // Counted down per field, so SoundData gets Size - 7 bytes.
            UInt32 remaining = Size;

            Id = _br.ReadUInt16();
            remaining -= 2;

            // The header read aligned the reader, so these 8 bits are one whole byte and currbit
            // ends back at 0.
            Format = (byte)_br.ReadUInt(4); // SoundFormat
            // The 2-bit code n gives 5.5 * 2^n; code 2 gives 22.
            SampleRate = (float)Math.Pow(2, _br.ReadUInt(2)) * 5.5f; // 0=5.5kHz, 1=11kHz, 2=22kHz, 3=44kHz
            SoundSize = _br.ReadBooleanBit(); // 0=8 bit, 1=16 bit
            SoundType = _br.ReadBooleanBit(); // 0=mono, 1=stereo
            remaining -= 1;

            SampleCount = _br.ReadUInt32();
            remaining -= 4;

            SoundData = _br.ReadBytes(BoundedLength(_br, remaining));

            return true;
        }

        private static int BoundedLength(BitwiseBinaryReader _br, long _length)
        {
            if (_length < 0)
                throw new InvalidDataException("Tag length is negative");
            long avail = Math.Max(0, _br.BaseStream.Length - _br.BaseStream.Position);
            return (int)Math.Min(Math.Min(_length, avail), int.MaxValue);
        }
    }

    /// <summary>
    /// Sprite with its own id and frame count, whose body is a nested tag list read with the same
    /// reader.
    /// </summary>
    public class SWFDefineSpriteTag : SWFBaseTag
    {
        public UInt16 SpriteID;
        public UInt16 FrameCount;

        public List<SWFBaseTag> ControlTags = new List<SWFBaseTag>();

        public SWFDefineSpriteTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            SpriteID = _br.ReadUInt16();
            FrameCount = _br.ReadUInt16();

            ControlTags = new List<SWFBaseTag>();
            // Nested tags are read by the same routine as top-level tags into ControlTags,
            // replacing the list made by the field initializer.
            SWFFileParser.ParseTags(_br, ControlTags);

            return true;
        }
    }

    public class SWFDefineTextTag : SWFBaseTag
    {
        public UInt16 CharacterID;
        public SWFRect TextBounds;
        public SWFMatrix TextMatrix;

        public byte GlyphBits;
        public byte AdvanceBits;

        public List<SWFTextRecord> TextRecords;

        public SWFDefineTextTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            CharacterID = _br.ReadUInt16();
            TextBounds = new SWFRect();
            TextBounds.Parse(_br);
            TextMatrix = new SWFMatrix();
            TextMatrix.Parse(_br);
            // Bit widths used by every text record for glyph indices and advances.
            GlyphBits = _br.ReadByte();
            AdvanceBits = _br.ReadByte();

            TextRecords = new List<SWFTextRecord>();
            // A zero byte ends the record list; peeking leaves the first byte of each record for
            // its parser.
            while (_br.PeekByte() != 0)
            {
                SWFTextRecord rec = new SWFTextRecord();
                rec.Parse(_br, Type, GlyphBits, AdvanceBits);
                TextRecords.Add(rec);
            }
            // Consumes the zero byte that ended the loop.
            _br.ReadByte(); // Eat end marker

            return ok;
        }
    }

    /// <summary>
    /// Same layout as its base; only the tag code passed to each record differs.
    /// </summary>
    public class SWFDefineText2Tag : SWFDefineTextTag
    {
        public SWFDefineText2Tag()
        {
        }
    }

    public class SWFDoActionTag : SWFBaseTag
    {
        /// <summary>
        /// Filled only by Parse, so Dump needs a successful Parse first.
        /// </summary>
        byte[] ActionCode;

        public SWFDoActionTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);

            if (ok)
            {
                // The bound only sets the initial capacity; the stream grows if more bytes are
                // copied.
                System.IO.MemoryStream mem = new System.IO.MemoryStream(BoundedLength(_br, Size));
                byte bc;
                // Copies action bytes until a zero byte, which is consumed but not stored.
                while ((bc = _br.ReadByte()) != 0)
                {
                    mem.WriteByte(bc);

                    // A code above 0x80 has a 2-byte length and that many payload bytes, all
                    // copied; a code of exactly 0x80 is copied without a length. Example: 0x83
                    // followed by length 5 copies 5 more bytes.
                    if (bc > 0x80)
                    {
                        UInt16 szd = _br.ReadUInt16();
                        for (int i = 0; i < szd; i++)
                        {
                            mem.WriteByte(_br.ReadByte());
                        }
                    }
                }

                ActionCode = mem.ToArray();
            }

            return ok;
        }

        protected bool ParseHeader(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }

        private static int BoundedLength(BitwiseBinaryReader _br, long _length)
        {
            if (_length < 0)
                throw new InvalidDataException("Tag length is negative");
            long avail = Math.Max(0, _br.BaseStream.Length - _br.BaseStream.Position);
            return (int)Math.Min(Math.Min(_length, avail), int.MaxValue);
        }

        /// <summary>
        /// Hex dump of 16 bytes per line: an 8-digit hex offset, the bytes, padding "xx" for a
        /// short last line, then characters above 32 printed as is and others as dots. Example: 20
        /// bytes give two lines, the second with 4 bytes and 12 "xx" entries.
        /// </summary>
        public string Dump()
        {
            StringBuilder sb = new StringBuilder();
            int done = 0;

            while (done < ActionCode.Length)
            {
                sb.AppendFormat("{0:x8} :: ", done);

                int toprint = Math.Min(16, ActionCode.Length - done);
                if (toprint == 0)
                {
                    break;
                }

                for (int i = 0; i < toprint; i++)
                {
                    sb.AppendFormat("{0:x2} ", ActionCode[done + i]);
                }
                for (int i = toprint; i < 16; i++)
                {
                    sb.AppendFormat("xx ");
                }

                for (int i = 0; i < toprint; i++)
                {
                    sb.AppendFormat("{0}", (ActionCode[done + i] > 32 ? (char)ActionCode[done + i] : '.'));
                }

                sb.AppendLine();
                done += toprint;
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Header-only tag with no body fields.
    /// </summary>
    public class SWFEndTag : SWFBaseTag
    {
        public SWFEndTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }
    }

    /// <summary>
    /// One reserved bit, four flags, two reserved bits, one flag and 24 reserved bits total 32
    /// bits, exactly the 4-byte body.
    /// </summary>
    public class SWFFileAttributesTag : SWFBaseTag
    {
        bool UseDirectBlit;
        bool UseGPU;
        bool HasMetadata;
        bool ActionScript3;
        bool UseNetwork;

        public SWFFileAttributesTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            base.Parse(_br);
            _br.ReadUInt(1); // Reserved
            UseDirectBlit = _br.ReadBooleanBit();
            UseGPU = _br.ReadBooleanBit();
            HasMetadata = _br.ReadBooleanBit();
            ActionScript3 = _br.ReadBooleanBit();
            _br.ReadUInt(2); // Reserved
            UseNetwork = _br.ReadBooleanBit();
            _br.ReadUInt(24); // reserved
            return true;
        }
    }

    public class SWFFrameLabelTag : SWFBaseTag
    {
        public string Name;

        public SWFFrameLabelTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);

            // Only the NUL-terminated name is read; nothing else in the body is consumed.
            Name = _br.ReadUTF8String();

            return ok;
        }
    }

    public class SWFJPEGTablesTag : SWFBaseTag
    {
        public byte[] JPEGData;

        public SWFJPEGTablesTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);
            // The whole body is kept as raw bytes, clamped to what the stream holds.
            JPEGData = _br.ReadBytes(BoundedLength(_br, Size));
            return ok;
        }

        private static int BoundedLength(BitwiseBinaryReader _br, long _length)
        {
            if (_length < 0)
                throw new InvalidDataException("Tag length is negative");
            long avail = Math.Max(0, _br.BaseStream.Length - _br.BaseStream.Position);
            return (int)Math.Min(Math.Min(_length, avail), int.MaxValue);
        }
    }

    /// <summary>
    /// Placement with character id, depth and matrix always read, and a colour transform only if
    /// body bytes remain.
    /// </summary>
    public class SWFPlaceObjectTag : SWFBaseTag
    {
        // Header
        public UInt16 CharacterId;
        public UInt16 Depth;

        // Body (all optional)
        public SWFMatrix Matrix;
        public SWFColourTransform ColourTransform;

        public bool HasCharacter = false;
        public bool HasMatrix = false;
        public bool HasColourTransform = false;

        public SWFPlaceObjectTag()
        {
        }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            bool ok = base.Parse(_br);

            // Despite the name, this is the start of the body, used to measure how much of Size
            // the fields have consumed.
            long endpos = _br.BaseStream.Position;

            CharacterId = _br.ReadUInt16();
            HasCharacter = true;
            Depth = _br.ReadUInt16();
            Matrix = new SWFMatrix();
            Matrix.Parse(_br);
            HasMatrix = true;
            // Example: with Size 10, id and depth (4 bytes) plus a 6-byte matrix use the whole
            // body, so no colour transform is read.
            if (((long)_br.BaseStream.Position - endpos) >= Size)
            {
                HasColourTransform = false;
                return ok;
            }

            ColourTransform = new SWFColourTransform();
            ColourTransform.Parse(_br);
            HasColourTransform = true;

            return ok;
        }

        protected bool ParseHeader(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }
    }
}
