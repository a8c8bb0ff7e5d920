/*
 * Holds the wasm target's settings as serialisable properties, each backed by a private field with
 * a default, and reports the files tied to them. GetAllFilePaths lists the GetPath() result first,
 * then the icon and the splash image, each only when the ${options_dir} form of its path exists.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace SolbeTec.Resources
{
///////////////////////////////////////////////////////////////////////////////////////////////////
/// GMWasmOptions
///
[DataContract]
public class GMWasmOptions : GMOptionsBase
{
    [DataMember]
    public string option_wasm_version
    {
        // Value options go through GetConfigValue and SetConfigValueAndThrowChange, while the icon
        // and splash paths use the path helpers; each passes its field by ref so the helper can
        // assign it.
        get => this.GetConfigValue(m_option_wasm_version);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_wasm_version, false);
    }
    private string m_option_wasm_version = "1.0.0.0";
    
    [DataMember]
    public string option_wasm_game_name
    {
        get => this.GetConfigValue(m_option_wasm_game_name);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_wasm_game_name, false);
    }
    /// <summary>
    /// The default is the ${project_name} token, kept as text by this class.
    /// </summary>
    private string m_option_wasm_game_name = "${project_name}";
    
    [DataMember]
    public string option_wasm_splash_screen
    {
        get => GetConfigOptionPath(m_option_wasm_splash_screen);
        set => SetConfigOptionPath(value, ref m_option_wasm_splash_screen);
    }
    private string m_option_wasm_splash_screen = @"${base_options_dir}\wasm\splash.png";
    
    [DataMember]
    public bool option_wasm_interpolate_pixels
    {
        get => this.GetConfigValue(m_option_wasm_interpolate_pixels);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_wasm_interpolate_pixels, false);
    }
    private bool m_option_wasm_interpolate_pixels = true;
    
    [DataMember]
    public int option_wasm_scale
    {
        get => this.GetConfigValue(m_option_wasm_scale);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_wasm_scale, false);
    }
    /// <summary>
    /// With no initializer, the scale starts at 0 until it is set or loaded.
    /// </summary>
    private int m_option_wasm_scale;
    
    [DataMember]
    public string option_wasm_texture_page
    {
        get => this.GetConfigValue(m_option_wasm_texture_page);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_wasm_texture_page, false);
    }
    private string m_option_wasm_texture_page = "2048x2048";
    
    [DataMember]
    public string option_wasm_icon
    {
        get => GetConfigOptionPath(m_option_wasm_icon);
        set => SetConfigOptionPath(value, ref m_option_wasm_icon);
    }
    private string m_option_wasm_icon = @"${base_options_dir}\wasm\icon.png";

    public override List<string> GetAllFilePaths()
    {
        List<string> filePaths = new List<string>();
        
            filePaths.Add(GetPath());
        // Only the file name is listed, combined with "sce_sys". For example,
        // "${base_options_dir}\wasm\icon.png" is checked as "${options_dir}\wasm\icon.png" and
        // listed as "sce_sys" joined with "icon.png"; the icon entry always precedes the splash
        // entry.
        if (FileIO.CheckFileExists(this.option_wasm_icon.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(this.option_wasm_icon)));
        }
        
        if (FileIO.CheckFileExists(this.option_wasm_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine("sce_sys", FileIO.GetFileName(this.option_wasm_splash_screen)));
        }
        
        return filePaths;
    }

    public GMWasmOptions() 
    {
        this.mName           = "wasm";
    }
}

} // namespace SolbeTec.Resources
