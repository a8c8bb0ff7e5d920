using GMSCJsonLibrary.Attributes;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using System;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Options that define the main settings for the game
    /// </summary>
    [DataContract]
    public class GMMainOptions : GMOptionsBase
    {
        /// <summary>
        /// The version of the GMSC file this object was deserialised from
        /// </summary>
        public const int GMSCVersion = 5;

        /// <summary>
        /// The GUID that any YYZ file needs for this game
        /// </summary>
        private string m_option_gameguid = Guid.NewGuid().ToString();

        /// <summary>
        /// The GUID that any YYZ file needs for this game
        /// </summary>
        [DataMember]
        public string option_gameguid { get { return GetConfigValue(m_option_gameguid); } set { SetConfigValueAndThrowChange(value, ref m_option_gameguid, warnOnReadonly: false); } }

        /// <summary>
        /// Top 32 bits of the unix timestamp when YYZ files were last the same for this game
        /// </summary>
        private string m_option_gameid = "0";

        /// <summary>
        /// Top 32 bits of the unix timestamp when YYZ files were last the same for this game
        /// </summary>
        [DataMember]
        public string option_gameid { get { return GetConfigValue(m_option_gameid); } set { SetConfigValueAndThrowChange(value, ref m_option_gameid, warnOnReadonly: false); } }

        /// <summary>
        /// The base game speed, in fps
        /// </summary>
        private int m_option_game_speed = 60;

        /// <summary>
        /// The base game speed, in fps
        /// </summary>
        [DataMember]
        public int option_game_speed { get { return GetConfigValue(m_option_game_speed); } set { if (1 > value) value = 60; SetConfigValueAndThrowChange(value, ref m_option_game_speed, warnOnReadonly: false); } }

        /// <summary>
        /// Whether mip levels are generated for 3D textures by default
        /// </summary>
        private bool m_option_mips_for_3d_textures = false;

        /// <summary>
        /// Whether mip levels are generated for 3D textures by default
        /// </summary>
        [DataMember]
        public bool option_mips_for_3d_textures
        {
            get
            {
                // The value read may come from GetConfigValue rather than straight from the field,
                // which is the same pattern every option here follows.
                return GetConfigValue(m_option_mips_for_3d_textures);
            }
            set
            {
                SetConfigValueAndThrowChange(value, ref m_option_mips_for_3d_textures, warnOnReadonly: false);
            }
        }

        /// <summary>
        /// The default draw colour for the game
        /// </summary>
        private uint m_option_draw_colour = 0xFFFFFFFF;

        /// <summary>
        /// The default draw colour for the game
        /// </summary>
        [DataMember]
        public uint option_draw_colour { get { return GetConfigValue(m_option_draw_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_draw_colour, warnOnReadonly: false); } }

        /// <summary>
        /// The default window colour for the game
        /// </summary>
        private uint m_option_window_colour = 0x000000FF;

        /// <summary>
        /// The default window colour for the game
        /// </summary>
        [DataMember]
        public uint option_window_colour { get { return GetConfigValue(m_option_window_colour); } set { SetConfigValueAndThrowChange(value, ref m_option_window_colour, warnOnReadonly: false); } }

        /// <summary>
        /// The Steam App id used for the game
        /// </summary>
        string m_option_steam_app_id = "0";

        /// <summary>
        /// The Steam App id used for the game
        /// </summary>
        [DataMember]
        public string option_steam_app_id { get { return GetConfigValue(m_option_steam_app_id); } set { SetConfigValueAndThrowChange(value, ref m_option_steam_app_id, warnOnReadonly: false); } }

        /// <summary>
        /// .sci scripts in this project use 'start of asset' syntax when requesting assets to be changed
        /// </summary>
        bool m_option_sci_usesci = false;

        /// <summary>
        /// .sci scripts in this project use 'start of asset' syntax when requesting assets to be changed
        /// </summary>
        [DataMember]
        public bool option_sci_usesci { get { return GetConfigValue(m_option_sci_usesci); } set { SetConfigValueAndThrowChange(value, ref m_option_sci_usesci, warnOnReadonly: false); } }

        /// <summary>
        /// The author of the game
        /// </summary>
        private string m_option_author = "";

        /// <summary>
        /// The author of the game
        /// </summary>
        [DataMember]
        public string option_author { get { return GetConfigValue(m_option_author); } set { SetConfigValueAndThrowChange(value, ref m_option_author, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates if compatibility mode for collision is enabled (Prior to 2.3.3 - true)
        /// </summary>
        private bool m_option_collision_compatibility = false;

        /// <summary>
        /// Indicates if compatibility mode for collision is enabled (Prior to 2.3.3 - true)
        /// </summary>
        [DataMember]
        public bool option_collision_compatibility { get { return GetConfigValue(m_option_collision_compatibility); } set { SetConfigValueAndThrowChange(value, ref m_option_collision_compatibility, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates that the project was made with legacy json parsing functions
        /// </summary>
        private bool m_option_legacy_json_parsing = false;

        /// <summary>
        /// Indicates that the project was made with legacy json parsing functions
        /// </summary>
        [DataMember]
        public bool option_legacy_json_parsing { get { return GetConfigValue(m_option_legacy_json_parsing); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_json_parsing, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates that the project was made with legacy number conversion rules
        /// </summary>
        private bool m_option_legacy_number_conversion = false;

        /// <summary>
        /// Indicates that the project was made with legacy number conversion rules
        /// </summary>
        [DataMember]
        public bool option_legacy_number_conversion { get { return GetConfigValue(m_option_legacy_number_conversion); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_number_conversion, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates that the project was made with legacy behaviour from 2.3.0
        /// </summary>
        private bool m_option_legacy_other_behaviour = false;

        /// <summary>
        /// Indicates that the project was made with legacy behaviour from 2.3.0
        /// </summary>
        [DataMember]
        public bool option_legacy_other_behaviour { get { return GetConfigValue(m_option_legacy_other_behaviour); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_other_behaviour, warnOnReadonly: false); } }

        /// <summary>
        /// The user wants an error message if an audio sound is unloaded when being played (was true prior to 2.3.7)
        /// </summary>
        private bool m_option_audio_error_behaviour = false;

        /// <summary>
        /// The user wants an error message if an audio sound is unloaded when being played (was true prior to 2.3.7)
        /// </summary>
        [DataMember]
        public bool option_audio_error_behaviour { get { return GetConfigValue(m_option_audio_error_behaviour); } set { SetConfigValueAndThrowChange(value, ref m_option_audio_error_behaviour, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates that instances that don't match the specified object should be removed
        /// </summary>
        private bool m_option_allow_instance_change = false;

        /// <summary>
        /// Indicates that instances that don't match the specified object should be removed
        /// </summary>
        [DataMember]
        public bool option_allow_instance_change { get { return GetConfigValue(m_option_allow_instance_change); } set { SetConfigValueAndThrowChange(value, ref m_option_allow_instance_change, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates if copy on write functionality [Buffers and Data structures] (Prior to 2024.13 - true)
        /// </summary>
        private bool m_option_copy_on_write_enabled;

        /// <summary>
        /// Indicates if copy on write functionality [Buffers and Data structures] (Prior to 2024.13 - true)
        /// </summary>
        [DataMember]
        public bool option_copy_on_write_enabled { get { return GetConfigValue(m_option_copy_on_write_enabled); } set { SetConfigValueAndThrowChange(value, ref m_option_copy_on_write_enabled, warnOnReadonly: false); } }

        /// <summary>
        /// Indicates whether legacy primitive drawing functions should be used (Pre-2024.13 - true)
        /// </summary>
        private bool m_option_legacy_primitive_drawing;

        /// <summary>
        /// Indicates whether legacy primitive drawing functions should be used (Pre-2024.13 - true)
        /// </summary>
        [DataMember]
        public bool option_legacy_primitive_drawing { get { return GetConfigValue(m_option_legacy_primitive_drawing); } set { SetConfigValueAndThrowChange(value, ref m_option_legacy_primitive_drawing, warnOnReadonly: false); } }

        /// <summary>
        /// Unused Assets should be scanned for and removed from the build
        /// </summary>
        private bool m_option_remove_unused_assets = true;

        /// <summary>
        /// Unused Assets should be scanned for and removed from the build
        /// </summary>
        [DataMember]
        public bool option_remove_unused_assets { get { return GetConfigValue(m_option_remove_unused_assets); } set { SetConfigValueAndThrowChange(value, ref m_option_remove_unused_assets, warnOnReadonly: false); } }

        /// <summary>
        /// Uses a Spine Professional licence for this game
        /// </summary>
        private bool m_option_spine_licence = false;

        /// <summary>
        /// Uses a Spine Professional licence for this game
        /// </summary>
        [DataMember]
        public bool option_spine_licence { get { return GetConfigValue(m_option_spine_licence); } set { SetConfigValueAndThrowChange(value, ref m_option_spine_licence, warnOnReadonly: false); } }

        /// <summary>
        /// The path of the image to use in the left panel when creating a new project from a template
        /// </summary>
        private string m_option_template_image = "${base_options_dir}\\main\\template_image.png";

        /// <summary>
        /// The path of the image to use in the left panel when creating a new project from a template
        /// </summary>
        [DataMember]
        public string option_template_image { get { return GetOptionPath(m_option_template_image); } set { SetOptionPath(value, ref m_option_template_image); } }

        /// <summary>
        /// The path of the icon to use when creating a new project from a template
        /// </summary>
        private string m_option_template_icon = "${base_options_dir}\\main\\template_icon.png";

        /// <summary>
        /// The path of the icon to use when creating a new project from a template
        /// </summary>
        [DataMember]
        public string option_template_icon { get { return GetOptionPath(m_option_template_icon); } set { SetOptionPath(value, ref m_option_template_icon); } }

        /// <summary>
        /// The description of the project that is displayed when selecting from templates
        /// </summary>
        private string m_option_template_description;

        /// <summary>
        /// The description of the project that is displayed when selecting from templates
        /// </summary>
        [DataMember]
        public string option_template_description { get { return GetValue(m_option_template_description); } set { SetValueAndThrowChange(value, ref m_option_template_description); } }

        /// <summary>
        /// Construct a new nil instance of the source object
        /// </summary>
        public GMMainOptions() : base()
        {
            // This name identifies the options set. The Opera GX options use "Opera GX" in the
            // same way.
            mName = "Main";
        }

        #region Serialisation v4 => v5
        /// <summary>
        /// The upgrade for this class version between v4 and v5
        /// </summary>
        /// <param name="rootRecord">The root Record to upgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Upgrade_v4_to_v5(GMRecord rootRecord)
        {
            // Files saved before v5 predate this switch, so they get true and keep the old
            // primitive drawing. New instances default to false through the field. This step runs
            // only after the v3 to v4 step, because upgrades are applied in version order.
            rootRecord.Add("option_legacy_primitive_drawing", GMBool.True);
            return rootRecord;
        }

        /// <summary>
        /// The downgrade for this class version between v4 and v5
        /// </summary>
        /// <param name="rootRecord">The root Record to downgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Downgrade_v5_to_v4(GMRecord rootRecord)
        {
            // This removes the key so a v4 file holds only the members that version defines.
            // Whatever value the user had chosen is lost.
            rootRecord.Remove("option_legacy_primitive_drawing");
            return rootRecord;
        }
        #endregion

        #region Serialisation v3 => v4
        /// <summary>
        /// The upgrade for this class version between v3 and v4
        /// </summary>
        /// <param name="rootRecord">The root Record to upgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Upgrade_v3_to_v4(GMRecord rootRecord)
        {
            // Older projects get true so their instance behaviour does not change after an
            // upgrade. New instances default to false through the field.
            rootRecord.Add("option_allow_instance_change", GMBool.True);
            return rootRecord;
        }

        /// <summary>
        /// The downgrade for this class version between v3 and v4
        /// </summary>
        /// <param name="rootRecord">The root Record to downgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Downgrade_v4_to_v3(GMRecord rootRecord)
        {
            // This drops the key that the v3 to v4 upgrade added, which returns the record to its
            // v3 shape.
            rootRecord.Remove("option_allow_instance_change");
            return rootRecord;
        }
        #endregion

        #region Serialisation v2 => v3
        /// <summary>
        /// The upgrade for this class version between v2 and v3
        /// </summary>
        /// <param name="rootRecord">The root Record to upgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Upgrade_v2_to_v3(GMRecord rootRecord)
        {
            // This uses Replace rather than Add because the v0 to v1 step has already written this
            // key. Any value in a v2 file is forced back to false, even one the user had set to
            // true.
            rootRecord.Replace("option_remove_unused_assets", GMBool.False);
            return rootRecord;
        }

        /// <summary>
        /// The downgrade for this class version between v2 and v3
        /// </summary>
        /// <param name="rootRecord">The root Record to downgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Downgrade_v3_to_v2(GMRecord rootRecord)
        {
            // Nothing needs undoing here, since the key exists in both v2 and v3. The forced false
            // from the upgrade stays in place.
            return rootRecord;
        }
        #endregion

        #region Serialisation v1 => v2
        /// <summary>
        /// The upgrade for this class version between v1 and v2
        /// </summary>
        /// <param name="rootRecord">The root Record to upgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
        {
            // Projects from before v2 get all four legacy switches set to true, so upgrading does
            // not change how they run. New instances default each of them to false.
            rootRecord.Add("option_audio_error_behaviour", GMBool.True);
            rootRecord.Add("option_legacy_other_behaviour", GMBool.True);
            rootRecord.Add("option_legacy_number_conversion", GMBool.True);
            rootRecord.Add("option_legacy_json_parsing", GMBool.True);
            return rootRecord;
        }

        /// <summary>
        /// The downgrade for this class version between v1 and v2
        /// </summary>
        /// <param name="rootRecord">The root Record to downgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
        {
            // The four keys are removed to match the four added by the upgrade. The two lists must
            // be kept in step, or a round trip will leave stray keys behind.
            rootRecord.Remove("option_audio_error_behaviour");
            rootRecord.Remove("option_legacy_other_behaviour");
            rootRecord.Remove("option_legacy_number_conversion");
            rootRecord.Remove("option_legacy_json_parsing");
            return rootRecord;
        }
        #endregion

        #region Serialisation v0 => v1
        /// <summary>
        /// The upgrade for this class version between v0 and v1
        /// </summary>
        /// <param name="rootRecord">The root Record to upgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Files saved at v0 get false, so upgrading never starts removing assets from an older
            // build. New instances default to true.
            rootRecord.Add("option_remove_unused_assets", GMBool.False);
            return rootRecord;
        }

        /// <summary>
        /// The downgrade for this class version between v0 and v1
        /// </summary>
        /// <param name="rootRecord">The root Record to downgrade</param>
        /// <returns>The result</returns>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            // This removes the key the upgrade added. A later v2 to v3 downgrade does not remove
            // it again, because the key already exists at v1.
            rootRecord.Remove("option_remove_unused_assets");
            return rootRecord;
        }
        #endregion
    }
}
