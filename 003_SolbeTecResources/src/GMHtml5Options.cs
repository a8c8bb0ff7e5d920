/*
 * Holds the HTML5 platform options as a set of data-contract properties, each backed by a private
 * field that holds its starting value. Every getter passes its field and a key string to a
 * GMOptionsBase helper: GetConfigValue, or GetConfigOptionPath for the two file-path options.
 * Every setter passes the new value and the field by reference to the matching setter helper, so
 * reads and writes go through the base class rather than touching the fields directly. The
 * constructor names the set, and GetAllFilePaths lists the options file plus the icon and splash
 * image when those files exist under the options directory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Helpers;
using SolbeTec.Inspector;
using SolbeTec.Localization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// With [DataContract], only members marked [DataMember] take part in data-contract
	/// serialization; here those are the public properties, so the private m_ fields are reached
	/// only through the accessors.
	/// </summary>
	[DataContract]
	public class GMHtml5Options : GMOptionsBase
    {		
        /// <summary>
        /// Each plain option follows this pattern: the key literal in the getter and setter matches
        /// the property name, the backing field is the same name with an m_ prefix, and the setter
        /// passes false as the third argument to SetConfigValueAndThrowChange.
        /// </summary>
        [DataMember]
		public string	option_html5_browser_title			{ get { return GetConfigValue<string>( m_option_html5_browser_title, "option_html5_browser_title" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_browser_title, false, "option_html5_browser_title" ); } }
		[DataMember]
		public string	option_html5_version				{ get { return GetConfigValue<string>( m_option_html5_version, "option_html5_version" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_version, false, "option_html5_version" ); } }
		[DataMember]
		public string	option_html5_foldername				{ get { return GetConfigValue<string>( m_option_html5_foldername, "option_html5_foldername" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_foldername, false, "option_html5_foldername" ); } }
		[DataMember]
		public string	option_html5_outputname				{ get { return GetConfigValue<string>( m_option_html5_outputname, "option_html5_outputname" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_outputname, false, "option_html5_outputname" ); } }
        /// <summary>
        /// The splash image is a file path, so it is read and written through GetConfigOptionPath
        /// and SetConfigOptionPath, which take no type argument and no boolean flag. The Splash
        /// inspector category groups it with option_html5_usesplash.
        /// </summary>
        [DataMember, Inspectable( Category = "Inspector_Category_Splash" )]
		public string	option_html5_splash_png				{ get { return GetConfigOptionPath( m_option_html5_splash_png, "option_html5_splash_png" ); } set { SetConfigOptionPath( value, ref m_option_html5_splash_png, "option_html5_splash_png" ); } }
        [DataMember, Inspectable( Category = "Inspector_Category_Splash" )]
		public bool		option_html5_usesplash				{ get { return GetConfigValue<bool>( m_option_html5_usesplash, "option_html5_usesplash"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_usesplash, false, "option_html5_usesplash"); } }
		[DataMember]
		public bool		option_html5_outputdebugtoconsole	{ get { return GetConfigValue<bool>( m_option_html5_outputdebugtoconsole, "option_html5_outputdebugtoconsole"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_outputdebugtoconsole, false, "option_html5_outputdebugtoconsole"); } }
		[DataMember]
		public bool		option_html5_display_cursor			{ get { return GetConfigValue<bool>( m_option_html5_display_cursor, "option_html5_display_cursor"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_display_cursor, false, "option_html5_display_cursor"); } }
		[DataMember]
		public bool		option_html5_localrunalert			{ get { return GetConfigValue<bool>( m_option_html5_localrunalert, "option_html5_localrunalert"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_localrunalert, false, "option_html5_localrunalert"); } }
		[DataMember]
		public string	option_html5_index					{ get { return GetConfigValue<string>( m_option_html5_index, "option_html5_index" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_index, false, "option_html5_index" ); } }
		[DataMember]
		public string	option_html5_loadingbar				{ get { return GetConfigValue<string>( m_option_html5_loadingbar, "option_html5_loadingbar" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_loadingbar, false, "option_html5_loadingbar" ); } }
		[DataMember]
		public string	option_html5_jsprepend				{ get { return GetConfigValue<string>( m_option_html5_jsprepend, "option_html5_jsprepend" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_jsprepend, false, "option_html5_jsprepend" ); } }
		/// <summary>
		/// A second file-path option using the same path helpers as the splash image, but with no
		/// Inspectable attribute; GetAllFilePaths checks this path before the splash path.
		/// </summary>
		[DataMember]
		public string	option_html5_icon					{ get { return GetConfigOptionPath( m_option_html5_icon, "option_html5_icon" ); } set { SetConfigOptionPath( value, ref m_option_html5_icon, "option_html5_icon" ); } }
		[DataMember]
		public bool		option_html5_allow_fullscreen		{ get { return GetConfigValue<bool>( m_option_html5_allow_fullscreen, "option_html5_allow_fullscreen"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_allow_fullscreen, false, "option_html5_allow_fullscreen"); } }
        [DataMember]
        public bool option_html5_interpolate_pixels { get { return GetConfigValue<bool>(m_option_html5_interpolate_pixels, "option_html5_interpolate_pixels"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_interpolate_pixels, false, "option_html5_interpolate_pixels"); } }
        [DataMember]
		public bool		option_html5_centregame				{ get { return GetConfigValue<bool>( m_option_html5_centregame, "option_html5_centregame"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_centregame, false, "option_html5_centregame"); } }
		[DataMember]
		public bool		option_html5_usebuiltinparticles	{ get { return GetConfigValue<bool>( m_option_html5_usebuiltinparticles, "option_html5_usebuiltinparticles"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_usebuiltinparticles, false, "option_html5_usebuiltinparticles"); } }
		[DataMember]
		public bool		option_html5_usebuiltinfont			{ get { return GetConfigValue<bool>( m_option_html5_usebuiltinfont, "option_html5_usebuiltinfont"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_usebuiltinfont, false, "option_html5_usebuiltinfont"); } }
		/// <summary>
		/// Stored as an int rather than an enum, with int as the type argument to both base
		/// helpers; its starting value comes from m_option_html5_webgl.
		/// </summary>
		[DataMember]
		public int		option_html5_webgl					{ get { return GetConfigValue<int>( m_option_html5_webgl, "option_html5_webgl"); } set { SetConfigValueAndThrowChange<int>(value, ref m_option_html5_webgl, false, "option_html5_webgl"); } }
		[DataMember]
		public int		option_html5_scale					{ get { return GetConfigValue<int>( m_option_html5_scale, "option_html5_scale"); } set { SetConfigValueAndThrowChange<int>(value, ref m_option_html5_scale, false, "option_html5_scale"); } }

		/// <summary>
		/// Kept as one string in width-x-height text form, starting at "2048x2048"; nothing in this
		/// class parses it.
		/// </summary>
		[DataMember]
		public string	option_html5_texture_page			{ get { return GetConfigValue<string>( m_option_html5_texture_page, "option_html5_texture_page" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_texture_page, false, "option_html5_texture_page" ); } }
		[DataMember]
		public bool		option_html5_use_facebook			{ get { return GetConfigValue<bool>( m_option_html5_use_facebook, "option_html5_use_facebook"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_use_facebook, false, "option_html5_use_facebook"); } }
		[DataMember]
		public string	option_html5_facebook_id			{ get { return GetConfigValue<string>( m_option_html5_facebook_id, "option_html5_facebook_id" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_facebook_id, false, "option_html5_facebook_id" ); } }
		[DataMember]
		public string	option_html5_facebook_app_display_name	{ get { return GetConfigValue<string>( m_option_html5_facebook_app_display_name, "option_html5_facebook_app_display_name" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_facebook_app_display_name, false, "option_html5_facebook_app_display_name" ); } }

		[DataMember]
		public bool		option_html5_flurry_enable			{ get { return GetConfigValue<bool>( m_option_html5_flurry_enable, "option_html5_flurry_enable"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_flurry_enable, false, "option_html5_flurry_enable"); } }
		[DataMember]
		public string	option_html5_flurry_id				{ get { return GetConfigValue<string>( m_option_html5_flurry_id, "option_html5_flurry_id" ); } set { SetConfigValueAndThrowChange <string>( value, ref m_option_html5_flurry_id, false, "option_html5_flurry_id" ); } }

        [DataMember]
        public bool option_html5_google_analytics_enable { get { return GetConfigValue<bool>(m_option_html5_google_analytics_enable, "option_html5_google_analytics_enable"); } set { SetConfigValueAndThrowChange<bool>(value, ref m_option_html5_google_analytics_enable, false, "option_html5_google_analytics_enable"); } }
        [DataMember]
        public string option_html5_google_tracking_id { get { return GetConfigValue<string>(m_option_html5_google_tracking_id, "option_html5_google_tracking_id"); } set { SetConfigValueAndThrowChange<string>(value, ref m_option_html5_google_tracking_id, false, "option_html5_google_tracking_id"); } }

		/// <summary>
		/// The base constructor runs first and then mName is set, so every instance ends up named
		/// "HTML5" whatever GMOptionsBase assigned.
		/// </summary>
		public GMHtml5Options() : base()
		{
			mName = "HTML5";
		}

        /// <summary>
        /// Field initializers run before the constructor body and give each option its starting
        /// value; text in ${...} form stays literal here, so the browser title starts as the string
        /// "${project_name}".
        /// </summary>
        private string		m_option_html5_browser_title		= "${project_name}";
        private string		m_option_html5_version				= "1.0.0.0";
        private string		m_option_html5_foldername			= "html5game";
        private string		m_option_html5_outputname			= "index.html";
        /// <summary>
        /// The splash and icon paths start under ${base_options_dir} with backslash separators;
        /// GetAllFilePaths rewrites that prefix to ${options_dir} before checking whether the file
        /// exists.
        /// </summary>
        private string      m_option_html5_splash_png			= "${base_options_dir}\\html5\\splash.png";
        private bool		m_option_html5_outputdebugtoconsole	= true;
        private bool		m_option_html5_display_cursor		= true;
        private bool		m_option_html5_localrunalert		= true;
        private string		m_option_html5_index				= "";
        private string		m_option_html5_loadingbar			= "";
        private string		m_option_html5_jsprepend			= "";
        private string		m_option_html5_icon					= "${base_options_dir}\\html5\\fav.ico";
        private bool		m_option_html5_allow_fullscreen		= true;
        private bool		m_option_html5_interpolate_pixels	= true;
        private bool		m_option_html5_usesplash			= false;
        private bool		m_option_html5_centregame			= false;
        private bool		m_option_html5_usebuiltinparticles	= true;
        private bool		m_option_html5_usebuiltinfont		= true;
        private int			m_option_html5_webgl				= 2;
        private int			m_option_html5_scale				= 0;
        private string		m_option_html5_texture_page			= "2048x2048";
        /// <summary>
        /// The Facebook, Flurry and Google Analytics settings each pair a bool flag, false at
        /// start, with one or more string ids; this class does not check an id against its flag.
        /// </summary>
        private bool		m_option_html5_use_facebook			= false;
        private string		m_option_html5_facebook_id			= "";
        private string		m_option_html5_facebook_app_display_name = "";
        private bool		m_option_html5_flurry_enable        = false;
        private string		m_option_html5_flurry_id            = "";
        private bool		m_option_html5_google_analytics_enable = false;
        private string		m_option_html5_google_tracking_id   = "";

		/// <summary>
        /// Returns all files used in this options package
        /// </summary>
		public override List<string> GetAllFilePaths()
		{
			// The list is built in a fixed order: first the GetPath(null) result, then the icon,
			// then the splash image. Each image is added only if its file is found.
			List<string> oFiles = new List<string>();

            // Files
            oFiles.Add(GetPath( null ));

            // Images
            if (FileIO.CheckFileExists(option_html5_icon.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Only the file name is kept. If the getter returns the starting path
                // "${base_options_dir}\html5\fav.ico", the existence check uses
                // "${options_dir}\html5\fav.ico" and the entry is built from "fav.ico" alone.
                oFiles.Add(FileIO.PathCombine(FileIO.GetFileName(option_html5_icon)));
            }

            // The same test as for the icon: ${base_options_dir} is swapped for ${options_dir}, so
            // the starting path "${base_options_dir}\html5\splash.png" is looked up as
            // "${options_dir}\html5\splash.png".
            if (FileIO.CheckFileExists(option_html5_splash_png.Replace("${base_options_dir}", "${options_dir}")))
            {
                // Builds the splash entry from its bare file name, "splash.png" for the starting
                // path, in the same way as the icon entry.
                oFiles.Add(FileIO.PathCombine(FileIO.GetFileName(option_html5_splash_png)));
            }

            // The result always holds the GetPath(null) entry. An icon or splash file that is not
            // found is simply left out rather than reported.
            return oFiles;
		}
	}
}
