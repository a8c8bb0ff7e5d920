/*
 * Holds the tvOS target's settings as serialisable properties backed by private fields with
 * defaults, grouped into general, icon, top shelf, splash and Podfile options. GetAllFilePaths
 * reports the GetPath() result plus each image and Podfile whose ${options_dir} form exists,
 * placing each image under a folder named for its group. Two static methods convert stored records
 * between serialisation versions 0 and 1 by removing or restoring one key, and GMSCVersion gives
 * the current version.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using GMSCJsonLibrary.Versioning;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
///////////////////////////////////////////////////////////////////////////////////////////////////
/// GMtvOSOptions
///
[DataContract]
public class GMtvOSOptions : GMOptionsBase
{
    /// <summary>
    /// This is the current serialisation version. Serialisation_Upgrade_v0_to_v1 and
    /// Serialisation_Downgrade_v1_to_v0 convert records to and from the version below it.
    /// </summary>
    public const int GMSCVersion = 1;

    [DataMember]
    public string option_tvos_display_name
    {
        get => this.GetConfigValue(m_option_tvos_display_name);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_display_name, false);
    }
    /// <summary>
    /// The ${project_name} token is stored as text and is not expanded by this class.
    /// </summary>
    private string m_option_tvos_display_name = "${project_name}";
    
    [DataMember]
    public string option_tvos_bundle_name
    {
        get => this.GetConfigValue(m_option_tvos_bundle_name);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_bundle_name, false);
    }
    private string m_option_tvos_bundle_name = "com.company.game";
    
    [DataMember]
    public string option_tvos_version
    {
        get => this.GetConfigValue(m_option_tvos_version);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_version, false);
    }
    private string m_option_tvos_version = "1.0.0.0";
    
    [DataMember]
    public int option_tvos_build_number
    {
        get => this.GetConfigValue(m_option_tvos_build_number);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_build_number, false);
    }
    /// <summary>
    /// Build number, splash time and scale have no initializer, so they start at 0; the broadcast
    /// and cursor flags start false.
    /// </summary>
    private int m_option_tvos_build_number;

    [DataMember]
    public string option_tvos_output_dir
    {
        get => this.GetConfigValue(m_option_tvos_output_dir);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_output_dir, false);
    }
    /// <summary>
    /// The output directory goes through the value helpers, not the path helpers, so the "~" form
    /// is stored and returned as plain text.
    /// </summary>
    private string m_option_tvos_output_dir = "~/GameMakerStudio2/tvOS";
    
    [DataMember]
    public string option_tvos_team_id
    {
        get => this.GetConfigValue(m_option_tvos_team_id);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_team_id, false);
    }
    private string m_option_tvos_team_id = "";
    
    [DataMember]
    public string option_tvos_min_version
    {
        get => this.GetConfigValue(m_option_tvos_min_version);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_min_version, false);
    }
    private string m_option_tvos_min_version = "10.0";
    
    [DataMember]
    public bool option_tvos_enable_broadcast
    {
        get => this.GetConfigValue(m_option_tvos_enable_broadcast);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_enable_broadcast, false);
    }
    private bool m_option_tvos_enable_broadcast;
    
    //////////////////////////////////////////////////////////////////////
    // Icons
    //////////////////////////////////////////////////////////////////////
    [DataMember]
    [Inspectable(Category = "Inspector_Category_Icons")]
    public string option_tvos_icon_400
    {
        // Icon paths use GetConfigOptionPath and SetConfigOptionPath and default under
        // ${base_options_dir}. GetAllFilePaths lists each by file name under "icons".
        get => GetConfigOptionPath(m_option_tvos_icon_400);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_icon_400);
    }
    private string m_option_tvos_icon_400 = @"${base_options_dir}\tvos\icons\400.png";
    
    [DataMember]
    [Inspectable(Category = "Inspector_Category_Icons")]
    public string option_tvos_icon_400_2x
    {
        get => GetConfigOptionPath(m_option_tvos_icon_400_2x);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_icon_400_2x);
    }
    private string m_option_tvos_icon_400_2x = @"${base_options_dir}\tvos\icons\400_2x.png";
    
    [DataMember]
    [Inspectable(Category = "Inspector_Category_Icons")]
    public string option_tvos_icon_1280
    {
        get => GetConfigOptionPath(m_option_tvos_icon_1280);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_icon_1280);
    }
    private string m_option_tvos_icon_1280 = @"${base_options_dir}\tvos\icons\1280.png";
    
    //////////////////////////////////////////////////////////////////////
    // TopShelf
    //////////////////////////////////////////////////////////////////////
    [DataMember]
    public string option_tvos_topshelf
    {
        // Top shelf paths follow the same pattern as the icons and are listed under "topshelf".
        get => GetConfigOptionPath(m_option_tvos_topshelf);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_topshelf);
    }
    private string m_option_tvos_topshelf = @"${base_options_dir}\tvos\topshelf\topshelf.png";

    [DataMember]
    public string option_tvos_topshelf_2x
    {
        get => GetConfigOptionPath(m_option_tvos_topshelf_2x);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_topshelf_2x);
    }
    private string m_option_tvos_topshelf_2x = @"${base_options_dir}\tvos\topshelf\topshelf_2x.png";

    [DataMember]
    public string option_tvos_topshelf_wide
    {
        get => GetConfigOptionPath(m_option_tvos_topshelf_wide);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_topshelf_wide);
    }
    private string m_option_tvos_topshelf_wide = @"${base_options_dir}\tvos\topshelf\topshelf_wide.png";

    [DataMember]
    public string option_tvos_topshelf_wide_2x
    {
        get => GetConfigOptionPath(m_option_tvos_topshelf_wide_2x);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_topshelf_wide_2x);
    }
    private string m_option_tvos_topshelf_wide_2x = @"${base_options_dir}\tvos\topshelf\topshelf_wide_2x.png";
    
    //////////////////////////////////////////////////////////////////////
    // Splash Screens
    //////////////////////////////////////////////////////////////////////
    [DataMember]
    [Inspectable(Category = "Inspector_Category_Splash")]
    public string option_tvos_splashscreen
    {
        // Splash paths follow the same pattern and are listed under "splash"; the Inspectable
        // attribute tags them with the splash category key.
        get => GetConfigOptionPath(m_option_tvos_splashscreen);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_splashscreen);
    }
    private string m_option_tvos_splashscreen = @"${base_options_dir}\tvos\splash\splash.png";
    
    [DataMember]
    [Inspectable(Category = "Inspector_Category_Splash")]
    public string option_tvos_splashscreen_2x
    {
        get => GetConfigOptionPath(m_option_tvos_splashscreen_2x);
        set => this.SetConfigOptionPath(value, ref m_option_tvos_splashscreen_2x);
    }
    private string m_option_tvos_splashscreen_2x = @"${base_options_dir}\tvos\splash\splash_2x.png";
    
    [DataMember]
    [Inspectable(Category = "Inspector_Category_Splash")]
    public int option_tvos_splash_time
    {
        get => this.GetConfigValue(m_option_tvos_splash_time);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_splash_time, false);
    }
    private int m_option_tvos_splash_time;
    
    [DataMember]
    public bool option_tvos_interpolate_pixels
    {
        get => this.GetConfigValue(m_option_tvos_interpolate_pixels);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_interpolate_pixels, false);
    }
    /// <summary>
    /// Defaults to true, while the other bool options in this class start false.
    /// </summary>
    private bool m_option_tvos_interpolate_pixels = true;
    
    [DataMember]
    public int option_tvos_scale
    {
        get => this.GetConfigValue(m_option_tvos_scale);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_scale, false);
    }
    private int m_option_tvos_scale;
    
    [DataMember]
    public string option_tvos_texture_page
    {
        get => this.GetConfigValue(m_option_tvos_texture_page);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_texture_page, false);
    }
    private string m_option_tvos_texture_page = "2048x2048";
    
    [DataMember]
    public bool option_tvos_display_cursor
    {
        get => this.GetConfigValue(m_option_tvos_display_cursor);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_display_cursor, false);
    }
    private bool m_option_tvos_display_cursor;

    [DataMember]
    public string option_tvos_podfile_path
    {
        get => this.GetConfigValue(m_option_tvos_podfile_path);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_podfile_path, false);
    }
    /// <summary>
    /// The Podfile paths use the value helpers, not the path helpers. They default under
    /// ${options_dir}, so the Replace in GetAllFilePaths leaves them unchanged; both are listed by
    /// file name with no subfolder.
    /// </summary>
    private string m_option_tvos_podfile_path = @"${options_dir}\tvos\Podfile";

    [DataMember]
    public string option_tvos_podfile_lock_path
    {
        get => this.GetConfigValue(m_option_tvos_podfile_lock_path);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_tvos_podfile_lock_path, false);
    }
    private string m_option_tvos_podfile_lock_path = @"${options_dir}\tvos\Podfile.lock";

    public override List<string> GetAllFilePaths()
    {
        List<string> filePaths = new List<string>();
        
        // The GetPath() result is always the first entry.
        filePaths.Add(GetPath());
        
        // Each image is tested on its ${options_dir} form, then listed as its group folder plus
        // file name. For example, the default splash is checked as
        // "${options_dir}\tvos\splash\splash.png" and listed as "splash" joined with "splash.png".
        if (FileIO.CheckFileExists(this.option_tvos_splashscreen.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(this.option_tvos_splashscreen)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_splashscreen_2x.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("splash", FileIO.GetFileName(this.option_tvos_splashscreen_2x)));
        }
        
        // Top shelf entries are added in the order wide_2x, wide, 2x, then the plain image. Icons
        // follow in the order 1280, 400_2x, then 400.
        if (FileIO.CheckFileExists(this.option_tvos_topshelf_wide_2x.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("topshelf", FileIO.GetFileName(this.option_tvos_topshelf_wide_2x)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_topshelf_wide.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("topshelf", FileIO.GetFileName(this.option_tvos_topshelf_wide)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_topshelf_2x.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("topshelf", FileIO.GetFileName(this.option_tvos_topshelf_2x)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_topshelf.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("topshelf", FileIO.GetFileName(this.option_tvos_topshelf)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_icon_1280.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(this.option_tvos_icon_1280)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_icon_400_2x.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(this.option_tvos_icon_400_2x)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_icon_400.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("icons", FileIO.GetFileName(this.option_tvos_icon_400)));
        }
        
        // Podfile and Podfile.lock come last, in that order, each as a bare file name.
        if (FileIO.CheckFileExists(this.option_tvos_podfile_path.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine(FileIO.GetFileName(this.option_tvos_podfile_path)));
        }
        
        if (FileIO.CheckFileExists(this.option_tvos_podfile_lock_path.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine(FileIO.GetFileName(this.option_tvos_podfile_lock_path)));
        }
        
        return filePaths;
    }
    
    //GMSC Serialisation Upgrade/Downgrade
    public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMSCJsonTree.GMRecord rootRecord)
    {
        // The upgrade removes the option_tvos_cocoapods_checkbox key, which no property of this
        // class maps.
        rootRecord.Remove("option_tvos_cocoapods_checkbox");

        return rootRecord;
    }

    public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMSCJsonTree.GMRecord rootRecord)
    {
        // The downgrade always writes true, whatever value the key held before the upgrade. A
        // record holding false goes from v0 to v1 and back to v0 with true.
        rootRecord.Add("option_tvos_cocoapods_checkbox", GMSCJsonTree.GMBool.True);

        return rootRecord;
    }

    public GMtvOSOptions() 
    {
        this.mName           = "tvOS";
    }
}

} // namespace SolbeTec.Resources
