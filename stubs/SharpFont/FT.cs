// Stand-in for the SharpFont FreeType binding: the native calls and record layouts of Debian's
// libfreetype.so.6 (LP64: FT_Long/FT_Pos/FT_Fixed are 64-bit), plus the enums and small value types
// the font code of 008_SolbeTecGraphics uses.
using System;
using System.Runtime.InteropServices;

namespace SharpFont
{
    /// <summary>
    /// Only Ok and ExecutionTooLong are named, unlike SharpFont's Error, which names every FreeType
    /// error code. Any other code still reaches FreeTypeException, but its message shows the bare
    /// number, for example "FreeType error: 1 (0x01)".
    /// </summary>
    public enum Error
    {
        Ok = 0x00,
        ExecutionTooLong = 0x5B,
    }

    /// <summary>
    /// Only some of FreeType's load flags are named, while SharpFont's LoadFlags names them all.
    /// The named values are FreeType's own FT_LOAD_XXX bits, and LoadGlyph and LoadChar OR the raw
    /// integers with the target, so a bit that is not named here can still be passed by casting it.
    /// </summary>
    [Flags]
    public enum LoadFlags
    {
        Default = 0,
        NoScale = 1 << 0,
        NoHinting = 1 << 1,
        Render = 1 << 2,
        NoBitmap = 1 << 3,
        ForceAutohint = 1 << 5,
        Monochrome = 1 << 12,
        NoAutohint = 1 << 15,
    }

    /// <summary>FreeType's FT_LOAD_TARGET_XXX values: the render mode shifted into bits 16-19.</summary>
    public enum LoadTarget
    {
        Normal = 0,
        Light = 1 << 16,
        Mono = 2 << 16,
        Lcd = 3 << 16,
        LcdV = 4 << 16,
    }

    public enum RenderMode
    {
        Normal = 0,
        Light = 1,
        Mono = 2,
        Lcd = 3,
        VerticalLcd = 4,
    }

    public enum KerningMode
    {
        Default = 0,
        Unfitted = 1,
        Unscaled = 2,
    }

    [Flags]
    public enum FaceFlags : long
    {
        None = 0,
        Scalable = 1 << 0,
        FixedSizes = 1 << 1,
        FixedWidth = 1 << 2,
        Sfnt = 1 << 3,
        Horizontal = 1 << 4,
        Vertical = 1 << 5,
        Kerning = 1 << 6,
        FastGlyphs = 1 << 7,
        MultipleMasters = 1 << 8,
        GlyphNames = 1 << 9,
        ExternalStream = 1 << 10,
        Hinter = 1 << 11,
        CidKeyed = 1 << 12,
        Tricky = 1 << 13,
        Color = 1 << 14,
    }

    [Flags]
    public enum StyleFlags
    {
        None = 0,
        Italic = 1 << 0,
        Bold = 1 << 1,
    }

    public class FreeTypeException : Exception
    {
        public Error Error { get; private set; }

        public FreeTypeException(Error _error) : base("FreeType error: " + _error + " (0x" + ((int)_error).ToString("X2") + ")")
        {
            Error = _error;
        }

        internal static void Check(int _error)
        {
            if (_error != 0) throw new FreeTypeException((Error)_error);
        }
    }

    /// <summary>A 26.6 fixed point number, FreeType's unit for pixel metrics.</summary>
    public struct Fixed26Dot6
    {
        private int value;

        public Fixed26Dot6(int _value) { value = _value << 6; }
        public Fixed26Dot6(float _value) { value = (int)(_value * 64); }

        public int Value { get { return value; } }

        public static Fixed26Dot6 FromRawValue(int _raw) { var f = new Fixed26Dot6(); f.value = _raw; return f; }

        public static explicit operator Fixed26Dot6(int _value) { return new Fixed26Dot6(_value); }

        public int Floor() { return value >> 6; }
        public int Round() { return (value + 32) >> 6; }
        public int Ceiling() { return (value + 63) >> 6; }
        public int ToInt32() { return Floor(); }
        public float ToSingle() { return value / 64f; }

