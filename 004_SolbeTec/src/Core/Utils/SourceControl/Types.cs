using System;
using System.Collections.Generic;
using System.IO;

using SmartAssembly.Attributes;

namespace SolbeTec.Core.Utils.SourceControl
{
    public interface ISourceControl
    {
        bool create( string _path );
        bool destroy( string _path );
        bool add( List<string> _target );
        bool clone(string _url, string _path );
        bool remove( List<string> _paths );
        bool status( List<string> _paths );
        bool log( string _rev );
        bool commit( string _message );
        bool revert_paths( List<string> _paths );
        bool revert_revision( string _revision, List<string> _paths );
        bool isActive();
        bool hasConflicts();
        bool isConflicted( string _path );
        bool useTheirs( string filename );
        bool useOurs( string filename );
        bool merge( string filename );
        bool finalise_merge();
        bool diff( string filename, string currentCommit );
    }
}
namespace SolbeTec.Core.Utils
{
    public delegate void BidiDataLoaded();

    public enum eOutputType : int
    {
        Write = 0,
        WriteLine = 1
    };

    // defined as flags so we can filter output
    [Flags]
    public enum eOutputStream : int
    {
        None = 0x0,
        Output = 0x1,
        Information = Output,
        SearchResults = 0x2,
        SourceControl = 0x4,
        AssetCompiler = 0x8
    }

    public delegate void ConsoleOutput(eOutputType _type, eOutputStream _stream, Guid _key, object _text);
}

namespace SolbeTec.Core.Utils
{
    public enum eEncryptionApproach
    {
        None         = 0,
        Password     = 1,
        WindowsSafeString = 2,
    };

    public enum ImageFormat
    {
        PNG,
        JPEG,
        TIFF,
        GIF_87a,
        GIF_89a,
        ICO,
        BMP,
        Unknown
    };

    public delegate void ImageLoadResult(ImageRef _sender, bool _bSuccess, bool _bManualUpdate, irect _dirtyRect);
    public delegate void ImageLoadedHandler(ImageRef _sender);

    public static class Skin
    {
        public static WeakEvent<Action> OnSkinChanged;
    }
}
namespace SolbeTec.Core.Utils
{
    // moved from metapes - meta pe headers
    public struct BitmapInfoHeader
    {
        public UInt32     biSize;
        public UInt32     biWidth;
        public UInt32     biHeight;
        public UInt16     biPlanes;
        public UInt16     biBitCount;
        public Compression  biCompression;
        public Int32       biSizeImage;
        public UInt32     biXPelsPerMeter;
        public UInt32     biYPelsPerMeter;
        public UInt32     biClrUsed;
        public UInt32     biClrImportant;
    };

    public struct RgbQuad
    {
        public byte blue;
        public byte green;
        public byte red;
        public byte reserved;
    };

    public enum Compression : uint
    {
        BI_RGB = 0,
        BI_RLE8 = 1,
        BI_RLE4 = 2,
        BI_BITFIELDS = 3,
        BI_JPEG = 4,
        BI_PNG = 5,
        BI_CMYK = 0xb,
        BI_CMYKRLE8 = 0xc,
        BI_CMYKRLE4 = 0xd
    };
}
namespace SolbeTec.Core.Utils
{
    public enum FrameCountResult
    {
        InvalidImageSize,
        OK
    };

}

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// These must match the order of the flags in emouse_butons defined 
    /// in GMLEngineD3DWindow.cs
    /// </summary>
    [Flags]
    public enum eMouseButtons : int
    {
        None = 0x0,
        Left = 0x1,
        Right = 0x2,
        Middle = 0x4,
        All_Buttons = 0x7,
        /// <summary>
        /// Each _MASK value is the complement of its group and clears that group. For example,
        /// value &amp; All_Buttons_MASK removes the Left, Right and Middle bits.
        /// </summary>
        All_Buttons_MASK = ~0x7,
        Control = 0x8,
        Alt = 0x10,
        Shift = 0x20,
        All_Modifiers = 0x38,
        All_Modifiers_MASK = ~0x38,
        /// <summary>
        /// 0x3F is All_Buttons (0x7) | All_Modifiers (0x38).
        /// </summary>
        CurrentState = 0x3F,        // Combination of All Buttons and All Modifiers
        CurrentState_MASK = ~0x3F,
        DoubleLeftClick = 0x40,
        SlowDoubleLeftClick = 0x80,
        Wheel = 0x100,
        LeftButton = Left, RightButton = Right, MiddleButton = Middle, ShiftDown = Shift, CtrlDown = Control,
        CircleButton = All_Buttons
    };
}

