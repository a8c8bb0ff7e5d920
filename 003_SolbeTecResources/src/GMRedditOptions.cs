/*
 * Defines the Reddit export options as data-contract properties over private fields with defaults,
 * plus a pair of static functions that move a serialised record between schema versions 1 and 2.
 * The upgrade adds the two devvit keys with the same defaults as their field initializers, and the
 * downgrade removes them again. After deserialisation, PostDeserialise2 removes configuration
 * entries whose value is empty, null or the text "null". It marks the object dirty only when
 * something was removed.
 */
namespace SolbeTec.Resources
{
    [System.Runtime.Serialization.DataContract]
    public class GMRedditOptions : GMOptionsBase
    {
        /// <summary>
        /// Schema version for this type's serialised form. The Upgrade and Downgrade functions
        /// below convert between this version and version 1.
        /// </summary>
        public const int GMSCVersion = 2;

        /// <summary>
        /// Chains two Add calls onto the record and returns the chained result. The added defaults,
        /// "${project_name}" and "", match the initializers of the two devvit fields.
        /// </summary>
        public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMSCJsonTree.GMRecord jsonTree)
        {
            jsonTree = jsonTree
                .Add("option_reddit_devvit_project_id", GMSCJsonTree.GMString.Of("${project_name}"))
                .Add("option_reddit_devvit_project_path", GMSCJsonTree.GMString.Of(""));
            // Returning a GMRecord from a method typed VersionChangeResult relies on an implicit
            // conversion between the two types.
            return jsonTree;
        }

        /// <summary>
        /// Inverse of the upgrade. It uses EnsureRemoved on both devvit keys, so the downgrade
        /// yields a record without them.
        /// </summary>
        public static GMSCJsonLibrary.Versioning.VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMSCJsonTree.GMRecord jsonTree)
        {
            jsonTree = jsonTree
                .EnsureRemoved("option_reddit_devvit_project_id")
                .EnsureRemoved("option_reddit_devvit_project_path");
            return jsonTree;
        }

        [System.Runtime.Serialization.DataMember]
        public bool option_reddit_interpolate_pixels
        {
            get
            {
                return GetConfigValue(m_option_reddit_interpolate_pixels);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_interpolate_pixels, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public bool option_reddit_transparent_background
        {
            get
            {
                return GetConfigValue(m_option_reddit_transparent_background);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_transparent_background, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public int option_reddit_scale
        {
            get
            {
                return GetConfigValue(m_option_reddit_scale);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_scale, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_reddit_texture_page
        {
            get
            {
                return GetConfigValue(m_option_reddit_texture_page);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_texture_page, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public bool option_reddit_display_cursor
        {
            get
            {
                return GetConfigValue(m_option_reddit_display_cursor);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_display_cursor, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_reddit_game_name
        {
            get
            {
                return GetConfigValue(m_option_reddit_game_name);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_game_name, false);
            }
        }

        /// <summary>
        /// The id defaults to "${project_name}", the same value as the game name and the value the
        /// version 1 to 2 upgrade inserts.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_reddit_devvit_project_id
        {
            get
            {
                return GetConfigValue(m_option_reddit_devvit_project_id);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_devvit_project_id, false);
            }
        }

        [System.Runtime.Serialization.DataMember]
        public string option_reddit_devvit_project_path
        {
            get
            {
                return GetConfigValue(m_option_reddit_devvit_project_path);
            }
            set 
            {
                SetConfigValueAndThrowChange(value, ref m_option_reddit_devvit_project_path, false);
            }
        }

        /// <summary>
        /// Only the options file itself is reported; these options reference no extra files.
        /// </summary>
        public override System.Collections.Generic.List<string> GetAllFilePaths()
        {
            return new System.Collections.Generic.List<string> 
            { 
                GetPath()
            };
        }

        private bool m_option_reddit_interpolate_pixels = true;
        private bool m_option_reddit_transparent_background = false;
        private int m_option_reddit_scale = 0;
        private string m_option_reddit_texture_page = "2048x2048";
        private bool m_option_reddit_display_cursor = true;
        private string m_option_reddit_game_name = "${project_name}";
        private string m_option_reddit_devvit_project_id = "${project_name}";
        private string m_option_reddit_devvit_project_path = "";

        public GMRedditOptions()
        {
            mName = "Reddit";
        }

        /// <summary>
        /// Runs after the base class's post-deserialise step. It strips configuration entries whose
        /// value is missing, then drops any outer key left with no entries.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            // The base step runs first, so the cleanup sees ConfigValues as the base class leaves
            // it.
            base.PostDeserialise2(_project);

            // remove any empty or null config value
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> configUniqueKeys = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            // If ConfigValues or its key collection is null, nothing is collected and the method
            // does not mark the object dirty.
            if ((ConfigValues != null) && 
                (ConfigValues.Keys != null))
            {
                foreach (string configKey in ConfigValues.Keys)
                {
                    foreach (string configValue in ConfigValues[configKey].Keys)
                    {
                        // The test matches null, "", and any casing of "null". For example, "NULL"
                        // and "Null" are removed, while " " and "none" are kept.
                        if ((string.IsNullOrEmpty(ConfigValues[configKey][configValue]) == true) ||
                            ("null" == ConfigValues[configKey][configValue]?.ToLower()))
                        {
                            configUniqueKeys.Add(new System.Collections.Generic.KeyValuePair<string, string>(configKey, configValue));
                        }
                    }
                }
            }
            // Removal is deferred to this second loop so the collections enumerated above are not
            // changed while they are being iterated. Pairs for one outer key were collected
            // together, so its count reaches 0 only after its last pair is removed.
            foreach(System.Collections.Generic.KeyValuePair<string, string> pair in configUniqueKeys)
            {
                ConfigValues[pair.Key].Remove(pair.Value);
                if (ConfigValues[pair.Key].Count == 0)
                {
                    // With ConfigValues["cfg"] = {"option_reddit_game_name": "null"}, the inner
                    // entry is removed, the count becomes 0, and "cfg" itself is removed.
                    ConfigValues.Remove(pair.Key);
                }
            }
            // The object is marked dirty only when at least one entry was removed, so a clean load
            // does not mark it as changed.
            if (0 < configUniqueKeys.Count)
            {
                SetDirty(); // updated so save it
            }
        }
    }
}
