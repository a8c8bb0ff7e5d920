/*
 * Maps gadget type names to ePrefType values for the Prefs constructor that takes its gadget type
 * as a string. That constructor looks names up with TryGetValue, so a missing name does not throw;
 * the Prefs simply stays unset. Three names are also exposed as constants so callers can pass them
 * without spelling the text by hand.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils.Preferences
{
    /// <summary>
    /// Has only static members, so it is used without an instance.
    /// </summary>
    public class WidgetTypes
    {
        /// <summary>
        /// Each of these constants equals a key in NameToPrefType, so passing one to the
        /// string-typed Prefs constructor resolves to the matching ePrefType.
        /// </summary>
        public const string kTextString = "text_string";
        public const string kTextFilename = "text_filename";
        public const string kImagePath = "image_path";

        /// <summary>
        /// Every key spells the name of the ePrefType member it maps to. Keys use the default
        /// ordinal, case-sensitive comparer, so "enum" would miss the "Enum" entry and leave the
        /// Prefs unset. A repeated key in this initializer would throw when the type is first used.
        /// The field is public and writable, so entries added or replaced at runtime change every
        /// later lookup. "text_password" resolves to the type that the Prefs constructors give
        /// password encryption.
        /// </summary>
        public static Dictionary<string, ePrefType> NameToPrefType = new Dictionary<string, ePrefType>()
        {
            { "boolean", ePrefType.boolean },
            { "slider", ePrefType.slider },
            { "box", ePrefType.box },
            { "text_multiline", ePrefType.text_multiline },
            { "text_int", ePrefType.text_int },
            { "text_float", ePrefType.text_float },
            { "text_string", ePrefType.text_string },
            { "text_path", ePrefType.text_path },
            { "text_filename", ePrefType.text_filename },
            { "text_email", ePrefType.text_email },
            { "text_ip", ePrefType.text_ip },
            { "text_password", ePrefType.text_password },
            { "text_id", ePrefType.text_id },
            { "text_hex", ePrefType.text_hex },
            { "text_date", ePrefType.text_date },
            { "colour", ePrefType.colour },
            { "font", ePrefType.font },
            { "children", ePrefType.children },
            { "Enum", ePrefType.Enum },
            { "button", ePrefType.button },
            { "image_path", ePrefType.image_path },
            { "multi_image", ePrefType.multi_image },
            { "radio_group", ePrefType.radio_group },
            { "combobox_int", ePrefType.combobox_int },
            { "combobox_string", ePrefType.combobox_string },
            { "combobox_string_array", ePrefType.combobox_string_array },
            { "windowsuapcertificate", ePrefType.windowsuapcertificate },
            { "mac_provisioning", ePrefType.mac_provisioning },
            { "html5index", ePrefType.html5index },
            { "html5loading", ePrefType.html5loading },
            { "html5advertising", ePrefType.html5advertising },
            { "runtime_selection", ePrefType.runtime_selection },
            { "runtime_feed_manager", ePrefType.runtime_feed_manager },
            { "ps4_param_sfo", ePrefType.ps4_param_sfo },
            { "ps4_trophy_edit", ePrefType.ps4_trophy_edit },
            { "ps4_share_param", ePrefType.ps4_share_param },
            { "ps4_voice_recognition", ePrefType.ps4_voice_recognition },
            { "ps4_np_titledat", ePrefType.ps4_np_titledat },
            { "ps5_param_json", ePrefType.ps5_param_json },
            { "ps5_trophy_edit", ePrefType.ps5_trophy_edit },
            { "ps5_share_param", ePrefType.ps5_share_param },
            { "ps5_voice_recognition", ePrefType.ps5_voice_recognition },
            { "texture_page_gadget", ePrefType.texture_page_gadget },
            { "last_changed_label", ePrefType.last_changed_label },
            { "guid_gadget", ePrefType.guid_gadget },
            { "guid_gadget_editable", ePrefType.guid_gadget_editable },
            { "spine_licence_gadget", ePrefType.spine_licence_gadget },
            { "audio_device_gadget", ePrefType.audio_device_gadget },
            { "runtimer_gadget", ePrefType.runtimer_gadget },
            { "extension_checkbox", ePrefType.extension_checkbox },
            { "dpi_override", ePrefType.dpi_override },
            { "text_path_with_check", ePrefType.text_path_with_check },
            { "weblink", ePrefType.weblink },
            { "label", ePrefType.label },
            { "text_filtered", ePrefType.text_filtered },
            { "steam_id", ePrefType.steam_id },
            { "addon_extension", ePrefType.addon_extension },
            { "amazon_options_sync", ePrefType.amazon_options_sync },
            { "switch_authoring_editor", ePrefType.switch_authoring_editor },
            { "switch_patch_maker", ePrefType.switch_patch_maker },
            { "amazon_preferences_sync", ePrefType.amazon_preferences_sync },
            { "android_build_tools_version", ePrefType.android_build_tools_version },
            { "eventlabel_format_gadget", ePrefType.eventlabel_format_gadget },
            { "manual_language_gadget", ePrefType.manual_language_gadget },
            { "text_file_copy", ePrefType.text_file_copy },
            { "xbox_service_config", ePrefType.xbox_service_config },
            { "multilayer_icon_generator_android", ePrefType.multilayer_icon_generator_android },
            { "user_start", ePrefType.user_start },
            { "podfile", ePrefType.podfile },
            { "podfile_lock", ePrefType.podfile_lock }
        };
    }
}
