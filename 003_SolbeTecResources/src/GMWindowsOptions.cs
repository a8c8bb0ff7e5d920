/*
 * Holds the Windows target's per-project settings as a data-contract object. Each setting is a
 * private field with a default value, exposed through a [DataMember] property. The getter passes
 * the field through GetConfigValue, or through GetConfigOptionPath for file-path settings, and the
 * setter writes back into that field by ref. GetAllFilePaths turns the path settings that point at
 * existing files into relative entries listed after GetPath(null). Static upgrade and downgrade
 * methods each add or remove one key on a serialised record, stepping between record versions 0
 * and 2, which matches GMSCVersion.
 */
using System;
using System.Collections.Generic;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Interfaces;
using GMSCJsonLibrary.Serializers;
using GMSCJsonTree;

using JGSEC = GMSCJsonLibrary.Versioning.VersionChangeResult;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Under DataContract only the [DataMember] properties are serialised, so loading and saving go
    /// through the accessors rather than touching the backing fields directly. A new setting
    /// therefore needs both a field and a marked property.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class GMWindowsOptions : GMOptionsBase
    {
        //This is the version used to Serialise Project OFF information
        public const int GMSCVersion = 2;

        /// <summary>
        /// The field keeps the ${project_name} token exactly as written. The getter returns
        /// whatever GetConfigValue makes of the field, not the field itself, and the setter stores
        /// into this field through the ref argument.
        /// </summary>
        private string m_option_windows_display_name = "${project_name}";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_display_name
        {
            get { return GetConfigValue<string>(m_option_windows_display_name); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_display_name); }
        }

        /// <summary>
        /// The default is the same token with ".exe" appended. It is held separately from the
        /// display name, so changing option_windows_display_name leaves this value as it was.
        /// </summary>
        private string m_option_windows_executable_name = "${project_name}.exe";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_executable_name //Windows EXE name   // project_name.exe 
        {
            get { return GetConfigValue<string>(m_option_windows_executable_name); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_executable_name); }
        }

        /// <summary>
        /// The version is kept as a plain string with four dot-separated parts by default. Nothing
        /// in this class parses or validates its format.
        /// </summary>
        private string m_option_windows_version = "1.0.0.0";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_version
        {
            get { return GetConfigValue<string>(m_option_windows_version); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_version); }
        }


        /// <summary>
        /// This fixed default string carries no token, unlike the display, executable and product
        /// names.
        /// </summary>
        private string m_option_windows_company_info = "ZenlaRel Ltd";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_company_info
        {
            get { return GetConfigValue<string>(m_option_windows_company_info); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_company_info); }
        }


        private string m_option_windows_product_info = "${project_name}";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_product_info
        {
            get { return GetConfigValue<string>(m_option_windows_product_info); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_product_info); }
        }

        /// <summary>
        /// The default is empty, but reads still go through GetConfigValue like every other plain
        /// value setting.
        /// </summary>
        private string m_option_windows_copyright_info = "";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_copyright_info
        {
            get { return GetConfigValue<string>(m_option_windows_copyright_info); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_copyright_info); }
        }

        /// <summary>
        /// This is a fixed descriptive default with no token, stored and returned like the other
        /// string settings.
        /// </summary>
        private string m_option_windows_description_info = "A GameMaker Game";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_description_info
        {
            get { return GetConfigValue<string>(m_option_windows_description_info); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_description_info); }
        }

        private bool m_option_windows_display_cursor = true;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_display_cursor
        {
            get { return GetConfigValue<bool>(m_option_windows_display_cursor); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_display_cursor); }
        }


        /// <summary>
        /// Path settings use the GetConfigOptionPath and SetConfigOptionPath pair instead of the
        /// value pair. The default sits under ${base_options_dir}\windows\icons, and
        /// GetAllFilePaths checks this path after swapping the token for ${options_dir}.
        /// </summary>
        private string m_option_windows_icon = @"${base_options_dir}\windows\icons\icon.ico";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_icon
        {
            get { return GetConfigOptionPath(m_option_windows_icon); }
            set { SetConfigOptionPath(value, ref m_option_windows_icon); }
        }

        /// <summary>
        /// An integer setting with default 0. The meaning of its values is not defined anywhere in
        /// this class.
        /// </summary>
        private int m_option_windows_save_location = 0;
        [System.Runtime.Serialization.DataMember]
        public int option_windows_save_location
        {
            get { return GetConfigValue<int>(m_option_windows_save_location); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_save_location); }
        }


        /// <summary>
        /// The splash image path uses the same base-options token and the same folder layout as the
        /// icon, but under splash instead of icons.
        /// </summary>
        private string m_option_windows_splash_screen = @"${base_options_dir}\windows\splash\splash.png";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_splash_screen
        {
            get { return GetConfigOptionPath(m_option_windows_splash_screen); }
            set { SetConfigOptionPath(value, ref m_option_windows_splash_screen); }
        }


        /// <summary>
        /// This flag is independent of the splash path: GetAllFilePaths lists the splash file
        /// whenever it exists, even while this is false.
        /// </summary>
        private bool m_option_windows_use_splash = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_use_splash
        {
            get { return GetConfigValue<bool>(m_option_windows_use_splash); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_use_splash); }
        }


        private bool m_option_windows_start_fullscreen = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_start_fullscreen
        {
            get { return GetConfigValue<bool>(m_option_windows_start_fullscreen); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_start_fullscreen); }
        }


        private bool m_option_windows_allow_fullscreen_switching = true;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_allow_fullscreen_switching
        {
            get { return GetConfigValue<bool>(m_option_windows_allow_fullscreen_switching); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_allow_fullscreen_switching); }
        }


        private bool m_option_windows_interpolate_pixels = true;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_interpolate_pixels
        {
            get { return GetConfigValue<bool>(m_option_windows_interpolate_pixels); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_interpolate_pixels); }
        }


        private bool m_option_windows_vsync = true;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_vsync
        {
            get { return GetConfigValue<bool>(m_option_windows_vsync); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_vsync); }
        }


        private bool m_option_windows_resize_window = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_resize_window
        {
            get { return GetConfigValue<bool>(m_option_windows_resize_window); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_resize_window); }
        }


        private bool m_option_windows_borderless = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_borderless
        {
            get { return GetConfigValue<bool>(m_option_windows_borderless); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_borderless); }
        }

        /// <summary>
        /// The v0-to-v1 upgrade adds this key as false, the same as this field's default. A record
        /// upgraded from v0 and a freshly constructed object therefore agree on its value.
        /// </summary>
        private bool m_option_windows_d3dswapeffectdiscard = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_d3dswapeffectdiscard
        {
            get { return GetConfigValue<bool>(m_option_windows_d3dswapeffectdiscard); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_d3dswapeffectdiscard); }
        }

        /// <summary>
        /// Added as false by the v1-to-v2 upgrade, matching this default in the same way as
        /// option_windows_d3dswapeffectdiscard.
        /// </summary>
        private bool m_option_windows_use_raw_mouse = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_use_raw_mouse
        {
            get { return GetConfigValue<bool>(m_option_windows_use_raw_mouse); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_use_raw_mouse); }
        }



        /// <summary>
        /// An integer with default 2. No range check is made here, so any int set through the
        /// property is stored.
        /// </summary>
        private int m_option_windows_scale = 2;
        [System.Runtime.Serialization.DataMember]
        public int option_windows_scale
        {
            get { return GetConfigValue<int>(m_option_windows_scale); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_scale); }
        }

        private bool m_option_windows_copy_exe_to_dest = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_copy_exe_to_dest
        {
            get { return GetConfigValue<bool>(m_option_windows_copy_exe_to_dest); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_copy_exe_to_dest); }
        }


        /// <summary>
        /// An integer margin defaulting to 10. Like the scale, it is stored without bounds
        /// checking.
        /// </summary>
        private int m_option_windows_sleep_margin = 10;
        [System.Runtime.Serialization.DataMember]
        public int option_windows_sleep_margin
        {
            get { return GetConfigValue<int>(m_option_windows_sleep_margin); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_sleep_margin); }
        }

        /// <summary>
        /// The texture page size is held as one "WxH" string rather than two integers, and this
        /// class never splits or checks it.
        /// </summary>
        private string m_option_windows_texture_page = "2048x2048";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_texture_page
        {
            get { return GetConfigValue<string>(m_option_windows_texture_page); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_texture_page); }
        }


        /// <summary>
        /// The installer-finished image, header image, license and installer script all default to
        /// the same installer folder. GetAllFilePaths maps each of them to the single "installer"
        /// subfolder.
        /// </summary>
        private string m_option_windows_installer_finished = @"${base_options_dir}\windows\installer\finished.bmp";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_installer_finished
        {
            get { return GetConfigOptionPath(m_option_windows_installer_finished); }
            set { SetConfigOptionPath(value, ref m_option_windows_installer_finished); }
        }


        private string m_option_windows_installer_header = @"${base_options_dir}\windows\installer\header.bmp";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_installer_header
        {
            get { return GetConfigOptionPath(m_option_windows_installer_header); }
            set { SetConfigOptionPath(value, ref m_option_windows_installer_header); }
        }


        private string m_option_windows_license = @"${base_options_dir}\windows\installer\license.txt";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_license
        {
            get { return GetConfigOptionPath(m_option_windows_license); }
            set { SetConfigOptionPath(value, ref m_option_windows_license); }
        }


        private string m_option_windows_nsis_file = @"${base_options_dir}\windows\installer\nsis_script.nsi";
        [System.Runtime.Serialization.DataMember]
        public string option_windows_nsis_file
        {
            get { return GetConfigOptionPath(m_option_windows_nsis_file); }
            set { SetConfigOptionPath(value, ref m_option_windows_nsis_file); }
        }

        #region Steam
        /// <summary>
        /// The three Steam-region booleans all default to false. None of them is added or removed
        /// by the upgrade or downgrade methods below.
        /// </summary>
        private bool m_option_windows_enable_steam = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_enable_steam
        {
            get { return GetConfigValue<bool>(m_option_windows_enable_steam); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_enable_steam); }
        }

        private bool m_option_windows_disable_sandbox = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_disable_sandbox
        {
            get { return GetConfigValue<bool>(m_option_windows_disable_sandbox); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_disable_sandbox); }
        }

        private bool m_option_windows_steam_use_alternative_launcher = false;
        [System.Runtime.Serialization.DataMember]
        public bool option_windows_steam_use_alternative_launcher
        {
            get { return GetConfigValue<bool>(m_option_windows_steam_use_alternative_launcher); }
            set { SetConfigValueAndThrowChange(value, ref m_option_windows_steam_use_alternative_launcher); }
        }
        #endregion
        /// <summary>
        /// The field initialisers above run before this body, so every setting already holds its
        /// default when mName is set.
        /// </summary>
        public GMWindowsOptions()
        {
            mName = "Windows";
        }

        /// <summary>
        /// Builds the list of files that belong to these options. It starts from GetPath(null),
        /// then appends one relative entry for each path setting whose file exists, in the fixed
        /// order icon, splash, finished, header, license, script.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {

            // GetPath(null) is added without an existence check, so the list always holds at least
            // this entry.
            List<string> files = new List<string>()
            {
                GetPath(null),
            };

            // The token is swapped before the existence check, so a default path is looked for
            // under ${options_dir}. For example, "${base_options_dir}\windows\icons\icon.ico" is
            // checked as "${options_dir}\windows\icons\icon.ico" and, if found, contributes
            // "icons\icon.ico".
            if (FileIO.CheckFileExists(option_windows_icon.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Only the file name is kept, so a custom icon stored elsewhere is still listed as
                // "icons\<name>". If the subfolder names here change, the paths handed back stop
                // matching the folders the defaults point at.
                files.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_windows_icon)));
            }

            // The splash file is listed whenever it exists, without consulting
            // option_windows_use_splash.
            if (FileIO.CheckFileExists(option_windows_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_windows_splash_screen)));
            }

            // The next four checks all produce "installer\<name>" entries. No de-duplication is
            // done, so two installer settings pointing at files with the same name add the same
            // entry twice.
            if (FileIO.CheckFileExists(option_windows_installer_finished.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("installer", FileIO.GetFileName(option_windows_installer_finished)));
            }

            if (FileIO.CheckFileExists(option_windows_installer_header.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("installer", FileIO.GetFileName(option_windows_installer_header)));
            }

            if (FileIO.CheckFileExists(option_windows_license.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("installer", FileIO.GetFileName(option_windows_license)));
            }

            if (FileIO.CheckFileExists(option_windows_nsis_file.Replace("${base_options_dir}", "${options_dir}")))
            {
                files.Add(FileIO.PathCombine("installer", FileIO.GetFileName(option_windows_nsis_file)));
            }
            // The caller receives the entries in the order they were added, with the GetPath(null)
            // entry always first.
            return files;
        }

        /// <summary>
        /// Modifies the passed record in place and returns that same record. The return relies on
        /// an implicit conversion from GMRecord to the aliased result type.
        /// </summary>
        public static JGSEC Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            rootRecord.Add("option_windows_d3dswapeffectdiscard", GMBool.False);

            return rootRecord;
        }

        /// <summary>
        /// This is the second link of the chain, so a v0 record reaches v2 by running v0_to_v1 and
        /// then this step.
        /// </summary>
        public static JGSEC Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
        {
            rootRecord.Add("option_windows_use_raw_mouse", GMBool.False);

            return rootRecord;
        }


        /// <summary>
        /// This undoes v0_to_v1 by removing only the key that step added, leaving every other key
        /// as it was.
        /// </summary>
        public static JGSEC Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            rootRecord.Remove("option_windows_d3dswapeffectdiscard");

            return rootRecord;
        }

        /// <summary>
        /// Only the raw-mouse key is removed here, so option_windows_d3dswapeffectdiscard stays.
        /// Taking a v2 record back to v0 needs this step followed by v1_to_v0.
        /// </summary>
        public static JGSEC Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
        {
            rootRecord.Remove("option_windows_use_raw_mouse");

            return rootRecord;
        }
    }
}
