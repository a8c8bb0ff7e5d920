/*
 * Describes the iOS target settings as serialisable options and lists the option files that exist
 * on disk. Each setting is a public property over a private m_ field with a default value, and
 * every read and write goes through helpers inherited from GMOptionsBase, keyed by a string copy
 * of the property name. Plain values use GetConfigValue and SetConfigValueAndThrowChange, while
 * file options use GetConfigOptionPath and SetConfigOptionPath. GetAllFilePaths reads those path
 * properties back to build a list of relative file names. Two static methods add or remove one
 * legacy key so that records can move between serialisation versions 0 and 1.
 */
namespace SolbeTec.Resources
{
    using System.Runtime.Serialization;
    using GMSCJsonLibrary.Versioning;
    using GMSCJsonTree;
    using SolbeTec.Inspector;

    /// <summary>
    /// Because the class is marked DataContract, only members tagged DataMember are serialised, and
    /// here those are the public properties. The m_ backing fields and the GMSCVersion constant are
    /// left out of the data.
    /// </summary>
    [DataContract]
    public class GMiOSOptions : GMOptionsBase
    {
        /// <summary>
        /// Version 1 is the shape that Serialisation_Upgrade_v0_to_v1 produces and that
        /// Serialisation_Downgrade_v1_to_v0 starts from. The only difference between the two shapes
        /// is the option_ios_cocoapods_checkbox key.
        /// </summary>
        public const int GMSCVersion = (int)1;

        #region General

        /// <summary>
        /// The ${project_name} token is stored as written. Nothing in this class expands it.
        /// </summary>
        private string m_option_ios_display_name = "${project_name}";

        /// <summary>
        /// DataMember sits on the property and not on the field, so serialisation reads and writes
        /// through these accessors and their base-class helpers. It does not touch
        /// m_option_ios_display_name directly.
        /// </summary>
        [DataMember]
        public string option_ios_display_name
        {
            get
            {
                // The stored field and its key are both handed to the base helper, and whatever
                // that helper returns is what callers and the serialiser see. This accessor
                // pattern repeats for every non-path option below.
                return GetConfigValue(m_option_ios_display_name, "option_ios_display_name");
            }
            set
            {
                // The field goes by ref so the helper can assign it. The key is a plain string
                // literal and not nameof, so renaming the property leaves this string, and the one
                // in the getter, unchanged unless both are edited by hand.
                SetConfigValueAndThrowChange(value, ref m_option_ios_display_name, false, "option_ios_display_name");
            }
        }

        /// <summary>
        /// The placeholder bundle identifier is kept as a literal default. No format check is made
        /// on set.
        /// </summary>
        private string m_option_ios_bundle_name = "com.company.game";

        [DataMember]
        public string option_ios_bundle_name
        {
            get
            {
                return GetConfigValue(m_option_ios_bundle_name, "option_ios_bundle_name");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_bundle_name, false, "option_ios_bundle_name");
            }
        }

        /// <summary>
        /// The version is held as a four-part string. This class never parses or validates it, so
        /// any text is accepted.
        /// </summary>
        private string m_option_ios_version = "1.0.0.0";

