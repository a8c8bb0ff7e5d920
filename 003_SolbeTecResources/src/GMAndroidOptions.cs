/*
 * Holds the Android build settings of a project as one serialisable options object, and upgrades
 * or downgrades its stored record between schema levels 0 and 1. Each setting is a private field
 * with an initial value, exposed through a property whose getter and setter hand both the field
 * and a key string to helpers inherited from GMOptionsBase. Image settings use a separate pair of
 * path helpers, and GetAllFilePaths reads those same properties back to list which image files
 * actually exist. The two static serialisation methods add or remove, as a pair, the four keys
 * introduced at GMSCVersion 1.
 */
namespace SolbeTec.Resources
{
using ProjectStructure;
using System;
using System.Collections.Generic;
using System.Security;
using System.Runtime.Serialization;

/// <summary>
/// Only members marked DataMember take part in the data contract, so the constant, the two static
/// methods and the private backing fields are not written out directly. Each value travels through
/// its property, and so through the base-class helpers called by that property's accessors.
/// </summary>
[DataContract]
public class GMAndroidOptions : GMOptionsBase
{
    /// <summary>
    /// Schema level 1 is the level the two methods below move a stored record to and from. The
    /// upgrade adds exactly the four keys that the downgrade removes, so the pair only stays
    /// symmetric if both methods are changed together.
    /// </summary>
    public const int GMSCVersion = 1;

    /// <summary>
    /// Brings a level-0 root record up to level 1 by inserting the four settings that level 1
    /// introduced. It works in place on the given record and adds keys without checking whether
    /// they already exist, so what happens on a record that already holds one depends on
    /// GMRecord.Add.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord rootRecord)
    {
        // The values written here are what an upgraded record starts with, and they differ from
        // the field initializers further down. An old project upgraded through this method gets
        // "8.9" and "8.7.0", while a newly constructed object starts with "8.10.2" and "8.8.0".
        rootRecord.Add("option_android_gradle_version", GMSCJsonTree.GMString.Of("8.9"));
        rootRecord.Add("option_android_gradle_plugin_version", GMSCJsonTree.GMString.Of("8.7.0"));
        // False and the cutout-mode string match the initial values of the two backing fields
        // below, so for these two keys an upgraded record and a fresh object start out the same.
        rootRecord.Add("option_android_edge_to_edge_display", GMSCJsonTree.GMBool.False);
        rootRecord.Add("option_android_display_layout", GMSCJsonTree.GMString.Of("LAYOUT_IN_DISPLAY_CUTOUT_MODE_DEFAULT"));
        // The record passed in is returned as the result. That compiles only because GMRecord
        // converts to VersionChangeResult, through inheritance or an implicit conversion.
        return rootRecord;
    }

    /// <summary>
    /// Takes a level-1 root record back to level 0 by deleting the four keys that the upgrade
    /// added, changing the record in place.
    /// </summary>
    public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord rootRecord)
    {
        // Any values the user set for these four keys are dropped rather than kept elsewhere. A
        // round trip from level 1 down to 0 and back up therefore replaces them with the fixed
        // upgrade values, for example "8.9" instead of a user's own setting.
        rootRecord.Remove("option_android_gradle_version");
        rootRecord.Remove("option_android_gradle_plugin_version");
        rootRecord.Remove("option_android_edge_to_edge_display");
        rootRecord.Remove("option_android_display_layout");
        return rootRecord;
    }

