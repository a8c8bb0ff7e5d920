// Stand-in for the SharpFont FreeType binding: Library, Face, glyph slot, bitmap and size objects
// over libfreetype.so.6, with the members of the modified binding the font code calls (face file
// path / system face names, DontThrowExecutionTooLong, LoadGlyph returning bool,
// FTBitmap.ToARGBByteArray).
using System;
using System.Runtime.InteropServices;
using System.Text;
using SharpFont.MultipleMasters;
using SharpFont.TrueType;

namespace SharpFont
{
    public sealed class Library : IDisposable
    {
        public IntPtr Reference { get; private set; }

        public Library()
        {
            IntPtr lib;
            FreeTypeException.Check(FT.FT_Init_FreeType(out lib));
            Reference = lib;
        }

        public Version Version
        {
            get
            {
                int major, minor, patch;
                FT.FT_Library_Version(Reference, out major, out minor, out patch);
                return new Version(major, minor, patch);
            }
        }

        public void Dispose()
        {
            if (Reference != IntPtr.Zero)
            {
                FT.FT_Done_FreeType(Reference);
                Reference = IntPtr.Zero;
            }
        }
    }

    public sealed class CharMap
    {
        internal readonly IntPtr Reference;
        internal CharMap(IntPtr _reference) { Reference = _reference; }
        public ushort PlatformId { get { return Marshal.PtrToStructure<FT.FT_CharMapRec>(Reference).platform_id; } }
        public ushort EncodingId { get { return Marshal.PtrToStructure<FT.FT_CharMapRec>(Reference).encoding_id; } }
    }

    public sealed class GlyphMetrics
    {
        private readonly FT.FT_Glyph_Metrics m;
        internal GlyphMetrics(FT.FT_Glyph_Metrics _m) { m = _m; }
        public Fixed26Dot6 Width { get { return FT.Pos(m.width); } }
        public Fixed26Dot6 Height { get { return FT.Pos(m.height); } }
        public Fixed26Dot6 HorizontalBearingX { get { return FT.Pos(m.horiBearingX); } }
        public Fixed26Dot6 HorizontalBearingY { get { return FT.Pos(m.horiBearingY); } }
        public Fixed26Dot6 HorizontalAdvance { get { return FT.Pos(m.horiAdvance); } }
    }

    public sealed class SizeMetrics
    {
        private readonly FT.FT_Size_Metrics m;
        internal SizeMetrics(FT.FT_Size_Metrics _m) { m = _m; }
        public ushort NominalWidth { get { return m.x_ppem; } }
        public ushort NominalHeight { get { return m.y_ppem; } }
        public Fixed26Dot6 Ascender { get { return FT.Pos(m.ascender); } }
        public Fixed26Dot6 Descender { get { return FT.Pos(m.descender); } }
        public Fixed26Dot6 Height { get { return FT.Pos(m.height); } }
    }

    /// <summary>The face's active size. The face owns it, so Dispose only drops this wrapper.</summary>
    public sealed class FTSize : IDisposable
    {
        public SizeMetrics Metrics { get; private set; }
        internal FTSize(IntPtr _reference) { Metrics = new SizeMetrics(Marshal.PtrToStructure<FT.FT_SizeRec>(_reference).metrics); }
        public void Dispose() { }
    }

    public enum PixelMode : byte
    {
        None = 0,
        Mono = 1,
        Gray = 2,
        Gray2 = 3,
        Gray4 = 4,
        Lcd = 5,
        VerticalLcd = 6,
        Bgra = 7,
    }

    /// <summary>A copy of the glyph slot's rendered bitmap (valid until the slot is loaded again).</summary>
    public sealed class FTBitmap
    {
        private readonly FT.FT_Bitmap b;
        internal FTBitmap(FT.FT_Bitmap _b) { b = _b; }

        public int Rows { get { return (int)b.rows; } }
        public int Width { get { return (int)b.width; } }
        public int Pitch { get { return b.pitch; } }
        public PixelMode PixelMode { get { return (PixelMode)b.pixel_mode; } }

        /// <summary>Coverage 0..255 of pixel (x, y), whatever the pixel mode.</summary>
        private unsafe int Coverage(int _x, int _y)
        {
            byte* row = (byte*)b.buffer + (long)_y * b.pitch;
            switch (PixelMode)
            {
                case PixelMode.Mono:
                    return (row[_x >> 3] & (0x80 >> (_x & 7))) != 0 ? 255 : 0;
                case PixelMode.Lcd:
                    return (row[_x * 3] + row[_x * 3 + 1] + row[_x * 3 + 2]) / 3;
                case PixelMode.VerticalLcd:
                    return (row[_x] + row[_x + b.pitch] + row[_x + 2 * b.pitch]) / 3;
                case PixelMode.Bgra:
                    return row[_x * 4 + 3];
                default:
                    return b.num_grays > 1 && b.num_grays != 256 ? row[_x] * 255 / (b.num_grays - 1) : row[_x];
            }
        }