        [DataMember]
        public string option_ios_version
        {
            get
            {
                return GetConfigValue(m_option_ios_version, "option_ios_version");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_version, false, "option_ios_version");
            }
        }

        /// <summary>
        /// There is no initializer, so the build number starts at the int default of 0 for a newly
        /// constructed object.
        /// </summary>
        private int m_option_ios_build_number;

        [DataMember]
        public int option_ios_build_number
        {
            get
            {
                return GetConfigValue(m_option_ios_build_number, "option_ios_build_number");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_build_number, false, "option_ios_build_number");
            }
        }

        /// <summary>
        /// The leading ~ is kept literally. Nothing here turns it into a home directory.
        /// </summary>
        private string m_option_ios_output_dir = "~/gamemakerstudio2";

        [DataMember]
        public string option_ios_output_dir
        {
            get
            {
                return GetConfigValue(m_option_ios_output_dir, "option_ios_output_dir");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_output_dir, false, "option_ios_output_dir");
            }
        }

        /// <summary>
        /// The team id defaults to an empty string, not null, so callers get a string object before
        /// anything is set.
        /// </summary>
        private string m_option_ios_team_id = "";

        [DataMember]
        public string option_ios_team_id
        {
            get
            {
                return GetConfigValue(m_option_ios_team_id, "option_ios_team_id");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_team_id, false, "option_ios_team_id");
            }
        }

        /// <summary>
        /// The minimum OS version is held as text and compared with nothing in this class.
        /// </summary>
        private string m_option_ios_min_version = "10.0";

        [DataMember]
        public string option_ios_min_version
        {
            get
            {
                return GetConfigValue(m_option_ios_min_version, "option_ios_min_version");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_min_version, false, "option_ios_min_version");
            }
        }

        /// <summary>
        /// The four orientation flags all default to true and are separate bools. Nothing here
        /// stops all four from being set to false.
        /// </summary>
        private bool m_option_ios_orientation_portrait = true;

        /// <summary>
        /// Only the orientation flags and the icon paths carry Inspectable. Each group uses a
        /// shared category string, so the four orientation flags share one category.
        /// </summary>
        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_ios_orientation_portrait
        {
            get
            {
                return GetConfigValue(m_option_ios_orientation_portrait, "option_ios_orientation_portrait");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_portrait, false, "option_ios_orientation_portrait");
            }
        }

        private bool m_option_ios_orientation_portrait_flipped = true;

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_ios_orientation_portrait_flipped
        {
            get
            {
                return GetConfigValue(m_option_ios_orientation_portrait_flipped, "option_ios_orientation_portrait_flipped");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_portrait_flipped, false, "option_ios_orientation_portrait_flipped");
            }
        }

        private bool m_option_ios_orientation_landscape = true;

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_ios_orientation_landscape
        {
            get
            {
                return GetConfigValue(m_option_ios_orientation_landscape, "option_ios_orientation_landscape");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_landscape, false, "option_ios_orientation_landscape");
            }
        }

        private bool m_option_ios_orientation_landscape_flipped = true;

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Orientation")]
        public bool option_ios_orientation_landscape_flipped
        {
            get
            {
                return GetConfigValue(m_option_ios_orientation_landscape_flipped, "option_ios_orientation_landscape_flipped");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_orientation_landscape_flipped, false, "option_ios_orientation_landscape_flipped");
            }
        }

        /// <summary>
        /// The device selection is a bare int that defaults to 2. Any int is stored, since this
        /// class does no range check.
        /// </summary>
        private int m_option_ios_devices = 2;

        [DataMember]
        public int option_ios_devices
        {
            get
            {
                return GetConfigValue(m_option_ios_devices, "option_ios_devices");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_devices, false, "option_ios_devices");
            }
        }

        /// <summary>
        /// No initializer is given, so this flag starts false, as does option_ios_enable_broadcast
        /// below.
        /// </summary>
        private bool m_option_ios_defer_home_indicator;

        [DataMember]
        public bool option_ios_defer_home_indicator
        {
            get
            {
                return GetConfigValue(m_option_ios_defer_home_indicator, "option_ios_defer_home_indicator");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_defer_home_indicator, false, "option_ios_defer_home_indicator");
            }
        }

        private bool m_option_ios_enable_broadcast;

        [DataMember]
        public bool option_ios_enable_broadcast
        {
            get
            {
                return GetConfigValue(m_option_ios_enable_broadcast, "option_ios_enable_broadcast");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_enable_broadcast, false, "option_ios_enable_broadcast");
            }
        }

        #endregion General

        #region Icons

        private string m_option_ios_icon_iphone_app_120 = "${base_options_dir}\\ios\\icons\\app\\iphone_120.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_app_120
        {
            get
            {
                // Path options are read through GetConfigOptionPath, not GetConfigValue. This is
                // the value that GetAllFilePaths later rewrites and checks.
                return GetConfigOptionPath(m_option_ios_icon_iphone_app_120, "option_ios_icon_iphone_app_120");
            }
            set
            {
                // Unlike the value setters, SetConfigOptionPath takes no bool argument. Only the
                // new value, the ref field and the key are passed.
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_app_120, "option_ios_icon_iphone_app_120");
            }
        }

        private string m_option_ios_icon_iphone_app_180 = "${base_options_dir}\\ios\\icons\\app\\iphone_180.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_app_180
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_app_180, "option_ios_icon_iphone_app_180");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_app_180, "option_ios_icon_iphone_app_180");
            }
        }

        private string m_option_ios_icon_ipad_app_76 = "${base_options_dir}\\ios\\icons\\app\\ipad_76.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_app_76
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_app_76, "option_ios_icon_ipad_app_76");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_app_76, "option_ios_icon_ipad_app_76");
            }
        }

        private string m_option_ios_icon_ipad_app_152 = "${base_options_dir}\\ios\\icons\\app\\ipad_152.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_app_152
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_app_152, "option_ios_icon_ipad_app_152");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_app_152, "option_ios_icon_ipad_app_152");
            }
        }

        /// <summary>
        /// The iPad Pro icon sits in the same app folder as the other app icons, so GetAllFilePaths
        /// lists it under icons/app.
        /// </summary>
        private string m_option_ios_icon_ipad_pro_app_167 = "${base_options_dir}\\ios\\icons\\app\\ipad_pro_167.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_pro_app_167
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_pro_app_167, "option_ios_icon_ipad_pro_app_167");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_pro_app_167, "option_ios_icon_ipad_pro_app_167");
            }
        }

        /// <summary>
        /// Notification icons live under icons\notification. The iPhone and iPad variants differ
        /// only in file name, for example iphone_40.png and ipad_40.png.
        /// </summary>
        private string m_option_ios_icon_iphone_notification_40 = "${base_options_dir}\\ios\\icons\\notification\\iphone_40.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_notification_40
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_notification_40, "option_ios_icon_iphone_notification_40");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_notification_40, "option_ios_icon_iphone_notification_40");
            }
        }

        private string m_option_ios_icon_iphone_notification_60 = "${base_options_dir}\\ios\\icons\\notification\\iphone_60.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_notification_60
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_notification_60, "option_ios_icon_iphone_notification_60");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_notification_60, "option_ios_icon_iphone_notification_60");
            }
        }

        private string m_option_ios_icon_ipad_notification_20 = "${base_options_dir}\\ios\\icons\\notification\\ipad_20.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_notification_20
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_notification_20, "option_ios_icon_ipad_notification_20");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_notification_20, "option_ios_icon_ipad_notification_20");
            }
        }

        private string m_option_ios_icon_ipad_notification_40 = "${base_options_dir}\\ios\\icons\\notification\\ipad_40.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_notification_40
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_notification_40, "option_ios_icon_ipad_notification_40");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_notification_40, "option_ios_icon_ipad_notification_40");
            }
        }

        /// <summary>
        /// Spotlight icons follow the same layout in icons\spotlight. Their file names stay
        /// distinct because of the iphone_ and ipad_ prefixes, even where sizes match.
        /// </summary>
        private string m_option_ios_icon_iphone_spotlight_80 = "${base_options_dir}\\ios\\icons\\spotlight\\iphone_80.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_spotlight_80
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_spotlight_80, "option_ios_icon_iphone_spotlight_80");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_spotlight_80, "option_ios_icon_iphone_spotlight_80");
            }
        }

        private string m_option_ios_icon_iphone_spotlight_120 = "${base_options_dir}\\ios\\icons\\spotlight\\iphone_120.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_spotlight_120
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_spotlight_120, "option_ios_icon_iphone_spotlight_120");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_spotlight_120, "option_ios_icon_iphone_spotlight_120");
            }
        }

        private string m_option_ios_icon_ipad_spotlight_40 = "${base_options_dir}\\ios\\icons\\spotlight\\ipad_40.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_spotlight_40
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_spotlight_40, "option_ios_icon_ipad_spotlight_40");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_spotlight_40, "option_ios_icon_ipad_spotlight_40");
            }
        }

        private string m_option_ios_icon_ipad_spotlight_80 = "${base_options_dir}\\ios\\icons\\spotlight\\ipad_80.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_spotlight_80
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_spotlight_80, "option_ios_icon_ipad_spotlight_80");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_spotlight_80, "option_ios_icon_ipad_spotlight_80");
            }
        }

        /// <summary>
        /// The iPhone and iPad settings icons both come in a 58 size. They stay separate entries
        /// only because their file names differ, iphone_58.png and ipad_58.png.
        /// </summary>
        private string m_option_ios_icon_iphone_settings_58 = "${base_options_dir}\\ios\\icons\\settings\\iphone_58.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_settings_58
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_settings_58, "option_ios_icon_iphone_settings_58");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_settings_58, "option_ios_icon_iphone_settings_58");
            }
        }

        private string m_option_ios_icon_iphone_settings_87 = "${base_options_dir}\\ios\\icons\\settings\\iphone_87.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_iphone_settings_87
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_iphone_settings_87, "option_ios_icon_iphone_settings_87");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_iphone_settings_87, "option_ios_icon_iphone_settings_87");
            }
        }

        private string m_option_ios_icon_ipad_settings_29 = "${base_options_dir}\\ios\\icons\\settings\\ipad_29.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_settings_29
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_settings_29, "option_ios_icon_ipad_settings_29");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_settings_29, "option_ios_icon_ipad_settings_29");
            }
        }

        private string m_option_ios_icon_ipad_settings_58 = "${base_options_dir}\\ios\\icons\\settings\\ipad_58.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_ipad_settings_58
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_ipad_settings_58, "option_ios_icon_ipad_settings_58");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_ipad_settings_58, "option_ios_icon_ipad_settings_58");
            }
        }

        private string m_option_ios_icon_itunes_artwork_1024 = "${base_options_dir}\\ios\\icons\\itunes\\itunes_1024.png";

        [DataMember]
        [Inspectable(Category = "Inspector_Category_Icons")]
        public string option_ios_icon_itunes_artwork_1024
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_icon_itunes_artwork_1024, "option_ios_icon_itunes_artwork_1024");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_icon_itunes_artwork_1024, "option_ios_icon_itunes_artwork_1024");
            }
        }

        #endregion Icons

        #region Launch

        /// <summary>
        /// The u suffix makes the literal a uint, matching the field type, so the uint overloads of
        /// the get and set helpers are chosen.
        /// </summary>
        private uint m_option_ios_splashscreen_background_colour = 0x000000ffu;

        [DataMember]
        public uint option_ios_splashscreen_background_colour
        {
            get
            {
                return GetConfigValue(m_option_ios_splashscreen_background_colour, "option_ios_splashscreen_background_colour");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_splashscreen_background_colour, false, "option_ios_splashscreen_background_colour");
            }
        }

        /// <summary>
        /// This is a path option like the icons, but it has no Inspectable attribute.
        /// GetAllFilePaths lists it under splash.
        /// </summary>
        private string m_option_ios_launchscreen_image = "${base_options_dir}\\ios\\splash\\launchscreen.png";

        [DataMember]
        public string option_ios_launchscreen_image
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_launchscreen_image, "option_ios_launchscreen_image");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_launchscreen_image, "option_ios_launchscreen_image");
            }
        }

        /// <summary>
        /// The landscape variant shares the splash folder. It differs from the portrait default
        /// only by the -landscape suffix in its file name.
        /// </summary>
        private string m_option_ios_launchscreen_image_landscape = "${base_options_dir}\\ios\\splash\\launchscreen-landscape.png";

        [DataMember]
        public string option_ios_launchscreen_image_landscape
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_launchscreen_image_landscape, "option_ios_launchscreen_image_landscape");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_launchscreen_image_landscape, "option_ios_launchscreen_image_landscape");
            }
        }

        /// <summary>
        /// The fill mode is an int that starts at 0, since there is no initializer. This class
        /// gives no meaning to its values.
        /// </summary>
        private int m_option_ios_launchscreen_fill;

        [DataMember]
        public int option_ios_launchscreen_fill
        {
            get
            {
                return GetConfigValue(m_option_ios_launchscreen_fill, "option_ios_launchscreen_fill");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_launchscreen_fill, false, "option_ios_launchscreen_fill");
            }
        }

        #endregion Launch

        #region Graphics

        /// <summary>
        /// Pixel interpolation defaults to true. The ipad1 half-texture flag below defaults to
        /// false.
        /// </summary>
        private bool m_option_ios_interpolate_pixels = true;

        [DataMember]
        public bool option_ios_interpolate_pixels
        {
            get
            {
                return GetConfigValue(m_option_ios_interpolate_pixels, "option_ios_interpolate_pixels");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_interpolate_pixels, false, "option_ios_interpolate_pixels");
            }
        }

        private bool m_option_ios_half_ipad1_textures;

        [DataMember]
        public bool option_ios_half_ipad1_textures
        {
            get
            {
                return GetConfigValue(m_option_ios_half_ipad1_textures, "option_ios_half_ipad1_textures");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_half_ipad1_textures, false, "option_ios_half_ipad1_textures");
            }
        }

        /// <summary>
        /// The scale is an int defaulting to 0 and passed through unchanged.
        /// </summary>
        private int m_option_ios_scale;

        [DataMember]
        public int option_ios_scale
        {
            get
            {
                return GetConfigValue(m_option_ios_scale, "option_ios_scale");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_scale, false, "option_ios_scale");
            }
        }

        /// <summary>
        /// The texture page size is one string such as 2048x2048, not two ints. Nothing here splits
        /// or checks it.
        /// </summary>
        private string m_option_ios_texture_page = "2048x2048";

        [DataMember]
        public string option_ios_texture_page
        {
            get
            {
                return GetConfigValue(m_option_ios_texture_page, "option_ios_texture_page");
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ios_texture_page, false, "option_ios_texture_page");
            }
        }

        #endregion Graphics

        #region Publishing

        /// <summary>
        /// The Podfile defaults use ${options_dir}, not ${base_options_dir}, so the token swap in
        /// GetAllFilePaths leaves these two paths as they are.
        /// </summary>
        private string m_option_ios_podfile_path = "${options_dir}\\ios\\Podfile";

        [DataMember]
        public string option_ios_podfile_path
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_podfile_path, "option_ios_podfile_path");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_podfile_path, "option_ios_podfile_path");
            }
        }

        private string m_option_ios_podfile_lock_path = "${options_dir}\\ios\\Podfile.lock";

        [DataMember]
        public string option_ios_podfile_lock_path
        {
            get
            {
                return GetConfigOptionPath(m_option_ios_podfile_lock_path, "option_ios_podfile_lock_path");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ios_podfile_lock_path, "option_ios_podfile_lock_path");
            }
        }

        #endregion Publishing

        /// <summary>
        /// Initializes a new instance of the <see cref="GMiOSOptions"/> class.
        /// </summary>
        public GMiOSOptions()
        {
            // Field initializers run before this body, so every default above is already in place
            // when the inherited mName is set to "iOS".
            mName = "iOS";
        }

        /// <summary>
        /// Gets All File Paths for this type
        /// </summary>
        /// <returns>List of paths</returns>
        public override System.Collections.Generic.List<string> GetAllFilePaths()
        {
            // The list is seeded with GetPath(null) before any file check. The result therefore
            // always has at least one entry, even if no option file exists.
            System.Collections.Generic.List<string> files = new System.Collections.Generic.List<string>
            {
                GetPath(null),
            };

            // Each block swaps the ${base_options_dir} token for ${options_dir} and checks that
            // the file exists. If it does, the block adds a folder-relative name. For the default
            // landscape splash, the check runs on
            // ${options_dir}\ios\splash\launchscreen-landscape.png, and the added entry is splash
            // combined with launchscreen-landscape.png. String.Replace is ordinal and
            // case-sensitive, so a token written in different case is checked unchanged.
            if (FileIO.CheckFileExists(option_ios_launchscreen_image_landscape.Replace("${base_options_dir}", "${options_dir}")))
            {
                // The folder added is the fixed literal splash and not taken from the stored path.
                // A launch image set to some other folder is still listed under splash with only
                // its file name kept.
                files.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_ios_launchscreen_image_landscape)));
            }
            // The file name comes from the un-swapped property value. Only the last path segment
            // is used, so the token swap does not affect the listed name.
            if (FileIO.CheckFileExists(option_ios_launchscreen_image.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_ios_launchscreen_image)));
            }
            // A three-part PathCombine nests the artwork under icons and then itunes, mirroring
            // the folder in the default path.
            if (FileIO.CheckFileExists(option_ios_icon_itunes_artwork_1024.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "itunes", FileIO.GetFileName(option_ios_icon_itunes_artwork_1024)));
            }
            // The blocks run in the reverse of the declaration order, settings icons before
            // spotlight and so on. The returned list follows this fixed order, not the on-disk
            // layout.
            if (FileIO.CheckFileExists(option_ios_icon_ipad_settings_58.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "settings", FileIO.GetFileName(option_ios_icon_ipad_settings_58)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_settings_29.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "settings", FileIO.GetFileName(option_ios_icon_ipad_settings_29)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_settings_87.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "settings", FileIO.GetFileName(option_ios_icon_iphone_settings_87)));
            }
            // The iPhone and iPad settings icons both land in icons/settings. If two options were
            // pointed at files with the same name, both checks would pass and the list would hold
            // the same entry twice, since List does not remove duplicates.
            if (FileIO.CheckFileExists(option_ios_icon_iphone_settings_58.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "settings", FileIO.GetFileName(option_ios_icon_iphone_settings_58)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_spotlight_80.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "spotlight", FileIO.GetFileName(option_ios_icon_ipad_spotlight_80)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_spotlight_40.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "spotlight", FileIO.GetFileName(option_ios_icon_ipad_spotlight_40)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_spotlight_120.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "spotlight", FileIO.GetFileName(option_ios_icon_iphone_spotlight_120)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_spotlight_80.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "spotlight", FileIO.GetFileName(option_ios_icon_iphone_spotlight_80)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_notification_40.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "notification", FileIO.GetFileName(option_ios_icon_ipad_notification_40)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_notification_20.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "notification", FileIO.GetFileName(option_ios_icon_ipad_notification_20)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_notification_60.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "notification", FileIO.GetFileName(option_ios_icon_iphone_notification_60)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_notification_40.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "notification", FileIO.GetFileName(option_ios_icon_iphone_notification_40)));
            }
            // The iPad Pro icon goes to icons/app alongside the ipad and iphone app icons,
            // matching its default folder.
            if (FileIO.CheckFileExists(option_ios_icon_ipad_pro_app_167.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "app", FileIO.GetFileName(option_ios_icon_ipad_pro_app_167)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_app_152.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "app", FileIO.GetFileName(option_ios_icon_ipad_app_152)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_ipad_app_76.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "app", FileIO.GetFileName(option_ios_icon_ipad_app_76)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_app_180.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "app", FileIO.GetFileName(option_ios_icon_iphone_app_180)));
            }
            if (FileIO.CheckFileExists(option_ios_icon_iphone_app_120.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("icons", "app", FileIO.GetFileName(option_ios_icon_iphone_app_120)));
            }
            // For the Podfile the Replace finds no ${base_options_dir} token in the default, so
            // the existence check uses the ${options_dir} path as stored.
            if (FileIO.CheckFileExists(option_ios_podfile_path.Replace("${base_options_dir}", "${options_dir}")))
            {
                // With a single argument PathCombine yields just the file name, so Podfile and
                // Podfile.lock are listed at the root of the options folder with no subfolder.
                files.Add(FileIO.PathCombine(FileIO.GetFileName(option_ios_podfile_path)));
            }
            if (FileIO.CheckFileExists(option_ios_podfile_lock_path.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine(FileIO.GetFileName(option_ios_podfile_lock_path)));
            }

            // The list holds GetPath(null) followed by one entry for each existing file among the
            // 23 checked options, the 2 splash images, 19 icons and 2 Podfiles, each added at most
            // once per call.
            return files;
        }

        #region Versioning

        /// <summary>
        /// Upgrade v0 to v1 serialisation changes
        /// </summary>
        /// <param name="rootRecord">Base assuming GMRecord</param>
        /// <returns>Altered GMRecord</returns>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Upgrading to version 1 only drops the legacy cocoapods key. Every other member of
            // the record is left as it was.
            rootRecord.Remove("option_ios_cocoapods_checkbox");
            // The same record is edited in place and returned through a conversion to
            // VersionChangeResult.
            return rootRecord;
        }

        /// <summary>
        /// Downgrade v1 to v0 serialisation changes
        /// </summary>
        /// <param name="rootRecord">Base assuming GMRecord</param>
        /// <returns>Altered GMRecord</returns>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            // Downgrading re-adds the key with a fixed GMBool.True. Any value the record held
            // before an earlier upgrade is not restored, so a v0 to v1 to v0 round trip always
            // comes back as true.
            rootRecord.Add("option_ios_cocoapods_checkbox", GMBool.True);
            // The record goes back through the same conversion to VersionChangeResult as the
            // upgrade.
            return rootRecord;
        }

        #endregion Versioning
    }
}
