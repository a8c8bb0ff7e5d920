/*
 * Holds the Xbox One build settings as serializable, change-notifying properties, and lists which
 * of their image files belong to this options set. Each option pairs a private m_ field holding
 * its default with a public property that routes reads and writes through helpers from
 * GMOptionsBase: GetConfigValue/SetConfigValueAndThrowChange for plain values,
 * GetConfigOptionPath/SetConfigOptionPath for file paths. GetAllFilePaths reads the path-valued
 * logo and splash options, checks each against the ${options_dir} location, and returns the
 * options' own path plus a location for each one found.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Resources
{
    /// <summary>
    /// DataContractSerializer writes only members marked DataMember, so values are persisted
    /// through the public properties and their helpers, never through the unmarked m_ fields
    /// directly; a new option needs both a backing field and a marked property to be saved.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class GMXBoxOneOptions : GMOptionsBase
    {
        #region General Settings

        /// <summary>
        /// Options that are written to the manifest.xml file
        /// </summary>
        string m_option_xbone_display_name = "Created with GameMaker Studio 2";
        /// <summary>
        /// Every plain option repeats this shape: the getter hands the field's current value to
        /// GetConfigValue&lt;T&gt;, and the setter passes the new value plus the field by ref so
        /// SetConfigValueAndThrowChange can assign it in place; the type argument must match the
        /// field's type.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_display_name { get { return GetConfigValue<string>(m_option_xbone_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_display_name); } }
        string m_option_xbone_description = "Your Description";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_description { get { return GetConfigValue<string>(m_option_xbone_description); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_description); } }
        string m_option_xbone_publisher = "Company Name";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_publisher { get { return GetConfigValue<string>(m_option_xbone_publisher); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_publisher); } }
        string m_option_xbone_publisher_display_name = "Company Display Name";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_publisher_display_name { get { return GetConfigValue<string>(m_option_xbone_publisher_display_name); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_publisher_display_name); } }
        /// <summary>
        /// Kept as text; nothing in this class parses or checks the four dot-separated parts.
        /// </summary>
        string m_option_xbone_version = "1.0.0.0";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_version { get { return GetConfigValue<string>(m_option_xbone_version); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_version); } }
        string m_option_xbone_product_id = "";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_product_id { get { return GetConfigValue<string>(m_option_xbone_product_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_product_id); } }
        string m_option_xbone_title_id = "01234567";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_title_id { get { return GetConfigValue<string>(m_option_xbone_title_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_title_id); } }
        string m_option_xbone_service_config_id = "00000000-0000-0000-0000-000000000000";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_service_config_id { get { return GetConfigValue<string>(m_option_xbone_service_config_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_service_config_id); } }
        /// <summary>
        /// The @ prefix has no effect here because the literal contains no backslashes; it holds
        /// the same kind of value as the service config id above.
        /// </summary>
        string m_option_xbone_program_id = @"00000000-0000-0000-0000-000000000000";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_program_id { get { return GetConfigValue<string>(m_option_xbone_program_id); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_program_id); } }

        #endregion



        #region Permissions

        /// <summary>
        /// Options that are written to the manifest.xml file
        /// </summary>
        bool m_option_xbone_require_xbox_live = false;
        /// <summary>
        /// Only options carrying Inspectable get a category; option_xbone_x_title_memory and
        /// option_xbone_stats_system below carry DataMember alone.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_xbone_require_xbox_live { get { return GetConfigValue<bool>(m_option_xbone_require_xbox_live); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_require_xbox_live); } }
        bool m_option_xbone_require_game_chat = false;
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_xbone_require_game_chat { get { return GetConfigValue<bool>(m_option_xbone_require_game_chat); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_require_game_chat); } }
        /// <summary>
        /// Any int passes through the setter as far as this class goes; no range or relation to
        /// option_xbone_require_game_chat is enforced here.
        /// </summary>
        int m_option_xbone_game_chat_slots = 4;
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Permissions")]
        public int option_xbone_game_chat_slots { get { return GetConfigValue<int>(m_option_xbone_game_chat_slots); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_game_chat_slots); } }
        bool m_option_xbone_require_audio_recording = false;
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Permissions")]
        public bool option_xbone_require_audio_recording { get { return GetConfigValue<bool>(m_option_xbone_require_audio_recording); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_require_audio_recording); } }
        int m_option_xbone_x_title_memory = 5;
        [System.Runtime.Serialization.DataMember]
        public int option_xbone_x_title_memory { get { return GetConfigValue<int>(m_option_xbone_x_title_memory); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_x_title_memory); } }
        int m_option_xbone_stats_system = 0;
        [System.Runtime.Serialization.DataMember]
        public int option_xbone_stats_system { get { return GetConfigValue<int>(m_option_xbone_stats_system); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_stats_system); } }

        #endregion



        #region Extra Media

        /// <summary>
        /// Path-valued options use GetConfigOptionPath/SetConfigOptionPath instead of the generic
        /// value helpers; both manifest paths default to empty and are not returned by
        /// GetAllFilePaths.
        /// </summary>
        string m_option_xbone_service_config_manifest = "";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_service_config_manifest { get { return GetConfigOptionPath(m_option_xbone_service_config_manifest); } set { SetConfigOptionPath(value, ref m_option_xbone_service_config_manifest); } }

        string m_option_xbone_network_config_manifest = "";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_network_config_manifest { get { return GetConfigOptionPath(m_option_xbone_network_config_manifest); } set { SetConfigOptionPath(value, ref m_option_xbone_network_config_manifest); } }

        /// <summary>
        /// The ${base_options_dir} token must stay spelled exactly like this, because
        /// GetAllFilePaths swaps that literal text for ${options_dir} before testing whether the
        /// file exists.
        /// </summary>
        string m_option_xbone_splash_screen = "${base_options_dir}\\xboxone\\SplashScreen.png";
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Splash")]
        public string option_xbone_splash_screen { get { return GetConfigOptionPath(m_option_xbone_splash_screen); } set { SetConfigOptionPath(value, ref m_option_xbone_splash_screen); } }
        /// <summary>
        /// Colours are uint values read and written through the generic value helpers, not the path
        /// helpers; the logo background below uses the same default.
        /// </summary>
        uint m_option_xbone_splash_screen_colour = 0xFF464646;
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Splash")]
        public uint option_xbone_splash_screen_colour { get { return GetConfigValue<uint>(m_option_xbone_splash_screen_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_splash_screen_colour); } }

        /// <summary>
        /// Each of the four logo paths has its own existence check in GetAllFilePaths, so adding
        /// another logo option needs a matching block there for its file to be listed.
        /// </summary>
        string m_option_xbone_logo_store = "${base_options_dir}\\xboxone\\logos\\StoreLogo.png";
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Logo")]
        public string option_xbone_logo_store { get { return GetConfigOptionPath(m_option_xbone_logo_store); } set { SetConfigOptionPath(value, ref m_option_xbone_logo_store); } }

        string m_option_xbone_logo_small = "${base_options_dir}\\xboxone\\logos\\SmallLogo.png";
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Logo")]
        public string option_xbone_logo_small { get { return GetConfigOptionPath(m_option_xbone_logo_small); } set { SetConfigOptionPath(value, ref m_option_xbone_logo_small); } }

        string m_option_xbone_logo_large = "${base_options_dir}\\xboxone\\logos\\Logo.png";
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Logo")]
        public string option_xbone_logo_large { get { return GetConfigOptionPath(m_option_xbone_logo_large); } set { SetConfigOptionPath(value, ref m_option_xbone_logo_large); } }

        string m_option_xbone_logo_wide = "${base_options_dir}\\xboxone\\logos\\WideLogo.png";
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Logo")]
        public string option_xbone_logo_wide { get { return GetConfigOptionPath(m_option_xbone_logo_wide); } set { SetConfigOptionPath(value, ref m_option_xbone_logo_wide); } }

        uint m_option_xbone_logo_background_colour = 0xFF464646;
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Logo")]
        public uint option_xbone_logo_background_colour { get { return GetConfigValue<uint>(m_option_xbone_logo_background_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_logo_background_colour); } }
        int m_option_xbone_foreground_text = 0;
        [System.Runtime.Serialization.DataMember]
        [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Logo")]
        public int option_xbone_foreground_text { get { return GetConfigValue<int>(m_option_xbone_foreground_text); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_foreground_text); } }

        bool m_option_xbone_interpolate_pixels = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_xbone_interpolate_pixels { get { return GetConfigValue<bool>(m_option_xbone_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_interpolate_pixels); } }
        int m_option_xbone_scale = 0;
        [System.Runtime.Serialization.DataMember]
        public int option_xbone_scale { get { return GetConfigValue<int>(m_option_xbone_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_scale); } }

        /// <summary>
        /// Width and height are stored together as one string and are not split or validated in
        /// this class.
        /// </summary>
        string m_option_xbone_texture_page = "2048x2048";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_texture_page { get { return GetConfigValue<string>(m_option_xbone_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_texture_page); } }
        /// <summary>
        /// The two 4K flags are independent booleans; nothing here prevents or links setting both.
        /// </summary>
        bool m_option_xbone_support_4k_one_x = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_xbone_support_4k_one_x { get { return GetConfigValue<bool>(m_option_xbone_support_4k_one_x); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_support_4k_one_x); } }
        bool m_option_xbone_support_4k_one_s = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_xbone_support_4k_one_s { get { return GetConfigValue<bool>(m_option_xbone_support_4k_one_s); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_support_4k_one_s); } }

        #endregion



        #region Extra Code

        /// <summary>
        /// Additional blocks of code to be inserted into XML files
        /// </summary>
        string m_option_xbone_ratings = "<mx:Ratings Category=\"game\">\n" +
" <!-- Insert your title ratings here -->\n" +
" <!-- See \"Title Ratings for Xbox One\" white paper -->\n" +
" <!-- from developer.xboxlive.com for details -->\n" +
" </mx:Ratings>";
        /// <summary>
        /// The default is a whole mx:Ratings element containing only placeholder comments, built
        /// from concatenated lines joined by \n with a leading space on each continuation line.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_ratings { get { return GetConfigValue<string>(m_option_xbone_ratings); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_ratings); } }
        /// <summary>
        /// Unlike the ratings default, this default is made only of XML comments, so as written it
        /// adds no elements until edited.
        /// </summary>
        string m_option_xbone_languages = "<!-- Add languages you support here -->\n" +
" <!-- os_get_language will only return languages listed -->\n" +
" <!-- \"en-us\" is supported by default, do not add it here-->\n" +
" <!-- See \"NLS APIs and Localization\" white paper -->\n" +
" <!-- from developer.xboxlive.com for info -->";
        [System.Runtime.Serialization.DataMember]
        public string option_xbone_languages { get { return GetConfigValue<string>(m_option_xbone_languages); } set { SetConfigValueAndThrowChange(value, ref m_option_xbone_languages); } }

        #endregion

        /// <summary>
        /// Field initializers run before this body, so every option already has its default when
        /// mName is set.
        /// </summary>
        public GMXBoxOneOptions()
        {
            mName = "Xbox One";
        }

        /// <summary>
        /// Returns the options' own path first, then one entry per logo or splash image whose
        /// ${options_dir} copy exists, in the order wide, store, small, large, splash; the result
        /// holds between one and six entries.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            // The options' own path is always included, even when no image file is found.
            List<string> all_paths = new List<string>() { path };

            // Existence is tested on the stored value with ${base_options_dir} replaced; for the
            // default wide logo the check is on "${options_dir}\\xboxone\\logos\\WideLogo.png",
            // while a value without the token is checked unchanged.
            if (FileIO.CheckFileExists(option_xbone_logo_wide.Replace("${base_options_dir}", "${options_dir}")))
            {
                // The listed path is rebuilt from the file name alone under this options'
                // directory, so "${options_dir}\\xboxone\\logos\\WideLogo.png" is listed as
                // GetDirectory(null)\logos\WideLogo.png, not as the checked path.
                all_paths.Add(FileIO.PathCombine(GetDirectory(null), "logos", FileIO.GetFileName(option_xbone_logo_wide)));
            }
            if (FileIO.CheckFileExists(option_xbone_logo_store.Replace("${base_options_dir}", "${options_dir}")))
            {
                all_paths.Add(FileIO.PathCombine(GetDirectory(null), "logos", FileIO.GetFileName(option_xbone_logo_store)));
            }
            if (FileIO.CheckFileExists(option_xbone_logo_small.Replace("${base_options_dir}", "${options_dir}")))
            {
                all_paths.Add(FileIO.PathCombine(GetDirectory(null), "logos", FileIO.GetFileName(option_xbone_logo_small)));
            }
            if (FileIO.CheckFileExists(option_xbone_logo_large.Replace("${base_options_dir}", "${options_dir}")))
            {
                all_paths.Add(FileIO.PathCombine(GetDirectory(null), "logos", FileIO.GetFileName(option_xbone_logo_large)));
            }
            // The splash screen gets the same existence check as the logos but is listed in a
            // different place.
            if (FileIO.CheckFileExists(option_xbone_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Unlike the logos, the splash image is listed directly under GetDirectory(null)
                // with no "logos" subfolder, e.g. GetDirectory(null)\SplashScreen.png.
                all_paths.Add(FileIO.PathCombine(GetDirectory(null), FileIO.GetFileName(option_xbone_splash_screen)));
            }

            // Entries are not de-duplicated: two logo options with the same file name yield two
            // identical paths in the list.
            return all_paths;
        }
    }
}