        /// <summary>
        /// Writes the glyph's _width x _height pixels into _dest, a _destWidth x _destHeight image of
        /// 4 bytes per pixel in R, G, B, A order: the colour (_r, _g, _b) with alpha _a scaled by the
        /// glyph's coverage. Pixels outside the glyph are left as they are; the copy is clipped to
        /// the destination.
        /// </summary>
        public void ToARGBByteArray(byte _a, byte _r, byte _g, byte _b, int _width, int _height, int _destWidth, int _destHeight, byte[] _dest)
        {
            if (b.buffer == IntPtr.Zero) return;
            int pixelWidth = PixelMode == PixelMode.Lcd ? (int)b.width / 3 : (int)b.width;
            int pixelRows = PixelMode == PixelMode.VerticalLcd ? (int)b.rows / 3 : (int)b.rows;
            int w = Math.Min(Math.Min(_width, pixelWidth), _destWidth);
            int h = Math.Min(Math.Min(_height, pixelRows), _destHeight);
            for (int y = 0; y < h; y++)
            {
                int srcY = PixelMode == PixelMode.VerticalLcd ? y * 3 : y;
                for (int x = 0; x < w; x++)
                {
                    int o = (y * _destWidth + x) * 4;
                    _dest[o + 0] = _r;
                    _dest[o + 1] = _g;
                    _dest[o + 2] = _b;
                    _dest[o + 3] = (byte)(_a * Coverage(x, srcY) / 255);
                }
            }
        }
    }

    public sealed class GlyphSlot
    {
        private readonly IntPtr reference;
        internal GlyphSlot(IntPtr _reference) { reference = _reference; }

        private FT.FT_GlyphSlotRec Rec { get { return Marshal.PtrToStructure<FT.FT_GlyphSlotRec>(reference); } }

        public GlyphMetrics Metrics { get { return new GlyphMetrics(Rec.metrics); } }
        public int BitmapLeft { get { return Rec.bitmap_left; } }
        public int BitmapTop { get { return Rec.bitmap_top; } }
        /// <summary>
        /// FreeType keeps linearHoriAdvance in 16.16 fixed point, and SharpFont hands it out as a
        /// Fixed16Dot16. Here it is shifted right by 10 into 26.6 instead: 2.5 pixels, raw 163840,
        /// becomes 160, which ToSingle reads back as 2.5.
        /// </summary>
        public Fixed26Dot6 LinearHorizontalAdvance { get { return FT.Pos(Rec.linearHoriAdvance >> 10); } }

        /// <summary>The rendered bitmap, or null while the slot holds an outline that was not rendered.</summary>
        public FTBitmap Bitmap
        {
            get
            {
                var rec = Rec;
                // SharpFont wraps the slot's bitmap whatever the glyph format. This gives null
                // unless the format is FreeType's 'bits' tag, so a slot that still holds an
                // outline yields null until RenderGlyph has run.
                const uint FT_GLYPH_FORMAT_BITMAP = ('b' << 24) | ('i' << 16) | ('t' << 8) | 's';
                return rec.format == FT_GLYPH_FORMAT_BITMAP ? new FTBitmap(rec.bitmap) : null;
            }
        }

        public void RenderGlyph(RenderMode _mode)
        {
            FreeTypeException.Check(FT.FT_Render_Glyph(reference, _mode));
        }
    }

    public sealed class Face : IDisposable
    {
        private IntPtr reference;
        private IntPtr memory;

        /// <summary>The file the face was opened from, or null for a face read from memory.</summary>
        public string FilePath { get; private set; }
        /// <summary>For a face read from memory (a system font): the system's face and style names.</summary>
        public string SystemFontFaceName { get; private set; }
        public string SystemFontStyleName { get; private set; }
        /// <summary>Style name kept by the caller before a named instance is selected.</summary>
        public string CachedStyleName { get; set; }
        public int NamedStyleIndex { get; set; }
        /// <summary>When set, LoadGlyph returns false instead of throwing on an "execution too long" hinting error.</summary>
        public bool DontThrowExecutionTooLong { get; set; }

        public Face(Library _library, string _path) : this(_library, _path, 0) { }

