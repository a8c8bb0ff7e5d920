/*
 * Holds the Switch target's per-project settings as serialisable properties, each backed by a
 * private field with a default and routed through the base class's config getters and setters.
 * GetAllFilePaths builds the list of files tied to these settings: the GetPath() result, the
 * splash image and metadata file when the ${options_dir} form of their path exists, and whatever
 * GetNMetaSaveFiles pulls out of the metadata XML. GetNMetaSaveFiles parses that file and maps
 * each asset it names to a file name under GetDirectory(). PostDeserialise2 pins the metadata path
 * to one fixed value before the base step runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Xml;

namespace SolbeTec.Resources
{
///////////////////////////////////////////////////////////////////////////////////////////////////
/// GMSwitchOptions
///
[DataContract]
public class GMSwitchOptions : GMOptionsBase
{
    [DataMember]
    public string option_switch_project_nmeta
    {
        // Path-valued options go through GetConfigOptionPath and SetConfigOptionPath, and the
        // field is passed by ref so the setter helper can assign it directly.
        get => this.GetConfigOptionPath(m_option_switch_project_nmeta);
        set => this.SetConfigOptionPath(value, ref m_option_switch_project_nmeta);
    }
    /// <summary>
    /// PostDeserialise2 compares against this exact string and resets anything else to it, so
    /// changing one without the other would make every load mark the object dirty.
    /// </summary>
    private string m_option_switch_project_nmeta = "${options_dir}/switch/application.nmeta";
    
    [DataMember]
    public bool option_switch_enable_nex_libraries
    {
        get => this.GetConfigValue(m_option_switch_enable_nex_libraries);
        // Value options use GetConfigValue and SetConfigValueAndThrowChange; every setter of this
        // kind in the class passes the backing field by ref and false as the last argument.
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_enable_nex_libraries, false);
    }
    private bool m_option_switch_enable_nex_libraries = false;
    
    [DataMember]
    public bool option_switch_enable_npln_libraries
    {
        get => this.GetConfigValue(m_option_switch_enable_npln_libraries);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_enable_npln_libraries, false);
    }
    private bool m_option_switch_enable_npln_libraries = false;
    
    
    
    [DataMember]
    public bool option_switch_interpolate_pixels
    {
        get => this.GetConfigValue(m_option_switch_interpolate_pixels);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_interpolate_pixels, false);
    }
    private bool m_option_switch_interpolate_pixels = true;
    
    [DataMember]
    public int option_switch_scale
    {
        get => this.GetConfigValue(m_option_switch_scale);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_scale, false);
    }
    /// <summary>
    /// With no initializer, the scale starts at 0 until it is set or loaded.
    /// </summary>
    private int m_option_switch_scale;
    
    [DataMember]
    public string option_switch_texture_page
    {
        get => this.GetConfigValue(m_option_switch_texture_page);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_texture_page, false);
    }
    private string m_option_switch_texture_page = "2048x2048";
    
    [DataMember]
    public bool option_switch_check_nsp_publish_errors
    {
        get => this.GetConfigValue(m_option_switch_check_nsp_publish_errors);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_check_nsp_publish_errors, false);
    }
    private bool m_option_switch_check_nsp_publish_errors = true;

    [DataMember]
    public bool option_switch_enable_fileaccess_checking
    {
        get => this.GetConfigValue(m_option_switch_enable_fileaccess_checking);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_enable_fileaccess_checking, false);
    }
    private bool m_option_switch_enable_fileaccess_checking = true;

    [DataMember]
    public string option_switch_splash_screen
    {
        get => GetConfigOptionPath(m_option_switch_splash_screen);
        set => this.SetConfigOptionPath(value, ref m_option_switch_splash_screen);
    }
    /// <summary>
    /// The default uses ${base_options_dir} with backslashes. GetAllFilePaths swaps that token for
    /// ${options_dir} before testing whether the file exists.
    /// </summary>
    private string m_option_switch_splash_screen = @"${base_options_dir}\switch\splash.png";
    
    [DataMember]
    public bool option_switch_use_splash
    {
        get => this.GetConfigValue(m_option_switch_use_splash);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_use_splash, false);
    }
    private bool m_option_switch_use_splash = false;
    
    [DataMember]
    public int option_switch_gfx_mem_mb
    {
        get => this.GetConfigValue(m_option_switch_gfx_mem_mb);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_gfx_mem_mb, false);
    }
    private int m_option_switch_gfx_mem_mb = 256;
    
    [DataMember]
    public bool option_switch_allow_debug_output
    {
        get => this.GetConfigValue(m_option_switch_allow_debug_output);
        set => this.SetConfigValueAndThrowChange(value, ref m_option_switch_allow_debug_output, false);
    }
    private bool m_option_switch_allow_debug_output = false;
    
    /// <summary>
    /// The order of entries is fixed. The GetPath() result comes first, then the splash image, the
    /// metadata file, and the assets named inside it.
    /// </summary>
    public override List<string> GetAllFilePaths()
    {
        List<string> filePaths = new List<string>();
        
        filePaths.Add(GetPath());
        // Existence is tested on the ${options_dir} form, but only the file name is listed. For
        // example, "${base_options_dir}\switch\splash.png" is checked as
        // "${options_dir}\switch\splash.png" and listed by its file name, splash.png.
        if (FileIO.CheckFileExists(this.option_switch_splash_screen.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine(FileIO.GetFileName(this.option_switch_splash_screen)));
        }
        
        // The default nmeta path already uses ${options_dir}, so this Replace changes nothing
        // unless the path holds ${base_options_dir}.
        if (FileIO.CheckFileExists(this.option_switch_project_nmeta.Replace("${base_options_dir}", "${options_dir}")))
        {
            filePaths.Add(FileIO.PathCombine(FileIO.GetFileName(this.option_switch_project_nmeta)));
        }
        
        // The assets referenced by the metadata file are appended last. This adds nothing when
        // that file is absent.
        filePaths.AddRange(GetNMetaSaveFiles());
        
        return filePaths;
    }
    
    /// <summary>
    /// The optional argument lets a caller read a metadata file other than the default. Null, empty
    /// or whitespace falls back to GetDirectory() joined with the nmeta option's file name, which
    /// is application.nmeta for the default.
    /// </summary>
    public List<string> GetNMetaSaveFiles(string? _nmetaPath=null) 
    {
        List<string> filePaths = new List<string>();
        
        if(string.IsNullOrWhiteSpace(_nmetaPath)) 
        {
            _nmetaPath = FileIO.PathCombine( GetDirectory(), FileIO.GetFileName(option_switch_project_nmeta) );
        }
        // A missing file yields an empty list rather than an error.
        if(!FileIO.CheckFileExists(_nmetaPath)) 
        {
            return filePaths;
        }
        var sb = new System.Text.StringBuilder();
        foreach (var line in System.IO.File.ReadAllLines(_nmetaPath)) 
        {
            // Only lines holding both "DOCTYPE" and "DTD" are dropped; a line with just one of
            // those words is kept.
            if (!line.Contains("DOCTYPE") || !line.Contains("DTD")) 
            {
                // Append adds no newline, so lines are joined end to end. A line ending in "a"
                // followed by one starting with "b" becomes "ab".
                sb.Append(line);
            }
        }

        var reportXml = sb.ToString();

        var settings = new XmlReaderSettings();
        settings.IgnoreComments = true;
        // With comments skipped, DTDs ignored and XmlResolver set to null below, the parse reads
        // only the text held in the stream.
        settings.DtdProcessing = DtdProcessing.Ignore;

        using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(reportXml)))
        using (XmlReader reader = XmlReader.Create(stream, settings))
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(reader);

            // Load all the XML data into local vars

            var assetPath = FileIO.PathCombine(GetDirectory());
            
            string legalInformationFilePath = string.Empty;
            string htmlDocumentPath = string.Empty;
            string accessibleUrlsFilePath = string.Empty;
            string filterDescriptionFilePath = string.Empty;

            // Each of these four elements is optional. A missing one leaves its local at
            // string.Empty, and the matching block further down then adds nothing.
            var legalInformationFilePathNode = doc.SelectSingleNode("/NintendoSdkMeta/Application/LegalInformationFilePath");
            if (legalInformationFilePathNode != null)
            {
                legalInformationFilePath = legalInformationFilePathNode.InnerText;
            }

            var htmlDocumentPathNode = doc.SelectSingleNode("/NintendoSdkMeta/Application/HtmlDocumentPath");
            if (htmlDocumentPathNode != null)
            {
                htmlDocumentPath = htmlDocumentPathNode.InnerText;
            }

            var accessibleUrlsFilePathNode = doc.SelectSingleNode("/NintendoSdkMeta/Application/AccessibleUrlsFilePath");
            if (accessibleUrlsFilePathNode != null)
            {
                accessibleUrlsFilePath = accessibleUrlsFilePathNode.InnerText;
            }

            var filterDescriptionFilePathNode = doc.SelectSingleNode("/NintendoSdkMeta/Application/FilterDescriptionFilePath");
            if (filterDescriptionFilePathNode != null)
            {
                filterDescriptionFilePath = filterDescriptionFilePathNode.InnerText;
            }

            // Build up actual file and full path names
            var iconNodeList = doc.SelectNodes("/NintendoSdkMeta/Application/Icon");

            // Each Icon element adds one entry under assetPath, named after its Language text plus
            // ".bmp". For example, Language "X" gives "<dir>/X.bmp".
            foreach (XmlNode iconNode in iconNodeList)
            {
                var iconPathNode = iconNode.SelectSingleNode("IconPath");
                var iconLanguageNode = iconNode.SelectSingleNode("Language");
                var iconFileName = iconPathNode.InnerText;
                var iconLanguage = iconLanguageNode.InnerText + ".bmp";
                var iconFullPath = FileIO.PathCombine(assetPath,iconLanguage );

                filePaths.Add(iconFullPath);
            }

            // Only the file name of each referenced path is kept and re-rooted under assetPath, so
            // "docs/legal.zip" becomes "<dir>/legal.zip". Output order is icons, then legal
            // information, HTML document, accessible URLs and filter description.
            if (!string.IsNullOrEmpty(legalInformationFilePath))
            {
                var localFileName = FileIO.GetFileName(legalInformationFilePath);
                var localInformationFilePath =  FileIO.PathCombine(assetPath, localFileName);
                filePaths.Add(localInformationFilePath);
            }

            if (!string.IsNullOrEmpty(htmlDocumentPath))
            {
                var localFileName = FileIO.GetFileName(htmlDocumentPath);
                var localInformationFilePath = FileIO.PathCombine(assetPath, localFileName);
                filePaths.Add(localInformationFilePath);
            }

            if (!string.IsNullOrEmpty(accessibleUrlsFilePath))
            {
                var localFileName = FileIO.GetFileName(accessibleUrlsFilePath);
                var localInformationFilePath = FileIO.PathCombine(assetPath, localFileName);
                filePaths.Add(localInformationFilePath);
            }

            if (!string.IsNullOrEmpty(filterDescriptionFilePath))
            {
                var localFileName = FileIO.GetFileName(filterDescriptionFilePath);
                var localInformationFilePath = FileIO.PathCombine(assetPath, localFileName);
                filePaths.Add(localInformationFilePath);
            }
        }
        
        return filePaths;
    }
    
    /// <summary>
    /// The path match ignores case, so a differently cased path of the hosted file still counts as
    /// modified.
    /// </summary>
    protected override bool isInterestedInModifications()
    {
        //Our file to host in Package Zip is in options directory, not platform specific, so we need to update when that changes.
        return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
    }

    protected override bool isInterestedInDeletions()
    {
        //Our file to host in Package Zip is in options directory, not platform specific, so we need to update when that changes.
        return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
    }

    public GMSwitchOptions() 
    {
        this.mName           = "Switch";
    }

    public override void PostDeserialise2(GMProject _project)
    {
        // Any loaded value other than the fixed default is overwritten and flagged with SetDirty.
        // This runs before base.PostDeserialise2, so the base step sees the corrected path.
        if (m_option_switch_project_nmeta != "${options_dir}/switch/application.nmeta")
        {
            m_option_switch_project_nmeta = "${options_dir}/switch/application.nmeta";
            SetDirty();
        }

        base.PostDeserialise2(_project);
    }

}

} // namespace SolbeTec.Resources