namespace SolbeTec.Core.Utils
{
    public enum eBidirectionalData: int
    {
        Unknown = 0,
        L = 1, 
        R = 2, 
        AL = 3,
        EN = 4, 
        ES = 5, 
        ET = 6, 
        AN = 7, 
        CS = 8, 
        NSM = 9, 
        BN = 10, 
        B = 11, 
        S = 12, 
        WS = 13, 
        ON = 14, 
        LRE = 15, 
        LRO = 16, 
        RLE =  17, 
        RLO =  18, 
        PDF =  19, 
        LRI = 20,
        RLI = 21, 
        FSI = 22,
        PDI = 23
    };

    internal enum eContextualForm: int
    {
        None = 0,
        Isolated = 1,
        Initial = 2,
        Medial = 3,
        Final = 4
    };
}

namespace SolbeTec.Core.Utils
{
    public enum eLog
    {
        Critical = -1,
        Userlevel = 0,
        PluginDev = 1,
        Developer = 2,
        Default = 10,
        Verbose = 20,
        Error = Critical, ERROR = Critical, error = Critical, Warning = Userlevel, USER = Userlevel,
        Information = Default, Info = Default, MISC = Default, APP = Default,
        ENTRYPOINT = Developer, Editor = Developer, EDITOR = Developer, eDEBUG = Verbose
    }

    public delegate object GenericDelegate(object p, object[] args);
    public delegate string HtmlReplaceTagCallback(string _tag, bool _closingTag);
    public delegate bool InterruptEvent(object _returnValue);
    public delegate void LanguageChanged(string _language);
    public delegate void WeakDelegateException(Exception e);

    /// <summary>
    /// Channels are packed as 0xAABBGGRR with red in the low byte, so Red is 0xFF0000FF and Blue is
    /// 0xFFFF0000. NOALPHA_ values have alpha 0.
    /// </summary>
    public enum eColour : uint
    {
        Red = 0xFF0000FF,
        Green = 0xFF00FF00,
        Blue = 0xFFFF0000,
        Cyan = 0xFFFFFF00,
        Purple = 0xFFFF00FF,
        Yellow = 0xFF00FFFF,
        Orange = 0xFF00A5FF,
        White = 0xFFFFFFFF,
        LightGray = 0xFFC0C0C0,
        LightBlue = 0xFFFFA500,
        Gray = 0xFF808080,
        DarkGray = 0xFF404040,
        Black = 0xFF000000,
        DarkRed = 0xFF000080,
        DarkGreen = 0xFF008000,
        DarkBlue = 0xFF800000,
        DarkCyan = 0xFF808000,
        DarkPurple = 0xFF800080,
        DarkYellow = 0xFF008080,
        NOALPHA_Red = 0x0000FF,
        NOALPHA_Green = 0x00FF00,
        NOALPHA_Blue = 0xFF0000,
        NOALPHA_Cyan = 0xFFFF00,
        NOALPHA_Purple = 0xFF00FF,
        NOALPHA_Yellow = 0x00FFFF,
        NOALPHA_White = 0xFFFFFF,
        NOALPHA_LightGray = 0xC0C0C0,
        NOALPHA_Gray = 0x808080,
        NOALPHA_DarkGray = 0x404040,
        NOALPHA_Black = 0x000000,
        NOALPHA_DarkRed = 0x000080,
        NOALPHA_DarkGreen = 0x008000,
        NOALPHA_DarkBlue = 0x800000,
        NOALPHA_DarkCyan = 0x808000,
        NOALPHA_DarkPurple = 0x800080,
        NOALPHA_DarkYellow = 0x008080,
        HALFALPHA_White = 0x80FFFFFF,
        /// <summary>
        /// Alpha 0xFF, blue 0x58, green 0x4D, red 0x47 under the 0xAABBGGRR layout.
        /// </summary>
        SlateGrey = 0xFF584D47
    }

    // The NumberStyles value that is used by MetaParser.Parse(string, Type) when parsing Single 
    // and Double values. The value is Float | AllowThousands.
    public static class NumberParsing
    {
        /// <summary>
        /// The value is Float | AllowThousands, so "1,234.5e2" is accepted. The culture passed by
        /// the caller decides which separators count.
        /// </summary>
        public const System.Globalization.NumberStyles FloatNumberStyles =
            System.Globalization.NumberStyles.AllowLeadingWhite |
            System.Globalization.NumberStyles.AllowTrailingWhite |
            System.Globalization.NumberStyles.AllowLeadingSign |
            System.Globalization.NumberStyles.AllowDecimalPoint |
            System.Globalization.NumberStyles.AllowThousands |
            System.Globalization.NumberStyles.AllowExponent;
    }
    
