/*
 * Keeps a registry of language packs keyed by language name, plus a case-insensitive table that
 * maps language codes to those names, and answers string lookups for the UI. Initialise must run
 * first, because it creates the dictionaries and the built-in startup strings. DiscoverLanguages
 * only reads the header rows of each CSV file and records the file on a pack. Load and LoadFile
 * parse every row through Separate, apply platform-specific substitutions and merge the strings
 * into the pack. Select makes a pack current and raises OnChange. GetString looks in the current
 * pack, then the English pack, or in the startup defaults before any pack is selected, and finally
 * expands macros that SetMacro maintains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Core.CoreOS.System;

namespace SolbeTec.Core.Utils {
	public static class Language {
		/// <summary>
		/// Shared expander used by GetString, GetSpecificString and MacroExpand; SetMacro redefines
		/// entries at run time.
		/// </summary>
		private static MacroExpansion Macros = new MacroExpansion();
		/// <summary>
		/// Changed only by Select, and reset to English by Initialise and Quit.
		/// </summary>
		private static string m_CurrentLanguage = "English";

		/// <summary>
		/// Raised by Select with the newly selected name; it stays null until something assigns it,
		/// so callers test for null first.
		/// </summary>
		static public WeakEvent<LanguageChanged> OnChange = null;
		static public WeakEvent<Action<string>> OnMacroChanged = null;

		public static string Current { get => m_CurrentLanguage; }

		/// <summary>
		/// Keyed by each file's _Language value with the default case-sensitive comparer;
		/// Initialise must create it before Load, Select or DiscoverLanguages is used.
		/// </summary>
		private static Dictionary<string, LanguagePack> ms_languages;
		/// <summary>
		/// Both LoadFile and DiscoverLanguages add entries to this table, or overwrite them, from
		/// each file's _LanguageCode row.
		/// </summary>
		private static Dictionary<string, string> ms_languageCodes;

		/// <summary>
		/// Null until Select succeeds; while it is null, lookups are answered from StartUpDefaults.
		/// </summary>
		private static LanguagePack CurrentPack;
		/// <summary>
		/// Set by LoadFile from the first loaded file that declares _Language as exactly "English";
		/// it serves as the fallback when the current pack lacks a key.
		/// </summary>
		internal static LanguagePack EnglishPack;

		/// <summary>
		/// Texts used while no pack is selected, such as splash and fatal-error messages shown
		/// before the language files are read.
		/// </summary>
		private static Dictionary<string, string> StartUpDefaults;
		private static Dictionary<string, string> Static_assembly_lookup = new Dictionary<string, string>( );
		/// <summary>
		/// Returns state to its pre-Initialise values, but only while Static_assembly_lookup is
		/// empty; ms_languageCodes, Macros and OnMacroChanged are left as they are.
		/// </summary>
		internal static void Quit( )
		{
			if( Static_assembly_lookup.Count == 0 )
			{
				OnChange = null;
				m_CurrentLanguage = "English";
				ms_languages = null;
				CurrentPack = null;
				EnglishPack = null;
				StartUpDefaults = null;
			}
		}

		/// <summary>
		/// Replaces both dictionaries, so any pack discovered or loaded before this call is
		/// dropped.
		/// </summary>
		internal static void Initialise( )
		{
			if( Static_assembly_lookup.Count == 0 )
			{
				Macros.IgnoreUnrecognisedMacros = true;
				ms_languages = new Dictionary<string, LanguagePack>( );

				// Region codes and bare codes map to the same name, and the comparer lets "PT-BR"
				// find "Portuguese"; loaded files may overwrite or add entries later.
				ms_languageCodes = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase ) { 
					{ "af", "Afrikaans" }, { "sq", "Albanian" }, { "ar-dz", "Arabic" }, { "ar-bh", "Arabic" }, 
					{ "ar-eg", "Arabic" }, { "ar-iq", "Arabic" }, { "ar-jo", "Arabic" }, { "ar-kw", "Arabic" }, 
					{ "ar-lb", "Arabic" }, { "ar-ly", "Arabic" }, { "ar-ma", "Arabic" }, { "ar-om", "Arabic" }, 
					{ "ar-qa", "Arabic" }, { "ar-sa", "Arabic" }, { "ar-sy", "Arabic" }, { "ar-tn", "Arabic" }, 
					{ "ar-ae", "Arabic" }, { "ar-ye", "Arabic" }, { "eu", "Basque" }, { "be", "Belarusian" }, 
					{ "bg", "Bulgarian" }, { "ca", "Catalan" }, { "zh-hk", "Chinese" }, { "zh-cn", "Chinese" }, 
					{ "zh-sg", "Chinese" }, { "zh-tw", "Chinese" }, { "hr", "Croatian" }, { "cs", "Czech" }, 
					{ "da", "Danish" }, { "nl-be", "Dutch" }, { "nl", "Dutch" }, { "en", "English" }, 
					{ "en-au", "English" }, { "en-bz", "English" }, { "en-ca", "English" }, { "en-ie", "English" }, 
					{ "en-jm", "English" }, { "en-nz", "English" }, { "en-za", "English" }, { "en-tt", "English" }, 
					{ "en-gb", "English" }, { "en-us", "English" }, { "et", "Estonian" }, { "fo", "Faeroese" }, 
					{ "fa", "Farsi" }, { "fi", "Finnish" }, { "fr-be", "French" }, { "fr-ca", "French" }, 
					{ "fr-lu", "French" }, { "fr", "French" }, { "fr-ch", "French" }, { "gd", "Gaelic" }, 
					{ "de-at", "German" }, { "de-li", "German" }, { "de-lu", "German" }, { "de", "German" }, 
					{ "de-ch", "German" }, { "el", "Greek" }, { "he", "Hebrew" }, { "hi", "Hindi" }, 
					{ "hu", "Hungarian" }, { "is", "Icelandic" }, { "id", "Indonesian" }, { "ga", "Irish" }, 
					{ "it", "Italian" }, { "it-ch", "Italian" }, { "ja", "Japanese" }, { "ko", "Korean" }, 
					{ "ku", "Kurdish" }, { "lv", "Latvian" }, { "lt", "Lithuanian" }, { "mk", "Macedonian" }, 
					{ "ml", "Malayalam" }, { "ms", "Malaysian" }, { "mt", "Maltese" }, { "no", "Norwegian" }, 
					{ "nb", "Norwegian" }, { "nn", "Norwegian" }, { "pl", "Polish" }, { "pt-br", "Portuguese" }, 
					{ "pt", "Portuguese" }, { "pa", "Punjabi" }, { "rm", "Rhaeto-Romanic" }, { "ro", "Romanian" }, 
					{ "ro-md", "Romanian" }, { "ru", "Russian" }, { "ru-md", "Russian" }, { "sr", "Serbian" }, 
					{ "sk", "Slovak" }, { "sl", "Slovenian" }, { "sb", "Sorbian" }, { "es-ar", "Spanish" }, 
					{ "es-bo", "Spanish" }, { "es-cl", "Spanish" }, { "es-co", "Spanish" }, { "es-cr", "Spanish" }, 
					{ "es-do", "Spanish" }, { "es-ec", "Spanish" }, { "es-sv", "Spanish" }, { "es-gt", "Spanish" }, 
					{ "es-hn", "Spanish" }, { "es-mx", "Spanish" }, { "es-ni", "Spanish" }, { "es-pa", "Spanish" }, 
					{ "es-py", "Spanish" }, { "es-pe", "Spanish" }, { "es-pr", "Spanish" }, { "es", "Spanish" }, 
					{ "es-uy", "Spanish" }, { "es-ve", "Spanish" }, { "sv", "Swedish" }, { "sv-fi", "Swedish" }, 
					{ "th", "Thai" }, { "ts", "Tsonga" }, { "tn", "Tswana" }, { "tr", "Turkish" }, { "uk", "Ukrainian" }, 
					{ "ur", "Urdu" }, { "ve", "Venda" }, { "vi", "Vietnamese" }, { "cy", "Welsh" }, { "xh", "Xhosa" }, 
					{ "ji", "Yiddish" }, { "zu", "Zulu" }
				};

				m_CurrentLanguage = "English";
				CurrentPack = null;
				EnglishPack = null;
				// Keys match the ones the language files use, so a later lookup of the same ID
				// switches from these English texts to the pack's text once Select has run.
				StartUpDefaults = new Dictionary<string, string>( );
				StartUpDefaults.Add( "_Project Zeus", "Project Zeus" );
				// Keys
				StartUpDefaults.Add( "Splash_Done", "Done." );
				StartUpDefaults.Add( "Splash_Loading", "Loading..." );
				StartUpDefaults.Add( "Splash_WaitingNetwork", "Checking Network..." );
				StartUpDefaults.Add( "Splash_LoadingLanguages", "Loading Languages..." );
				StartUpDefaults.Add( "Splash_LoadingPlugins", "Loading Plugins..." );
				StartUpDefaults.Add( "Splash_LoadingPrefs", "Loading Preferences..." );
				StartUpDefaults.Add( "Splash_UserLogin", "User Login..." );
				// Notification Hub
				StartUpDefaults.Add( "Notifications_Hub", "Notification Hub" );
				// Menu
				StartUpDefaults.Add( "IDEMenu_File", "File" );
				StartUpDefaults.Add( "IDEMenu_Edit", "Edit" );
				StartUpDefaults.Add( "IDEMenu_Build", "Build" );
				StartUpDefaults.Add( "IDEMenu_Views", "Tools" );
				StartUpDefaults.Add( "IDEMenu_Tools", "Tools" );
				StartUpDefaults.Add( "IDEMenu_Layouts", "Layout" );
				StartUpDefaults.Add( "IDEMenu_Marketplace", "Marketplace" );
				StartUpDefaults.Add( "IDEMenu_Help", "Help" );
				// Tooltip
				StartUpDefaults.Add( "IDETooltip_LaptopMode_On", "On" );
				StartUpDefaults.Add( "IDETooltip_LaptopMode_Off", "Off" );
				StartUpDefaults.Add( "IDETooltip_LaptopMode_Description", "In Laptop Mode you can pan, scroll and zoom by moving the mouse over an area\nwhile holding Left Control to zoom and Left Alt to pan and scroll.\nUse Right Control and Right Alt for non-mouse interactions while Laptop Mode is enabled." );
				StartUpDefaults.Add( "IDETooltip_LaptopMode_Title", "Laptop Mode" );
				// Start page
				StartUpDefaults.Add( "StartPage_Title", "Start Page" );
				// Common
				StartUpDefaults.Add( "IDE_FatalError", "Fatal Error" );
				StartUpDefaults.Add( "IDE_Warning", "Warning" );
				// The {0} placeholders here are filled only when the caller uses the GetString
				// overload that takes format arguments.
				StartUpDefaults.Add( "IDE_FolderPermsFatal", "GameMaker Studio 2 is unable to access vital system folders and must shut down.\nPlease check your folder permissions or contact your system administrator.\n\n{0}" );
				StartUpDefaults.Add( "IDE_FolderPermsWarning", "GameMaker Studio 2 is unable to access vital system folders.\nPlease check your folder permissions or contact your system administrator.\n\n{0}" );
				StartUpDefaults.Add( "Button_OK", "OK" );
				StartUpDefaults.Add( "Dialog_CopyToClipboard", "Copy to clipboard" );
				// An empty value is still a hit, so these IDs return an empty string rather than
				// the not-found text.
				StartUpDefaults.Add( "IDE_VersionInfo", "" );
				StartUpDefaults.Add( "IDE_SteamVersionInfo", "" );
			}
		}
		/// <summary>
		/// Removes any existing definition first so that the new value replaces it, then tells
		/// OnMacroChanged subscribers which macro changed.
		/// </summary>
		internal static void SetMacro( string _macro, string _value )
		{
			if( Macros.isdefined( _macro ) )
			{
				Macros.remove( _macro );
			}
			Macros.add( _macro, _value );
			if( OnMacroChanged != null )
			{
				OnMacroChanged.Throw( _macro );
			}
		}

		/// <summary>
		/// Strips one enclosing pair of quotes only when the field is longer than three characters:
		/// "\"ab\"" becomes ab, while "\"a\"" keeps its quotes.
		/// </summary>
		private static string UnQuote( StringBuilder _t )
		{
			if( _t.Length == 0 )
				return "";
			if( _t.Length > 3 && _t[ 0 ] == '"' && _t[ _t.Length - 1 ] == '"' )
			{
				return _t.ToString( 1, _t.Length - 2 );
			}
			return _t.ToString( );
		}

		/// <summary>
		/// Splits one CSV line into fields, using the caller's StringBuilder as scratch so that
		/// many lines can reuse one buffer; its previous contents are lost. It never returns null
		/// and returns at least one field.
		/// </summary>
		public static List<string> Separate( string _csv, StringBuilder _t )
		{
			//handles escape characters

			var output = new List<string>( 4 );
			int i = 0;
			int quotecount = 0;
			_t.Clear( );
			// Quote characters stay in the text and only change the parity of quotecount, which
			// decides whether a comma ends the field: a,"b,c",d gives a | b,c | d once UnQuote
			// strips the quotes.
			while( i < _csv.Length )
			{
				char c = _csv[ i++ ];

				if( c == '"' )
				{
					quotecount++;
					if( i < _csv.Length )
					{
						// Reading the next character advances i; a doubled quote adds one literal
						// quote and leaves the parity unchanged, while any other character is
						// stepped back with i-- so that the loop handles it next.
						if( _csv[ i++ ] == '"' )
						{
							quotecount++; //double double quotes count as 2 single quotes, which cancels out quote toggle
							_t.Append( "\"" );
						}
						else
						{
							_t.Append( c );
							i--;
						}
					}
					else
					{
						_t.Append( c );
					}
				}
				else if( c == ',' )
				{
					// A comma separates fields only at even parity, and the count restarts for
					// each new field.
					if( ( quotecount & 1 ) == 0 )
					{
						output.Add( UnQuote( _t ) );
						quotecount = 0;
						_t.Clear( );
					}
					else
					{
						_t.Append( c );
					}
				}
				else if( c == '\\' ) //csv style escape
				{
					// Backslash-n and backslash-t become a newline and a tab; any other following
					// character keeps the backslash and is reprocessed, so a backslash followed by
					// a quote still toggles parity. A trailing backslash is kept literally.
					if( i < _csv.Length )
					{
						char c2 = _csv[ i++ ];
						if( c2 == 'n' )
						{
							_t.Append( '\n' );
						}
						else if( c2 == 't' )
						{
							_t.Append( '\t' );
						}
						else
						{
							_t.Append( c );
							i--;
						}
					}
					else
					{
						_t.Append( c );
					}
				}
				else
				{
					_t.Append( c );
				}
			}

			// The last field is added after the loop, so an empty line yields one empty field and
			// a trailing comma yields a trailing empty field.
			output.Add( UnQuote( _t ) );
			return output;
		}

		/// <summary>
		/// The name may be a registered language, whose recorded files are all loaded and whose
		/// LanguageName is returned whatever each load gives; otherwise the name is treated as a
		/// file path and the file's _Language value or null is returned.
		/// </summary>
		public static string Load( string name )
		{
			LanguagePack pack;
			if( ms_languages.TryGetValue( name, out pack ) )
			{
				foreach( var v in pack.Files )
				{
					LoadFile( v );
				}
				return pack.LanguageName;
			}
			return LoadFile( name );
		}

		/// <summary>
		/// Resolves the path through MacroPath and returns null if the file is missing. Only rows
		/// that split into exactly five fields count, with field 0 as the key and field 2 as the
		/// value; other rows are skipped. A repeated non-platform key makes Dictionary.Add throw,
		/// which the catch below logs before the method returns null.
		/// </summary>
		private static string LoadFile( string _filepath )
		{
			_filepath = MacroPath.GetFullPath( _filepath );
			if( !File.Exists( _filepath ) )
			{
				return null;
			}
			else
			{
				Dictionary<string, string> strings = new Dictionary<string, string>( );
				var m_platformReplacements = new Dictionary<string, Dictionary<string, string>>( ); //dictionary of dictionaries
				m_platformReplacements.Add( "$win_", new Dictionary<string, string>( ) );
				m_platformReplacements.Add( "$mac_", new Dictionary<string, string>( ) );
				m_platformReplacements.Add( "$linux_", new Dictionary<string, string>( ) );
				string s = null;

				var t = new StringBuilder( );
				try
				{
					foreach( var r in File.ReadLines( _filepath ) )
					{
						var output = Separate( r, t );
						if( output == null )
						{
							break;
						}
						if( output.Count == 5 )
						{
							s = output[ 0 ];
							bool isplatformbound = false;
							// For example, a row keyed "$mac_Mod" stores its value in the mac
							// table under "Mod"; a "$" key without a known prefix falls through to
							// the normal strings.
							if( output[ 0 ].StartsWith( "$" ) ) //platform bound strings
							{
								foreach( var p in m_platformReplacements )
								{
									if( output[ 0 ].StartsWith( p.Key ) ) //find platform prefix
									{
										string newLookup = output[ 0 ].Remove( 0, p.Key.Length ); //remove platform prefix
										p.Value.Add( newLookup, output[ 2 ] ); //add to dictionary
										isplatformbound = true;
										break; ///no need to search through other platforms, only one is ever active.
									}
								}
							}
							if( isplatformbound == false )
							{
								strings.Add( output[ 0 ], output[ 2 ] );
							}
						}
					}

					// A file with only platform rows returns null without an error; a missing
					// header tag throws LanguageException, which the catch below logs before
					// returning null.
					if( strings.Count > 0 )
					{
						// We should have the core language attributes at this point
						string langName;
						if( !strings.TryGetValue( "_Language", out langName ) )
							throw new LanguageException( "required _Language : tag not found in " + _filepath );
						string nativeLangName;
						if( !strings.TryGetValue( "_LanguageNative", out nativeLangName ) )
							throw new LanguageException( "required _LanguageNative : tag not found in " + _filepath );
						string langCode;
						if( !strings.TryGetValue( "_LanguageCode", out langCode ) )
							throw new LanguageException( "required _LanguageCode : tag not found in " + _filepath );

						// Substituting before the merge means the pack stores text that already
						// has the running platform's values.
						ReplacePlatformMacros( strings, m_platformReplacements ); //replace the macro after loaded so that the desired platform will be there

						LanguagePack lanPack;
						// The first file for a language creates its pack; a pack that already
						// exists, including one registered by DiscoverLanguages, has keys
						// overwritten through the indexer so repeated keys replace older values
						// instead of throwing.
						if( !ms_languages.TryGetValue( langName, out lanPack ) )
						{
							lanPack = new LanguagePack( langName, nativeLangName, strings );
							ms_languages.Add( langName, lanPack );
						}
						else
						{
							//overwriting existing strings by ourselves because the Add() method will throw a strict exception,
							foreach( var v in strings )
							{
								lanPack.Lookups[ v.Key ] = v.Value;
							}
						}

						// Registers the code so that SelectLanguageCode and
						// GetLanguageNameFromIsoCode can reach this language.
						ms_languageCodes[ langCode ] = langName;

						if( EnglishPack == null && langName == "English" )
						{
							EnglishPack = lanPack;
						}

						return langName;

					}
				}
				catch( Exception ex )
				{
					// s holds the key of the last five-field row read, so the log shows where
					// parsing stopped.
					YYDebug.PrintException( string.Format( "Error loading language (last entry was {1}) - {0}: ", _filepath, s ?? "NULL" ), ex );
				}
			}
			return null;
		}

		/// <summary>
		/// Registers a pack for each *.csv file in the directory from its three header rows alone,
		/// deferring the string loading to Load. A null or empty directory throws
		/// ArgumentNullException; a directory that does not exist is ignored.
		/// </summary>
		public static void DiscoverLanguages( string directory )
		{
			if( string.IsNullOrEmpty( directory ) )
				throw new ArgumentNullException( "directory" );
			if( !Directory.Exists( directory ) )
				return;

			var t = new StringBuilder( 256 );
			foreach( string file in Directory.GetFiles( directory, "*.csv" ) )
			{
				string langName = null;
				string nativeLangName = null;
				string langCode = null;

				foreach( var r in File.ReadLines( file ) )
				{
					// These tests must stay in this order: "_LanguageNative" and "_LanguageCode"
					// both start with "_Language", so testing "_Language" first would take them as
					// the name.
					if( r.StartsWith( "_LanguageNative", StringComparison.Ordinal ) )
					{
						nativeLangName = Separate( r, t )[ 2 ];
					}
					else if( r.StartsWith( "_LanguageCode" ) )
					{
						langCode = Separate( r, t )[ 2 ];
					}
					else if( r.StartsWith( "_Language", StringComparison.Ordinal ) )
					{
						langName = Separate( r, t )[ 2 ];
					}

					// Stops reading the file once all three header values are known.
					if( langName != null && nativeLangName != null && langCode != null )
						break;
				}

				// Files without all three headers are logged and skipped; a further file for a
				// known name is only added to that pack's file list, and its code is not
				// registered.
				if( langName == null || nativeLangName == null || langCode == null )
					Log.WriteLine( eLog.Userlevel, "DiscoverLanguage :: {0} does not contain all _Language, _LanguageNative, and _LanguageCode entries, ignoring...", Path.GetFileName( file ) );
				else if( !ms_languages.ContainsKey( langName ) )
				{
					var pack = new LanguagePack( langName, nativeLangName, null );
					pack.Files.Add( file );
					ms_languages[ langName ] = pack;
					ms_languageCodes[ langCode ] = langName;
				}
				else
					ms_languages[ langName ].Files.Add( file ); //merge rather than overwrite
			}
		}


		/// <summary>
		/// Picks the table for the running OS by building "$" + OSTypeName + "_" and replaces every
		/// "${key}" in any value. For example, with Mod→Cmd, "Press ${Mod}+S" becomes "Press
		/// Cmd+S". The matches are copied with ToList before writing back, because changing the
		/// dictionary while the Where query enumerates it would throw InvalidOperationException.
		/// </summary>
		private static void ReplacePlatformMacros( Dictionary<string, string> _lookups, Dictionary<string, Dictionary<string, string>> _platformReplacements )
		{

			try
			{
				foreach( var replacement in _platformReplacements[ "$" + Platform.OSTypeName + "_" ] )
				{
					string macro = "${" + replacement.Key + "}";

					foreach( var str in _lookups.Where( l => l.Value.Contains( macro ) ).Select( l => new KeyValuePair<string, string>( l.Key, l.Value.Replace( macro, replacement.Value ) ) ).ToList( ) )
					{
						_lookups[ str.Key ] = str.Value;
					}


				}
			}
			catch( KeyNotFoundException )
			{
				// When no table exists for the OS name, the indexer throws KeyNotFoundException;
				// this is logged and the strings stay unsubstituted.
				Log.WriteLine( eLog.Developer, "Platform '" + Platform.OSTypeName + "' not found for Language replacement macros" );
			}
			catch( Exception iex )
			{
				Log.WriteLine( eLog.Developer, iex.ToString( ) );
			}
		}


		/// <summary>
		/// Only a registered name succeeds, and no files are read here; LoadAndSelectLanguage loads
		/// first when the pack is not yet loaded.
		/// </summary>
		public static bool Select( string _name )
		{
			LanguagePack pack;
			if( ms_languages.TryGetValue( _name, out pack ) )
			{
				CurrentPack = pack;
				m_CurrentLanguage = _name;
				if( OnChange != null )
				{
					OnChange.Throw( _name );
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Selects the language by specifying it's 2 or 5 character code. 
		/// Will default to the current language if the code is invalid
		/// </summary>
		/// <param name="_code">The 2/5 character code of the language</param>
		public static void SelectLanguageCode( string _code )
		{
			// Tries the full lower-cased code, then the part before the first '-': "de-DE" is not
			// in the table, so "de" yields German. An empty or unknown code selects English, and
			// if Select fails the current language is left unchanged.
			string langname = "English";
			if( !String.IsNullOrEmpty( _code ) )
			{
				_code = _code.ToLower( );
				// try language code directly
				if( !ms_languageCodes.TryGetValue( _code, out langname ) )
				{
					// try language code without country
					string[] bits = _code.Split( '-' );
					if( !ms_languageCodes.TryGetValue( bits[ 0 ], out langname ) )
						langname = "English";
				}
			}

			Select( langname );
		}

		/// <summary>
		/// isoCode may be a code or a name; an unknown code is passed on as a name or file path. A
		/// loaded pack is selected directly; otherwise the name that Load returns is selected,
		/// which for a file path is that file's _Language value.
		/// </summary>
		public static bool LoadAndSelectLanguage( string isoCode )
		{
			string name = GetLanguageNameFromIsoCode( isoCode ) ?? isoCode;
			// Try to either
			LanguagePack pack;
			if( ms_languages.TryGetValue( name, out pack ) && pack.IsLoaded )
			{
				if( Select( name ) )
					return true;
			}
			// or load and select
			string real_name = Load( name );
			return real_name != null && Select( real_name );
		}

		/// <summary>
		/// With a null pack, only StartUpDefaults is searched; otherwise the search goes to the
		/// given pack, then the English pack, and ends with "String not found: " plus the ID.
		/// </summary>
		private static String GetString( LanguagePack _languagePack, string _ID )
		{
			if( _languagePack == null )
			{
				// A null language pack is very likely happening during startup, so check the static defaults
				string explicit_default = "<error>";
				// TryGetValue sets explicit_default to null when the key is absent, so the ??
				// below supplies the not-found text.
				StartUpDefaults.TryGetValue( _ID, out explicit_default );

				// We either found the string in the primative defaults, so return that.
				// Or return an error string.
				return explicit_default ?? ( "String not found: " + _ID );
			}

			string s;
			if( !String.IsNullOrEmpty( _ID ) )
			{
				// first try to load the string directly
				if( _languagePack.Lookups.TryGetValue( _ID, out s ) )
				{
					return s;
				}
				// if that didn't work, try with the English Pack
				else if( EnglishPack.Lookups.TryGetValue( _ID, out s ) )
				{
					return s;
				}
			}
			s = "String not found: " + _ID;
			return s;
		}

		/// <summary>
		/// Same search as GetString but without macro expansion, so any ${...} text comes back as
		/// stored.
		/// </summary>
		internal static string GetString_Unexpanded( string _ID )
		{
			return GetString( CurrentPack, _ID );
		}

		public static String GetString( string _ID )
		{
			// The not-found text also passes through expansion.
			return Macros.expand( GetString( CurrentPack, _ID ), false );
		}

		public static string MacroExpand( string _str )
		{
			return Macros.expand( _str, false );
		}

		/// <summary>
		/// An unknown language falls back to the current pack, which in turn means StartUpDefaults
		/// when nothing is selected; the named pack is not loaded here.
		/// </summary>
		public static String GetSpecificString( string _language, string _ID )
		{
			LanguagePack pack = null;
			if( !ms_languages.TryGetValue( _language, out pack ) )
				pack = CurrentPack;
			return Macros.expand( GetString( pack, _ID ), false );
		}

		/// <summary>
		/// Unlike the other lookups this uses no fallback and no macro expansion, and returns null
		/// for empty arguments, an unknown language or a missing key; a registered but unloaded
		/// pack is loaded first through Load.
		/// </summary>
		public static String GetExactString( string _language, string _ID )
		{
			if( String.IsNullOrEmpty( _language ) || String.IsNullOrEmpty( _ID ) )
				return null;

			LanguagePack pack = null;
			if( ms_languages.TryGetValue( _language, out pack ) )
			{
				// Ensure the pack is loaded
				if( !pack.IsLoaded )
					Load( _language );

				string str;
				if( pack.Lookups.TryGetValue( _ID, out str ) )
				{
					return str;
				}
			}
			return null;
		}

		public static String GetString( string _ID, params object[] _objs )
		{
			// Formatting happens after macro expansion, so {0}-style placeholders in the looked-up
			// text are filled from _objs.
			return String.Format( GetString( _ID ), _objs );
		}

		/// <summary>
		/// Follows the same search order as GetString, so a true result means GetString will not
		/// return the not-found text.
		/// </summary>
		public static Boolean HasString( string _ID )
		{
			if( String.IsNullOrEmpty( _ID ) )
				return false;

			if( CurrentPack == null )
			{
				// We are in early init state, so search the primitive defaults
				return StartUpDefaults.ContainsKey( _ID );
			}

			if( CurrentPack.Lookups.ContainsKey( _ID ) )
				return true;

			if( EnglishPack.Lookups.ContainsKey( _ID ) )
				return true;

			return false;
		}

		/// <summary>
		/// Reads _LanguageCode from the current pack or the English fallback, expanded; before any
		/// selection StartUpDefaults has no such key, so the result is "en".
		/// </summary>
		public static string GetLanguageCode( )
		{
			string result = "en";
			string key = "_LanguageCode";
			if( HasString( key ) )
				result = GetString( key );

			return result;
		}

		/// <summary>
		/// Uses the exact per-language lookup, and gives "en" for an unknown language or a missing
		/// or empty code.
		/// </summary>
		public static string GetLanguageCode( string _language )
		{
			string result = GetExactString( _language, "_LanguageCode" );
			if( String.IsNullOrEmpty( result ) )
				result = "en";
			return result;
		}

		/// <summary>
		/// Returns a snapshot that also holds discovered packs whose files have not been loaded
		/// yet.
		/// </summary>
		public static List<LanguagePack> GetLanguages( )
		{
			return ms_languages.Values.ToList( );
		}

		/// <summary>
		/// Case-insensitive through the table's comparer; returns null for an unknown code.
		/// </summary>
		public static string GetLanguageNameFromIsoCode( string isoCode )
		{
			string lang;
			if( ms_languageCodes.TryGetValue( isoCode, out lang ) )
				return lang;

			return null;
		}
	}
}