        public override string ToString() { return ToSingle().ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public struct FTVector26Dot6
    {
        public Fixed26Dot6 X;
        public Fixed26Dot6 Y;
    }

    /// <summary>Entry points of libfreetype.so.6 and the native record layouts they use.</summary>
    public static class FT
    {
        private const string Lib = "libfreetype.so.6";

        [DllImport(Lib)] internal static extern int FT_Init_FreeType(out IntPtr alibrary);
        [DllImport(Lib)] internal static extern int FT_Done_FreeType(IntPtr library);
        [DllImport(Lib)] internal static extern void FT_Library_Version(IntPtr library, out int major, out int minor, out int patch);
        [DllImport(Lib)] internal static extern int FT_New_Face(IntPtr library, [MarshalAs(UnmanagedType.LPUTF8Str)] string filepathname, nint face_index, out IntPtr aface);
        [DllImport(Lib)] internal static extern int FT_New_Memory_Face(IntPtr library, IntPtr file_base, nint file_size, nint face_index, out IntPtr aface);
        [DllImport(Lib)] internal static extern int FT_Done_Face(IntPtr face);
        [DllImport(Lib)] internal static extern int FT_Set_Char_Size(IntPtr face, nint char_width, nint char_height, uint horz_resolution, uint vert_resolution);
        [DllImport(Lib)] internal static extern uint FT_Get_Char_Index(IntPtr face, nuint charcode);
        [DllImport(Lib)] internal static extern int FT_Load_Glyph(IntPtr face, uint glyph_index, int load_flags);
        [DllImport(Lib)] internal static extern int FT_Load_Char(IntPtr face, nuint char_code, int load_flags);
        [DllImport(Lib)] internal static extern int FT_Render_Glyph(IntPtr slot, RenderMode render_mode);
        [DllImport(Lib)] internal static extern int FT_Get_Kerning(IntPtr face, uint left_glyph, uint right_glyph, uint kern_mode, out FT_Vector akerning);
        [DllImport(Lib)] internal static extern nuint FT_Get_First_Char(IntPtr face, out uint agindex);
        [DllImport(Lib)] internal static extern nuint FT_Get_Next_Char(IntPtr face, nuint char_code, out uint agindex);
        [DllImport(Lib)] internal static extern int FT_Set_Charmap(IntPtr face, IntPtr charmap);
        [DllImport(Lib)] internal static extern uint FT_Get_Sfnt_Name_Count(IntPtr face);
        [DllImport(Lib)] internal static extern int FT_Get_Sfnt_Name(IntPtr face, uint idx, out FT_SfntName aname);
        [DllImport(Lib)] internal static extern int FT_Get_MM_Var(IntPtr face, out IntPtr amaster);
        [DllImport(Lib)] internal static extern int FT_Done_MM_Var(IntPtr library, IntPtr amaster);
        [DllImport(Lib)] internal static extern int FT_Set_Named_Instance(IntPtr face, uint instance_index);
        [DllImport(Lib, EntryPoint = "FT_Property_Set")] private static extern int FT_Property_Set_Native(IntPtr library, string module_name, string property_name, IntPtr value);

        public static Error FT_Property_Set(IntPtr _library, string _moduleName, string _propertyName, IntPtr _value)
        {
            return (Error)FT_Property_Set_Native(_library, _moduleName, _propertyName, _value);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_Generic { public IntPtr data; public IntPtr finalizer; }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_BBox { public nint xMin, yMin, xMax, yMax; }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_Vector { public nint x, y; }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_FaceRec
        {
            public nint num_faces;
            public nint face_index;
            public nint face_flags;
            public nint style_flags;
            public nint num_glyphs;
            public IntPtr family_name;
            public IntPtr style_name;
            public int num_fixed_sizes;
            public IntPtr available_sizes;
            public int num_charmaps;
            public IntPtr charmaps;
            public FT_Generic generic;
            public FT_BBox bbox;
            public ushort units_per_EM;
            public short ascender;
            public short descender;
            public short height;
            public short max_advance_width;
            public short max_advance_height;
            public short underline_position;
            public short underline_thickness;
            public IntPtr glyph;
            public IntPtr size;
            public IntPtr charmap;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_Glyph_Metrics
        {
            public nint width, height, horiBearingX, horiBearingY, horiAdvance, vertBearingX, vertBearingY, vertAdvance;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_Bitmap
        {
            public uint rows;
            public uint width;
            public int pitch;
            public IntPtr buffer;
            public ushort num_grays;
            public byte pixel_mode;
            public byte palette_mode;
            public IntPtr palette;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_GlyphSlotRec
        {
            public IntPtr library;
            public IntPtr face;
            public IntPtr next;
            public uint glyph_index;
            public FT_Generic generic;
            public FT_Glyph_Metrics metrics;
            public nint linearHoriAdvance;
            public nint linearVertAdvance;
            public FT_Vector advance;
            public uint format;
            public FT_Bitmap bitmap;
            public int bitmap_left;
            public int bitmap_top;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_Size_Metrics
        {
            public ushort x_ppem, y_ppem;
            public nint x_scale, y_scale, ascender, descender, height, max_advance;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_SizeRec
        {
            public IntPtr face;
            public FT_Generic generic;
            public FT_Size_Metrics metrics;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_CharMapRec
        {
            public IntPtr face;
            public uint encoding;
            public ushort platform_id;
            public ushort encoding_id;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_SfntName
        {
            public ushort platform_id, encoding_id, language_id, name_id;
            public IntPtr str;
            public uint string_len;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_MM_Var
        {
            public uint num_axis, num_designs, num_namedstyles;
            public IntPtr axis;
            public IntPtr namedstyle;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct FT_Var_Named_Style
        {
            public IntPtr coords;
            public uint strid;
            public uint psid;
        }

        internal static Fixed26Dot6 Pos(nint _value) { return Fixed26Dot6.FromRawValue((int)_value); }
    }
}