        public Face(Library _library, string _path, int _faceIndex)
        {
            FreeTypeException.Check(FT.FT_New_Face(_library.Reference, _path, _faceIndex, out reference));
            FilePath = _path;
            NamedStyleIndex = -1;
        }

        public Face(Library _library, byte[] _data, string _faceName, string _styleName, int _faceIndex)
        {
            // FreeType reads the buffer for the face's whole life, so it is copied to unmanaged memory.
            memory = Marshal.AllocHGlobal(_data.Length);
            Marshal.Copy(_data, 0, memory, _data.Length);
            int err = FT.FT_New_Memory_Face(_library.Reference, memory, _data.Length, _faceIndex, out reference);
            if (err != 0)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
                throw new FreeTypeException((Error)err);
            }
            SystemFontFaceName = _faceName;
            SystemFontStyleName = _styleName;
            NamedStyleIndex = -1;
        }

        private FT.FT_FaceRec Rec
        {
            get
            {
                if (reference == IntPtr.Zero) throw new ObjectDisposedException("Face");
                return Marshal.PtrToStructure<FT.FT_FaceRec>(reference);
            }
        }

        public IntPtr Reference { get { return reference; } }
        public int FaceCount { get { return (int)Rec.num_faces; } }
        /// <summary>
        /// SharpFont returns face_index as it is. Here only the low 16 bits are kept, which drops
        /// the named-instance number FreeType stores above them, so a raw 0x00020001 gives 1.
        /// </summary>
        public int FaceIndex { get { return (int)(Rec.face_index & 0xFFFF); } }
        public FaceFlags FaceFlags { get { return (FaceFlags)(long)Rec.face_flags; } }
        /// <summary>
        /// Only the low 16 bits of style_flags are kept, because FreeType stores the count of named
        /// instances in the bits above them. SharpFont's StyleFlags leaves those bits in.
        /// </summary>
        public StyleFlags StyleFlags { get { return (StyleFlags)(int)(Rec.style_flags & 0xFFFF); } }
        public int GlyphCount { get { return (int)Rec.num_glyphs; } }
        public string FamilyName { get { return Marshal.PtrToStringUTF8(Rec.family_name); } }
        public string StyleName { get { return Marshal.PtrToStringUTF8(Rec.style_name); } }
        public bool IsTricky { get { return (FaceFlags & FaceFlags.Tricky) != 0; } }
        public bool HasKerning { get { return (FaceFlags & FaceFlags.Kerning) != 0; } }
        public bool HasMultipleMasters { get { return (FaceFlags & FaceFlags.MultipleMasters) != 0; } }

        public GlyphSlot Glyph { get { return new GlyphSlot(Rec.glyph); } }
        public FTSize Size { get { return new FTSize(Rec.size); } }

        public CharMap CharMap
        {
            get { var cm = Rec.charmap; return cm == IntPtr.Zero ? null : new CharMap(cm); }
        }

        public CharMap[] CharMaps
        {
            get
            {
                var rec = Rec;
                var maps = new CharMap[rec.num_charmaps];
                for (int i = 0; i < maps.Length; i++)
                    maps[i] = new CharMap(Marshal.ReadIntPtr(rec.charmaps, i * IntPtr.Size));
                return maps;
            }
        }

        public void SetCharmap(CharMap _charmap)
        {
            FreeTypeException.Check(FT.FT_Set_Charmap(reference, _charmap.Reference));
        }

        public void SetCharSize(Fixed26Dot6 _width, Fixed26Dot6 _height, uint _horizontalResolution, uint _verticalResolution)
        {
            FreeTypeException.Check(FT.FT_Set_Char_Size(reference, _width.Value, _height.Value, _horizontalResolution, _verticalResolution));
        }

        public uint GetCharIndex(uint _charCode)
        {
            return FT.FT_Get_Char_Index(reference, _charCode);
        }

        public uint GetFirstChar(out uint _glyphIndex)
        {
            return (uint)FT.FT_Get_First_Char(reference, out _glyphIndex);
        }

        public uint GetNextChar(uint _charCode, out uint _glyphIndex)
        {
            return (uint)FT.FT_Get_Next_Char(reference, _charCode, out _glyphIndex);
        }

        private bool Loaded(int _error)
        {
            if (_error == (int)Error.ExecutionTooLong && DontThrowExecutionTooLong) return false;
            FreeTypeException.Check(_error);
            return true;
        }

        /// <summary>
        /// SharpFont's LoadGlyph returns nothing. This one returns true on success and false only
        /// for ExecutionTooLong while DontThrowExecutionTooLong is set; every other nonzero code
        /// still throws through Check.
        /// </summary>
        public bool LoadGlyph(uint _glyphIndex, LoadFlags _flags, LoadTarget _target)
        {
            return Loaded(FT.FT_Load_Glyph(reference, _glyphIndex, (int)_flags | (int)_target));
        }

