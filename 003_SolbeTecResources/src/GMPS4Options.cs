/*
 * Declares one options resource's settings as fields with defaults, each exposed through a
 * property backed by the base class's config-aware accessors. Plain values go through
 * GetConfigValue and SetConfigValueAndThrowChange. Several image and data properties go through
 * the GMOptionsBase path helpers instead: reads expand into ${options_dir} references, and writes
 * are stored relative to the current configuration folder. GetAllFilePaths lists the options file
 * plus an sce_sys entry for each referenced file that exists. Each new instance gets its own
 * randomly generated passcode.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using System.Security.Cryptography;

namespace SolbeTec.Resources
{
    //===============================================================================================
    //		GM PS4 Options Resource
    //===============================================================================================
    [DataContract]
    public class GMPS4Options : GMOptionsBase
    {
        /// <summary>
        /// Builds 32 characters, each drawn independently from the 62-character alphabet by the
        /// cryptographic generator. GetInt32(62) returns 0 to 61, so every index is valid, and the
        /// result holds about 190 bits of randomness (32 × log2 62).
        /// </summary>
        private static string GenerateRandomPasscode()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var result = new char[32];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }

            return new string(result);
        }
        
        /// <summary>
        /// These initialisers give the starting value of each option on a newly constructed
        /// instance.
        /// </summary>
        private string m_option_ps4_version = "1.0.0.0";
        private string m_option_ps4_package_id = "IV0002-NPXS29109_00-APP0990000000000";
        /// <summary>
        /// A field initialiser runs once per instance, so each new object gets a different
        /// passcode.
        /// </summary>
        private string m_option_ps4_passcode = GenerateRandomPasscode();
        private string m_option_ps4_nptitleid = "NPXS29109";
        /// <summary>
        /// An empty default means no file is set. GetConfigOptionPath passes empty values through
        /// without adding the options folder, so these read back as empty references.
        /// </summary>
        private string m_option_ps4_nptitlesecret = "";
        private string m_option_ps4_paramsfo = "";
        private string m_option_ps4_nptitledat = "";
        private string m_option_ps4_trophyedit = "";
        private string m_option_ps4_shareparam = "";
        private string m_option_ps4_pronunciation = "";
        /// <summary>
        /// References rooted at ${base_options_dir} are not prefixed by GetConfigOptionPath. They
        /// read back as given, apart from normalisation.
        /// </summary>
        private string m_option_ps4_splash_screen = "${base_options_dir}\\ps4\\sce_sys\\pic1.png";
        private string m_option_ps4_save_data_icon = "${base_options_dir}\\ps4\\sce_sys\\save_data.png";
        private string m_option_ps4_trophy_screen = "${base_options_dir}\\ps4\\sce_sys\\pic0.png";
        private bool m_option_ps4_interpolate_pixels = true;

        private string m_option_ps4_texture_page = "2048x2048";
        private int m_option_ps4_max_display_width = -1;
        private int m_option_ps4_max_display_height = -1;

        private string m_option_ps4_icon = "${base_options_dir}\\ps4\\sce_sys\\icon0.png";
        private string m_option_ps4_shareoverlay_image = "${base_options_dir}\\ps4\\sce_sys\\shareoverlayimage.png";
        /// <summary>
        /// These _file fields are read through GetConfigValue, not the path helpers, so they are
        /// never expanded with an options name or configuration folder and must already hold full
        /// references.
        /// </summary>
        private string m_option_ps4_nptitledat_file = "${options_dir}\\ps4\\sce_sys\\nptitle.dat";
        private string m_option_ps4_paramsfo_file = "${options_dir}\\ps4\\sce_sys\\param.sfo";
        private string m_option_ps4_trophy00trp_file = "${options_dir}\\ps4\\sce_sys\\trophy\\trophy00.trp";
        private string m_option_ps4_shareparam_file = "${options_dir}\\ps4\\sce_sys\\shareparam.json";
        private string m_option_ps4_pronunciation_file = "${options_dir}\\ps4\\sce_sys\\pronunciation.xml";
        private string m_option_ps4_pronunciation_sig = "${options_dir}\\ps4\\sce_sys\\pronunciation.sig";

        private int m_option_ps4_onion = 2048;
        private int m_option_ps4_garlic = 1024;
        private int m_option_ps4_neo_onion = 2048;
        private int m_option_ps4_neo_garlic = 1536;
        private bool m_option_ps4_display_cursor = false;
        private int m_option_ps4_scale = 0;


        public GMPS4Options()
        {
            // Sets the resource's display name. GMOptionsBase does not make names unique.
            mName = "PlayStation 4";
        }

        /// <summary>
        /// This property has no [DataMember], so GetPropertyDict leaves it out and the data
        /// contract does not include it.
        /// </summary>
        public string option_ps4_version
        {
            get	{ return GetConfigValue(m_option_ps4_version); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_version); }
		}

        /// <summary>
        /// Plain string settings like this one are read for the current configuration and recorded
        /// with a change notification when set; no path rewriting is applied.
        /// </summary>
        [DataMember]
        public string option_ps4_package_id
        {
            get	{ return GetConfigValue(m_option_ps4_package_id); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_package_id); }
		}

        [DataMember]
        public string option_ps4_passcode
        {
            get	{ return GetConfigValue(m_option_ps4_passcode); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_passcode); }
		}

        [DataMember]
        public string option_ps4_nptitleid
        {
            get	{ return GetConfigValue(m_option_ps4_nptitleid); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_nptitleid); }
		}

        [DataMember]
        public string option_ps4_nptitlesecret
        {
            get	{ return GetConfigValue(m_option_ps4_nptitlesecret); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_nptitlesecret); }
		}

        /// <summary>
        /// Path-valued setting: the getter expands a relative value into
        /// ${options_dir}/&lt;name&gt;[/&lt;config&gt;]/value, and the setter strips the current
        /// configuration's folder prefix.
        /// </summary>
        [DataMember]
        public string option_ps4_paramsfo
        {
            get { return GetConfigOptionPath(m_option_ps4_paramsfo); }
            set { SetConfigOptionPath(value, ref m_option_ps4_paramsfo); }
        }

        [DataMember]
        public string option_ps4_nptitledat
        {
            get { return GetConfigOptionPath(m_option_ps4_nptitledat); }
            set { SetConfigOptionPath(value, ref m_option_ps4_nptitledat); }
        }

        [DataMember]
        public string option_ps4_trophyedit
        {
            get { return GetConfigOptionPath(m_option_ps4_trophyedit); }
            set { SetConfigOptionPath(value, ref m_option_ps4_trophyedit); }
        }

        [DataMember]
        public string option_ps4_shareparam
        {
            get { return GetConfigOptionPath(m_option_ps4_shareparam); }
            set { SetConfigOptionPath(value, ref m_option_ps4_shareparam); }
        }

        [DataMember]
        public string option_ps4_pronunciation
        {
            get { return GetConfigOptionPath(m_option_ps4_pronunciation); }
            set { SetConfigOptionPath(value, ref m_option_ps4_pronunciation); }
        }

        [DataMember]
        public string option_ps4_splash_screen
        {
            // The splash, save-data and trophy screen images default to ${base_options_dir}, so
            // until changed they read back unexpanded.
            get { return GetConfigOptionPath(m_option_ps4_splash_screen); }
            set { SetConfigOptionPath(value, ref m_option_ps4_splash_screen); }
        }

        [DataMember]
        public string option_ps4_save_data_icon
        {
            get { return GetConfigOptionPath(m_option_ps4_save_data_icon); }
            set { SetConfigOptionPath(value, ref m_option_ps4_save_data_icon); }
        }

        [DataMember]
        public string option_ps4_trophy_screen
        {
            get { return GetConfigOptionPath(m_option_ps4_trophy_screen); }
            set { SetConfigOptionPath(value, ref m_option_ps4_trophy_screen); }
        }

        /// <summary>
        /// Boolean and integer settings use the generic GetConfigValue and
        /// SetConfigValueAndThrowChange overloads, with the same per-configuration lookup as the
        /// strings.
        /// </summary>
        [DataMember]
        public bool option_ps4_interpolate_pixels
        {
            get	{ return GetConfigValue(m_option_ps4_interpolate_pixels); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_interpolate_pixels); }
		}

        [DataMember]
        public bool option_ps4_display_cursor
        {
            get { return GetConfigValue(m_option_ps4_display_cursor); }
            set { SetConfigValueAndThrowChange(value, ref m_option_ps4_display_cursor); }
        }

        [DataMember]
        public int option_ps4_scale
        {
            get { return GetConfigValue(m_option_ps4_scale); }
            set { SetConfigValueAndThrowChange(value, ref m_option_ps4_scale); }
        }

        /// <summary>
        /// Kept as a string in the form of its default, "2048x2048"; nothing here parses it.
        /// </summary>
        [DataMember]
        public string option_ps4_texture_page
        {
            get	{ return GetConfigValue(m_option_ps4_texture_page); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_texture_page); }
		}

        [DataMember]
        public int option_ps4_max_display_width
        {
            get	{ return GetConfigValue(m_option_ps4_max_display_width); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_max_display_width); }
		}

        [DataMember]
        public int option_ps4_max_display_height
        {
            get	{ return GetConfigValue(m_option_ps4_max_display_height); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_max_display_height); }
		}

        /// <summary>
        /// Like the images above, the icon and share overlay image go through the configuration
        /// path helpers.
        /// </summary>
        [DataMember]
        public string option_ps4_icon
        {
            get { return GetConfigOptionPath(m_option_ps4_icon); }
            set { SetConfigOptionPath(value, ref m_option_ps4_icon); }
        }

        [DataMember]
        public string option_ps4_shareoverlay_image
        {
            get { return GetConfigOptionPath(m_option_ps4_shareoverlay_image); }
            set { SetConfigOptionPath(value, ref m_option_ps4_shareoverlay_image); }
        }

        /// <summary>
        /// Read raw through GetConfigValue, so GetAllFilePaths receives exactly the stored
        /// reference.
        /// </summary>
        [DataMember]
        public string option_ps4_nptitledat_file
        {
            get	{ return GetConfigValue(m_option_ps4_nptitledat_file); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_nptitledat_file); }
		}

        [DataMember]
        public string option_ps4_paramsfo_file
        {
            get	{ return GetConfigValue(m_option_ps4_paramsfo_file); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_paramsfo_file); }
		}

        [DataMember]
        public string option_ps4_trophy00trp_file
        {
            get	{ return GetConfigValue(m_option_ps4_trophy00trp_file); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_trophy00trp_file); }
		}

        [DataMember]
        public string option_ps4_shareparam_file
        {
            get	{ return GetConfigValue(m_option_ps4_shareparam_file); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_shareparam_file); }
		}

        [DataMember]
        public string option_ps4_pronunciation_file
        {
            get	{ return GetConfigValue(m_option_ps4_pronunciation_file); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_pronunciation_file); }
		}

        [DataMember]
        public string option_ps4_pronunciation_sig
        {
            get	{ return GetConfigValue(m_option_ps4_pronunciation_sig); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_pronunciation_sig); }
		}

        /// <summary>
        /// These four sizes are plain per-configuration integers; nothing here validates them.
        /// </summary>
        [DataMember]
        public int option_ps4_onion
        {
            get	{ return GetConfigValue(m_option_ps4_onion); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_onion); }
		}

        [DataMember]
        public int option_ps4_garlic
        {
            get	{ return GetConfigValue(m_option_ps4_garlic); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_garlic); }
		}

        [DataMember]
        public int option_ps4_neo_onion
        {
            get	{ return GetConfigValue(m_option_ps4_neo_onion); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_neo_onion); }
		}

        [DataMember]
        public int option_ps4_neo_garlic
        {
            get	{ return GetConfigValue(m_option_ps4_neo_garlic); }
            set	{ SetConfigValueAndThrowChange(value, ref m_option_ps4_neo_garlic); }
		}

        public override List<string> GetAllFilePaths()
        {
            List<string> itemList = new List<string>() { GetPath() };

            // Every existence check runs on the reference with ${base_options_dir} replaced by
            // ${options_dir}. A default pointing into the base options therefore counts only if a
            // same-named copy exists under the options directory. The trophy file goes into an
            // extra "trophy" subfolder.
            if (FileIO.CheckFileExists(option_ps4_trophy00trp_file.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", "trophy", FileIO.GetFileName(option_ps4_trophy00trp_file)));

            if (FileIO.CheckFileExists(option_ps4_pronunciation_sig.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_pronunciation_sig)));

            if (FileIO.CheckFileExists(option_ps4_pronunciation_file.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_pronunciation_file)));

            if (FileIO.CheckFileExists(option_ps4_shareparam_file.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_shareparam_file)));

            if (FileIO.CheckFileExists(option_ps4_paramsfo_file.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_paramsfo_file)));

            if (FileIO.CheckFileExists(option_ps4_nptitledat_file.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_nptitledat_file)));

            if (FileIO.CheckFileExists(option_ps4_shareoverlay_image.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_shareoverlay_image)));

            if (FileIO.CheckFileExists(option_ps4_icon.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_icon)));

            if (FileIO.CheckFileExists(option_ps4_trophy_screen.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_trophy_screen)));

            if (FileIO.CheckFileExists(option_ps4_save_data_icon.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_save_data_icon)));

            // Entries appear in the order of these checks; files that do not exist are skipped
            // silently.
            if (FileIO.CheckFileExists(option_ps4_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
                itemList.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(option_ps4_splash_screen)));

            return itemList;
        }
    } // end GMPS4Options
}
