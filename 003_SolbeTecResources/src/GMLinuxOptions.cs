/*
 * Holds the Linux export settings as serializable properties, each forwarding reads and writes to
 * helpers inherited from GMOptionsBase along with a private backing field and a key string. Plain
 * values use GetConfigValue and SetConfigValueAndThrowChange, while the icon and splash image use
 * GetConfigOptionPath and SetConfigOptionPath. The backing fields supply the defaults and the
 * constructor names the set "Linux". GetAllFilePaths lists the file from GetPath, plus each image
 * file that is found on disk.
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
      GMLinuxOptions : GMOptionsBase
  {
    ///////////////////////////////////////////////
    //  Global Options

    [DataMember]
    public string option_linux_display_name { get => GetConfigValue(m_option_linux_display_name, "option_linux_display_name"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_display_name, false, "option_linux_display_name"); }

    /// <summary>
    /// Like every property here, the getter passes its field and a key equal to the property name,
    /// and the setter passes the value, the field by ref and the literal false. A new option must
    /// keep the property name, field name and key string in step.
    /// </summary>
    [DataMember]
    public string option_linux_version { get => GetConfigValue(m_option_linux_version, "option_linux_version"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_version, false, "option_linux_version"); }

    /// <summary>
    /// [DataContract] makes both DataContractSerializer and Json.NET opt-in, so only [DataMember]
    /// properties are serialized, and they go through these accessors rather than the raw fields.
    /// </summary>
    [DataMember]
    public string option_linux_maintainer_email { get => GetConfigValue(m_option_linux_maintainer_email, "option_linux_maintainer_email"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_maintainer_email, false, "option_linux_maintainer_email"); }

    [DataMember]
    public string option_linux_homepage { get => GetConfigValue(m_option_linux_homepage, "option_linux_homepage"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_homepage, false, "option_linux_homepage"); }

    [DataMember]
    public string option_linux_short_desc { get => GetConfigValue(m_option_linux_short_desc, "option_linux_short_desc"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_short_desc, false, "option_linux_short_desc"); }

    [DataMember]
    public string option_linux_long_desc { get => GetConfigValue(m_option_linux_long_desc, "option_linux_long_desc"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_long_desc, false, "option_linux_long_desc"); }

    ///////////////////////////////////////////////
    // Platform Options

    [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Splash")]
    [DataMember]
    public string option_linux_splash_screen { get => GetConfigOptionPath(m_option_linux_splash_screen, "option_linux_splash_screen"); set => SetConfigOptionPath(value, ref m_option_linux_splash_screen, "option_linux_splash_screen"); }

    /// <summary>
    /// The two splash options are the only ones in this class tagged Inspectable, both under
    /// "Inspector_Category_Splash".
    /// </summary>
    [SolbeTec.Inspector.Inspectable(Category = "Inspector_Category_Splash")]
    [DataMember]
    public bool option_linux_display_splash { get => GetConfigValue(m_option_linux_display_splash, "option_linux_display_splash"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_display_splash, false, "option_linux_display_splash"); }

    /// <summary>
    /// The icon shares the path helpers with the splash screen, and GetAllFilePaths reads both
    /// through these getters.
    /// </summary>
    [DataMember]
    public string option_linux_icon { get => GetConfigOptionPath(m_option_linux_icon, "option_linux_icon"); set => SetConfigOptionPath(value, ref m_option_linux_icon, "option_linux_icon"); }

    [DataMember]
    public bool option_linux_start_fullscreen { get => GetConfigValue(m_option_linux_start_fullscreen, "option_linux_start_fullscreen"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_start_fullscreen, false, "option_linux_start_fullscreen"); }

    [DataMember]
    public bool option_linux_allow_fullscreen { get => GetConfigValue(m_option_linux_allow_fullscreen, "option_linux_allow_fullscreen"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_allow_fullscreen, false, "option_linux_allow_fullscreen"); }

    [DataMember]
    public bool option_linux_interpolate_pixels { get => GetConfigValue(m_option_linux_interpolate_pixels, "option_linux_interpolate_pixels"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_interpolate_pixels, false, "option_linux_interpolate_pixels"); }

    [DataMember]
    public bool option_linux_display_cursor { get => GetConfigValue(m_option_linux_display_cursor, "option_linux_display_cursor"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_display_cursor, false, "option_linux_display_cursor"); }

    [DataMember]
    public bool option_linux_sync { get => GetConfigValue(m_option_linux_sync, "option_linux_sync"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_sync, false, "option_linux_sync"); }

    [DataMember]
    public bool option_linux_resize_window { get => GetConfigValue(m_option_linux_resize_window, "option_linux_resize_window"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_resize_window, false, "option_linux_resize_window"); }

    [DataMember]
    public int option_linux_scale { get => GetConfigValue(m_option_linux_scale, "option_linux_scale"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_scale, false, "option_linux_scale"); }

    /// <summary>
    /// Texture page size is kept as a string such as "2048x2048" and is not parsed in this class.
    /// </summary>
    [DataMember]
    public string option_linux_texture_page { get => GetConfigValue(m_option_linux_texture_page, "option_linux_texture_page"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_texture_page, false, "option_linux_texture_page"); }

    [DataMember]
    public bool option_linux_enable_steam { get => GetConfigValue(m_option_linux_enable_steam, "option_linux_enable_steam"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_enable_steam, false, "option_linux_enable_steam"); }

    [DataMember]
    public bool option_linux_disable_sandbox { get => GetConfigValue(m_option_linux_disable_sandbox, "option_linux_disable_sandbox"); set => SetConfigValueAndThrowChange(value, ref m_option_linux_disable_sandbox, false, "option_linux_disable_sandbox"); }

    /// <summary>
    /// Entries come in the order GetPath, then icon, then splash, and each image appears only when
    /// its file is found.
    /// </summary>
    public override List<string> GetAllFilePaths() {
      var paths = new List<string>{
                GetPath()
      };

      // "${base_options_dir}" is swapped for "${options_dir}" before the check. With the default
      // icon, the string checked is "${options_dir}\\linux\\icons\\64.png".
      if(FileIO.CheckFileExists(option_linux_icon.Replace("${base_options_dir}", "${options_dir}"))) {
        // Only the file name is kept, placed under "icons", so the entry is relative and drops the
        // source folder.
        paths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(option_linux_icon)));
      }

      if(FileIO.CheckFileExists(option_linux_splash_screen.Replace("${base_options_dir}", "${options_dir}"))) {
        paths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(option_linux_splash_screen)));
      }

      // The list starts with the GetPath entry, so it holds at least one item even when no image
      // exists.
      return paths;
    }

    /// <summary>
    /// These defaults apply until a setter runs. The fields carry no [DataMember], so serializers
    /// reach them only through the properties.
    /// </summary>
    Boolean m_option_linux_display_splash = false;
    /// <summary>
    /// "${project_name}" is stored as literal text, and nothing in this class replaces it.
    /// </summary>
    String m_option_linux_display_name = "${project_name}";
    String m_option_linux_version = "1.0.0.0";
    String m_option_linux_maintainer_email = "";
    String m_option_linux_homepage = "http://www.zenlarel.com";
    String m_option_linux_short_desc = "";
    String m_option_linux_long_desc = "";
    /// <summary>
    /// Default image paths begin with "${base_options_dir}", the prefix GetAllFilePaths rewrites
    /// before checking for the file.
    /// </summary>
    String m_option_linux_splash_screen = "${base_options_dir}\\linux\\splash\\splash.png";
    String m_option_linux_icon = "${base_options_dir}\\linux\\icons\\64.png";
    Boolean m_option_linux_start_fullscreen = false;
    Boolean m_option_linux_allow_fullscreen = false;
    Boolean m_option_linux_interpolate_pixels = true;
    Boolean m_option_linux_display_cursor = true;
    Boolean m_option_linux_sync = true;
    Boolean m_option_linux_resize_window = false;
    Int32 m_option_linux_scale = 0;
    String m_option_linux_texture_page = "2048x2048";
    Boolean m_option_linux_enable_steam = false;
    Boolean m_option_linux_disable_sandbox = false;
    ////////////////////////////////////////////////
    public GMLinuxOptions() {
      // mName is not declared in this class. The constructor sets that inherited member to
      // "Linux".
      mName = "Linux";
    }
    /////////////////////////////////////////////////
  }
}