    /// <summary>
    /// No initializer, so this starts as false. The same holds for every bool field in this class
    /// that has no "= true".
    /// </summary>
    private bool m_option_android_sync_amazon;
    /// <summary>
    /// Every non-path property follows this shape. The getter passes the backing field and the key
    /// string to GetConfigValue and returns that method's result, so the value read need not be the
    /// raw field. The setter passes the new value, the field by ref, the constant false and the key
    /// to SetConfigValueAndThrowChange. The key string always equals the property name, which is
    /// also the default DataMember name and the key used by the upgrade. Renaming a property
    /// without its string breaks that match.
    /// </summary>
    [System.Runtime.Serialization.DataMember] public bool option_android_sync_amazon
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_sync_amazon, "option_android_sync_amazon");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_sync_amazon, false, "option_android_sync_amazon");
        }
    }

    /// <summary>
    /// The initial value is the literal text "${project_name}". Nothing in this class substitutes
    /// it, so a caller sees whatever GetConfigValue returns for it.
    /// </summary>
    private string m_option_android_display_name = "${project_name}";
    [System.Runtime.Serialization.DataMember] public string option_android_display_name
    {
        get
        {
            return GetConfigValue<string>(m_option_android_display_name, "option_android_display_name");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_display_name, false, "option_android_display_name");
        }
    }

    /// <summary>
    /// Stored as free text with four dot-separated parts by default. It is not parsed or validated
    /// anywhere in this class.
    /// </summary>
    private string m_option_android_version = "1.0.0.0";
    [System.Runtime.Serialization.DataMember] public string option_android_version
    {
        get
        {
            return GetConfigValue<string>(m_option_android_version, "option_android_version");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_version, false, "option_android_version");
        }
    }

    /// <summary>
    /// Held as a separate flag from the build-tools text below. This class does not link the two;
    /// it stores both independently.
    /// </summary>
    private bool m_option_android_tools_from_version;
    [System.Runtime.Serialization.DataMember] public bool option_android_tools_from_version
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_tools_from_version, "option_android_tools_from_version");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_tools_from_version, false, "option_android_tools_from_version");
        }
    }

    /// <summary>
    /// Empty string is the initial value for this and the next several text settings. An empty
    /// value reaches the caller unchanged unless GetConfigValue alters it.
    /// </summary>
    private string m_option_android_build_tools = "";
    [System.Runtime.Serialization.DataMember] public string option_android_build_tools
    {
        get
        {
            return GetConfigValue<string>(m_option_android_build_tools, "option_android_build_tools");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_build_tools, false, "option_android_build_tools");
        }
    }

    private string m_option_android_support_lib = "";
    [System.Runtime.Serialization.DataMember] public string option_android_support_lib
    {
        get
        {
            return GetConfigValue<string>(m_option_android_support_lib, "option_android_support_lib");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_support_lib, false, "option_android_support_lib");
        }
    }

    /// <summary>
    /// The SDK levels in this property and the next two are kept as strings rather than numbers, so
    /// no ordering or range between target, minimum and compile is enforced here.
    /// </summary>
    private string m_option_android_target_sdk = "";
    [System.Runtime.Serialization.DataMember] public string option_android_target_sdk
    {
        get
        {
            return GetConfigValue<string>(m_option_android_target_sdk, "option_android_target_sdk");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_target_sdk, false, "option_android_target_sdk");
        }
    }

    private string m_option_android_minimum_sdk = "";
    [System.Runtime.Serialization.DataMember] public string option_android_minimum_sdk
    {
        get
        {
            return GetConfigValue<string>(m_option_android_minimum_sdk, "option_android_minimum_sdk");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_minimum_sdk, false, "option_android_minimum_sdk");
        }
    }

    private string m_option_android_compile_sdk = "";
    [System.Runtime.Serialization.DataMember] public string option_android_compile_sdk
    {
        get
        {
            return GetConfigValue<string>(m_option_android_compile_sdk, "option_android_compile_sdk");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_compile_sdk, false, "option_android_compile_sdk");
        }
    }

    /// <summary>
    /// A newly constructed object starts at "8.10.2", while a record upgraded from level 0 starts
    /// at the "8.9" written by the upgrade method.
    /// </summary>
    private string m_option_android_gradle_version = "8.10.2";
    [System.Runtime.Serialization.DataMember] public string option_android_gradle_version
    {
        get
        {
            return GetConfigValue<string>(m_option_android_gradle_version, "option_android_gradle_version");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_gradle_version, false, "option_android_gradle_version");
        }
    }

    /// <summary>
    /// Same split as the setting above: "8.8.0" for a fresh object, "8.7.0" for an upgraded record.
    /// </summary>
    private string m_option_android_gradle_plugin_version = "8.8.0";
    [System.Runtime.Serialization.DataMember] public string option_android_gradle_plugin_version
    {
        get
        {
            return GetConfigValue<string>(m_option_android_gradle_plugin_version, "option_android_gradle_plugin_version");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_gradle_plugin_version, false, "option_android_gradle_plugin_version");
        }
    }

    /// <summary>
    /// Domain, company and product are stored as three separate text settings ("com", "company",
    /// "game" at first). Joining them into one identifier is not done in this class.
    /// </summary>
    private string m_option_android_package_domain = "com";
    [System.Runtime.Serialization.DataMember] public string option_android_package_domain
    {
        get
        {
            return GetConfigValue<string>(m_option_android_package_domain, "option_android_package_domain");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_package_domain, false, "option_android_package_domain");
        }
    }

    private string m_option_android_package_company = "company";
    [System.Runtime.Serialization.DataMember] public string option_android_package_company
    {
        get
        {
            return GetConfigValue<string>(m_option_android_package_company, "option_android_package_company");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_package_company, false, "option_android_package_company");
        }
    }

    private string m_option_android_package_product = "game";
    [System.Runtime.Serialization.DataMember] public string option_android_package_product
    {
        get
        {
            return GetConfigValue<string>(m_option_android_package_product, "option_android_package_product");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_package_product, false, "option_android_package_product");
        }
    }

    /// <summary>
    /// Of the three architecture flags, only arm64 starts as true. A fresh object therefore targets
    /// a single architecture until the user changes these.
    /// </summary>
    private bool m_option_android_arch_armv7;
    [System.Runtime.Serialization.DataMember] public bool option_android_arch_armv7
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_arch_armv7, "option_android_arch_armv7");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_arch_armv7, false, "option_android_arch_armv7");
        }
    }

    private bool m_option_android_arch_arm64 = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_arch_arm64
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_arch_arm64, "option_android_arch_arm64");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_arch_arm64, false, "option_android_arch_arm64");
        }
    }

    /// <summary>
    /// Defaults to false like armv7. None of the three flags is checked against the others, so all
    /// three can be false at the same time.
    /// </summary>
    private bool m_option_android_arch_x86_64;
    [System.Runtime.Serialization.DataMember] public bool option_android_arch_x86_64
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_arch_x86_64, "option_android_arch_x86_64");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_arch_x86_64, false, "option_android_arch_x86_64");
        }
    }

    /// <summary>
    /// All four orientation flags start as true. Nothing here stops every flag being turned off.
    /// </summary>
    private bool m_option_android_orient_portrait = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_orient_portrait
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_orient_portrait, "option_android_orient_portrait");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_orient_portrait, false, "option_android_orient_portrait");
        }
    }

    private bool m_option_android_orient_portrait_flipped = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_orient_portrait_flipped
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_orient_portrait_flipped, "option_android_orient_portrait_flipped");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_orient_portrait_flipped, false, "option_android_orient_portrait_flipped");
        }
    }

    private bool m_option_android_orient_landscape = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_orient_landscape
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_orient_landscape, "option_android_orient_landscape");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_orient_landscape, false, "option_android_orient_landscape");
        }
    }

    private bool m_option_android_orient_landscape_flipped = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_orient_landscape_flipped
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_orient_landscape_flipped, "option_android_orient_landscape_flipped");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_orient_landscape_flipped, false, "option_android_orient_landscape_flipped");
        }
    }

    /// <summary>
    /// Starts enabled, unlike most other feature flags in this class, which start as false.
    /// </summary>
    private bool m_option_android_gamepad_support = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_gamepad_support
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_gamepad_support, "option_android_gamepad_support");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_gamepad_support, false, "option_android_gamepad_support");
        }
    }

    /// <summary>
    /// Starts disabled; it is stored and returned like every other bool here.
    /// </summary>
    private bool m_option_android_lint;
    [System.Runtime.Serialization.DataMember] public bool option_android_lint
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_lint, "option_android_lint");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_lint, false, "option_android_lint");
        }
    }

    /// <summary>
    /// Plain int starting at 0, with no range check. Which numbers are meaningful is decided
    /// outside this class.
    /// </summary>
    private int m_option_android_install_location;
    [System.Runtime.Serialization.DataMember] public int option_android_install_location
    {
        get
        {
            return GetConfigValue<int>(m_option_android_install_location, "option_android_install_location");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_install_location, false, "option_android_install_location");
        }
    }

    /// <summary>
    /// Starts at 4. No unit or bound is applied when it is stored or read here.
    /// </summary>
    private int m_option_android_sleep_margin = 4;
    [System.Runtime.Serialization.DataMember] public int option_android_sleep_margin
    {
        get
        {
            return GetConfigValue<int>(m_option_android_sleep_margin, "option_android_sleep_margin");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_sleep_margin, false, "option_android_sleep_margin");
        }
    }

    /// <summary>
    /// Stored verbatim as one string of three space-separated entries by default. It is never split
    /// or validated in this class.
    /// </summary>
    private string m_option_android_logcat = "evdaren:V DEBUG:V AndroidRuntime:V";
    [System.Runtime.Serialization.DataMember] public string option_android_logcat
    {
        get
        {
            return GetConfigValue<string>(m_option_android_logcat, "option_android_logcat");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_logcat, false, "option_android_logcat");
        }
    }

    /// <summary>
    /// Image settings use GetConfigOptionPath and SetConfigOptionPath instead of the generic value
    /// helpers, and their setter takes no extra flag. The initial value begins with the literal
    /// placeholder "${base_options_dir}", which GetAllFilePaths swaps for "${options_dir}" before
    /// checking that the file exists. The doubled backslashes in the source give single backslash
    /// separators at run time.
    /// </summary>
    private string m_option_android_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";
    [System.Runtime.Serialization.DataMember] public string option_android_splash_screens_landscape
    {
        get
        {
            return GetConfigOptionPath(m_option_android_splash_screens_landscape, "option_android_splash_screens_landscape");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_splash_screens_landscape, "option_android_splash_screens_landscape");
        }
    }

    /// <summary>
    /// Portrait counterpart of the splash image above. GetAllFilePaths lists it under the same
    /// "splash" folder, before the landscape image.
    /// </summary>
    private string m_option_android_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";
    [System.Runtime.Serialization.DataMember] public string option_android_splash_screens_portrait
    {
        get
        {
            return GetConfigOptionPath(m_option_android_splash_screens_portrait, "option_android_splash_screens_portrait");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_splash_screens_portrait, "option_android_splash_screens_portrait");
        }
    }

    /// <summary>
    /// Int starting at 0, with no unit or bound applied here.
    /// </summary>
    private int m_option_android_splash_time;
    [System.Runtime.Serialization.DataMember] public int option_android_splash_time
    {
        get
        {
            return GetConfigValue<int>(m_option_android_splash_time, "option_android_splash_time");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_splash_time, false, "option_android_splash_time");
        }
    }

    /// <summary>
    /// Stored as a bare int starting at 0. What each number selects is not defined in this class.
    /// </summary>
    private int m_option_android_launchscreen_fill;
    [System.Runtime.Serialization.DataMember] public int option_android_launchscreen_fill
    {
        get
        {
            return GetConfigValue<int>(m_option_android_launchscreen_fill, "option_android_launchscreen_fill");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_launchscreen_fill, false, "option_android_launchscreen_fill");
        }
    }

    /// <summary>
    /// Unsigned so the whole 32-bit range is storable. It starts at 255, and how channels are
    /// packed into it is not defined here.
    /// </summary>
    private uint m_option_android_splashscreen_background_colour = 255;
    [System.Runtime.Serialization.DataMember] public uint option_android_splashscreen_background_colour
    {
        get
        {
            return GetConfigValue<uint>(m_option_android_splashscreen_background_colour, "option_android_splashscreen_background_colour");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_splashscreen_background_colour, false, "option_android_splashscreen_background_colour");
        }
    }

    /// <summary>
    /// Unlike the icon and splash defaults, this path sits directly in the android folder with no
    /// subfolder. That is why GetAllFilePaths lists it with no folder prefix.
    /// </summary>
    private string m_option_android_tv_banner = "${base_options_dir}\\android\\tv_banner.png";
    [System.Runtime.Serialization.DataMember] public string option_android_tv_banner
    {
        get
        {
            return GetConfigOptionPath(m_option_android_tv_banner, "option_android_tv_banner");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_tv_banner, "option_android_tv_banner");
        }
    }

    /// <summary>
    /// Starts as true and is stored and read like the other flags.
    /// </summary>
    private bool m_option_android_interpolate_pixels = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_interpolate_pixels
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_interpolate_pixels, "option_android_interpolate_pixels");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_interpolate_pixels, false, "option_android_interpolate_pixels");
        }
    }

    /// <summary>
    /// One of the four level-1 keys. A fresh object and an upgraded record both start with false
    /// here.
    /// </summary>
    private bool m_option_android_edge_to_edge_display;
    [System.Runtime.Serialization.DataMember] public bool option_android_edge_to_edge_display
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_edge_to_edge_display, "option_android_edge_to_edge_display");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_edge_to_edge_display, false, "option_android_edge_to_edge_display");
        }
    }

    /// <summary>
    /// Level-1 key kept as free text. A fresh object and an upgraded record start with the same
    /// constant, and no check limits it to particular values.
    /// </summary>
    private string m_option_android_display_layout = "LAYOUT_IN_DISPLAY_CUTOUT_MODE_DEFAULT";
    [System.Runtime.Serialization.DataMember] public string option_android_display_layout
    {
        get
        {
            return GetConfigValue<string>(m_option_android_display_layout, "option_android_display_layout");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_display_layout, false, "option_android_display_layout");
        }
    }

    /// <summary>
    /// This int and the next two start at 0 and are stored without range checks. The meaning of
    /// each number is not given here.
    /// </summary>
    private int m_option_android_screen_depth;
    [System.Runtime.Serialization.DataMember] public int option_android_screen_depth
    {
        get
        {
            return GetConfigValue<int>(m_option_android_screen_depth, "option_android_screen_depth");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_screen_depth, false, "option_android_screen_depth");
        }
    }

    private int m_option_android_device_support;
    [System.Runtime.Serialization.DataMember] public int option_android_device_support
    {
        get
        {
            return GetConfigValue<int>(m_option_android_device_support, "option_android_device_support");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_device_support, false, "option_android_device_support");
        }
    }

    private int m_option_android_scale;
    [System.Runtime.Serialization.DataMember] public int option_android_scale
    {
        get
        {
            return GetConfigValue<int>(m_option_android_scale, "option_android_scale");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_scale, false, "option_android_scale");
        }
    }

    /// <summary>
    /// The size is kept as text in width-x-height form and is not parsed into numbers in this
    /// class.
    /// </summary>
    private string m_option_android_texture_page = "2048x2048";
    [System.Runtime.Serialization.DataMember] public string option_android_texture_page
    {
        get
        {
            return GetConfigValue<string>(m_option_android_texture_page, "option_android_texture_page");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_texture_page, false, "option_android_texture_page");
        }
    }

    /// <summary>
    /// Six density levels exist in each of three sets: icons, icons_adaptive and icons_adaptivebg.
    /// The folder name inside each default path matches the folder prefix GetAllFilePaths uses for
    /// that set, and the default file name matches the density.
    /// </summary>
    private string m_option_android_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_ldpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_ldpi, "option_android_icon_ldpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_ldpi, "option_android_icon_ldpi");
        }
    }

    private string m_option_android_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_mdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_mdpi, "option_android_icon_mdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_mdpi, "option_android_icon_mdpi");
        }
    }

    private string m_option_android_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_hdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_hdpi, "option_android_icon_hdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_hdpi, "option_android_icon_hdpi");
        }
    }

    private string m_option_android_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_xhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_xhdpi, "option_android_icon_xhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_xhdpi, "option_android_icon_xhdpi");
        }
    }

    private string m_option_android_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_xxhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_xxhdpi, "option_android_icon_xxhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_xxhdpi, "option_android_icon_xxhdpi");
        }
    }

    /// <summary>
    /// Last of the six plain icons. GetAllFilePaths checks this set from xxxhdpi down to ldpi, the
    /// reverse of the order declared here.
    /// </summary>
    private string m_option_android_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_xxxhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_xxxhdpi, "option_android_icon_xxxhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_xxxhdpi, "option_android_icon_xxxhdpi");
        }
    }

    /// <summary>
    /// This flag is stored but not read elsewhere in this class. GetAllFilePaths lists adaptive
    /// icon files whether it is true or false.
    /// </summary>
    private bool m_option_android_icon_adaptive_generate;
    [System.Runtime.Serialization.DataMember] public bool option_android_icon_adaptive_generate
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_icon_adaptive_generate, "option_android_icon_adaptive_generate");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_icon_adaptive_generate, false, "option_android_icon_adaptive_generate");
        }
    }

    /// <summary>
    /// Adaptive foreground images, one per density, stored under icons_adaptive. They are handled
    /// exactly like the plain icons above.
    /// </summary>
    private string m_option_android_icon_adaptive_ldpi = "${base_options_dir}\\android\\icons_adaptive\\ldpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptive_ldpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptive_ldpi, "option_android_icon_adaptive_ldpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptive_ldpi, "option_android_icon_adaptive_ldpi");
        }
    }

    private string m_option_android_icon_adaptive_mdpi = "${base_options_dir}\\android\\icons_adaptive\\mdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptive_mdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptive_mdpi, "option_android_icon_adaptive_mdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptive_mdpi, "option_android_icon_adaptive_mdpi");
        }
    }

    private string m_option_android_icon_adaptive_hdpi = "${base_options_dir}\\android\\icons_adaptive\\hdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptive_hdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptive_hdpi, "option_android_icon_adaptive_hdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptive_hdpi, "option_android_icon_adaptive_hdpi");
        }
    }

    private string m_option_android_icon_adaptive_xhdpi = "${base_options_dir}\\android\\icons_adaptive\\xhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptive_xhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptive_xhdpi, "option_android_icon_adaptive_xhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptive_xhdpi, "option_android_icon_adaptive_xhdpi");
        }
    }

    private string m_option_android_icon_adaptive_xxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptive_xxhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptive_xxhdpi, "option_android_icon_adaptive_xxhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptive_xxhdpi, "option_android_icon_adaptive_xxhdpi");
        }
    }

    private string m_option_android_icon_adaptive_xxxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxxhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptive_xxxhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptive_xxxhdpi, "option_android_icon_adaptive_xxxhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptive_xxxhdpi, "option_android_icon_adaptive_xxxhdpi");
        }
    }

    /// <summary>
    /// Adaptive background images, one per density, stored under icons_adaptivebg. GetAllFilePaths
    /// checks this set first among the three icon sets.
    /// </summary>
    private string m_option_android_icon_adaptivebg_ldpi = "${base_options_dir}\\android\\icons_adaptivebg\\ldpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptivebg_ldpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptivebg_ldpi, "option_android_icon_adaptivebg_ldpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptivebg_ldpi, "option_android_icon_adaptivebg_ldpi");
        }
    }

    private string m_option_android_icon_adaptivebg_mdpi = "${base_options_dir}\\android\\icons_adaptivebg\\mdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptivebg_mdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptivebg_mdpi, "option_android_icon_adaptivebg_mdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptivebg_mdpi, "option_android_icon_adaptivebg_mdpi");
        }
    }

    private string m_option_android_icon_adaptivebg_hdpi = "${base_options_dir}\\android\\icons_adaptivebg\\hdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptivebg_hdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptivebg_hdpi, "option_android_icon_adaptivebg_hdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptivebg_hdpi, "option_android_icon_adaptivebg_hdpi");
        }
    }

    private string m_option_android_icon_adaptivebg_xhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptivebg_xhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptivebg_xhdpi, "option_android_icon_adaptivebg_xhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptivebg_xhdpi, "option_android_icon_adaptivebg_xhdpi");
        }
    }

    private string m_option_android_icon_adaptivebg_xxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptivebg_xxhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptivebg_xxhdpi, "option_android_icon_adaptivebg_xxhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptivebg_xxhdpi, "option_android_icon_adaptivebg_xxhdpi");
        }
    }

    private string m_option_android_icon_adaptivebg_xxxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxxhdpi.png";
    [System.Runtime.Serialization.DataMember] public string option_android_icon_adaptivebg_xxxhdpi
    {
        get
        {
            return GetConfigOptionPath(m_option_android_icon_adaptivebg_xxxhdpi, "option_android_icon_adaptivebg_xxxhdpi");
        }
        set
        {
            SetConfigOptionPath(value, ref m_option_android_icon_adaptivebg_xxxhdpi, "option_android_icon_adaptivebg_xxxhdpi");
        }
    }

    /// <summary>
    /// The enable flag and the two text settings after it are independent. This class stores an id
    /// or display name even while the flag is false, and does not require them when it is true.
    /// </summary>
    private bool m_option_android_use_facebook;
    [System.Runtime.Serialization.DataMember] public bool option_android_use_facebook
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_use_facebook, "option_android_use_facebook");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_use_facebook, false, "option_android_use_facebook");
        }
    }

    private string m_option_android_facebook_id = "";
    [System.Runtime.Serialization.DataMember] public string option_android_facebook_id
    {
        get
        {
            return GetConfigValue<string>(m_option_android_facebook_id, "option_android_facebook_id");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_facebook_id, false, "option_android_facebook_id");
        }
    }

    private string m_option_android_facebook_app_display_name = "";
    [System.Runtime.Serialization.DataMember] public string option_android_facebook_app_display_name
    {
        get
        {
            return GetConfigValue<string>(m_option_android_facebook_app_display_name, "option_android_facebook_app_display_name");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_facebook_app_display_name, false, "option_android_facebook_app_display_name");
        }
    }

    /// <summary>
    /// Flag and app-id text are stored separately here, with no check tying one to the other.
    /// </summary>
    private bool m_option_android_google_cloud_saving;
    [System.Runtime.Serialization.DataMember] public bool option_android_google_cloud_saving
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_google_cloud_saving, "option_android_google_cloud_saving");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_google_cloud_saving, false, "option_android_google_cloud_saving");
        }
    }

    private string m_option_android_google_services_app_id = "";
    [System.Runtime.Serialization.DataMember] public string option_android_google_services_app_id
    {
        get
        {
            return GetConfigValue<string>(m_option_android_google_services_app_id, "option_android_google_services_app_id");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_google_services_app_id, false, "option_android_google_services_app_id");
        }
    }

    /// <summary>
    /// Permission flags: internet and bluetooth start as true, and the other four start as false.
    /// Each is stored independently.
    /// </summary>
    private bool m_option_android_permission_write_external_storage;
    [System.Runtime.Serialization.DataMember] public bool option_android_permission_write_external_storage
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_permission_write_external_storage, "option_android_permission_write_external_storage");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_permission_write_external_storage, false, "option_android_permission_write_external_storage");
        }
    }

    private bool m_option_android_permission_read_phone_state;
    [System.Runtime.Serialization.DataMember] public bool option_android_permission_read_phone_state
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_permission_read_phone_state, "option_android_permission_read_phone_state");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_permission_read_phone_state, false, "option_android_permission_read_phone_state");
        }
    }

    private bool m_option_android_permission_network_state;
    [System.Runtime.Serialization.DataMember] public bool option_android_permission_network_state
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_permission_network_state, "option_android_permission_network_state");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_permission_network_state, false, "option_android_permission_network_state");
        }
    }

    /// <summary>
    /// One of only two permission flags that start as true; the other is bluetooth, just below.
    /// </summary>
    private bool m_option_android_permission_internet = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_permission_internet
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_permission_internet, "option_android_permission_internet");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_permission_internet, false, "option_android_permission_internet");
        }
    }

    private bool m_option_android_permission_bluetooth = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_permission_bluetooth
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_permission_bluetooth, "option_android_permission_bluetooth");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_permission_bluetooth, false, "option_android_permission_bluetooth");
        }
    }

    private bool m_option_android_permission_record_audio;
    [System.Runtime.Serialization.DataMember] public bool option_android_permission_record_audio
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_permission_record_audio, "option_android_permission_record_audio");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_permission_record_audio, false, "option_android_permission_record_audio");
        }
    }

    /// <summary>
    /// Free text stored exactly as given, starting empty. It is not escaped or checked as markup in
    /// this class.
    /// </summary>
    private string m_option_android_application_tag_inject = "";
    [System.Runtime.Serialization.DataMember] public string option_android_application_tag_inject
    {
        get
        {
            return GetConfigValue<string>(m_option_android_application_tag_inject, "option_android_application_tag_inject");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_application_tag_inject, false, "option_android_application_tag_inject");
        }
    }

    /// <summary>
    /// Starts as false and is stored like the other attribute flags.
    /// </summary>
    private bool m_option_android_attribute_allow_backup;
    [System.Runtime.Serialization.DataMember] public bool option_android_attribute_allow_backup
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_attribute_allow_backup, "option_android_attribute_allow_backup");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_attribute_allow_backup, false, "option_android_attribute_allow_backup");
        }
    }

    /// <summary>
    /// This flag and the next are separate bools. Nothing here stops both being true at once.
    /// </summary>
    private bool m_option_android_google_apk_expansion;
    [System.Runtime.Serialization.DataMember] public bool option_android_google_apk_expansion
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_google_apk_expansion, "option_android_google_apk_expansion");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_google_apk_expansion, false, "option_android_google_apk_expansion");
        }
    }

    private bool m_option_android_google_dynamic_asset_delivery;
    [System.Runtime.Serialization.DataMember] public bool option_android_google_dynamic_asset_delivery
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_google_dynamic_asset_delivery, "option_android_google_dynamic_asset_delivery");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_google_dynamic_asset_delivery, false, "option_android_google_dynamic_asset_delivery");
        }
    }

    /// <summary>
    /// Kept as plain text starting empty, passed through the same generic helpers as every other
    /// string setting, with no format check.
    /// </summary>
    private string m_option_android_google_licensing_public_key = "";
    [System.Runtime.Serialization.DataMember] public string option_android_google_licensing_public_key
    {
        get
        {
            return GetConfigValue<string>(m_option_android_google_licensing_public_key, "option_android_google_licensing_public_key");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_google_licensing_public_key, false, "option_android_google_licensing_public_key");
        }
    }

    /// <summary>
    /// Both TV flags, this one and the next, start as true.
    /// </summary>
    private bool m_option_android_tv_isgame = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_tv_isgame
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_tv_isgame, "option_android_tv_isgame");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_tv_isgame, false, "option_android_tv_isgame");
        }
    }

    private bool m_option_android_tv_supports_leanback = true;
    [System.Runtime.Serialization.DataMember] public bool option_android_tv_supports_leanback
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_tv_supports_leanback, "option_android_tv_supports_leanback");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_tv_supports_leanback, false, "option_android_tv_supports_leanback");
        }
    }

    /// <summary>
    /// Minifying and shrinking are two independent flags, both false at first. Neither one forces
    /// the other.
    /// </summary>
    private bool m_option_android_proguard_minifying;
    [System.Runtime.Serialization.DataMember] public bool option_android_proguard_minifying
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_proguard_minifying, "option_android_proguard_minifying");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_proguard_minifying, false, "option_android_proguard_minifying");
        }
    }

    private bool m_option_android_proguard_shrinking;
    [System.Runtime.Serialization.DataMember] public bool option_android_proguard_shrinking
    {
        get
        {
            return GetConfigValue<bool>(m_option_android_proguard_shrinking, "option_android_proguard_shrinking");
        }
        set
        {
            SetConfigValueAndThrowChange(value, ref m_option_android_proguard_shrinking, false, "option_android_proguard_shrinking");
        }
    }

    /// <summary>
    /// Builds a list of relative paths for this options set: first the entry from GetPath(null),
    /// then one entry for each image option whose file exists. Each check reads the property, so it
    /// sees the value returned by GetConfigOptionPath, and replaces "${base_options_dir}" with
    /// "${options_dir}" before testing existence. For example, the default mdpi icon
    /// "${base_options_dir}\android\icons\mdpi.png" is tested as
    /// "${options_dir}\android\icons\mdpi.png", and if that file exists the list gains "icons"
    /// combined with the file name from GetFileName. A value without the placeholder is tested
    /// unchanged.
    /// </summary>
    public override List<string> GetAllFilePaths()
    {
        // The entry from GetPath(null) is added before any check, so the list always holds at
        // least one item even when no image file exists.
        List<string> filePathInfo = new List<string>{ GetPath(null) };
        // Banner path with the placeholder swapped, so a value still at its default is looked up
        // under the options directory rather than the base one.
        if (FileIO.CheckFileExists(option_android_tv_banner.Replace("${base_options_dir}", "${options_dir}")))
        {
            // PathCombine gets only the file name here, with no folder, because the banner's
            // default lives directly in the android folder.
            filePathInfo.Add(FileIO.PathCombine(FileIO.GetFileName(option_android_tv_banner)));
        }

        // Adaptive background set, checked from xxxhdpi down to ldpi. The listed entry uses the
        // fixed folder "icons_adaptivebg" plus only the file name, so a user path pointing at
        // another folder is still listed under this one.
        if (FileIO.CheckFileExists(option_android_icon_adaptivebg_xxxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptivebg", FileIO.GetFileName(option_android_icon_adaptivebg_xxxhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptivebg_xxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptivebg", FileIO.GetFileName(option_android_icon_adaptivebg_xxhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptivebg_xhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptivebg", FileIO.GetFileName(option_android_icon_adaptivebg_xhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptivebg_hdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptivebg", FileIO.GetFileName(option_android_icon_adaptivebg_hdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptivebg_mdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptivebg", FileIO.GetFileName(option_android_icon_adaptivebg_mdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptivebg_ldpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptivebg", FileIO.GetFileName(option_android_icon_adaptivebg_ldpi)));

        // Adaptive foreground set, in the same density order and with the same rule of fixed
        // folder plus file name, here "icons_adaptive".
        if (FileIO.CheckFileExists(option_android_icon_adaptive_xxxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptive", FileIO.GetFileName(option_android_icon_adaptive_xxxhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptive_xxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptive", FileIO.GetFileName(option_android_icon_adaptive_xxhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptive_xhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptive", FileIO.GetFileName(option_android_icon_adaptive_xhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptive_hdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptive", FileIO.GetFileName(option_android_icon_adaptive_hdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptive_mdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptive", FileIO.GetFileName(option_android_icon_adaptive_mdpi)));
        if (FileIO.CheckFileExists(option_android_icon_adaptive_ldpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons_adaptive", FileIO.GetFileName(option_android_icon_adaptive_ldpi)));

        // Plain icon set, same pattern with the fixed folder "icons".
        if (FileIO.CheckFileExists(option_android_icon_xxxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_android_icon_xxxhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_xxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_android_icon_xxhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_xhdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_android_icon_xhdpi)));
        if (FileIO.CheckFileExists(option_android_icon_hdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_android_icon_hdpi)));
        if (FileIO.CheckFileExists(option_android_icon_mdpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_android_icon_mdpi)));
        if (FileIO.CheckFileExists(option_android_icon_ldpi.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_android_icon_ldpi)));

        // Splash images: portrait first, then landscape, both listed under the fixed folder
        // "splash" and checked only after all icon sets.
        if (FileIO.CheckFileExists(option_android_splash_screens_portrait.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_android_splash_screens_portrait)));
        if (FileIO.CheckFileExists(option_android_splash_screens_landscape.Replace("${base_options_dir}", "${options_dir}")))
            filePathInfo.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_android_splash_screens_landscape)));

        // Entries are not de-duplicated. If two options in the same set resolve to the same file
        // name, that folder-and-name pair appears twice. A missing file is skipped silently rather
        // than reported.
        return filePathInfo;
    }
    
    /// <summary>
    /// The only constructor. It takes no arguments and leaves every setting at its field
    /// initializer value.
    /// </summary>
    public GMAndroidOptions()
    {
        // mName is inherited from GMOptionsBase and is fixed to "Android" here. If an instance is
        // created without running constructors, as DataContractSerializer does by its standard
        // behaviour, this assignment and the field initializers above do not run.
        mName = "Android";
    }
}
}
