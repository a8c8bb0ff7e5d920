/*
 * Holds the Windows UWP platform settings of a project as one options resource derived from
 * GMOptionsBase. Each setting is a private field with a default value, exposed through a
 * [DataMember] property. The getter hands the field to a base helper (GetConfigOptionPath for the
 * image files, GetConfigValue for everything else), and the setter passes the field by ref to the
 * matching base setter, so every property read and write goes through GMOptionsBase. Image and
 * certificate defaults are strings that begin with the ${base_options_dir} token. GetAllFilePaths
 * turns eight of those file settings into a list of files found on disk, placed after the
 * resource's own path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Utils;
using SolbeTec.Inspector;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Resource class for windows uap options
    /// </summary>
    [DataContract]
    public class GMWindowsUAPOptions : GMOptionsBase
    {
        /// <summary>
        /// Backing field for the display name, and a new instance starts with this text. The field
        /// has no [DataMember], and the class is marked [DataContract], so DataContract-aware
        /// serializers read and write it only through the option_windowsuap_display_name property.
        /// </summary>
        private string m_option_windowsuap_display_name = "Created with GameMaker Studio 2";

        /// <summary>
        /// Default package name. It is a literal placeholder string, and nothing in this class
        /// checks or replaces it before it is returned.
        /// </summary>
        private string m_option_windowsuap_package_name = "YourPackageName";

        /// <summary>
        /// Default publisher display name. Like the other name defaults, it is plain text that
        /// reaches callers only through the base GetConfigValue&lt;string&gt; helper.
        /// </summary>
        private string m_option_windowsuap_publisher_display_name = "YourPublisherName";

        /// <summary>
        /// Default package display name. It is kept apart from the display name above, so the two
        /// can hold different text.
        /// </summary>
        private string m_option_windowsuap_package_display_name = "YourPackageDisplayName";

        /// <summary>
        /// Default description text. It is kept as a plain string, so the class puts no length or
        /// content limit on it.
        /// </summary>
        private string m_option_windowsuap_description = "Your Description";

        private string m_option_windowsuap_version = "1.0.0.0";

        /// <summary>
        /// All four orientation flags default to true, so a new instance allows every orientation
        /// until one of them is cleared.
        /// </summary>
        private bool m_option_windowsuap_orient_portrait = true;

        private bool m_option_windowsuap_orient_portrait_flipped = true;

        /// <summary>
        /// Landscape flags default to true as well, which matches the two portrait flags above.
        /// </summary>
        private bool m_option_windowsuap_orient_landscape = true;

        private bool m_option_windowsuap_orient_landscape_flipped = true;

        /// <summary>
        /// Small logo path
        /// </summary>
        private string m_option_windowsuap_small_logo = "${base_options_dir}\\windowsuap\\logos\\SmallLogo.scale-100.png";

        /// <summary>
        /// Smallish logo path
        /// </summary>
        private string m_option_windowsuap_smallish_logo = "${base_options_dir}\\windowsuap\\logos\\SmallishLogo.scale-100.png";

        /// <summary>
        /// Store logo path
        /// </summary>
        private string m_option_windowsuap_store_logo = "${base_options_dir}\\windowsuap\\logos\\StoreLogo.scale-100.png";

        /// <summary>
        /// Logo path
        /// </summary>
        private string m_option_windowsuap_logo = "${base_options_dir}\\windowsuap\\logos\\Logo.scale-100.png";

        /// <summary>
        /// Logo background colour
        /// </summary>
        private uint m_option_windowsuap_logo_background_colour = 0xff000000;

        /// <summary>
        /// Logo foreground settings
        /// </summary>
        private int m_option_windowsuap_logo_foreground_text = 0;

        /// <summary>
        /// Wide logo path
        /// </summary>
        private string m_option_windowsuap_wide_logo = "${base_options_dir}\\windowsuap\\logos\\WideLogo.scale-100.png";

        /// <summary>
        /// Large logo path
        /// </summary>
        private string m_option_windowsuap_large_logo = "${base_options_dir}\\windowsuap\\logos\\LargeLogo.scale-100.png";

        /// <summary>
        /// Splash png
        /// </summary>
        private string m_option_windowsuap_splash_png = "${base_options_dir}\\windowsuap\\splash\\SplashScreen.scale-100.png";

        /// <summary>
        /// Splash image background colour
        /// </summary>
        private uint m_option_windowsuap_splash_background_colour = 0xff000000;

        /// <summary>
        /// Fields with no initializer, like this one, start at false (bool) or 0 (int) by C#
        /// default. Pixel interpolation, fullscreen start and fullscreen switching are therefore
        /// off on a new instance.
        /// </summary>
        private bool m_option_windowsuap_interpolate_pixels;

        /// <summary>
        /// Cursor display starts on, unlike the uninitialised bool fields around it.
        /// </summary>
        private bool m_option_windowsuap_display_cursor = true;

        private bool m_option_windowsuap_start_fullscreen;

        private bool m_option_windowsuap_allow_fullscreen_switching;

        /// <summary>
        /// Synchronisation starts on by explicit initializer, unlike the other display bools, which
        /// start off.
        /// </summary>
        private bool m_option_windowsuap_use_synchronization = true;

        /// <summary>
        /// Scale starts at 0 by default. This class gives no meaning to particular values and does
        /// not limit the range.
        /// </summary>
        private int m_option_windowsuap_scale;

        /// <summary>
        /// Texture page size is kept as the text "2048x2048". Nothing in this class splits it into
        /// width and height or checks its format.
        /// </summary>
        private string m_option_windowsuap_texture_page = "2048x2048";

        /// <summary>
        /// Certificate default also begins with ${base_options_dir}. GetAllFilePaths treats it like
        /// the images, mapping it to the token ${options_dir} and to a "keys" folder under
        /// GetDirectory().
        /// </summary>
        private string m_option_windowsuap_certificate_location = "${base_options_dir}\\windowsuap\\keys\\WinUWPRunner_TemporaryKey.pfx";

        /// <summary>
        /// Default certificate publisher name, stored as a literal string with no format check
        /// here.
        /// </summary>
        private string m_option_windowsuap_certificate_publishername = "CN=Sandbox";

        /// <summary>
        /// Native CPU setting, an int that starts at 0 by default. No values are defined or checked
        /// in this class.
        /// </summary>
        private int m_option_windowsuap_native_cpu;

        /// <summary>
        /// Internet and microphone capability flags both start false, so a new instance declares
        /// neither.
        /// </summary>
        private bool m_option_windowsuap_internet_capable;

        private bool m_option_windowsuap_microphone_capable;

        /// <summary>
        /// In-app purchase sandbox flag; starts false by C# default.
        /// </summary>
        private bool m_option_windowsuap_iap_sandbox;

        /// <summary>
        /// Universal device family is the only family flag initialised to true. Desktop, Xbox,
        /// mobile, holographic and team all start false.
        /// </summary>
        private bool m_option_windowsuap_targetdevicefamily_universal = true;

        /// <summary>
        /// Target version and minimum version start with the same string. Nothing here compares
        /// them or keeps one at or above the other.
        /// </summary>
        private string m_option_windowsuap_target_platform_version = "10.0.14393.0";

        private string m_option_windowsuap_target_platform_min_version = "10.0.14393.0";

        /// <summary>
        /// Each device family has this pattern: a bool flag plus a version and a minimum version
        /// string, all defaulting to the same text as the universal pair above.
        /// </summary>
        private bool m_option_windowsuap_targetdevicefamily_desktop;

        private string m_option_windowsuap_desktop_family_platform_version = "10.0.14393.0";

        private string m_option_windowsuap_desktop_family_platform_min_version = "10.0.14393.0";

        /// <summary>
        /// Xbox family flag, starting false, with its own version pair below.
        /// </summary>
        private bool m_option_windowsuap_targetdevicefamily_xbox;

        private string m_option_windowsuap_xbox_family_platform_version = "10.0.14393.0";

        private string m_option_windowsuap_xbox_family_platform_min_version = "10.0.14393.0";

        /// <summary>
        /// Mobile family flag, starting false, with its own version pair below.
        /// </summary>
        private bool m_option_windowsuap_targetdevicefamily_mobile;

        private string m_option_windowsuap_mobile_family_platform_version = "10.0.14393.0";

        private string m_option_windowsuap_mobile_family_platform_min_version = "10.0.14393.0";

        /// <summary>
        /// Holographic family flag, starting false, with its own version pair below.
        /// </summary>
        private bool m_option_windowsuap_targetdevicefamily_holographic;

        private string m_option_windowsuap_holographic_family_platform_version = "10.0.14393.0";

        private string m_option_windowsuap_holographic_family_platform_min_version = "10.0.14393.0";

        /// <summary>
        /// Team family flag, starting false, with its own version pair below.
        /// </summary>
        private bool m_option_windowsuap_targetdevicefamily_team;

        private string m_option_windowsuap_team_family_platform_version = "10.0.14393.0";

        private string m_option_windowsuap_team_family_platform_min_version = "10.0.14393.0";

        /// <summary>
        /// Xbox Live and its creators program flag both start false.
        /// </summary>
        private bool m_option_windowsuap_xbox_live;

        private bool m_option_windowsuap_xbox_live_creators_program;

        /// <summary>
        /// Title ID is held as the string "0", not as a number, so the property accepts and returns
        /// any text.
        /// </summary>
        private string m_option_windowsuap_xbox_live_title_id = "0";

        /// <summary>
        /// SCID is held as a string, and nothing in this class checks its format.
        /// </summary>
        private string m_option_windowsuap_xbox_live_scid = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// WindowsUAP ML Display Name
        /// </summary>
        [DataMember]
        public string option_windowsuap_display_name
        {
            // The getter hands the field's current value to GetConfigValue<string>, so callers and
            // serializers see whatever the base helper returns, not the raw field.
            get { return GetConfigValue<string>(m_option_windowsuap_display_name); }
            // The field is passed by ref so the base setter can assign it in place. This class
            // adds no checks of its own on the incoming value, null included.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_display_name); }
        }

        /// <summary>
        /// WindowsUAP ML Package
        /// </summary>
        [DataMember]
        public string option_windowsuap_package_name
        {
            // Same getter pattern as the display name: the base helper decides the returned value.
            get { return GetConfigValue<string>(m_option_windowsuap_package_name); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_package_name); }
        }

        /// <summary>
        /// WindowsUAP ML Publisher name
        /// </summary>
        [DataMember]
        public string option_windowsuap_publisher_display_name
        {
            get { return GetConfigValue<string>(m_option_windowsuap_publisher_display_name); }
            // Setter passes the publisher name field by ref, so the field itself is updated only
            // inside the base helper.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_publisher_display_name); }
        }

        /// <summary>
        /// WindowsUAP package display name
        /// </summary>
        [DataMember]
        public string option_windowsuap_package_display_name
        {
            get { return GetConfigValue<string>(m_option_windowsuap_package_display_name); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_package_display_name); }
        }

        /// <summary>
        /// WindowsUAP ML Description
        /// </summary>
        [DataMember]
        public string option_windowsuap_description
        {
            get { return GetConfigValue<string>(m_option_windowsuap_description); }
            // Description setter uses the same by-ref base setter as every non-path setting in
            // this class.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_description); }
        }

        /// <summary>
        /// WindowsUAP ML Version
        /// </summary>
        [DataMember]
        public string option_windowsuap_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_version); }
            // Version setter stores the text unparsed through the base setter.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_version); }
        }

        /// <summary>
        /// WindowsUAP ML Orientation Portrait
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_windowsuap_orient_portrait
        {
            // The four orientation properties are the only ones here marked Inspectable with the
            // orientation category key. Each bool is read and written through the generic helpers
            // with type argument bool.
            get { return GetConfigValue<bool>(m_option_windowsuap_orient_portrait); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_orient_portrait); }
        }

        /// <summary>
        /// WindowsUAP ML Orientation Portrait Flipped
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_windowsuap_orient_portrait_flipped
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_orient_portrait_flipped); }
            // Setter for the flipped-portrait flag, which is independent of the plain portrait
            // flag, so either may be set without the other.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_orient_portrait_flipped); }
        }

        /// <summary>
        /// WindowsUAP ML Orientation Landscape
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_windowsuap_orient_landscape
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_orient_landscape); }
            // Landscape getter, which follows the same bool pattern as the portrait properties
            // above.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_orient_landscape); }
        }

        /// <summary>
        /// WindowsUAP ML Orientation Landscape Flipped
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_windowsuap_orient_landscape_flipped
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_orient_landscape_flipped); }
            // Setter for the flipped-landscape flag. No rule here requires any orientation flag to
            // stay true, so all four may be false at once.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_orient_landscape_flipped); }
        }

        /// <summary>
        /// WindowsUAP small logo
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public string option_windowsuap_small_logo
        {
            // Image paths are read through GetConfigOptionPath instead of GetConfigValue. The
            // result is also what GetAllFilePaths reads when building its list.
            get { return GetConfigOptionPath(m_option_windowsuap_small_logo); }
            // The path setter also takes the field by ref, so the stored form of the path is
            // decided in the base helper.
            set { SetConfigOptionPath(value, ref m_option_windowsuap_small_logo); }
        }

        /// <summary>
        /// WindowsUAP smallish logo
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public string option_windowsuap_smallish_logo
        {
            get { return GetConfigOptionPath(m_option_windowsuap_smallish_logo); }
            // Smallish logo setter, which follows the same by-ref path pattern as the small logo.
            set { SetConfigOptionPath(value, ref m_option_windowsuap_smallish_logo); }
        }

        /// <summary>
        /// WindowsUAP store logo
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public string option_windowsuap_store_logo
        {
            // Store logo getter. GetAllFilePaths maps this value to the "logos" folder.
            get { return GetConfigOptionPath(m_option_windowsuap_store_logo); }
            set { SetConfigOptionPath(value, ref m_option_windowsuap_store_logo); }
        }

        /// <summary>
        /// WindowsUAP logo
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public string option_windowsuap_logo
        {
            // Main logo getter, read through the path helper like the other logos.
            get { return GetConfigOptionPath(m_option_windowsuap_logo); }
            set { SetConfigOptionPath(value, ref m_option_windowsuap_logo); }
        }

        /// <summary>
        /// WindowsUAP logo background colour
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public uint option_windowsuap_logo_background_colour 
        {
		    // Background colour is a uint read through GetConfigValue<uint>, using the same
		    // pattern as the other values with a different type argument.
		    get { return GetConfigValue<uint>(m_option_windowsuap_logo_background_colour); }
		    set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_logo_background_colour); }
	    }

        /// <summary>
        /// WindowsUAP logo foreground text
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public int option_windowsuap_logo_foreground_text 
        {
		    // Foreground text setting is an int. Nothing here limits which values are accepted.
		    get { return GetConfigValue<int>(m_option_windowsuap_logo_foreground_text); }
		    set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_logo_foreground_text); }
	    }

        /// <summary>
        /// WindowsUAP wide logo
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public string option_windowsuap_wide_logo
        {
            // Wide logo getter. GetAllFilePaths maps this value to the "logos" folder.
            get { return GetConfigOptionPath(m_option_windowsuap_wide_logo); }
            set { SetConfigOptionPath(value, ref m_option_windowsuap_wide_logo); }
        }

        /// <summary>
        /// WindowsUAP large logo
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Logo")]
        public string option_windowsuap_large_logo
        {
            // Large logo getter. GetAllFilePaths maps this value to the "logos" folder.
            get { return GetConfigOptionPath(m_option_windowsuap_large_logo); }
            set { SetConfigOptionPath(value, ref m_option_windowsuap_large_logo); }
        }

        /// <summary>
        /// WindowsUAP splash png
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public string option_windowsuap_splash_png
        {
            // Splash image path. It is the only image that GetAllFilePaths maps to the "splash"
            // folder instead of "logos".
            get { return GetConfigOptionPath(m_option_windowsuap_splash_png); }
            set { SetConfigOptionPath(value, ref m_option_windowsuap_splash_png); }
        }

        /// <summary>
        /// WindowsUAP ML Background BG Colour
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Splash")]
        public uint option_windowsuap_splash_background_colour
        {
            // Splash background colour, a uint, which shares the splash category key with the
            // splash image.
            get { return GetConfigValue<uint>(m_option_windowsuap_splash_background_colour); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_splash_background_colour); }
        }

        /// <summary>
        /// WindowsUAP ML Interpolate
        /// </summary>
        [DataMember]
        public bool option_windowsuap_interpolate_pixels
        {
            // This property and the display properties after it carry only [DataMember], with no
            // Inspectable attribute.
            get { return GetConfigValue<bool>(m_option_windowsuap_interpolate_pixels); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_interpolate_pixels); }
        }

        /// <summary>
        /// WindowsUAP display cursor
        /// </summary>
        [DataMember]
        public bool option_windowsuap_display_cursor
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_display_cursor); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_display_cursor); }
        }

        /// <summary>
        /// WindowsUAP start fullscreen
        /// </summary>
        [DataMember]
        public bool option_windowsuap_start_fullscreen
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_start_fullscreen); }
            // Fullscreen start setter. No rule here ties it to the fullscreen switching flag
            // below.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_start_fullscreen); }
        }

        /// <summary>
        /// WindowsUAP ML allow fullscreen switching
        /// </summary>
        [DataMember]
        public bool option_windowsuap_allow_fullscreen_switching
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_allow_fullscreen_switching); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_allow_fullscreen_switching); }
        }

        /// <summary>
        /// WindowsUAP use synchronisation
        /// </summary>
        [DataMember]
        public bool option_windowsuap_use_synchronization
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_use_synchronization); }
            // Synchronisation setter, using the same by-ref bool pattern.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_use_synchronization); }
        }

        /// <summary>
        /// WindowsUAP scale
        /// </summary>
        [DataMember]
        public int option_windowsuap_scale
        {
            get { return GetConfigValue<int>(m_option_windowsuap_scale); }
            // Scale setter, which stores any int handed to the base setter.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_scale); }
        }

        /// <summary>
        /// WindowsUAP texture page size
        /// </summary>
        [DataMember]
        public string option_windowsuap_texture_page
        {
            // Texture page getter, which returns the size text without parsing it.
            get { return GetConfigValue<string>(m_option_windowsuap_texture_page); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_texture_page); }
        }

        /// <summary>
        /// WindowsUAP certificate location
        /// </summary>
        [DataMember]
        public string option_windowsuap_certificate_location
        {
            // Certificate location goes through GetConfigValue<string>, not the path helpers.
            // GetAllFilePaths still treats the returned string as a file path.
            get { return GetConfigValue<string>(m_option_windowsuap_certificate_location); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_certificate_location); }
        }

        /// <summary>
        /// WindowsUAP certificate publisher name
        /// </summary>
        [DataMember]
        public string option_windowsuap_certificate_publishername
        {
            // Certificate publisher name getter, which returns the stored text as given by the
            // base helper.
            get { return GetConfigValue<string>(m_option_windowsuap_certificate_publishername); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_certificate_publishername); }
        }

        /// <summary>
        /// WindowsUAP native cpu
        /// </summary>
        [DataMember]
        public int option_windowsuap_native_cpu
        {
            // Native CPU getter, which returns an int with no range applied here.
            get { return GetConfigValue<int>(m_option_windowsuap_native_cpu); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_native_cpu); }
        }

        /// <summary>
        /// WindowsUAP ML Internet Capability
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_windowsuap_internet_capable
        {
            // Internet capability is Inspectable under the permissions category key, together with
            // the microphone flag.
            get { return GetConfigValue<bool>(m_option_windowsuap_internet_capable); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_internet_capable); }
        }

        /// <summary>
        /// WindowsUAP ML Microphone Capability
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_windowsuap_microphone_capable
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_microphone_capable); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_microphone_capable); }
        }

        /// <summary>
        /// WindowsUAP ML IAP Capability
        /// </summary>
        [DataMember]
        public bool option_windowsuap_iap_sandbox
        {
            // The in-app purchase sandbox flag has no Inspectable attribute, unlike the two
            // capability flags above it.
            get { return GetConfigValue<bool>(m_option_windowsuap_iap_sandbox); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_iap_sandbox); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Universal Windows device
        /// </summary>
        [DataMember]
        public bool option_windowsuap_targetdevicefamily_universal
        {
            // Universal family getter, the one family flag that starts true.
            get { return GetConfigValue<bool>(m_option_windowsuap_targetdevicefamily_universal); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_targetdevicefamily_universal); }
        }

        /// <summary>
        /// WindowsUAP ML platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_target_platform_version
        {
            // Target version string getter, read without any parsing or version comparison.
            get { return GetConfigValue<string>(m_option_windowsuap_target_platform_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_target_platform_version); }
        }

        /// <summary>
        /// WindowsUAP ML mininum platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_target_platform_min_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_target_platform_min_version); }
            // Minimum version setter. It does not compare the new value against the target
            // version.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_target_platform_min_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> desktop device
        /// </summary>
        [DataMember]
        public bool option_windowsuap_targetdevicefamily_desktop
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_targetdevicefamily_desktop); }
            // Desktop family setter. The family flags are independent, so any mix of them may be
            // true together.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_targetdevicefamily_desktop); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> desktop device platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_desktop_family_platform_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_desktop_family_platform_version); }
            // Desktop version setter, using the same string pattern as the universal pair.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_desktop_family_platform_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> desktop device platform minimum version
        /// </summary>
        [DataMember]
        public string option_windowsuap_desktop_family_platform_min_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_desktop_family_platform_min_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_desktop_family_platform_min_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Xbox device
        /// </summary>
        [DataMember]
        public bool option_windowsuap_targetdevicefamily_xbox
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_targetdevicefamily_xbox); }
            // Xbox family setter, which is separate from the Xbox Live flags further down.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_targetdevicefamily_xbox); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Xbox device platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_xbox_family_platform_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_xbox_family_platform_version); }
            // Xbox family version setter, which stores the text unparsed.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_xbox_family_platform_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Xbox device platform minimum version
        /// </summary>
        [DataMember]
        public string option_windowsuap_xbox_family_platform_min_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_xbox_family_platform_min_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_xbox_family_platform_min_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Mobile device
        /// </summary>
        [DataMember]
        public bool option_windowsuap_targetdevicefamily_mobile
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_targetdevicefamily_mobile); }
            // Mobile family setter, using the same bool pattern.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_targetdevicefamily_mobile); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Mobile device platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_mobile_family_platform_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_mobile_family_platform_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_mobile_family_platform_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Mobile device platform minimum version
        /// </summary>
        [DataMember]
        public string option_windowsuap_mobile_family_platform_min_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_mobile_family_platform_min_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_mobile_family_platform_min_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Holographic device
        /// </summary>
        [DataMember]
        public bool option_windowsuap_targetdevicefamily_holographic
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_targetdevicefamily_holographic); }
            // Holographic family setter, using the same bool pattern.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_targetdevicefamily_holographic); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Holographic device platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_holographic_family_platform_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_holographic_family_platform_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_holographic_family_platform_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Holographic device platform minimum version
        /// </summary>
        [DataMember]
        public string option_windowsuap_holographic_family_platform_min_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_holographic_family_platform_min_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_holographic_family_platform_min_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Team device
        /// </summary>
        [DataMember]
        public bool option_windowsuap_targetdevicefamily_team
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_targetdevicefamily_team); }
            // Team family setter, using the same bool pattern.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_targetdevicefamily_team); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Team device platform version
        /// </summary>
        [DataMember]
        public string option_windowsuap_team_family_platform_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_team_family_platform_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_team_family_platform_version); }
        }

        /// <summary>
        /// WindowsUAP ML Target Device Family -> Team device platform minimum version
        /// </summary>
        [DataMember]
        public string option_windowsuap_team_family_platform_min_version
        {
            get { return GetConfigValue<string>(m_option_windowsuap_team_family_platform_min_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_team_family_platform_min_version); }
        }

        /// <summary>
        /// WindowsUAP ML Xbox LIVE
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_XboxLive")]
        public bool option_windowsuap_xbox_live
        {
            // The four Xbox Live properties share one Inspectable category key.
            get { return GetConfigValue<bool>(m_option_windowsuap_xbox_live); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_xbox_live); }
        }

        /// <summary>
        /// WindowsUAP ML Xbox LIVE Creators Program
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_XboxLive")]
        public bool option_windowsuap_xbox_live_creators_program
        {
            get { return GetConfigValue<bool>(m_option_windowsuap_xbox_live_creators_program); }
            // Creators program setter. No rule here requires the Xbox Live flag to be true first.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_xbox_live_creators_program); }
        }

        /// <summary>
        /// WindowsUAP ML Title ID
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_XboxLive")]
        public string option_windowsuap_xbox_live_title_id
        {
            // Title ID getter, which returns text, so the stored "0" is a string.
            get { return GetConfigValue<string>(m_option_windowsuap_xbox_live_title_id); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_xbox_live_title_id); }
        }

        /// <summary>
        /// WindowsUAP ML SCID
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_XboxLive")]
        public string option_windowsuap_xbox_live_scid
        {
            get { return GetConfigValue<string>(m_option_windowsuap_xbox_live_scid); }
            // SCID setter, which stores any string handed to the base setter.
            set { SetConfigValueAndThrowChange(value, ref m_option_windowsuap_xbox_live_scid); }
        }

        /// <summary>
        /// Gets the paths of all files used by these options
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            // The list starts with the base member path, so the resource's own file is always the
            // first entry, even when none of the option files exist.
            List<string> filesOut = new List<string> { path };

            // Each file setting is checked after swapping the ${base_options_dir} token for
            // ${options_dir}, with the token still in the string passed to FileIO.CheckFileExists.
            // For example, the default certificate is checked as
            // ${options_dir}\windowsuap\keys\WinUWPRunner_TemporaryKey.pfx.
            if (FileIO.CheckFileExists(option_windowsuap_certificate_location.Replace("${base_options_dir}", "${options_dir}")))
            {
                // The entry added is not the checked string. It is GetDirectory() joined with a
                // fixed folder and only the file name, so the default certificate becomes
                // GetDirectory()/keys/WinUWPRunner_TemporaryKey.pfx, and the folders inside the
                // setting are dropped.
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "keys", FileIO.GetFileName(option_windowsuap_certificate_location)));
            }

            // The splash image goes under "splash". The default gives
            // GetDirectory()/splash/SplashScreen.scale-100.png when the mapped file exists.
            if (FileIO.CheckFileExists(option_windowsuap_splash_png.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "splash", FileIO.GetFileName(option_windowsuap_splash_png)));
            }

            // From here on, all six logo settings map to the "logos" folder, checked in the order
            // large, wide, main, store, smallish, small.
            if (FileIO.CheckFileExists(option_windowsuap_large_logo.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "logos", FileIO.GetFileName(option_windowsuap_large_logo)));
            }

            // Wide logo: with the default, the entry is
            // GetDirectory()/logos/WideLogo.scale-100.png.
            if (FileIO.CheckFileExists(option_windowsuap_wide_logo.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "logos", FileIO.GetFileName(option_windowsuap_wide_logo)));
            }

            // Main logo is checked the same way; a missing file simply leaves it out of the list
            // without any error.
            if (FileIO.CheckFileExists(option_windowsuap_logo.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "logos", FileIO.GetFileName(option_windowsuap_logo)));
            }

            // Store logo check; the token swap has no effect if the setting does not contain
            // ${base_options_dir}.
            if (FileIO.CheckFileExists(option_windowsuap_store_logo.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "logos", FileIO.GetFileName(option_windowsuap_store_logo)));
            }

            // Smallish logo check, with the same swap and existence test as the other logos.
            if (FileIO.CheckFileExists(option_windowsuap_smallish_logo.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "logos", FileIO.GetFileName(option_windowsuap_smallish_logo)));
            }

            // Small logo is the last one checked, so its entry, if any, ends the list.
            if (FileIO.CheckFileExists(option_windowsuap_small_logo.Replace("${base_options_dir}", "${options_dir}")))
            {
                filesOut.Add(FileIO.PathCombine(GetDirectory(), "logos", FileIO.GetFileName(option_windowsuap_small_logo)));
            }

            // The list is not deduplicated, so two logo settings with the same file name produce
            // the same entry twice.
            return filesOut;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public GMWindowsUAPOptions()
            : base()
        {
            // This runs after base(), so the name assigned to mName here replaces any value the
            // base constructor set.
            mName = "Windows UWP";
        }
    }
}