    // Curve Type
    [DoNotObfuscate]
    public enum CurveType
    {
        Linear = 0,
        Spline = 1,
        /// <summary>
        /// Path and later members take implicit values 2, 3 and 4. Inserting a member before them
        /// renumbers them.
        /// </summary>
        Path,
        Bezier,
        CentripetalCatmullRom,
    };

}
namespace SolbeTec.Core.Utils.Preferences
{
/*******************************************************************************
 * TYPES
 ******************************************************************************/

public enum ePrefType {
	/// <summary>
	/// The numbers may be stored with saved preferences. Keep existing values fixed and append new
	/// kinds below user_start.
	/// </summary>
	boolean          = 0,
	slider           = 1,
	box              = 2,
	text_multiline   = 3,
	text_int         = 4,
	text_float       = 5,
	text_string      = 6,
	text_path        = 7,
	text_filename	 = 8,
	text_email       = 9,
	text_ip          = 10,
	text_password    = 11,
	text_id          = 12,      //steam and amazon and ps3
	text_hex         = 13,
	text_date        = 14,
	colour           = 15,
	font             = 16,
	children         = 17,      // {}
	Enum             = 18,      // combobox
	button           = 19,      // button with name "name" that will call class name "value"
	image_path       = 20,      // button with image that will pop up the choose image dialog
	multi_image      = 21,      // button with image that will pop up the choose image dialog
	radio_group      = 22,      // displays multiple checkbox items at once, but only one can be ticked at any one time
	combobox_int     = 23,      // like combobox using linked enum but instead of getting an integer getting a int value from the list of values eg value_list_int [ 5, 10, 20 ] and the displayed value will bne name_list [ "five", "ten","twenty"]
	combobox_string  = 24,      // like combobox using linked enum but instead of getting an integer getting a string value from the list of values
	combobox_string_array  = 25, // Take a combobox string and produce a JSON array from it.
	windowsuapcertificate = 26, // WindowsUAPCertificate
	mac_provisioning = 27,
	html5index       = 28,
	html5loading     = 29,
	html5advertising = 30,
	runtime_selection = 31,
	runtime_feed_manager = 32,
    redefine_keys    = 33,
	ps4_param_sfo    = 34,
	ps4_trophy_edit  = 35,
	ps4_share_param  = 36,
	ps4_voice_recognition = 37,
	ps4_np_titledat  = 38,
	ps5_param_json   = 39,
	ps5_trophy_edit  = 40,
	ps5_share_param  = 41,
	ps5_voice_recognition = 42,
	texture_page_gadget = 43, // TexturePageGadget
	last_changed_label = 44, // LastChangedLabelGadget
	guid_gadget = 45, // Manually Set Value for GUID
	guid_gadget_editable = 46, // Automatic Generation for GUID
	spine_licence_gadget = 47, // SpineLicenceableJSON
	audio_device_gadget = 48, // Audio output device selection
	runtimer_gadget = 49, // Launch Runtime Selection
	extension_checkbox = 50, // Extensions
	dpi_override = 51,                  // text box with the current OS setting, and a checkbox to override
	text_path_with_check = 52,
	weblink = 53,
	label = 54,
	text_filtered = 55,                // filtered text box
	steam_id = 56,
	addon_extension = 57,               // Builtin Extension that can be uninstalled.
	amazon_options_sync = 58, // Send to Amazon World Wide and DE field in the options
	switch_authoring_editor = 59,
	switch_patch_maker = 60, // Open the selected patch maker
	amazon_preferences_sync = 61, // Copy App ID field in preferences -> amazon to match the option
	android_build_tools_version = 62, // Pick the Android Build Tools to use.
	eventlabel_format_gadget = 63, // Event Label Format Generator
	manual_language_gadget = 64,        // Manual Language Choice
	text_file_copy = 65,                // Look and feel of Text path but doesn't launch a file dialog. File Copy has a Local and Global vestions that set the same pref but saves to different preference files.
	xbox_service_config = 66,
	multilayer_icon_generator_android = 67,
    podfile = 68,
	podfile_lock = 69,
	text_multiline_loc = 70,
	text_multiline_standalone = 71,

	STRING_PATH = text_path, String = text_string, SourceControlGitMergeToolPath = text_path, MIXED_COMBO_LIST = user_start + 1, SourceControlGitMergeToolOptions = MIXED_COMBO_LIST,
	Boolean = boolean, Integer = text_int, Object = children,
	// Start for plugin written or maintained user preferences.
	user_start       = 1000
};

/// <summary>
/// Zones are spaced by 10, leaving room for new zones between the existing ones.
/// </summary>
public enum ePrefZone {
	eDefaults    = 0,
	eDefault     = eDefaults,
	eSystem      = eDefaults,
	eOrg         = 10,
	eMachine     = 20,
	eCurrent     = 30,
	eCloud       = 40,
	eLocal       = 50
};

[Flags]
public enum PrefSearchOptions
{
	/// <summary>
	/// These are flag values, so both options can be combined as 3.
	/// </summary>
	classes=1,
    individual = 2
}

}
