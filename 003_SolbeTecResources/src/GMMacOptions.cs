/*
 * Holds the macOS export settings as serializable properties that forward each read and write to
 * GMOptionsBase helpers with a backing field and a key string. The settings cover naming and
 * versioning, code signing, app info images, window and display flags, and store, permission and
 * architecture flags. The three image options use the path helpers and the rest use the plain
 * value helpers. The fields hold the defaults, the constructor names the set "macOS", and
 * GetAllFilePaths gathers the file from GetPath plus whichever of the three images exist.
 */
namespace SolbeTec.Resources
{
  using Newtonsoft.Json;
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Collections.Immutable;
  using System.Net.Mail;
  using System.Runtime.CompilerServices;
  using System.Runtime.Serialization;

  ////////////////////////////////////////////////
  [DataContract]
  public class
      GMMacOptions : GMOptionsBase
  {
    ///////////////////////////////////////////////
    //  Global Options
    [DataMember]
    public string option_mac_display_name { get => GetConfigValue(m_option_mac_display_name, "option_mac_display_name"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_display_name, false, "option_mac_display_name"); }

    /// <summary>
    /// Every accessor here passes a key string identical to its property name. The setters add the
    /// literal false, so renaming a property means changing the field and key together.
    /// </summary>
    [DataMember]
    public string option_mac_app_id { get => GetConfigValue(m_option_mac_app_id, "option_mac_app_id"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_app_id, false, "option_mac_app_id"); }

    [DataMember]
    public string option_mac_version { get => GetConfigValue(m_option_mac_version, "option_mac_version"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_version, false, "option_mac_version"); }

    /// <summary>
    /// The build number is an Int32 kept apart from the version string and defaults to 0. No range
    /// is enforced here.
    /// </summary>
    [DataMember]
    public int option_mac_build_number { get => GetConfigValue(m_option_mac_build_number, "option_mac_build_number"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_build_number, false, "option_mac_build_number"); }

    /// <summary>
    /// The default output directory starts with "~", which this class stores as is without
    /// expanding it.
    /// </summary>
    [DataMember]
    public string option_mac_output_dir { get => GetConfigValue(m_option_mac_output_dir, "option_mac_output_dir"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_output_dir, false, "option_mac_output_dir"); }

    // Code Sign Settings
    [DataMember]
    public string option_mac_team_id { get => GetConfigValue(m_option_mac_team_id, "option_mac_team_id"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_team_id, false, "option_mac_team_id"); }

    /// <summary>
    /// The default identity is a fixed string ending in a colon. It is stored as given, with no
    /// checking here.
    /// </summary>
    [DataMember]
    public string option_mac_signing_identity { get => GetConfigValue(m_option_mac_signing_identity, "option_mac_signing_identity"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_signing_identity, false, "option_mac_signing_identity"); }

    // App Info
    [DataMember]
    public string option_mac_copyright { get => GetConfigValue(m_option_mac_copyright, "option_mac_copyright"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_copyright, false, "option_mac_copyright"); }

    /// <summary>
    /// The splash, icon and installer background options route through GetConfigOptionPath and
    /// SetConfigOptionPath rather than GetConfigValue, and GetAllFilePaths reads all three through
    /// these getters.
    /// </summary>
    [DataMember]
    public string option_mac_splash_png { get => GetConfigOptionPath(m_option_mac_splash_png, "option_mac_splash_png"); set => SetConfigOptionPath(value, ref m_option_mac_splash_png, "option_mac_splash_png"); }

    [DataMember]
    public string option_mac_icon_png { get => GetConfigOptionPath(m_option_mac_icon_png, "option_mac_icon_png"); set => SetConfigOptionPath(value, ref m_option_mac_icon_png, "option_mac_icon_png"); }

    [DataMember]
    public string option_mac_installer_background_png { get => GetConfigOptionPath(m_option_mac_installer_background_png, "option_mac_installer_background_png"); set => SetConfigOptionPath(value, ref m_option_mac_installer_background_png, "option_mac_installer_background_png"); }

    ///////////////////////////////////////////////
    // Platform Options
    [DataMember]
    public bool option_mac_menu_dock { get => GetConfigValue(m_option_mac_menu_dock, "option_mac_menu_dock"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_menu_dock, false, "option_mac_menu_dock"); }

    [DataMember]
    public bool option_mac_display_cursor { get => GetConfigValue(m_option_mac_display_cursor, "option_mac_display_cursor"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_display_cursor, false, "option_mac_display_cursor"); }

    [DataMember]
    public bool option_mac_start_fullscreen { get => GetConfigValue(m_option_mac_start_fullscreen, "option_mac_start_fullscreen"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_start_fullscreen, false, "option_mac_start_fullscreen"); }

    [DataMember]
    public bool option_mac_allow_fullscreen { get => GetConfigValue(m_option_mac_allow_fullscreen, "option_mac_allow_fullscreen"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_allow_fullscreen, false, "option_mac_allow_fullscreen"); }

    [DataMember]
    public bool option_mac_interpolate_pixels { get => GetConfigValue(m_option_mac_interpolate_pixels, "option_mac_interpolate_pixels"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_interpolate_pixels, false, "option_mac_interpolate_pixels"); }

    [DataMember]
    public bool option_mac_vsync { get => GetConfigValue(m_option_mac_vsync, "option_mac_vsync"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_vsync, false, "option_mac_vsync"); } 

    [DataMember]
    public bool option_mac_resize_window { get => GetConfigValue(m_option_mac_resize_window, "option_mac_resize_window"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_resize_window, false, "option_mac_resize_window"); } 

    [DataMember]
    public bool option_mac_enable_retina { get => GetConfigValue(m_option_mac_enable_retina, "option_mac_enable_retina"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_enable_retina, false, "option_mac_enable_retina"); }

    [DataMember]
    public int option_mac_scale { get => GetConfigValue(m_option_mac_scale, "option_mac_scale"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_scale, false, "option_mac_scale"); }

    [DataMember]
    public string option_mac_texture_page { get => GetConfigValue(m_option_mac_texture_page, "option_mac_texture_page"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_texture_page, false, "option_mac_texture_page"); }

    // App Store Options
    [DataMember]
    public bool option_mac_build_app_store { get => GetConfigValue(m_option_mac_build_app_store, "option_mac_build_app_store"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_build_app_store, false, "option_mac_build_app_store"); }

    /// <summary>
    /// Only the two network permission flags are tagged Inspectable, under
    /// "Inspector_Category_Permissions". Both default to false.
    /// </summary>
    [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Permissions")]
    [DataMember]
    public bool option_mac_allow_incoming_network { get => GetConfigValue(m_option_mac_allow_incoming_network, "option_mac_allow_incoming_network"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_allow_incoming_network, false, "option_mac_allow_incoming_network"); }
    
    [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Permissions")]
    [DataMember]
    public bool option_mac_allow_outgoing_network { get => GetConfigValue(m_option_mac_allow_outgoing_network, "option_mac_allow_outgoing_network"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_allow_outgoing_network, false, "option_mac_allow_outgoing_network"); }

    [DataMember]
    public string option_mac_app_category { get => GetConfigValue(m_option_mac_app_category, "option_mac_app_category"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_app_category, false, "option_mac_app_category"); }

    [DataMember]
    public bool option_mac_enable_steam { get => GetConfigValue(m_option_mac_enable_steam, "option_mac_enable_steam"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_enable_steam, false, "option_mac_enable_steam"); }

    [DataMember]
    public bool option_mac_disable_sandbox { get => GetConfigValue(m_option_mac_disable_sandbox, "option_mac_disable_sandbox"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_disable_sandbox, false, "option_mac_disable_sandbox"); }

    /// <summary>
    /// The x86_64 and arm64 flags are independent booleans, both true by default. Nothing in this
    /// class stops both from being set false.
    /// </summary>
    [DataMember]
    public bool option_mac_x86_64 { get => GetConfigValue(m_option_mac_x86_64, "option_mac_x86_64"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_x86_64, false, "option_mac_x86_64"); }

    [DataMember]
    public bool option_mac_arm64 { get => GetConfigValue(m_option_mac_arm64, "option_mac_arm64"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_arm64, false, "option_mac_arm64"); }

    [DataMember]
    public bool option_mac_apple_sign_in { get => GetConfigValue(m_option_mac_apple_sign_in, "option_mac_apple_sign_in"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_apple_sign_in, false, "option_mac_apple_sign_in"); }

    /// <summary>
    /// The minimum version is a string, "10.10" by default, and is never parsed or compared here.
    /// </summary>
    [DataMember]
    public string option_mac_min_version { get => GetConfigValue(m_option_mac_min_version, "option_mac_min_version"); set => SetConfigValueAndThrowChange(value, ref m_option_mac_min_version, false, "option_mac_min_version"); }
    
    /// <summary>
    /// The result starts with GetPath's entry, followed by icon, splash and installer background,
    /// each added only if its file exists.
    /// </summary>
    public override List<string> GetAllFilePaths() {
      var paths = new List<string>{
                GetPath()
      };

      // The getter's result has "${base_options_dir}" replaced by "${options_dir}" before the
      // check. For the default icon that gives "${options_dir}\\mac\\icons\\1024.png".
      if(FileIO.CheckFileExists(option_mac_icon_png.Replace("${base_options_dir}", "${options_dir}"))) {
        // The entry keeps only the file name under "icons", so it is a relative path without the
        // source folder.
        paths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_mac_icon_png)));
      }

      if(FileIO.CheckFileExists(option_mac_splash_png.Replace("${base_options_dir}", "${options_dir}"))) {
        paths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_mac_splash_png)));
      }

      // The installer background is filed under "splash" too, beside the splash image.
      // List<string> keeps duplicates, so two images with the same file name would produce two
      // identical entries.
      if(FileIO.CheckFileExists(option_mac_installer_background_png.Replace("${base_options_dir}", "${options_dir}"))) {
        paths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_mac_installer_background_png)));
      }

      // At least one entry is returned, because the list is created holding GetPath's value.
      return paths;
    }

    /// <summary>
    /// These initializers are the defaults seen before any setter runs. The fields lack
    /// [DataMember], so serialization reaches them only via the properties.
    /// </summary>
    String m_option_mac_display_name = "${project_name}";
    String m_option_mac_app_id = "com.company.game";
    String m_option_mac_version = "1.0.0.0";
    Int32 m_option_mac_build_number = 0;
    String m_option_mac_output_dir = "~/gamemakerstudio2";
    String m_option_mac_team_id = "";
    String m_option_mac_signing_identity = "Developer ID Application:";
    String m_option_mac_copyright = "";
    /// <summary>
    /// Default image paths use the "${base_options_dir}" prefix and backslash separators.
    /// GetAllFilePaths relies on that prefix for its substitution.
    /// </summary>
    String m_option_mac_splash_png = "${base_options_dir}\\mac\\splash\\splash.png";
    String m_option_mac_icon_png = "${base_options_dir}\\mac\\icons\\1024.png";
    String m_option_mac_installer_background_png = "${base_options_dir}\\mac\\splash\\installer_background.png";
    Boolean m_option_mac_menu_dock = false;
    Boolean m_option_mac_display_cursor = true;
    Boolean m_option_mac_start_fullscreen = false;
    Boolean m_option_mac_allow_fullscreen = false;
    Boolean m_option_mac_interpolate_pixels = true;
    Boolean m_option_mac_vsync = true;
    Boolean m_option_mac_resize_window = false;
    Boolean m_option_mac_enable_retina = false;
    /// <summary>
    /// The scale defaults to 0 and the texture page to "2048x2048", matching the Linux defaults.
    /// </summary>
    Int32 m_option_mac_scale = 0;
    String m_option_mac_texture_page = "2048x2048";
    Boolean m_option_mac_build_app_store = false;
    Boolean m_option_mac_allow_incoming_network = false;
    Boolean m_option_mac_allow_outgoing_network = false;
    String m_option_mac_app_category = "Games";
    Boolean m_option_mac_enable_steam = false;
    Boolean m_option_mac_disable_sandbox = false;
    Boolean m_option_mac_x86_64 = true;
    Boolean m_option_mac_arm64 = true;
    Boolean m_option_mac_apple_sign_in = false;
    String m_option_mac_min_version = "10.10"; 
    ////////////////////////////////////////////////
    public GMMacOptions() {
      // This sets the inherited mName, which is not declared in this class, to "macOS".
      mName = "macOS";
    }
    /////////////////////////////////////////////////
  }
}
