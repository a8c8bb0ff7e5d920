using GMSCJsonLibrary.Attributes;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Options that define the Opera GX settings for the game
    /// </summary>
    [DataContract]
    public class GMOperaGXOptions : GMOptionsBase
    {
        /// <summary>
        /// The version of the GMSC file this object was deserialised from
        /// </summary>
        public const int GMSCVersion = 1;

        /// <summary>
        /// Experimental feature we're hiding for the moment
        /// </summary>
        private bool m_option_operagx_interpolate_pixels = true;

        /// <summary>
        /// Experimental feature we're hiding for the moment
        /// </summary>
        [DataMember]
        public bool option_operagx_interpolate_pixels { get { return GetConfigValue(m_option_operagx_interpolate_pixels); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_interpolate_pixels, warnOnReadonly: false); } }

        /// <summary>
        /// Experimental feature we're hiding for the moment
        /// </summary>
        private bool m_option_operagx_transparent_background = false;

        /// <summary>
        /// Experimental feature we're hiding for the moment
        /// </summary>
        [DataMember]
        public bool option_operagx_transparent_background { get { return GetConfigValue(m_option_operagx_transparent_background); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_transparent_background, warnOnReadonly: false); } }

        /// <summary>
        /// The scaling for the game
        /// </summary>
        private int m_option_operagx_scale = 0;
        
        /// <summary>
        /// The scaling for the game
        /// </summary>
        [DataMember]
        public int option_operagx_scale { get { return GetConfigValue(m_option_operagx_scale); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_scale, warnOnReadonly: false); } }

        /// <summary>
        /// The texture page size for the game
        /// </summary>
        private string m_option_operagx_texture_page = "2048x2048";
        
        /// <summary>
        /// The texture page size for the game
        /// </summary>
        [DataMember]
        public string option_operagx_texture_page { get { return GetConfigValue(m_option_operagx_texture_page); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_texture_page, warnOnReadonly: false); } }

        /// <summary>
        /// Whether to display the cursor
        /// </summary>
        private bool m_option_operagx_display_cursor = true;

        /// <summary>
        /// Whether to display the cursor
        /// </summary>
        [DataMember]
        public bool option_operagx_display_cursor { get { return GetConfigValue(m_option_operagx_display_cursor); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_display_cursor, warnOnReadonly: false); } }


        /// <summary>
        /// The version of the game in numerical order where a.b.c.dd.eee = two digit dd and three digit eee
        /// </summary>
        private string m_option_operagx_version = "1.0.0.0";

        /// <summary>
        /// The version of the game in numerical order where a.b.c.dd.eee = two digit dd and three digit eee
        /// </summary>
        [DataMember]
        public string option_operagx_version { get { return GetConfigValue(m_option_operagx_version); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_version, warnOnReadonly: false); } }


        /// <summary>
        /// The minimum version number to process
        /// </summary>
        private string m_option_operagx_next_version = "1.0.0.0";

        /// <summary>
        /// The minimum version number to process
        /// </summary>
        [DataMember]
        public string option_operagx_next_version { get { return GetConfigValue(m_option_operagx_next_version); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_next_version, warnOnReadonly: false); } }


        /// <summary>
        /// The name of the game
        /// </summary>
        private string m_option_operagx_game_name = "${project_name}";

        /// <summary>
        /// The name of the game
        /// </summary>
        [DataMember]
        public string option_operagx_game_name { get { return GetConfigValue(m_option_operagx_game_name); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_game_name, warnOnReadonly: false); } }


        /// <summary>
        /// The Guid of the game
        /// </summary>
        private string m_option_operagx_guid = "";

        /// <summary>
        /// The Guid of the game
        /// </summary>
        [DataMember]
        public string option_operagx_guid
        {
            get { return GetConfigValue(m_option_operagx_guid); }
            set
            {
                // A blank or whitespace GUID is stored as empty rather than ignored. Unlike the
                // team and URL setters below, this lets the GUID be cleared.
                if (string.IsNullOrWhiteSpace(value))
                    value = string.Empty;
                // warnOnReadonly is false, which matches every other setter in this class.
                SetConfigValueAndThrowChange(value, ref m_option_operagx_guid, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Team Name, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_team_name = "";

        /// <summary>
        /// The Opera GX Team Name, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_team_name
        {
            get { return GetConfigValue(m_option_operagx_team_name); }
            set
            {
                // Null, empty or whitespace input is ignored and the previous value is kept. Once
                // this value is set it cannot be cleared through this setter.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_team_name, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Team Id, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_team_id = "";

        /// <summary>
        /// The Opera GX Team Id, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_team_id
        {
            get { return GetConfigValue(m_option_operagx_team_id); }
            set
            {
                // Blank input leaves the stored team id unchanged, in the same way as the team
                // name.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_team_id, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Edit Url, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_editUrl = "";

        /// <summary>
        /// The Opera GX Edit Url, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_editUrl
        {
            get { return GetConfigValue(m_option_operagx_editUrl); }
            set
            {
                // Blank input is ignored, so an edit URL that has been set cannot be emptied
                // through this property.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_editUrl, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Internal Share Url, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_internalShareUrl = "";

        /// <summary>
        /// The Opera GX Internal Share Url, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_internalShareUrl
        {
            get { return GetConfigValue(m_option_operagx_internalShareUrl); }
            set
            {
                // Blank input is ignored, which keeps the last non-blank internal share URL.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_internalShareUrl, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Public Share Url, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_publicShareUrl = "";

        /// <summary>
        /// The Opera GX Public Share Url, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_publicShareUrl
        {
            get { return GetConfigValue(m_option_operagx_publicShareUrl); }
            set
            {
                // Blank input is ignored, which keeps the last non-blank public share URL.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_publicShareUrl, warnOnReadonly: false);
            }
        }

        /// <summary>
        /// The version of the Mod in numerical order where a.b.c.dd.eee = two digit dd and three digit eee
        /// </summary>
        private string m_option_operagx_mod_version = "1.0.0.0";

        /// <summary>
        /// The version of the Mod in numerical order where a.b.c.dd.eee = two digit dd and three digit eee
        /// </summary>
        [DataMember]
        public string option_operagx_mod_version { get { return GetConfigValue(m_option_operagx_mod_version); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_version, warnOnReadonly: false); } }


        /// <summary>
        /// The minimum version number to process
        /// </summary>
        private string m_option_operagx_mod_next_version = "1.0.0.0";

        /// <summary>
        /// The minimum version number to process
        /// </summary>
        [DataMember]
        public string option_operagx_mod_next_version { get { return GetConfigValue(m_option_operagx_mod_next_version); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_next_version, warnOnReadonly: false); } }


        /// <summary>
        /// The name of the Mod
        /// </summary>
        private string m_option_operagx_mod_game_name = "${project_name}";

        /// <summary>
        /// The name of the Mod
        /// </summary>
        [DataMember]
        public string option_operagx_mod_game_name { get { return GetConfigValue(m_option_operagx_mod_game_name); } set { SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_game_name, warnOnReadonly: false); } }


        /// <summary>
        /// The Guid of the Mod
        /// </summary>
        private string m_option_operagx_mod_guid = "";

        /// <summary>
        /// The Guid of the Mod
        /// </summary>
        [DataMember]
        public string option_operagx_mod_guid
        {
            get { return GetConfigValue(m_option_operagx_mod_guid); }
            set
            {
                // A blank or whitespace mod GUID becomes empty, which mirrors the game GUID
                // setter. This allows it to be cleared.
                if (string.IsNullOrWhiteSpace(value))
                    value = string.Empty;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_guid, warnOnReadonly: false);
            }
        }

        /// <summary>
        /// The Opera GX Mod Team Name, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_mod_team_name = "";

        /// <summary>
        /// The Opera GX Mod Team Name, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_mod_team_name
        {
            get { return GetConfigValue(m_option_operagx_mod_team_name); }
            set
            {
                // Blank input is ignored and the earlier mod team name is kept.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_team_name, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Mod Team Id, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_mod_team_id = "";

        /// <summary>
        /// The Opera GX Mod Team Id, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_mod_team_id
        {
            get { return GetConfigValue(m_option_operagx_mod_team_id); }
            set
            {
                // Blank input is ignored and the earlier mod team id is kept.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_team_id, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Mod Edit Url, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_mod_editUrl = "";

        /// <summary>
        /// The Opera GX Mod Edit Url, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_mod_editUrl
        {
            get { return GetConfigValue(m_option_operagx_mod_editUrl); }
            set
            {
                // Blank input is ignored, so the mod edit URL cannot be reset to empty here.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_editUrl, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Mod Internal Share Url, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_mod_internalShareUrl = "";

        /// <summary>
        /// The Opera GX Mod Internal Share Url, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_mod_internalShareUrl
        {
            get { return GetConfigValue(m_option_operagx_mod_internalShareUrl); }
            set
            {
                // Blank input is ignored and the earlier mod internal share URL is kept.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_internalShareUrl, warnOnReadonly: false);
            }
        }


        /// <summary>
        /// The Opera GX Mod Public Share Url, if set by the user, otherwise empty
        /// </summary>
        private string m_option_operagx_mod_publicShareUrl = "";

        /// <summary>
        /// The Opera GX Mod Public Share Url, if set by the user, otherwise empty
        /// </summary>
        [DataMember]
        public string option_operagx_mod_publicShareUrl
        {
            get { return GetConfigValue(m_option_operagx_mod_publicShareUrl); }
            set
            {
                // Blank input is ignored and the earlier mod public share URL is kept.
                if (string.IsNullOrWhiteSpace(value))
                    return;
                SetConfigValueAndThrowChange(value, ref m_option_operagx_mod_publicShareUrl, warnOnReadonly: false);
            }
        }

        /// <summary>
        /// Gets all the file paths referenced by this class
        /// </summary>
        /// <returns>A list of paths</returns>
        public override List<string> GetAllFilePaths()
        {
            // Only this object's own path is reported, because none of its options is treated as a
            // file path.
            return new List<string>()
            {
                GetPath()
            };
        }

        /// <summary>
        /// Post deserialisation - stage 2
        /// </summary>
        /// <param name="_project">A link back to the project that's being worked on</param>
        public override void PostDeserialise2(GMProject _project)
        {
            // Call base implementation
            base.PostDeserialise2(_project);

            // Remove config values that are empty or set to "null"
            List<KeyValuePair<string, string>> opera_gx_values_to_remove = new List<KeyValuePair<string, string>>();
            // ConfigValues may be null, and in that case the scan is skipped and nothing is
            // removed or marked dirty.
            if(ConfigValues != null && ConfigValues.Keys != null)
            {
                // Keys are only collected here and removed in a second pass. Removing from a
                // dictionary while enumerating it would throw an InvalidOperationException.
                foreach(string config_key in ConfigValues.Keys)
                {
                    foreach(string value_key in ConfigValues[config_key].Keys)
                    {
                        // Both null and empty values count, and so does the text "null" in any
                        // letter case. For example, "NULL" and "Null" are both removed, but "
                        // null" with a space is not.
                        if(string.IsNullOrEmpty(ConfigValues[config_key][value_key]) || ConfigValues[config_key][value_key]?.ToLower()=="null")
                        {
                            // Each entry records the outer config key together with the inner
                            // value key, so one config can have several entries removed.
                            opera_gx_values_to_remove.Add(new KeyValuePair<string, string>(config_key, value_key));
                        }
                    }
                }
            }

            // The removal happens after enumeration has finished, so changing the dictionaries
            // here is allowed.
            foreach(KeyValuePair<string, string> kvp in opera_gx_values_to_remove)
            {
                // Removing each key once is enough, because every pair was collected once from a
                // distinct dictionary key.
                ConfigValues[kvp.Key].Remove(kvp.Value);
                // A config left with no values is removed completely, so no empty config groups
                // remain.
                if (ConfigValues[kvp.Key].Count == 0)
                    ConfigValues.Remove(kvp.Key);
            }

            // The object is marked dirty only when something was removed, so a clean load does not
            // prompt a save.
            if (0 < opera_gx_values_to_remove.Count)
                SetDirty();
        }

        /// <summary>
        /// Construct a new nil instance of the source object
        /// </summary>
        public GMOperaGXOptions() : base()
        {
            // This is the display name for this options set, in the same way as "Main" for the
            // main options.
            mName = "Opera GX";
        }

        #region Serialisation v0 => v1
        /// <summary>
        /// The upgrade for this class version between v0 and v1
        /// </summary>
        /// <param name="rootRecord">The root Record to upgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Files saved at v0 get false, which matches the field default, so upgrading does not
            // turn on a transparent background.
            rootRecord.Add("option_operagx_transparent_background", GMBool.False);
            return rootRecord;
        }

        /// <summary>
        /// The downgrade for this class version between v0 and v1
        /// </summary>
        /// <param name="rootRecord">The root Record to downgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            // This removes the key the upgrade added, which returns the record to its v0 shape.
            rootRecord.Remove("option_operagx_transparent_background");
            return rootRecord;
        }
        #endregion
    }
}