        public bool LoadChar(uint _charCode, LoadFlags _flags, LoadTarget _target)
        {
            return Loaded(FT.FT_Load_Char(reference, _charCode, (int)_flags | (int)_target));
        }

        public FTVector26Dot6 GetKerning(uint _leftGlyph, uint _rightGlyph, KerningMode _mode)
        {
            FT.FT_Vector v;
            FreeTypeException.Check(FT.FT_Get_Kerning(reference, _leftGlyph, _rightGlyph, (uint)_mode, out v));
            return new FTVector26Dot6 { X = FT.Pos(v.x), Y = FT.Pos(v.y) };
        }

        public uint GetSfntNameCount()
        {
            return FT.FT_Get_Sfnt_Name_Count(reference);
        }

        public SfntName GetSfntName(uint _index)
        {
            FT.FT_SfntName n;
            FreeTypeException.Check(FT.FT_Get_Sfnt_Name(reference, _index, out n));
            var bytes = new byte[n.string_len];
            if (n.string_len > 0) Marshal.Copy(n.str, bytes, 0, bytes.Length);
            return new SfntName((PlatformId)n.platform_id, n.encoding_id, n.language_id, n.name_id, bytes);
        }

        public MMVar GetMMVar()
        {
            IntPtr master;
            FreeTypeException.Check(FT.FT_Get_MM_Var(reference, out master));
            try
            {
                var mm = Marshal.PtrToStructure<FT.FT_MM_Var>(master);
                var styles = new VarNamedStyle[mm.num_namedstyles];
                int size = Marshal.SizeOf<FT.FT_Var_Named_Style>();
                for (int i = 0; i < styles.Length; i++)
                {
                    var s = Marshal.PtrToStructure<FT.FT_Var_Named_Style>(mm.namedstyle + i * size);
                    styles[i] = new VarNamedStyle(s.strid, s.psid);
                }
                return new MMVar(styles);
            }
            finally
            {
                FT.FT_Done_MM_Var(Marshal.PtrToStructure<FT.FT_GlyphSlotRec>(Rec.glyph).library, master);
            }
        }

        public void SetNamedInstance(uint _instanceIndex)
        {
            FreeTypeException.Check(FT.FT_Set_Named_Instance(reference, _instanceIndex));
        }

        public void Dispose()
        {
            if (reference != IntPtr.Zero)
            {
                FT.FT_Done_Face(reference);
                reference = IntPtr.Zero;
            }
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
                memory = IntPtr.Zero;
            }
        }
    }
}

namespace SharpFont.TrueType
{
    public enum PlatformId : ushort
    {
        AppleUnicode = 0,
        Macintosh = 1,
        Iso = 2,
        Microsoft = 3,
        Custom = 4,
        Adobe = 7,
    }

    /// <summary>One record of the face's 'name' table.</summary>
    public sealed class SfntName
    {
        private readonly byte[] data;

        internal SfntName(PlatformId _platform, ushort _encoding, ushort _language, ushort _nameId, byte[] _data)
        {
            PlatformId = _platform;
            EncodingId = _encoding;
            LanguageId = _language;
            NameId = _nameId;
            data = _data;
        }

        public PlatformId PlatformId { get; private set; }
        public ushort EncodingId { get; private set; }
        public ushort LanguageId { get; private set; }
        public uint NameId { get; private set; }

        /// <summary>The string read as UTF-16 big-endian (Microsoft and Unicode platform records).</summary>
        public string StringUniBE { get { return Encoding.BigEndianUnicode.GetString(data); } }
        /// <summary>The string read one byte per character.</summary>
        public string StringAnsi { get { return Encoding.Latin1.GetString(data); } }
    }
}

namespace SharpFont.MultipleMasters
{
    public sealed class VarNamedStyle
    {
        internal VarNamedStyle(uint _strId, uint _psId) { StrId = _strId; PsId = _psId; }
        public uint StrId { get; private set; }
        public uint PsId { get; private set; }
    }

    /// <summary>The named instances of a variable font.</summary>
    public sealed class MMVar
    {
        /// <summary>
        /// Only the named styles are read from FreeType's record. SharpFont's MMVar also exposes
        /// the variation axes and the design and style counts.
        /// </summary>
        internal MMVar(VarNamedStyle[] _styles) { NamedStyles = _styles; }
        public VarNamedStyle[] NamedStyles { get; private set; }
    }
}
