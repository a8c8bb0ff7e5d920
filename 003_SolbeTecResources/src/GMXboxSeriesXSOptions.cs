/*
 * Defines the option set for the Xbox Series X|S target: each setting keeps its default in a
 * private field and is exposed through a [DataMember] property that routes reads and writes
 * through base-class helpers keyed by the option's own name. Plain values go through
 * GetConfigValue and SetConfigValueAndThrowChange, while file-path settings go through
 * GetConfigOptionPath and SetConfigOptionPath. GetAllFilePaths builds a relative file list from
 * whichever logo and splash images exist. Two static routines move a serialised JSON record
 * between format versions 0 and 1 by adding or removing the three advanced memory model keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    // XBox Series X|S options
    [DataContract]
    public class GMXboxSeriesXSOptions : GMOptionsBase
    {
        /// <summary>
        /// The value 1 matches the highest version reached by the v0-to-v1 upgrade and v1-to-v0
        /// downgrade routines at the end of the class, which add and remove the three advanced
        /// memory model keys, so keep it in step with them.
        /// </summary>
        public const int GMSCVersion = 1;

        // Gamertag name
        private string m_option_xboxseriesxs_display_name = "${project_name}";

        /// <summary>
        /// The getter returns whatever GetConfigValue yields for the backing field and the key, and
        /// the property stores nothing beyond that field. The default keeps the ${project_name}
        /// token as literal text, and this class does no substitution of it.
        /// </summary>
        [DataMember]
        public string option_xboxseriesxs_display_name
        {
            // Each key string repeats its property name exactly. The serialisation routines below
            // use the same spelling for the keys they touch, so renaming a property means changing
            // every copy of its key.
            get { return GetConfigValue(m_option_xboxseriesxs_display_name, "option_xboxseriesxs_display_name"); }
            // Every value setter in this class passes false as the third argument. The path-valued
            // options use SetConfigOptionPath instead, which takes no such flag.
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_display_name, false, "option_xboxseriesxs_display_name"); }
        }

        // Description 
        private string m_option_xboxseriesxs_description = "Your Description";

        [DataMember]
        public string option_xboxseriesxs_description
        {
            get { return GetConfigValue(m_option_xboxseriesxs_description, "option_xboxseriesxs_description"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_description, false, "option_xboxseriesxs_description"); }
        }

        // Publisher
        private string m_option_xboxseriesxs_publisher = "Company Name";

        [DataMember]
        public string option_xboxseriesxs_publisher
        {
            get { return GetConfigValue(m_option_xboxseriesxs_publisher, "option_xboxseriesxs_publisher"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_publisher, false, "option_xboxseriesxs_publisher"); }
        }

        // Publisher Display Name
        private string m_option_xboxseriesxs_publisher_display_name = "Company Display Name";

        [DataMember]
        public string option_xboxseriesxs_publisher_display_name
        {
            get { return GetConfigValue(m_option_xboxseriesxs_publisher_display_name, "option_xboxseriesxs_publisher_display_name"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_publisher_display_name, false, "option_xboxseriesxs_publisher_display_name"); }
        }

        // Version Number
        private string m_option_xboxseriesxs_version = "1.0.0.0";

        [DataMember]
        public string option_xboxseriesxs_version
        {
            get { return GetConfigValue(m_option_xboxseriesxs_version, "option_xboxseriesxs_version"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_version, false, "option_xboxseriesxs_version"); }
        }

        // Product ID 
        private string m_option_xboxseriesxs_product_id = "";

        [DataMember]
        public string option_xboxseriesxs_product_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_product_id, "option_xboxseriesxs_product_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_product_id, false, "option_xboxseriesxs_product_id"); }
        }

        // Title ID
        private string m_option_xboxseriesxs_title_id = "01234567";

        /// <summary>
        /// The ID is held as a string, so a value such as the default 01234567 keeps its leading
        /// zero, which an int would drop.
        /// </summary>
        [DataMember]
        public string option_xboxseriesxs_title_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_title_id, "option_xboxseriesxs_title_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_title_id, false, "option_xboxseriesxs_title_id"); }
        }

        // Service Conig ID
        private string m_option_xboxseriesxs_service_config_id = "00000000-0000-0000-0000-000000000000";

        [DataMember]
        public string option_xboxseriesxs_service_config_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_service_config_id, "option_xboxseriesxs_service_config_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_service_config_id, false, "option_xboxseriesxs_service_config_id"); }
        }

        // Program ID
        private string m_option_xboxseriesxs_program_id = "ExactName.InPartnerCenter";

        [DataMember]
        public string option_xboxseriesxs_program_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_program_id, "option_xboxseriesxs_program_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_program_id, false, "option_xboxseriesxs_program_id"); }
        }

        // Store ID
        private string m_option_xboxseriesxs_store_id = "";

        [DataMember]
        public string option_xboxseriesxs_store_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_store_id, "option_xboxseriesxs_store_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_store_id, false, "option_xboxseriesxs_store_id"); }
        }

        // MSAAppID
        private string m_option_xboxseriesxs_msaappid = "0000000000000000";

        [DataMember]
        public string option_xboxseriesxs_msaappid
        {
            get { return GetConfigValue(m_option_xboxseriesxs_msaappid, "option_xboxseriesxs_msaappid"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_msaappid, false, "option_xboxseriesxs_msaappid"); }
        }

        // Content ID
        private string m_option_xboxseriesxs_content_id = "";
        [DataMember]
        public string option_xboxseriesxs_content_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_content_id, "option_xboxseriesxs_content_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_content_id, false, "option_xboxseriesxs_content_id"); }
        }

        // EKBID
        private string m_option_xboxseriesxs_ekbid = "";

        [DataMember]
        public string option_xboxseriesxs_ekbid
        {
            get { return GetConfigValue(m_option_xboxseriesxs_ekbid, "option_xboxseriesxs_ekbid"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_ekbid, false, "option_xboxseriesxs_ekbid"); }
        }

        // PlayFab Party
        private string m_option_xboxseriesxs_playfab_party_id = "00000";

        /// <summary>
        /// Like the title ID, this is a string, so the five-digit default keeps its leading zeros.
        /// </summary>
        [DataMember]
        public string option_xboxseriesxs_playfab_party_id
        {
            get { return GetConfigValue(m_option_xboxseriesxs_playfab_party_id, "option_xboxseriesxs_playfab_party_id"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_playfab_party_id, false, "option_xboxseriesxs_playfab_party_id"); }
        }

        // Simplified User Model
        private bool m_option_xboxseriesxs_simplified_user_model = false;

        /// <summary>
        /// This bool defaults to false and has no Inspectable attribute, unlike the four permission
        /// options that follow.
        /// </summary>
        [DataMember]
        public bool option_xboxseriesxs_simplified_user_model
        {
            get { return GetConfigValue(m_option_xboxseriesxs_simplified_user_model, "option_xboxseriesxs_simplified_user_model"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_simplified_user_model, false, "option_xboxseriesxs_simplified_user_model"); }
        }

        // Require Xbox Live
        private bool m_option_xboxseriesxs_require_xbox_live = false;

        /// <summary>
        /// This is the first of four consecutive options, through require_audio_recording, that
        /// carry Inspectable with the permissions category string.
        /// </summary>
        [Inspectable(Category = "Inspector_Category_Permissions")]
        [DataMember]
        public bool option_xboxseriesxs_require_xbox_live
        {
            get { return GetConfigValue(m_option_xboxseriesxs_require_xbox_live, "option_xboxseriesxs_require_xbox_live"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_require_xbox_live, false, "option_xboxseriesxs_require_xbox_live"); }
        }

        // Require Game Chat
        private bool m_option_xboxseriesxs_require_game_chat = false;

        [Inspectable(Category = "Inspector_Category_Permissions")]
        [DataMember]
        public bool option_xboxseriesxs_require_game_chat
        {
            get { return GetConfigValue(m_option_xboxseriesxs_require_game_chat, "option_xboxseriesxs_require_game_chat"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_require_game_chat, false, "option_xboxseriesxs_require_game_chat"); }
        }

        // GameChat 2 Slots
        private int m_option_xboxseriesxs_game_chat_slots = 4;

        /// <summary>
        /// The slot count is a plain int with a default of 4, and no range check is made here
        /// before it is passed to the setter helper, so zero or negative values reach it unchanged.
        /// </summary>
        [Inspectable(Category = "Inspector_Category_Permissions")]
        [DataMember]
        public int option_xboxseriesxs_game_chat_slots
        {
            get { return GetConfigValue(m_option_xboxseriesxs_game_chat_slots, "option_xboxseriesxs_game_chat_slots"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_game_chat_slots, false, "option_xboxseriesxs_game_chat_slots"); }
        }

        // Require Audio Recording
        private bool m_option_xboxseriesxs_require_audio_recording = false;

        [Inspectable(Category = "Inspector_Category_Permissions")]
        [DataMember]
        public bool option_xboxseriesxs_require_audio_recording
        {
            get { return GetConfigValue(m_option_xboxseriesxs_require_audio_recording, "option_xboxseriesxs_require_audio_recording"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_require_audio_recording, false, "option_xboxseriesxs_require_audio_recording"); }
        }

        // Stats system
        private int m_option_xboxseriesxs_stats_system = 0;

        /// <summary>
        /// The value is stored as a bare int with a default of 0, and this class defines no names
        /// or valid range for its values.
        /// </summary>
        [DataMember]
        public int option_xboxseriesxs_stats_system
        {
            get { return GetConfigValue(m_option_xboxseriesxs_stats_system, "option_xboxseriesxs_stats_system"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_stats_system, false, "option_xboxseriesxs_stats_system"); }
        }

        // Service Config Manifest
        private string m_option_xboxseriesxs_service_config_manifest = "";

        /// <summary>
        /// This is the first of seven path-valued options, which use the path helpers in place of
        /// the value helpers. It starts empty, and GetAllFilePaths does not include the two
        /// manifest paths in its list.
        /// </summary>
        [DataMember]
        public string option_xboxseriesxs_service_config_manifest
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_service_config_manifest, "option_xboxseriesxs_service_config_manifest"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_service_config_manifest, "option_xboxseriesxs_service_config_manifest"); }
        }

        // Network Config Manifest
        private string m_option_xboxseriesxs_network_config_manifest = "";

        [DataMember]
        public string option_xboxseriesxs_network_config_manifest
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_network_config_manifest, "option_xboxseriesxs_network_config_manifest"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_network_config_manifest, "option_xboxseriesxs_network_config_manifest"); }
        }

        // Splash Screen
        private string m_option_xboxseriesxs_splash_screen = @"${base_options_dir}\xboxseriesxs\SplashScreen.png";

        /// <summary>
        /// The default is a verbatim string with backslash separators under the ${base_options_dir}
        /// token. GetAllFilePaths swaps that token for ${options_dir} before checking whether the
        /// file exists, and adds only the bare file name to its list.
        /// </summary>
        [Inspectable(Category = "Inspector_Category_Splash")]
        [DataMember]
        public string option_xboxseriesxs_splash_screen
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_splash_screen, "option_xboxseriesxs_splash_screen"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_splash_screen, "option_xboxseriesxs_splash_screen"); }
        }

        // Store Logo
        private string m_option_xboxseriesxs_logo_store = @"${base_options_dir}\xboxseriesxs\logos\StoreLogo.png";

        /// <summary>
        /// This is the first of six options sharing the logo category: the four image paths, the
        /// background colour and the foreground text setting.
        /// </summary>
        [Inspectable(Category = "Inspector_Category_Logo")]
        [DataMember]
        public string option_xboxseriesxs_logo_store
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_logo_store, "option_xboxseriesxs_logo_store"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_logo_store, "option_xboxseriesxs_logo_store"); }
        }

        // Small Logo
        private string m_option_xboxseriesxs_logo_small = @"${base_options_dir}\xboxseriesxs\logos\SmallLogo.png";

        [Inspectable(Category = "Inspector_Category_Logo")]
        [DataMember]
        public string option_xboxseriesxs_logo_small
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_logo_small, "option_xboxseriesxs_logo_small"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_logo_small, "option_xboxseriesxs_logo_small"); }
        }

        // Medium Logo
        private string m_option_xboxseriesxs_logo_medium = @"${base_options_dir}\xboxseriesxs\logos\Logo.png";

        [Inspectable(Category = "Inspector_Category_Logo")]
        [DataMember]

        public string option_xboxseriesxs_logo_medium
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_logo_medium, "option_xboxseriesxs_logo_medium"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_logo_medium, "option_xboxseriesxs_logo_medium"); }
        }

        // Large Logo
        private string m_option_xboxseriesxs_logo_large = @"${base_options_dir}\xboxseriesxs\logos\LargeLogo.png";

        [Inspectable(Category = "Inspector_Category_Logo")]
        [DataMember]
        public string option_xboxseriesxs_logo_large
        {
            get { return GetConfigOptionPath(m_option_xboxseriesxs_logo_large, "option_xboxseriesxs_logo_large"); }
            set { SetConfigOptionPath(value, ref m_option_xboxseriesxs_logo_large, "option_xboxseriesxs_logo_large"); }
        }

        // Logo Background Colour
        private uint m_option_xboxseriesxs_logo_background_colour = 0xff464646;

        /// <summary>
        /// A uint is used so that colours with the top bit set fit without sign trouble. The
        /// default 0xff464646 is 4282795590, above int.MaxValue (2147483647), so it would not fit
        /// in an int without an unchecked cast.
        /// </summary>
        [Inspectable(Category = "Inspector_Category_Logo")]
        [DataMember]
        public uint option_xboxseriesxs_logo_background_colour
        {
            get { return GetConfigValue(m_option_xboxseriesxs_logo_background_colour, "option_xboxseriesxs_logo_background_colour"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_logo_background_colour, false, "option_xboxseriesxs_logo_background_colour"); }
        }

        // Foreground Text
        private int m_option_xboxseriesxs_foreground_text = 0;

        /// <summary>
        /// This is a plain int with a default of 0, and this class gives no meaning to the
        /// individual values.
        /// </summary>
        [Inspectable(Category = "Inspector_Category_Logo")]
        [DataMember]
        public int option_xboxseriesxs_foreground_text
        {
            get { return GetConfigValue(m_option_xboxseriesxs_foreground_text, "option_xboxseriesxs_foreground_text"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_foreground_text, false, "option_xboxseriesxs_foreground_text"); }
        }

        // Pixel Sampling
        private bool m_option_xboxseriesxs_interpolate_pixels = true;

        /// <summary>
        /// This is the only bool option in this class whose default is true; every other flag
        /// starts as false.
        /// </summary>
        [DataMember]
        public bool option_xboxseriesxs_interpolate_pixels
        {
            get { return GetConfigValue(m_option_xboxseriesxs_interpolate_pixels, "option_xboxseriesxs_interpolate_pixels"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_interpolate_pixels, false, "option_xboxseriesxs_interpolate_pixels"); }
        }

        // Resolution Scale Type
        private int m_option_xboxseriesxs_scale = 0;

        [DataMember]
        public int option_xboxseriesxs_scale
        {
            get { return GetConfigValue(m_option_xboxseriesxs_scale, "option_xboxseriesxs_scale"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_scale, false, "option_xboxseriesxs_scale"); }
        }

        /// <summary>
        /// The page size is kept as text in the form 2048x2048, and nothing in this class parses or
        /// validates the width and height.
        /// </summary>
        private string m_option_xboxseriesxs_texture_page = "2048x2048";

        [DataMember]
        public string option_xboxseriesxs_texture_page
        {
            get { return GetConfigValue(m_option_xboxseriesxs_texture_page, "option_xboxseriesxs_texture_page"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_texture_page, false, "option_xboxseriesxs_texture_page"); }
        }

        // Support 4K - Xbox One X - Simple
        private bool m_option_xboxseriesxs_support_4k_one_x = false;

        /// <summary>
        /// This is the first of four independent 4K flags. Nothing in this class links them or
        /// prevents any combination of them being set.
        /// </summary>
        [DataMember]
        public bool option_xboxseriesxs_support_4k_one_x
        {
            get { return GetConfigValue(m_option_xboxseriesxs_support_4k_one_x, "option_xboxseriesxs_support_4k_one_x"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_one_x, false, "option_xboxseriesxs_support_4k_one_x"); }
        }

        // Support 4K - Xbox One S - Simple
        private bool m_option_xboxseriesxs_support_4k_one_s = false;

        [DataMember]
        public bool option_xboxseriesxs_support_4k_one_s
        {
            get { return GetConfigValue(m_option_xboxseriesxs_support_4k_one_s, "option_xboxseriesxs_support_4k_one_s"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_one_s, false, "option_xboxseriesxs_support_4k_one_s"); }
        }

        // Support 4K - Xbox Series X - Simple
        private bool m_option_xboxseriesxs_support_4k_sx = false;

        [DataMember]
        public bool option_xboxseriesxs_support_4k_sx
        {
            get { return GetConfigValue(m_option_xboxseriesxs_support_4k_sx, "option_xboxseriesxs_support_4k_sx"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_sx, false, "option_xboxseriesxs_support_4k_sx"); }
        }

        // Support 1080 - Xbox Series S - Simple
        private bool m_option_xboxseriesxs_support_4k_ss = false;

        [DataMember]
        public bool option_xboxseriesxs_support_4k_ss
        {
            get { return GetConfigValue(m_option_xboxseriesxs_support_4k_ss, "option_xboxseriesxs_support_4k_ss"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_support_4k_ss, false, "option_xboxseriesxs_support_4k_ss"); }
        }

        // Advanced Memory Model - Xbox One X
        private bool m_option_xboxseriesxs_advancedmemorymodel_one_x = false;

        /// <summary>
        /// This is the first of the three advanced memory model flags added by
        /// Serialisation_Upgrade_v0_to_v1. The false value that routine writes matches these field
        /// defaults, so an upgraded record and a new object agree.
        /// </summary>
        [DataMember]
        public bool option_xboxseriesxs_advancedmemorymodel_one_x
        {
            get { return GetConfigValue(m_option_xboxseriesxs_advancedmemorymodel_one_x, "option_xboxseriesxs_advancedmemorymodel_one_x"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_advancedmemorymodel_one_x, false, "option_xboxseriesxs_advancedmemorymodel_one_x"); }
        }

        // Advanced Memory Model - Xbox Series X
        private bool m_option_xboxseriesxs_advancedmemorymodel_sx = false;

        [DataMember]
        public bool option_xboxseriesxs_advancedmemorymodel_sx
        {
            get { return GetConfigValue(m_option_xboxseriesxs_advancedmemorymodel_sx, "option_xboxseriesxs_advancedmemorymodel_sx"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_advancedmemorymodel_sx, false, "option_xboxseriesxs_advancedmemorymodel_sx"); }
        }

        // Advanced Memory Model - Xbox Series S
        private bool m_option_xboxseriesxs_advancedmemorymodel_ss = false;

        [DataMember]
        public bool option_xboxseriesxs_advancedmemorymodel_ss
        {
            get { return GetConfigValue(m_option_xboxseriesxs_advancedmemorymodel_ss, "option_xboxseriesxs_advancedmemorymodel_ss"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_advancedmemorymodel_ss, false, "option_xboxseriesxs_advancedmemorymodel_ss"); }
        }

        /// <summary>
        /// The default is a block of XML comment lines joined with \n, and every line after the
        /// first begins with a space. The text is stored and returned as one string, and this class
        /// does not parse it.
        /// </summary>
        private string m_option_xboxseriesxs_languages = "<!-- Add languages you support here -->\n" +
            " <!-- os_get_language will only return languages listed -->\n" +
            " <!-- \"en-us\" is supported by default, do not add it here-->\n" +
            " <!-- See \"NLS APIs and Localization\" white paper -->\n" +
            " <!-- from developer.xboxlive.com for info -->";

        /// <summary>
        /// This is read and written like any other value option, so a multi-line string passes
        /// through the same helper pair unchanged by this class.
        /// </summary>
        [DataMember]
        public string option_xboxseriesxs_languages
        {
            get { return GetConfigValue(m_option_xboxseriesxs_languages, "option_xboxseriesxs_languages"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_languages, false, "option_xboxseriesxs_languages"); }
        }

        // Prelaunch Splash mode
        private int m_option_xboxseriesxs_pls_mode = 0;

        /// <summary>
        /// The prelaunch splash mode is an int with a default of 0, and this class attaches no
        /// meaning to particular numbers.
        /// </summary>
        [DataMember]
        public int option_xboxseriesxs_pls_mode
        {
            get { return GetConfigValue(m_option_xboxseriesxs_pls_mode, "option_xboxseriesxs_pls_mode"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_pls_mode, false, "option_xboxseriesxs_pls_mode"); }
        }

        // Xbox Prelaunch Splash size
        private int m_option_xboxseriesxs_pls_size = 0;

        /// <summary>
        /// The splash size is also a bare int with a default of 0, and no range is enforced here.
        /// </summary>
        [DataMember]
        public int option_xboxseriesxs_pls_size
        {
            get { return GetConfigValue(m_option_xboxseriesxs_pls_size, "option_xboxseriesxs_pls_size"); }
            set { SetConfigValueAndThrowChange(value, ref m_option_xboxseriesxs_pls_size, false, "option_xboxseriesxs_pls_size"); }
        }

        /// <summary>
        /// The method builds the list from the base path followed by one entry for each image
        /// option whose file is found. Duplicate names are not removed, so two logo options that
        /// point at files with the same name produce two equal entries.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            // The list always begins with whatever GetPath(null) returns, before any existence
            // checks run.
            var filePaths = new List<string>()
            {
                GetPath(null)
            };

            // The check runs on the string with the token swapped. The default path
            // ${base_options_dir}\xboxseriesxs\logos\LargeLogo.png is checked as
            // ${options_dir}\xboxseriesxs\logos\LargeLogo.png, and Replace is case-sensitive, so a
            // path without the exact token is checked unchanged.
            if (FileIO.CheckFileExists(option_xboxseriesxs_logo_large.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Only the file name is kept and joined under logos, so for the default path the
                // entry is logos with LargeLogo.png. The option's own directory part,
                // xboxseriesxs\logos, is dropped.
                filePaths.Add(FileIO.PathCombine("logos", FileIO.GetFileName(option_xboxseriesxs_logo_large)));
            }
            // The checks run in the order large, store, small and medium, so the list follows this
            // order and not the order in which the properties are declared.
            if (FileIO.CheckFileExists(option_xboxseriesxs_logo_store.Replace("${base_options_dir}", "${options_dir}")))
            {
                filePaths.Add(FileIO.PathCombine("logos", FileIO.GetFileName(option_xboxseriesxs_logo_store)));
            }
            // As with the other logos, a missing file simply adds no entry, and no error is
            // raised.
            if (FileIO.CheckFileExists(option_xboxseriesxs_logo_small.Replace("${base_options_dir}", "${options_dir}")))
            {
                filePaths.Add(FileIO.PathCombine("logos", FileIO.GetFileName(option_xboxseriesxs_logo_small)));
            }
            // The medium logo's default file name is Logo.png, so its entry becomes logos joined
            // with Logo.png.
            if (FileIO.CheckFileExists(option_xboxseriesxs_logo_medium.Replace("${base_options_dir}", "${options_dir}")))
            {
                filePaths.Add(FileIO.PathCombine("logos", FileIO.GetFileName(option_xboxseriesxs_logo_medium)));
            }
            // The splash image is checked last, using the same token swap as the logos.
            if (FileIO.CheckFileExists(option_xboxseriesxs_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                // PathCombine gets a single argument here, so the entry is the bare file name,
                // such as SplashScreen.png, at the top level rather than under logos.
                filePaths.Add(FileIO.PathCombine(FileIO.GetFileName(option_xboxseriesxs_splash_screen)));
            }

            // At most six entries come back: the base path plus up to five images. The two
            // manifest paths are never included.
            return filePaths;
        }

        public GMXboxSeriesXSOptions()
        {
            // mName is set in the constructor, while every option takes its default from its field
            // initialiser.
            mName = "Xbox Series XS";
        }

        // Serialisation upgrade: v0 to v1
        public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord rootRecord)
        {
            // The three keys are written with GMBool.False, which matches the field defaults, so
            // an upgraded record reads the same as a freshly created object for these options.
            rootRecord.Add("option_xboxseriesxs_advancedmemorymodel_one_x", GMSCJsonTree.GMBool.False);
            rootRecord.Add("option_xboxseriesxs_advancedmemorymodel_sx", GMSCJsonTree.GMBool.False);
            rootRecord.Add("option_xboxseriesxs_advancedmemorymodel_ss", GMSCJsonTree.GMBool.False);
            // The same record object that was edited in place is returned as the change result.
            return rootRecord;
        }

        // Serialisation downgrade: v1 to v0
        public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord rootRecord)
        {
            // Exactly the three keys added by the upgrade are removed and no other keys are
            // touched, so an upgrade followed by a downgrade leaves the original set of keys.
            rootRecord.Remove("option_xboxseriesxs_advancedmemorymodel_one_x");
            rootRecord.Remove("option_xboxseriesxs_advancedmemorymodel_sx");
            rootRecord.Remove("option_xboxseriesxs_advancedmemorymodel_ss");
            // As in the upgrade, the edited record itself is returned as the result.
            return rootRecord;
        }
    }
}
