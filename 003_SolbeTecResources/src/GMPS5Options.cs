/*
 * Defines the PlayStation 5 export options as data-contract properties, each backed by a private
 * field whose initializer supplies the default. Plain settings are read through GetConfigValue and
 * written through SetConfigValueAndThrowChange. Image and data path settings go through
 * GetConfigOptionPath and SetConfigOptionPath instead. GetAllFilePaths reads nine of these path
 * properties, checks which files exist, and reports each one that does as a relative path under
 * sce_sys, after the options file's own path. The passcode default is a fresh random 32-character
 * string for each constructed instance.
 */
namespace SolbeTec.Resources
{
    [System.Runtime.Serialization.DataContract]
    public class GMPS5Options : GMOptionsBase
    {
        /// <summary>
        /// The backing field starts as a random string from GenerateRandomPasscode, so two newly
        /// constructed instances have different passcodes until a value is set.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_ps5_passcode { 
            get
            {
                return GetConfigValue(m_option_ps5_passcode);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_passcode, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_sharedbinarysubconfigs { 
            get
            {
                return GetConfigValue(m_option_ps5_sharedbinarysubconfigs);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_sharedbinarysubconfigs, false);
            }
        }

        /// <summary>
        /// This property and the other image and data path properties use the path accessors, while
        /// the *_file properties further down use the plain value accessors even though they also
        /// hold paths.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_ps5_paramsfo
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_paramsfo);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_paramsfo);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_nptitledat
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_nptitledat);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_nptitledat);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_trophyedit
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_trophyedit);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_trophyedit);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_splash_screen
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_splash_screen);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_splash_screen);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_foreground_screen
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_foreground_screen);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_foreground_screen);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_save_data_icon
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_save_data_icon);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_save_data_icon);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_trophy_screen
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_trophy_screen);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_trophy_screen);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public bool option_ps5_interpolate_pixels
        {
            get
            {
                return GetConfigValue(m_option_ps5_interpolate_pixels);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_interpolate_pixels, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_texture_page { 
            get
            {
                return GetConfigValue(m_option_ps5_texture_page);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_texture_page, false);
            }
        }

        /// <summary>
        /// Both maximum display dimensions default to -1, and the scale defaults to 0. No range is
        /// enforced here; any int passes straight to the setter helper.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_ps5_max_display_width { 
            get
            {
                return GetConfigValue(m_option_ps5_max_display_width);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_max_display_width, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public int option_ps5_max_display_height { 
            get
            {
                return GetConfigValue(m_option_ps5_max_display_height);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_max_display_height, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_icon
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_icon);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_icon);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_shareoverlay_image
        {
            get
            {
                return GetConfigOptionPath(m_option_ps5_shareoverlay_image);
            }
            set
            {
                SetConfigOptionPath(value, ref m_option_ps5_shareoverlay_image);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public bool option_ps5_display_cursor
        {
            get
            {
                return GetConfigValue(m_option_ps5_display_cursor);
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_display_cursor, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public int option_ps5_scale
        {
            get
            {
                return GetConfigValue(m_option_ps5_scale);
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_scale, false);
            }
        }

        /// <summary>
        /// The three *_file properties default under ${options_dir}, not ${base_options_dir}, and
        /// GetAllFilePaths checks them alongside the image paths.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_ps5_nptitledat_file
        {
            get
            {
                return GetConfigValue(m_option_ps5_nptitledat_file);
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_nptitledat_file, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_paramsfo_file
        {
            get
            {
                return GetConfigValue(m_option_ps5_paramsfo_file);
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_paramsfo_file, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_ps5_trophy00trp_file
        {
            get
            {
                return GetConfigValue(m_option_ps5_trophy00trp_file);
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_ps5_trophy00trp_file, false);
            }
        }

        /// <summary>
        /// Builds the list of files that belong to these options. The first entry is GetPath().
        /// Each checked option is then tested for existence, and only its file name is kept,
        /// rebased under sce_sys, so the directory in the option value is dropped. Every checked
        /// option must be non-null, because Replace is called on it directly. The output order is
        /// fixed: trophy, param.sfo, nptitle.dat, share overlay, icon, trophy screen, save data
        /// icon, splash, foreground.
        /// </summary>
        public override System.Collections.Generic.List<string> GetAllFilePaths()
        {
            // GetPath() is always first, so the list is never empty even when none of the option
            // files exist.
            System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string> 
            { 
                GetPath()
            };

            // The existence check runs on the value with ${base_options_dir} rewritten to
            // ${options_dir}. For example, the default icon
            // "${base_options_dir}\ps5\sce_sys\icon0.png" is checked as
            // "${options_dir}\ps5\sce_sys\icon0.png". Values that already use ${options_dir}, like
            // the *_file defaults, pass through unchanged.
            if (FileIO.CheckFileExists(option_ps5_trophy00trp_file.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Only the trophy file keeps an extra folder. For example, the default
                // trophy00.trp yields sce_sys\trophy\trophy00.trp.
                paths.Add(FileIO.PathCombine("sce_sys", "trophy", FileIO.GetFileName(option_ps5_trophy00trp_file)));
            }
            if (FileIO.CheckFileExists(option_ps5_paramsfo_file.Replace("${base_options_dir}", "${options_dir}")))
            {
                // The remaining files land directly in sce_sys. For example, param.sfo yields
                // sce_sys\param.sfo.
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_paramsfo_file)));
            }
            if (FileIO.CheckFileExists(option_ps5_nptitledat_file.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_nptitledat_file)));
            }
            if (FileIO.CheckFileExists(option_ps5_shareoverlay_image.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_shareoverlay_image)));
            }
            if (FileIO.CheckFileExists(option_ps5_icon.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_icon)));
            }
            if (FileIO.CheckFileExists(option_ps5_trophy_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_trophy_screen)));
            }
            if (FileIO.CheckFileExists(option_ps5_save_data_icon.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_save_data_icon)));
            }
            if (FileIO.CheckFileExists(option_ps5_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_splash_screen)));
            }
            if (FileIO.CheckFileExists(option_ps5_foreground_screen.Replace("${base_options_dir}", "${options_dir}")))
            {
                paths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps5_foreground_screen)));
            }

            // Options whose files are missing are left out silently; no error is raised for them.
            return paths;
        }

        /// <summary>
        /// Field initializers run on every construction, so each new instance draws its own
        /// passcode.
        /// </summary>
        private string m_option_ps5_passcode = GenerateRandomPasscode();
        private string m_option_ps5_sharedbinarysubconfigs = "";
        private string m_option_ps5_paramsfo = "";
        private string m_option_ps5_nptitledat = "";
        private string m_option_ps5_trophyedit = "";
        /// <summary>
        /// The image defaults sit under ${base_options_dir}. GetAllFilePaths rewrites that root to
        /// ${options_dir} before checking whether the file exists.
        /// </summary>
        private string m_option_ps5_splash_screen = "${base_options_dir}\\ps5\\sce_sys\\pic1.png";
        private string m_option_ps5_foreground_screen = "${base_options_dir}\\ps5\\sce_sys\\pic2.png";
        private string m_option_ps5_save_data_icon = "${base_options_dir}\\ps5\\sce_sys\\save_data.png";
        private string m_option_ps5_trophy_screen = "${base_options_dir}\\ps5\\sce_sys\\pic0.png";
        private bool m_option_ps5_interpolate_pixels = true;
        private string m_option_ps5_texture_page = "2048x2048";
        private int m_option_ps5_max_display_width = -1;
        private int m_option_ps5_max_display_height = -1;
        private string m_option_ps5_icon = "${base_options_dir}\\ps5\\sce_sys\\icon0.png";
        private string m_option_ps5_shareoverlay_image = "${base_options_dir}\\ps5\\sce_sys\\shareoverlayimage.png";
        private bool m_option_ps5_display_cursor = false;
        private int m_option_ps5_scale = 0;
        /// <summary>
        /// The data file defaults sit under ${options_dir}, so the Replace in GetAllFilePaths
        /// leaves them unchanged.
        /// </summary>
        private string m_option_ps5_nptitledat_file = "${options_dir}\\ps5\\sce_sys\\nptitle.dat";
        private string m_option_ps5_paramsfo_file = "${options_dir}\\ps5\\sce_sys\\param.sfo";
        private string m_option_ps5_trophy00trp_file = "${options_dir}\\ps5\\sce_sys\\trophy\\trophy00.trp";

        /// <summary>
        /// Builds a 32-character passcode from a 62-character alphanumeric alphabet. Each character
        /// is chosen independently, giving 62^32 possible values.
        /// </summary>
        private static string GenerateRandomPasscode()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            char[] buffer = new char[32];
            for (int i = 0; i < buffer.Length; i++)
            {
                // RandomNumberGenerator.GetInt32 takes an exclusive upper bound and uses a
                // cryptographic source. Passing chars.Length (62) yields indices 0 to 61, each
                // with equal probability.
                buffer[i] = chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(chars.Length)];
            }
            return new string(buffer);
        }

        /// <summary>
        /// Sets the inherited display name. All option defaults come from the field initializers
        /// above.
        /// </summary>
        public GMPS5Options()
        {
            mName = "PlayStation 5";
        }

    }

}
