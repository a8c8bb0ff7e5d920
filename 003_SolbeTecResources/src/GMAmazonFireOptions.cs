/*
 * Holds the Amazon Fire target's build settings as a data-contract object whose public properties
 * are all marked [DataMember], so a data-contract serializer reads and writes them through the
 * accessors rather than the private fields. Each plain getter passes its backing field and a key
 * string to the inherited GetConfigValue and returns the result. Each plain setter passes the new
 * value and the field by reference to the inherited SetConfigValueAndThrowChange, so that helper,
 * not this class, assigns the field. Image settings use the GetConfigOptionPath and
 * SetConfigOptionPath pair instead. GetAllFilePaths reads those image properties to list the files
 * in the options directory that belong to this target.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GameMaker.Projects;

namespace SolbeTec.Resources
{
    /// <summary>
    /// With [DataContract], only members marked [DataMember] take part in serialization. The
    /// private m_ fields below are unmarked, so they never appear under their own names and reach
    /// the output only through the properties, with each property's name as its data member name.
    /// </summary>
    [DataContract]
    public class GMAmazonFireOptions : GMOptionsBase
    {
        /// <summary>
        /// These initializers set the starting state of a new instance. Afterwards a field changes
        /// only through its setter's ref argument, and its getter passes the field's current value
        /// to the helper together with the key.
        /// </summary>
        private bool		m_option_amazonfire_sync_android = false;
        /// <summary>
        /// The default display name is the literal token "${project_name}". Nothing in this class
        /// substitutes it, so it is stored and returned in that form.
        /// </summary>
        private string		m_option_amazonfire_display_name = "${project_name}";
        private string		m_option_amazonfire_version = "1.0.0.0";
        private bool		m_option_amazonfire_tools_from_version = false;
        /// <summary>
        /// The build tools, support library and the three SDK settings are kept as plain strings.
        /// This class never parses them, so text in any format passes straight through to the
        /// helpers.
        /// </summary>
        private string		m_option_amazonfire_build_tools = "";
        private string		m_option_amazonfire_support_lib = "";
        private string		m_option_amazonfire_target_sdk = "";
        private string		m_option_amazonfire_minimum_sdk = "";
        private string		m_option_amazonfire_compile_sdk = "";
        /// <summary>
        /// The three package parts start as "com", "company" and "game". Each part is stored and
        /// set on its own, and no code here joins them or checks their characters.
        /// </summary>
        private string		m_option_amazonfire_package_domain = "com";
        private string		m_option_amazonfire_package_company = "company";
        private string		m_option_amazonfire_package_product = "game";
        /// <summary>
        /// All four orientation flags start true. No code here requires that at least one of them
        /// stays set.
        /// </summary>
        private bool		m_option_amazonfire_orient_portrait = true;
        private bool		m_option_amazonfire_orient_portrait_flipped = true;
        private bool		m_option_amazonfire_orient_landscape = true;
        private bool		m_option_amazonfire_orient_landscape_flipped = true;
        private bool		m_option_amazonfire_gamepad_support = true;
        private bool		m_option_amazonfire_lint = false;
        /// <summary>
        /// The install location and sleep margin are ints with no range check in this class. Any
        /// int the setter receives is forwarded unchanged to SetConfigValueAndThrowChange.
        /// </summary>
        private int			m_option_amazonfire_install_location = 0;
        private int			m_option_amazonfire_sleep_margin = 4;
        /// <summary>
        /// Both splash defaults begin with the "${base_options_dir}" token. GetAllFilePaths depends
        /// on that prefix, because it swaps the prefix for "${options_dir}" before testing whether
        /// the file exists.
        /// </summary>
        private string		m_option_amazonfire_splash_screens_landscape = @"${base_options_dir}\amazonfire\splash\landscape.png";
        private string		m_option_amazonfire_splash_screens_portrait = @"${base_options_dir}\amazonfire\splash\portrait.png";
        private int			m_option_amazonfire_splash_time = 0;
        private int			m_option_amazonfire_launchscreen_fill = 0;
        /// <summary>
        /// The splash background colour is an unsigned 32-bit value, so its getter and setter call
        /// the generic helpers with uint rather than int.
        /// </summary>
        private uint		m_option_amazonfire_splashscreen_background_colour = 0x000000FF;
        private string		m_option_amazonfire_tv_banner = @"${base_options_dir}\amazonfire\tv_banner.png";
        /// <summary>
        /// The texture page size is kept as the text "2048x2048" and not as two numbers, so this
        /// class never checks its format.
        /// </summary>
        private string		m_option_amazonfire_texture_page = "2048x2048";
        private bool		m_option_amazonfire_interpolate_pixels = false;
        private int         m_option_amazonfire_screen_depth = 0;
        private int			m_option_amazonfire_scale = 0;
        /// <summary>
        /// The icon defaults point into an android\icons folder, not an amazonfire one.
        /// GetAllFilePaths still lists each icon under "icons" by its bare file name, so the folder
        /// a default points to does not change the entry it produces.
        /// </summary>
        private string		m_option_amazonfire_icon_ldpi = @"${base_options_dir}\android\icons\ldpi.png";
        private string		m_option_amazonfire_icon_mdpi = @"${base_options_dir}\android\icons\mdpi.png";
        private string		m_option_amazonfire_icon_hdpi = @"${base_options_dir}\android\icons\hdpi.png";
        private string		m_option_amazonfire_icon_xhdpi = @"${base_options_dir}\android\icons\xhdpi.png";
        private string		m_option_amazonfire_icon_xxhdpi = @"${base_options_dir}\android\icons\xxhdpi.png";
        private string		m_option_amazonfire_icon_xxxhdpi = @"${base_options_dir}\android\icons\xxxhdpi.png";
        /// <summary>
        /// Of the six permission flags, only internet and bluetooth start true.
        /// </summary>
        private bool		m_option_amazonfire_permission_write_external_storage = false;
        private bool		m_option_amazonfire_permission_read_phone_state = false;
        private bool		m_option_amazonfire_permission_network_state = false;
        private bool		m_option_amazonfire_permission_internet = true;
        private bool		m_option_amazonfire_permission_bluetooth = true;
        private bool		m_option_amazonfire_permission_record_audio = false;
        /// <summary>
        /// This string is held as raw text with no validation here, and it starts out as an empty
        /// string.
        /// </summary>
        private string		m_option_amazonfire_application_tag_inject = "";


        /// <summary>
        /// The constructor sets only the inherited mName. Every other setting comes from the field
        /// initializers, which run before this body.
        /// </summary>
        public GMAmazonFireOptions()
        {
            mName = "Amazon Fire";
        }

        /// <summary>
        /// Every property follows the same pattern: a [DataMember] plus a key string identical to
        /// the property name. The key is the only way the base helpers can tell the settings apart.
        /// If you rename a property without changing its key, or the reverse, the serialized name
        /// and the helper key no longer match.
        /// </summary>
        [DataMember]
        public bool option_amazonfire_sync_android
        {
            get
            {
                // The getter returns whatever GetConfigValue yields for this field and key, not
                // the field itself. Every read therefore goes through the base class.
                return GetConfigValue<bool>(m_option_amazonfire_sync_android, "option_amazonfire_sync_android");
            }
            set
            {
                // The field is passed by ref, so the helper decides whether to write it. The third
                // argument is false in every SetConfigValueAndThrowChange call in this class.
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_sync_android, false, "option_amazonfire_sync_android");
            }
        }

        [DataMember]
        public string option_amazonfire_display_name
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_display_name, "option_amazonfire_display_name");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_display_name, false, "option_amazonfire_display_name");
            }
        }

        [DataMember]
        public string option_amazonfire_version
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_version, "option_amazonfire_version");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_version, false, "option_amazonfire_version");
            }
        }

        /// <summary>
        /// Like the other flags, this bool goes through the generic helpers with type argument
        /// bool. The key string must keep matching the property name.
        /// </summary>
        [DataMember]
        public bool option_amazonfire_tools_from_version
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_tools_from_version, "option_amazonfire_tools_from_version");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_tools_from_version, false, "option_amazonfire_tools_from_version");
            }
        }
        [DataMember]
        public string option_amazonfire_build_tools
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_build_tools, "option_amazonfire_build_tools");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_build_tools, false, "option_amazonfire_build_tools");
            }
        }

        [DataMember]
        public string option_amazonfire_support_lib
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_support_lib, "option_amazonfire_support_lib");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_support_lib, false, "option_amazonfire_support_lib");
            }
        }

        /// <summary>
        /// The target, minimum and compile SDK properties are independent strings. No code here
        /// compares them or checks their order.
        /// </summary>
        [DataMember]
        public string option_amazonfire_target_sdk
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_target_sdk, "option_amazonfire_target_sdk");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_target_sdk, false, "option_amazonfire_target_sdk");
            }
        }

        [DataMember]
        public string option_amazonfire_minimum_sdk
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_minimum_sdk, "option_amazonfire_minimum_sdk");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_minimum_sdk, false, "option_amazonfire_minimum_sdk");
            }
        }
        [DataMember]
        public string option_amazonfire_compile_sdk
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_compile_sdk, "option_amazonfire_compile_sdk");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_compile_sdk, false, "option_amazonfire_compile_sdk");
            }
        }


        /// <summary>
        /// The domain, company and product parts each have their own key. A caller that needs all
        /// three must read three properties.
        /// </summary>
        [DataMember]
        public string option_amazonfire_package_domain
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_package_domain, "option_amazonfire_package_domain");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_package_domain, false, "option_amazonfire_package_domain");
            }
        }

        [DataMember]
        public string option_amazonfire_package_company
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_package_company, "option_amazonfire_package_company");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_package_company, false, "option_amazonfire_package_company");
            }
        }

        [DataMember]
        public string option_amazonfire_package_product
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_package_product, "option_amazonfire_package_product");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_package_product, false, "option_amazonfire_package_product");
            }
        }

        /// <summary>
        /// Each orientation property is read and written on its own. No setter here looks at the
        /// other three flags.
        /// </summary>
        [DataMember]
        public bool option_amazonfire_orient_portrait
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_orient_portrait, "option_amazonfire_orient_portrait");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_orient_portrait, false, "option_amazonfire_orient_portrait");
            }
        }

        [DataMember]
        public bool option_amazonfire_orient_portrait_flipped
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_orient_portrait_flipped, "option_amazonfire_orient_portrait_flipped");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_orient_portrait_flipped, false, "option_amazonfire_orient_portrait_flipped");
            }
        }

        [DataMember]
        public bool option_amazonfire_orient_landscape
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_orient_landscape, "option_amazonfire_orient_landscape");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_orient_landscape, false, "option_amazonfire_orient_landscape");
            }
        }

        [DataMember]
        public bool option_amazonfire_orient_landscape_flipped
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_orient_landscape_flipped, "option_amazonfire_orient_landscape_flipped");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_orient_landscape_flipped, false, "option_amazonfire_orient_landscape_flipped");
            }
        }

        [DataMember]
        public bool option_amazonfire_gamepad_support
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_gamepad_support, "option_amazonfire_gamepad_support");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_gamepad_support, false, "option_amazonfire_gamepad_support");
            }
        }

        [DataMember]
        public bool option_amazonfire_lint
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_lint, "option_amazonfire_lint");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_lint, false, "option_amazonfire_lint");
            }
        }

        /// <summary>
        /// An int property uses GetConfigValue&lt;int&gt;. Changing the field's type also requires
        /// changing both type arguments so they keep matching the ref parameter.
        /// </summary>
        [DataMember]
        public int option_amazonfire_install_location
        {
            get
            {
                return GetConfigValue<int>(m_option_amazonfire_install_location, "option_amazonfire_install_location");
            }
            set
            {
                SetConfigValueAndThrowChange<int>(value, ref m_option_amazonfire_install_location, false, "option_amazonfire_install_location");
            }
        }

        [DataMember]
        public int option_amazonfire_sleep_margin
        {
            get
            {
                return GetConfigValue<int>(m_option_amazonfire_sleep_margin, "option_amazonfire_sleep_margin");
            }
            set
            {
                SetConfigValueAndThrowChange<int>(value, ref m_option_amazonfire_sleep_margin, false, "option_amazonfire_sleep_margin");
            }
        }

        /// <summary>
        /// Path-valued properties use GetConfigOptionPath and SetConfigOptionPath, which take no
        /// third argument, unlike the generic setter. GetAllFilePaths reads this getter's result,
        /// so what it returns determines whether the landscape splash is listed.
        /// </summary>
        [DataMember]
        public string option_amazonfire_splash_screens_landscape
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_splash_screens_landscape, "option_amazonfire_splash_screens_landscape");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_splash_screens_landscape, "option_amazonfire_splash_screens_landscape");
            }
        }

        [DataMember]
        public string option_amazonfire_splash_screens_portrait
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_splash_screens_portrait, "option_amazonfire_splash_screens_portrait");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_splash_screens_portrait, "option_amazonfire_splash_screens_portrait");
            }
        }

        /// <summary>
        /// The splash time and launch screen fill are plain ints. Their getters and setters use the
        /// generic helpers, not the path helpers used by the splash image properties.
        /// </summary>
        [DataMember]
        public int option_amazonfire_splash_time
        {
            get
            {
                return GetConfigValue<int>(m_option_amazonfire_splash_time, "option_amazonfire_splash_time");
            }
            set
            {
                SetConfigValueAndThrowChange<int>(value, ref m_option_amazonfire_splash_time, false, "option_amazonfire_splash_time");
            }
        }

        [DataMember]
        public int option_amazonfire_launchscreen_fill
        {
            get
            {
                return GetConfigValue<int>(m_option_amazonfire_launchscreen_fill, "option_amazonfire_launchscreen_fill");
            }
            set
            {
                SetConfigValueAndThrowChange<int>(value, ref m_option_amazonfire_launchscreen_fill, false, "option_amazonfire_launchscreen_fill");
            }
        }

        /// <summary>
        /// The uint type argument must match the field's type, because the setter passes the field
        /// by ref.
        /// </summary>
        [DataMember]
        public uint option_amazonfire_splashscreen_background_colour
        {
            get
            {
                return GetConfigValue<uint>(m_option_amazonfire_splashscreen_background_colour, "option_amazonfire_splashscreen_background_colour");
            }
            set
            {
                SetConfigValueAndThrowChange<uint>(value, ref m_option_amazonfire_splashscreen_background_colour, false, "option_amazonfire_splashscreen_background_colour");
            }
        }

        /// <summary>
        /// GetAllFilePaths lists the TV banner by its bare file name, without the "icons" or
        /// "splash" subfolder the other images get.
        /// </summary>
        [DataMember]
        public string option_amazonfire_tv_banner
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_tv_banner, "option_amazonfire_tv_banner");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_tv_banner, "option_amazonfire_tv_banner");
            }
        }

        /// <summary>
        /// This flag and the screen depth and scale settings below use the generic helpers. None of
        /// them is read by GetAllFilePaths.
        /// </summary>
        [DataMember]
        public bool option_amazonfire_interpolate_pixels
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_interpolate_pixels, "option_amazonfire_interpolate_pixels");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_interpolate_pixels, false, "option_amazonfire_interpolate_pixels");
            }
        }

        [DataMember]
        public int option_amazonfire_screen_depth
        {
            get
            {
                return GetConfigValue<int>(m_option_amazonfire_screen_depth, "option_amazonfire_screen_depth");
            }
            set
            {
                SetConfigValueAndThrowChange<int>(value, ref m_option_amazonfire_screen_depth, false, "option_amazonfire_screen_depth");
            }
        }

        [DataMember]
        public int option_amazonfire_scale
        {
            get
            {
                return GetConfigValue<int>(m_option_amazonfire_scale, "option_amazonfire_scale");
            }
            set
            {
                SetConfigValueAndThrowChange<int>(value, ref m_option_amazonfire_scale, false, "option_amazonfire_scale");
            }
        }


        /// <summary>
        /// The texture page setting uses the generic string helpers, not the path helpers, so it is
        /// not treated as a file location.
        /// </summary>
        [DataMember]
        public string option_amazonfire_texture_page
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_texture_page, "option_amazonfire_texture_page");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_texture_page, false, "option_amazonfire_texture_page");
            }
        }

        /// <summary>
        /// All six icon properties use the path helpers. GetAllFilePaths checks them from the
        /// highest density to the lowest, the reverse of their order here.
        /// </summary>
        [DataMember]
        public string option_amazonfire_icon_ldpi
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_icon_ldpi, "option_amazonfire_icon_ldpi");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_icon_ldpi, "option_amazonfire_icon_ldpi");
            }
        }

        [DataMember]
        public string option_amazonfire_icon_mdpi
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_icon_mdpi, "option_amazonfire_icon_mdpi");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_icon_mdpi, "option_amazonfire_icon_mdpi");
            }
        }

        [DataMember]
        public string option_amazonfire_icon_hdpi
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_icon_hdpi, "option_amazonfire_icon_hdpi");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_icon_hdpi, "option_amazonfire_icon_hdpi");
            }
        }

        [DataMember]
        public string option_amazonfire_icon_xhdpi
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_icon_xhdpi, "option_amazonfire_icon_xhdpi");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_icon_xhdpi, "option_amazonfire_icon_xhdpi");
            }
        }

        [DataMember]
        public string option_amazonfire_icon_xxhdpi
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_icon_xxhdpi, "option_amazonfire_icon_xxhdpi");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_icon_xxhdpi, "option_amazonfire_icon_xxhdpi");
            }
        }

        [DataMember]
        public string option_amazonfire_icon_xxxhdpi
        {
            get
            {
                return GetConfigOptionPath(m_option_amazonfire_icon_xxxhdpi, "option_amazonfire_icon_xxxhdpi");
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_amazonfire_icon_xxxhdpi, "option_amazonfire_icon_xxxhdpi");
            }
        }

        /// <summary>
        /// The permission properties are independent bools. Nothing in this class links one
        /// permission to another.
        /// </summary>
        [DataMember]
        public bool option_amazonfire_permission_write_external_storage
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_permission_write_external_storage, "option_amazonfire_permission_write_external_storage");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_permission_write_external_storage, false, "option_amazonfire_permission_write_external_storage");
            }
        }

        [DataMember]
        public bool option_amazonfire_permission_read_phone_state
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_permission_read_phone_state, "option_amazonfire_permission_read_phone_state");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_permission_read_phone_state, false, "option_amazonfire_permission_read_phone_state");
            }
        }

        [DataMember]
        public bool option_amazonfire_permission_network_state
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_permission_network_state, "option_amazonfire_permission_network_state");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_permission_network_state, false, "option_amazonfire_permission_network_state");
            }
        }

        [DataMember]
        public bool option_amazonfire_permission_internet
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_permission_internet, "option_amazonfire_permission_internet");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_permission_internet, false, "option_amazonfire_permission_internet");
            }
        }

        [DataMember]
        public bool option_amazonfire_permission_bluetooth
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_permission_bluetooth, "option_amazonfire_permission_bluetooth");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_permission_bluetooth, false, "option_amazonfire_permission_bluetooth");
            }
        }

        [DataMember]
        public bool option_amazonfire_permission_record_audio
        {
            get
            {
                return GetConfigValue<bool>(m_option_amazonfire_permission_record_audio, "option_amazonfire_permission_record_audio");
            }
            set
            {
                SetConfigValueAndThrowChange<bool>(value, ref m_option_amazonfire_permission_record_audio, false, "option_amazonfire_permission_record_audio");
            }
        }


        /// <summary>
        /// The application tag text is stored and returned as given. This class never parses or
        /// escapes it.
        /// </summary>
        [DataMember]
        public string option_amazonfire_application_tag_inject
        {
            get
            {
                return GetConfigValue<string>(m_option_amazonfire_application_tag_inject, "option_amazonfire_application_tag_inject");
            }
            set
            {
                SetConfigValueAndThrowChange<string>(value, ref m_option_amazonfire_application_tag_inject, false, "option_amazonfire_application_tag_inject");
            }
        }

        /// <summary>
        /// The method builds the list of files this target contributes. It starts with the result
        /// of GetPath(null), then appends each image setting whose file exists. It reads the public
        /// properties, not the fields, so each path comes from the getter helpers.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            // A new list is built on every call, so callers may change the returned list without
            // affecting later calls.
            List<string> FilePaths = new List<string>();

            // The first entry is always GetPath(null) and is added without an existence check, so
            // the list is never empty.
            FilePaths.Add(GetPath(null));

            // The existence test uses the path with "${base_options_dir}" replaced by
            // "${options_dir}". For the default "${base_options_dir}\amazonfire\tv_banner.png",
            // the file checked is "${options_dir}\amazonfire\tv_banner.png", and the entry added
            // is just "tv_banner.png". A path without the token is checked unchanged, because
            // Replace leaves it as it is.
            if (FileIO.CheckFileExists(option_amazonfire_tv_banner.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.GetFileName(option_amazonfire_tv_banner));
            }
            // Each icon entry is "icons" combined with the file name alone. For the default
            // xxxhdpi path, the check is "${options_dir}\android\icons\xxxhdpi.png" and the entry
            // joins "icons" with "xxxhdpi.png". If two icon settings share a file name, both add
            // the same entry, because nothing removes duplicates.
            if (FileIO.CheckFileExists(option_amazonfire_icon_xxxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_amazonfire_icon_xxxhdpi)));
            }
            if (FileIO.CheckFileExists(option_amazonfire_icon_xxhdpi.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_amazonfire_icon_xxhdpi)));
            }
            if (FileIO.CheckFileExists(option_amazonfire_icon_xhdpi.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_amazonfire_icon_xhdpi)));
            }
            if (FileIO.CheckFileExists(option_amazonfire_icon_hdpi.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_amazonfire_icon_hdpi)));
            }
            if (FileIO.CheckFileExists(option_amazonfire_icon_mdpi.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_amazonfire_icon_mdpi)));
            }
            if (FileIO.CheckFileExists(option_amazonfire_icon_ldpi.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_amazonfire_icon_ldpi)));
            }
            // The portrait splash is checked before the landscape one. Both entries are "splash"
            // combined with the file name, so the folder in the setting itself is dropped.
            if (FileIO.CheckFileExists(option_amazonfire_splash_screens_portrait.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_amazonfire_splash_screens_portrait)));
            }
            if (FileIO.CheckFileExists(option_amazonfire_splash_screens_landscape.Replace("${base_options_dir}", "${options_dir}")))
            {
                FilePaths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_amazonfire_splash_screens_landscape)));
            }

            // The list holds at most ten entries: GetPath's result, the banner, six icons and two
            // splash images. They always appear in that fixed order.
            return FilePaths;
        }
    }
}
