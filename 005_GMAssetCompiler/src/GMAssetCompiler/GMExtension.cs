/*
 * Loads one extension's description into a GMExtension from one of four sources: a legacy XML
 * file, a project resource reference, a parsed JSON dictionary, or a binary stream. The XML,
 * resource and JSON constructors first call InitDefaults so the list and dictionary properties
 * exist. They then seed ProductID from a string that includes the shared static counter, and run
 * the matching parser, which overwrites fields as it meets known keys. The XML and JSON parsers
 * log unknown keys through Program.Out. JSON option values are merged with a per-extension options
 * file by ParseOptionsData, and WriteOptionsToIniFile later hands each option the extension name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GMAssetCompiler;
using Nintendo3DSAndUapTargets;
using SolbeTec;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
	public sealed class GMExtension : GMResource
	{
		/// <summary>
		/// Shared by every instance. The XML, resource and JSON constructors each append its
		/// current value to the ProductID seed string and then increment it, so successive
		/// instances pass different strings to Program.MakeId. The binary stream constructor leaves
		/// it unchanged.
		/// </summary>
		private static int ms_count;

		public string Folder
		{
			get
			{
				return this.eu;
			}
			private set
			{
				this.eu = value;
			}
		}

		public IList<GMExtensionInclude> Includes
		{
			get
			{
				return this.ev;
			}
			private set
			{
				this.ev = value;
			}
		}

		/// <summary>
		/// Filled only by the binary constructor, for stream versions below 800 that carry an
		/// embedded blob. It holds one byte array per include whose Kind is not 3, in include
		/// order; in every other case it stays null.
		/// </summary>
		public IList<byte[]> ExtensionDLL
		{
			get
			{
				return this.ew;
			}
			private set
			{
				this.ew = value;
			}
		}

		public bool Used
		{
			get
			{
				return this.ex;
			}
			set
			{
				this.ex = value;
			}
		}

		public string Version
		{
			get
			{
				return this.ey;
			}
			set
			{
				this.ey = value;
			}
		}

		public string Author
		{
			get
			{
				return this.ez;
			}
			set
			{
				this.ez = value;
			}
		}

		public string Date
		{
			get
			{
				return this.fa;
			}
			set
			{
				this.fa = value;
			}
		}

		public string License
		{
			get
			{
				return this.fb;
			}
			set
			{
				this.fb = value;
			}
		}

		public string Description
		{
			get
			{
				return this.fc;
			}
			set
			{
				this.fc = value;
			}
		}

		public string HelpFile
		{
			get
			{
				return this.fd;
			}
			set
			{
				this.fd = value;
			}
		}

		public string InstallDir
		{
			get
			{
				return this.fe;
			}
			set
			{
				this.fe = value;
			}
		}

		/// <summary>
		/// Maps a configuration name to a copy mask held as a 64-bit integer. InitDefaults does not
		/// create it, so the XML constructor creates it itself and the resource and JSON paths
		/// create it on demand.
		/// </summary>
		public Dictionary<string, long> ConfigOptions
		{
			get
			{
				return this.ff;
			}
			private set
			{
				this.ff = value;
			}
		}

		public string ClassName
		{
			get
			{
				return this.fg;
			}
			set
			{
				this.fg = value;
			}
		}

		public string AndroidClassName
		{
			get
			{
				return this.fh;
			}
			set
			{
				this.fh = value;
			}
		}

		public string SourceDir
		{
			get
			{
				return this.fi;
			}
			set
			{
				this.fi = value;
			}
		}

		public string MacSourceDir
		{
			get
			{
				return this.fj;
			}
			set
			{
				this.fj = value;
			}
		}

		public string MacLinkerFlags
		{
			get
			{
				return this.fk;
			}
			set
			{
				this.fk = value;
			}
		}

		public string MacCompilerFlags
		{
			get
			{
				return this.fl;
			}
			set
			{
				this.fl = value;
			}
		}

		/// <summary>
		/// Starts as the counter-based seed set in the constructor. The XML and JSON parsers
		/// replace it only with non-blank text, while SetFromResource assigns the resource's
		/// productId as it is.
		/// </summary>
		public string ProductID
		{
			get
			{
				return this.fm;
			}
			set
			{
				this.fm = value;
			}
		}

		public string PackageID
		{
			get
			{
				return this.fn;
			}
			set
			{
				this.fn = value;
			}
		}

		public int Index
		{
			get
			{
				return this.fo;
			}
			set
			{
				this.fo = value;
			}
		}

		public IList<FrameworkInfo> iosSystemFrameworks
		{
			get
			{
				return this.fp;
			}
			private set
			{
				this.fp = value;
			}
		}

		public IList<FrameworkInfo> iosThirdPartyFrameworks
		{
			get
			{
				return this.fq;
			}
			private set
			{
				this.fq = value;
			}
		}

		/// <summary>
		/// Set to the JSON file name by the JSON constructor and to the derived .yy path by
		/// SetFromResource; the XML and binary constructors leave it null.
		/// </summary>
		public string SourceFileName
		{
			get
			{
				return this.fr;
			}
			private set
			{
				this.fr = value;
			}
		}

		public string iosPlistInject
		{
			get
			{
				return this.fs;
			}
			set
			{
				this.fs = value;
			}
		}

		public string iosDelegateName
		{
			get
			{
				return this.ft;
			}
			set
			{
				this.ft = value;
			}
		}

		public string iosCocoaPods
		{
			get
			{
				return this.fu;
			}
			set
			{
				this.fu = value;
			}
		}

		public string iosCocoaPodDependencies
		{
			get
			{
				return this.fv;
			}
			set
			{
				this.fv = value;
			}
		}

		public string tvOSSourceDir
		{
			get
			{
				return this.fw;
			}
			set
			{
				this.fw = value;
			}
		}

		public string tvOSClassName
		{
			get
			{
				return this.fx;
			}
			set
			{
				this.fx = value;
			}
		}

		public string tvOSLinkerFlags
		{
			get
			{
				return this.fy;
			}
			set
			{
				this.fy = value;
			}
		}

		public string tvOSCompilerFlags
		{
			get
			{
				return this.fz;
			}
			set
			{
				this.fz = value;
			}
		}

		public string tvosCocoaPods
		{
			get
			{
				return this.ga;
			}
			set
			{
				this.ga = value;
			}
		}

		public string tvosCocoaPodDependencies
		{
			get
			{
				return this.gb;
			}
			set
			{
				this.gb = value;
			}
		}

		public IList<FrameworkInfo> tvosSystemFrameworks
		{
			get
			{
				return this.gc;
			}
			private set
			{
				this.gc = value;
			}
		}

		public IList<FrameworkInfo> tvosThirdPartyFrameworks
		{
			get
			{
				return this.gd;
			}
			private set
			{
				this.gd = value;
			}
		}

		public string tvosPlistInject
		{
			get
			{
				return this.ge;
			}
			set
			{
				this.ge = value;
			}
		}

		public string tvosDelegateName
		{
			get
			{
				return this.gf;
			}
			set
			{
				this.gf = value;
			}
		}

		public string AndroidInject
		{
			get
			{
				return this.gg;
			}
			set
			{
				this.gg = value;
			}
		}

		public string AndroidActivityInject
		{
			get
			{
				return this.gh;
			}
			set
			{
				this.gh = value;
			}
		}

		public string AndroidManifestInject
		{
			get
			{
				return this.gi;
			}
			set
			{
				this.gi = value;
			}
		}

		public string[] AndroidPermissions
		{
			get
			{
				return this.gj;
			}
			set
			{
				this.gj = value;
			}
		}

		public string AndroidGradleInject
		{
			get
			{
				return this.gk;
			}
			set
			{
				this.gk = value;
			}
		}

		public string androidcodeinjection
		{
			get
			{
				return this.gl;
			}
			set
			{
				this.gl = value;
			}
		}

		public string ioscodeinjection
		{
			get
			{
				return this.gm;
			}
			set
			{
				this.gm = value;
			}
		}

		public string tvoscodeinjection
		{
			get
			{
				return this.gn;
			}
			set
			{
				this.gn = value;
			}
		}

		/// <summary>
		/// Built only by SetFromJson, as baseDir/options/extension/Name/file. ParseOptionsData does
		/// nothing while it is null.
		/// </summary>
		public string OptionsFile
		{
			get
			{
				return this.go;
			}
			private set
			{
				this.go = value;
			}
		}

		/// <summary>
		/// Keyed by each option's GUID in its default string form; ParseOptionsData looks saved
		/// entries up by that exact string.
		/// </summary>
		public IDictionary<string, GMExtensionOption> Options
		{
			get
			{
				return this.gp;
			}
			set
			{
				this.gp = value;
			}
		}

		/// <summary>
		/// Reads a legacy XML description whose root element is extension, visiting each child of
		/// the root once in document order. A repeated element overwrites plain fields but appends
		/// again to list fields.
		/// </summary>
		public GMExtension(GMAssets _a, string _gmxName)
		{
			this.InitDefaults();
			XmlDocument xmlDocument = new XmlDocument();
			// With no resolver, Load does not fetch external resources, such as DTDs, that the
			// file refers to.
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(_gmxName);
			// For this format Folder is resolved against the directory that holds the XML file.
			string directoryName = Path.GetDirectoryName(_gmxName);
			this.ConfigOptions = new Dictionary<string, long>();
			// The seed is replaced later only if a non-blank ProductID element appears.
			this.ProductID = Program.MakeId(Program.CombineStrings(new string[]
			{
				"examplecom.examplevendor.LOCAL" + GMExtension.ms_count.ToString() + "lives"
			}));
			GMExtension.ms_count++;
			foreach (XmlNode obj in xmlDocument.SelectNodes("/extension/*"))
			{
				string text = obj.Name;
				switch (text)
				{
				case "license":
					this.License = obj.InnerText;
					break;
				case "ConfigOptions":
					foreach (object obj6 in obj.SelectNodes("Config"))
					{
						XmlNode xmlNode5 = (XmlNode)obj6;
						// Each Config child needs a name attribute and a CopyToMask child holding
						// an integer. A missing one throws, non-numeric mask text throws
						// FormatException, and a repeated name throws from Dictionary.Add.
						this.ConfigOptions.Add(xmlNode5.Attributes["name"].Value, Convert.ToInt64(xmlNode5.SelectSingleNode("CopyToMask").InnerText));
					}
					break;
				// Elements such as this one are matched by an empty case, so they are skipped
				// without being reported by the default branch.
				case "androidactivityinject":
					break;
				case "iosplistinject":
					this.iosPlistInject = obj.InnerText;
					break;
				case "files":
					foreach (object obj4 in obj.SelectNodes("file"))
					{
						XmlNode xmlNode3 = (XmlNode)obj4;
						GMExtensionInclude item3 = new GMExtensionInclude(_a, xmlNode3);
						this.Includes.Add(item3);
					}
					break;
				case "description":
					this.Description = obj.InnerText;
					break;
				case "sourcedir":
					break;
				case "version":
					this.Version = obj.InnerText;
					break;
				case "author":
					this.Author = obj.InnerText;
					break;
				case "androidclassname":
					this.AndroidClassName = obj.InnerText;
					break;
				case "helpfile":
					this.HelpFile = obj.InnerText;
					break;
				case "gradleinject":
					break;
				case "classname":
					this.ClassName = obj.InnerText;
					break;
				case "androidsourcedir":
					break;
				case "maclinkerflags":
					this.MacLinkerFlags = obj.InnerText;
					break;
				case "iosSystemFrameworks":
					foreach (object obj2 in obj.ChildNodes)
					{
						XmlNode xmlNode = (XmlNode)obj2;
						FrameworkInfo item = new FrameworkInfo();
						item.Name = xmlNode.InnerText;
						// A framework is weak only when the weak attribute exists and is not
						// exactly "0". For example weak="1" gives true, while a missing attribute
						// or weak="0" gives false.
						if (xmlNode.Attributes["weak"] != null && xmlNode.Attributes["weak"].Value != "0")
						{
							item.weak = true;
						}
						else
						{
							item.weak = false;
						}
						this.iosSystemFrameworks.Add(item);
					}
					break;
				case "optionsFile":
					break;
				case "name":
					this.Name = obj.InnerText;
					// Folder and SourceDir depend on Name, so they are set here together. A name
					// of Foo beside proj/x.gmx gives Folder proj/Foo and SourceDir
					// proj/Foo/iOSSource.
					this.Folder = Path.Combine(directoryName, this.Name);
					this.SourceDir = Path.Combine(this.Folder, "iOSSource");
					break;
				case "ProductID":
					// Whitespace-only text keeps the seeded value; non-blank text is stored
					// untrimmed.
					if (!string.IsNullOrEmpty(obj.InnerText.Trim()))
					{
						this.ProductID = obj.InnerText;
					}
					break;
				case "androidinject":
					break;
				case "maccompilerflags":
					this.MacCompilerFlags = obj.InnerText;
					break;
				case "installdir":
					this.InstallDir = obj.InnerText;
					break;
				case "IncludedResources":
					break;
				case "packageID":
					if (!string.IsNullOrEmpty(obj.InnerText.Trim()))
					{
						this.PackageID = obj.InnerText;
					}
					break;
				case "macsourcedir":
					this.MacSourceDir = obj.InnerText;
					break;
				case "androidProps":
					break;
				case "androidmanifestinject":
					break;
				case "date":
					this.Date = obj.InnerText;
					break;
				case "options":
					break;
				case "iosThirdPartyFrameworks":
					foreach (object obj3 in obj.ChildNodes)
					{
						XmlNode xmlNode2 = (XmlNode)obj3;
						FrameworkInfo item2 = new FrameworkInfo();
						item2.Name = xmlNode2.InnerText;
						if (xmlNode2.Attributes["weak"] != null && xmlNode2.Attributes["weak"].Value != "0")
						{
							item2.weak = true;
						}
						else
						{
							item2.weak = false;
						}
						this.iosThirdPartyFrameworks.Add(item2);
					}
					break;
				case "iosProps":
					break;
				case "androidPermissions":
					break;
				default:
					// Unknown elements are reported and skipped rather than failing the load.
					Program.Out.WriteLine("GMExtension - Unable to parse node - {0} - text - {1}", new object[]
					{
						obj.Name,
						obj.InnerText
					});
					break;
				}
			}
		}

		public static string ReplaceCRLF(string _source)
		{
			if (string.IsNullOrWhiteSpace(_source))
			{
				return "";
			}
			_source = _source.Replace("\\u000d\\u000a", "\n");
			_source = _source.Replace("\\u000a", "\n");
			_source = _source.Replace("\\u000d", "\n");
			return _source;
		}

		public static string RemoveCRLF(string _source)
		{
			if (string.IsNullOrWhiteSpace(_source))
			{
				return "";
			}
			_source = _source.Replace("\\u000a", "");
			_source = _source.Replace("\\u000d", "");
			string text = "";
			for (int i = 0; i < _source.Length; i++)
			{
				char c = _source[i];
				if (c != '\n')
				{
					if (c != '\r')
					{
						text += _source[i].ToString();
					}
				}
			}
			return text;
		}

		/// <summary>
		/// Creates the collections the parsers add to and sets the tvOS strings and delegate names
		/// to empty, so later code can append without null checks. ConfigOptions and the Android
		/// fields are left unset.
		/// </summary>
		private void InitDefaults()
		{
			this.Includes = new List<GMExtensionInclude>();
			this.iosSystemFrameworks = new List<FrameworkInfo>();
			this.iosThirdPartyFrameworks = new List<FrameworkInfo>();
			this.iosDelegateName = string.Empty;
			this.tvosSystemFrameworks = new List<FrameworkInfo>();
			this.tvosThirdPartyFrameworks = new List<FrameworkInfo>();
			this.tvOSSourceDir = string.Empty;
			this.tvOSClassName = string.Empty;
			this.tvOSLinkerFlags = string.Empty;
			this.tvOSCompilerFlags = string.Empty;
			this.tvosPlistInject = string.Empty;
			this.tvosDelegateName = string.Empty;
			this.Options = new Dictionary<string, GMExtensionOption>();
		}

		/// <summary>
		/// Builds from a project resource reference. The seed ProductID set here is always
		/// overwritten by SetFromResource.
		/// </summary>
		public GMExtension(GMAssets _a, IdReference _id)
		{
			this.InitDefaults();
			this.ProductID = Program.MakeId(Program.CombineStrings(new string[]
			{
				"examplecom.examplevendor.LOCAL" + GMExtension.ms_count.ToString() + "lives"
			}));
			GMExtension.ms_count++;
			this.SetFromResource(_a, _id);
		}

		/// <summary>
		/// Builds from an already parsed JSON object. _filename fixes the directory used for
		/// Folder, and _baseDir is the root used for OptionsFile.
		/// </summary>
		public GMExtension(GMAssets _a, string _filename, string _baseDir, Dictionary<string, object> _ext)
		{
			this.InitDefaults();
			this.SourceFileName = _filename;
			this.ProductID = Program.MakeId(Program.CombineStrings(new string[]
			{
				"examplecom.examplevendor.LOCAL" + GMExtension.ms_count.ToString() + "lives"
			}));
			GMExtension.ms_count++;
			this.SetFromJson(_a, _filename, _baseDir, _ext);
		}

		/// <summary>
		/// Copies every field from the typed resource held by the reference. The resource must be a
		/// SolbeTec.Resources.GMExtension; otherwise the as cast yields null and the first member
		/// access throws.
		/// </summary>
		public void SetFromResource(GMAssets _a, IdReference _id)
		{
			base.IdRef = _id;
			// The .yy path is rebuilt from the project path. For a resource named Foo it is
			// projectDir/extensions/Foo/Foo.yy, and Folder becomes that file's directory.
			this.SourceFileName = Path.Combine(new string[]
			{
				Path.GetDirectoryName(ProjectInfo.GetProjectPath(_id.project)),
				"extensions",
				_id.name,
				_id.name + ".yy"
			});
			string directoryName = Path.GetDirectoryName(this.SourceFileName);
			SolbeTec.Resources.GMExtension gmextension = _id.resource as SolbeTec.Resources.GMExtension;
			this.Name = gmextension.name;
			this.Folder = directoryName;
			this.SourceDir = Path.Combine(this.Folder, "iOSSource");
			this.tvOSSourceDir = Path.Combine(this.Folder, "tvOSSource");
			this.Version = gmextension.extensionVersion;
			this.Author = gmextension.author;
			// ToShortDateString formats with the current culture, so the stored text depends on
			// the machine's settings.
			this.Date = gmextension.date.ToShortDateString();
			this.License = gmextension.license;
			this.Description = gmextension.description;
			this.HelpFile = gmextension.helpfile;
			this.InstallDir = gmextension.installdir;
			this.ClassName = gmextension.classname;
			this.tvOSClassName = gmextension.tvosclassname;
			this.iosDelegateName = gmextension.iosdelegatename;
			this.tvosDelegateName = gmextension.tvosdelegatename;
			this.MacSourceDir = gmextension.macsourcedir;
			this.MacLinkerFlags = gmextension.maclinkerflags;
			this.tvOSLinkerFlags = gmextension.tvosmaclinkerflags;
			this.MacCompilerFlags = gmextension.maccompilerflags;
			this.tvOSCompilerFlags = gmextension.tvosmaccompilerflags;
			this.iosCocoaPods = gmextension.iosCocoaPods;
			this.tvosCocoaPods = gmextension.tvosCocoaPods;
			this.iosCocoaPodDependencies = gmextension.iosCocoaPodDependencies;
			this.tvosCocoaPodDependencies = gmextension.tvosCocoaPodDependencies;
			// Code and plist injections are unescaped through ReplaceCRLF; blank input becomes an
			// empty string rather than null.
			this.ioscodeinjection = GMExtension.ReplaceCRLF(gmextension.ioscodeinjection);
			this.tvoscodeinjection = GMExtension.ReplaceCRLF(gmextension.tvoscodeinjection);
			foreach (SolbeTec.Resources.GMExtensionFrameworkEntry extensionFrameworkEntry in gmextension.iosSystemFrameworkEntries)
			{
				FrameworkInfo item = new FrameworkInfo();
				item.Name = extensionFrameworkEntry.name;
				item.weak = extensionFrameworkEntry.weakReference;
				this.iosSystemFrameworks.Add(item);
			}
			foreach (SolbeTec.Resources.GMExtensionFrameworkEntry extensionFrameworkEntry2 in gmextension.tvosSystemFrameworkEntries)
			{
				FrameworkInfo item2 = new FrameworkInfo();
				item2.Name = extensionFrameworkEntry2.name;
				item2.weak = extensionFrameworkEntry2.weakReference;
				this.tvosSystemFrameworks.Add(item2);
			}
			foreach (SolbeTec.Resources.GMExtensionFrameworkEntry extensionFrameworkEntry3 in gmextension.iosThirdPartyFrameworkEntries)
			{
				FrameworkInfo item3 = new FrameworkInfo();
				item3.Name = extensionFrameworkEntry3.name;
				item3.weak = extensionFrameworkEntry3.weakReference;
				this.iosThirdPartyFrameworks.Add(item3);
			}
			foreach (SolbeTec.Resources.GMExtensionFrameworkEntry extensionFrameworkEntry4 in gmextension.tvosThirdPartyFrameworkEntries)
			{
				FrameworkInfo item4 = new FrameworkInfo();
				item4.Name = extensionFrameworkEntry4.name;
				item4.weak = extensionFrameworkEntry4.weakReference;
				this.tvosThirdPartyFrameworks.Add(item4);
			}
			this.iosPlistInject = GMExtension.ReplaceCRLF(gmextension.iosplistinject);
			this.tvosPlistInject = GMExtension.ReplaceCRLF(gmextension.tvosplistinject);
			foreach (GMExtensionFile gmextensionFile in gmextension.files)
			{
				this.Includes.Add(new GMExtensionInclude(_a, gmextensionFile.id));
			}
			this.AndroidClassName = gmextension.androidclassname;
			this.AndroidInject = GMExtension.ReplaceCRLF(gmextension.androidinject);
			this.AndroidManifestInject = GMExtension.ReplaceCRLF(gmextension.androidmanifestinject);
			// Each permission entry is unescaped on its own, and the result is stored as an array.
			List<string> list = new List<string>();
			foreach (string source in gmextension.androidPermissions)
			{
				list.Add(GMExtension.ReplaceCRLF(source));
			}
			this.AndroidPermissions = list.ToArray();
			this.AndroidActivityInject = GMExtension.ReplaceCRLF(gmextension.androidactivityinject);
			this.AndroidGradleInject = GMExtension.ReplaceCRLF(gmextension.gradleinject);
			this.androidcodeinjection = GMExtension.ReplaceCRLF(gmextension.androidcodeinjection);
			// No blank check applies here, unlike the XML and JSON paths, so an empty productId
			// replaces the seeded value.
			this.ProductID = gmextension.productId;
			this.PackageID = gmextension.packageId;
			// ConfigOptions may be null because InitDefaults does not create it. Only the entry
			// for the current Program.Config is written, replacing any earlier value.
			if (this.ConfigOptions == null)
			{
				this.ConfigOptions = new Dictionary<string, long>();
			}
			this.ConfigOptions[Program.Config] = gmextension.copyToTargets;
		}

		/// <summary>
		/// Applies each key of the parsed extension object in the dictionary's enumeration order.
		/// Plain string fields use an as cast, so a value of another type stores null. List-valued
		/// keys need a List of dictionaries and throw if the value is anything else.
		/// </summary>
		public void SetFromJson(GMAssets _a, string _filename, string _baseDir, Dictionary<string, object> _ext)
		{
			string directoryName = Path.GetDirectoryName(_filename);
			foreach (KeyValuePair<string, object> keyValuePair in _ext)
			{
				string key = keyValuePair.Key;
				string key2 = key;
				switch (key2)
				{
				case "tvosmaclinkerflags":
					this.tvOSLinkerFlags = (keyValuePair.Value as string);
					break;
				case "iosplistinject":
					this.iosPlistInject = GMExtension.ReplaceCRLF(keyValuePair.Value as string);
					break;
				case "license":
					this.License = (keyValuePair.Value as string);
					break;
				case "resourcePath":
					break;
				case "description":
					this.Description = (keyValuePair.Value as string);
					break;
				case "androidactivityinject":
					break;
				case "files":
					// Each file entry becomes a GMExtensionInclude, appended to Includes in list
					// order.
					foreach (Dictionary<string, object> value in (keyValuePair.Value as List<object>))
					{
						GMExtensionInclude item = new GMExtensionInclude(_a, value);
						this.Includes.Add(item);
					}
					break;
				case "iosCocoaPods":
					this.iosCocoaPods = (keyValuePair.Value as string);
					break;
				case "id":
					// The id must be a valid GUID string, because the Guid constructor throws
					// otherwise.
					this.GUID = new Guid(Convert.ToString(keyValuePair.Value));
					break;
				case "sourcedir":
					break;
				case "version":
					this.Version = (keyValuePair.Value as string);
					break;
				case "androidclassname":
					this.AndroidClassName = (keyValuePair.Value as string);
					break;
				case "modelName":
					break;
				case "tvosmaccompilerflags":
					this.tvOSCompilerFlags = (keyValuePair.Value as string);
					break;
				case "gradleinject":
					break;
				case "author":
					this.Author = (keyValuePair.Value as string);
					break;
				case "helpfile":
					this.HelpFile = (keyValuePair.Value as string);
					break;
				case "tvosCocoaPods":
					this.tvosCocoaPods = (keyValuePair.Value as string);
					break;
				case "androidsourcedir":
					break;
				case "tvosdelegatename":
					this.tvosDelegateName = (keyValuePair.Value as string);
					break;
				case "iosSystemFrameworks":
					break;
				case "classname":
					this.ClassName = (keyValuePair.Value as string);
					break;
				case "extensionName":
					// The folder comes from extensionName rather than name and is joined to the
					// JSON file's directory. The iOS and tvOS source folders sit under it.
					this.Folder = Path.Combine(directoryName, keyValuePair.Value as string);
					this.SourceDir = Path.Combine(this.Folder, "iOSSource");
					this.tvOSSourceDir = Path.Combine(this.Folder, "tvOSSource");
					break;
				case "tvosclassname":
					this.tvOSClassName = (keyValuePair.Value as string);
					break;
				case "resourceType":
					break;
				case "ResourceTreeIndex":
					break;
				case "maclinkerflags":
					this.MacLinkerFlags = (keyValuePair.Value as string);
					break;
				case "iosThirdPartyFrameworkEntries":
					foreach (Dictionary<string, object> dictionary4 in (keyValuePair.Value as List<object>))
					{
						// Each entry needs frameworkName and weakReference keys, and a missing key
						// throws KeyNotFoundException. Convert.ToBoolean accepts true, false, or a
						// number, where non-zero means true.
						this.iosThirdPartyFrameworks.Add(new FrameworkInfo
						{
							Name = (dictionary4["frameworkName"] as string),
							weak = Convert.ToBoolean(dictionary4["weakReference"])
						});
					}
					break;
				case "optionsFile":
					// Name is a path segment here, so name must already have been read when this
					// key arrives. A blank value leaves OptionsFile null.
					if (!string.IsNullOrEmpty((keyValuePair.Value as string).Trim()))
					{
						this.OptionsFile = Path.Combine(new string[]
						{
							_baseDir,
							"options",
							"extension",
							this.Name,
							keyValuePair.Value as string
						});
						// ParseOptionsData runs both here and after options are loaded. Whichever
						// of the two keys comes second therefore performs the merge, and the
						// result does not depend on key order.
						this.ParseOptionsData();
					}
					break;
				case "name":
					this.Name = (keyValuePair.Value as string);
					break;
				case "androidinject":
					break;
				case "exportToGame":
					break;
				case "installdir":
					this.InstallDir = (keyValuePair.Value as string);
					break;
				case "tvosSystemFrameworkEntries":
					foreach (Dictionary<string, object> dictionary5 in (keyValuePair.Value as List<object>))
					{
						this.tvosSystemFrameworks.Add(new FrameworkInfo
						{
							Name = (dictionary5["frameworkName"] as string),
							weak = Convert.ToBoolean(dictionary5["weakReference"])
						});
					}
					break;
				case "tvosThirdPartyFrameworkEntries":
					foreach (Dictionary<string, object> dictionary6 in (keyValuePair.Value as List<object>))
					{
						this.tvosThirdPartyFrameworks.Add(new FrameworkInfo
						{
							Name = (dictionary6["frameworkName"] as string),
							weak = Convert.ToBoolean(dictionary6["weakReference"])
						});
					}
					break;
				case "ResourceTreePath":
					break;
				case "productID":
					if (!string.IsNullOrEmpty((keyValuePair.Value as string).Trim()))
					{
						this.ProductID = (keyValuePair.Value as string);
					}
					break;
				case "packageID":
					if (!string.IsNullOrEmpty((keyValuePair.Value as string).Trim()))
					{
						this.PackageID = (keyValuePair.Value as string);
					}
					break;
				case "maccompilerflags":
					this.MacCompilerFlags = (keyValuePair.Value as string);
					break;
				case "iosdelegatename":
					this.iosDelegateName = (keyValuePair.Value as string);
					break;
				case "IncludedResources":
					break;
				case "androidProps":
					break;
				case "mvc":
					break;
				case "tvosplistinject":
					this.tvosPlistInject = GMExtension.ReplaceCRLF(keyValuePair.Value as string);
					break;
				case "date":
					this.Date = (keyValuePair.Value as string);
					break;
				case "macsourcedir":
					this.MacSourceDir = (keyValuePair.Value as string);
					break;
				case "iosThirdPartyFrameworks":
					break;
				case "androidmanifestinject":
					break;
				case "tvosProps":
					break;
				case "options":
				{
					foreach (Dictionary<string, object> value2 in (keyValuePair.Value as List<object>))
					{
						GMExtensionOption gmextensionOption = new GMExtensionOption();
						gmextensionOption.LoadFromJson(value2);
						// Options are keyed by their GUID string, so a repeated GUID makes
						// Dictionary.Add throw.
						this.Options.Add(gmextensionOption.GUID.ToString(), gmextensionOption);
					}
					this.ParseOptionsData();
					break;
				}
				case "copyToTargets":
					if (this.ConfigOptions == null)
					{
						this.ConfigOptions = new Dictionary<string, long>();
					}
					// The value goes through Convert.ToInt64, so a numeric string or a
					// whole-valued double is accepted.
					this.ConfigOptions[Program.Config] = Convert.ToInt64(keyValuePair.Value);
					break;
				case "iosProps":
					break;
				case "androidPermissions":
					break;
				case "supportedTargets":
					break;
				case "iosSystemFrameworkEntries":
					foreach (Dictionary<string, object> dictionary3 in (keyValuePair.Value as List<object>))
					{
						this.iosSystemFrameworks.Add(new FrameworkInfo
						{
							Name = (dictionary3["frameworkName"] as string),
							weak = Convert.ToBoolean(dictionary3["weakReference"])
						});
					}
					break;
				default:
					Program.Out.WriteLine("GMExtension - Unable to parse json - {0} - text - {1}", new object[]
					{
						keyValuePair.Key,
						keyValuePair.Value
					});
					break;
				}
			}
		}

		/// <summary>
		/// Reads a binary record: a version number, Name, Folder, an include count and that many
		/// includes. Only versions below 800 go on to read an embedded blob of library bytes. For
		/// example, with includes of Kind 1, 3 and 2 the blob yields two byte arrays, for the first
		/// and third includes. This constructor neither calls InitDefaults nor touches the
		/// ProductID counter.
		/// </summary>
		public GMExtension(GMAssets _a, Stream _s)
		{
			int num = BinaryIO.ReadInt(_s);
			this.Name = BinaryIO.ReadString(_s);
			this.Folder = BinaryIO.ReadString(_s);
			this.Includes = new List<GMExtensionInclude>();
			int num2 = BinaryIO.ReadInt(_s);
			for (int i = 0; i < num2; i++)
			{
				this.Includes.Add(new GMExtensionInclude(_s));
			}
			if (num < 800)
			{
				byte[] buffer = BinaryIO.ReadEmbedded(_s);
				if (buffer != null)
				{
					MemoryStream memoryStream = new MemoryStream(buffer);
					// The blob's leading integer is consumed here, so the per-include reads below
					// start after it in the same stream.
					GMAssets.PreProcessLZ41(BinaryIO.ReadInt(memoryStream), buffer, memoryStream.Position + 1L);
					this.ExtensionDLL = new List<byte[]>();
					for (int j = 0; j < this.Includes.Count; j++)
					{
						if (this.Includes[j].Kind != 3)
						{
							this.ExtensionDLL.Add(BinaryIO.ReadBytes(memoryStream));
						}
					}
				}
			}
		}

		/// <summary>
		/// Merges saved values from the options file into options already present in Options. Only
		/// the top-level entries list is read. Each entry's id is matched against the GUID keys,
		/// and entries with no id or an unknown id are skipped, so the file never adds new options.
		/// A null or missing file, or a null parse result, leaves Options untouched.
		/// </summary>
		private void ParseOptionsData()
		{
			if (this.OptionsFile != null && File.Exists(this.OptionsFile))
			{
				Dictionary<string, object> dictionary = GMAssets.ParseJsonFile(this.OptionsFile);
				if (dictionary != null)
				{
					foreach (KeyValuePair<string, object> keyValuePair in dictionary)
					{
						if (keyValuePair.Key == "entries")
						{
							foreach (Dictionary<string, object> dictionary2 in (keyValuePair.Value as List<object>))
							{
								object value;
								if (dictionary2.TryGetValue("id", out value))
								{
									GMExtensionOption gmextensionOption;
									if (this.Options.TryGetValue(value as string, out gmextensionOption))
									{
										gmextensionOption.UpdateFromJSON(dictionary2);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Passes the extension Name to each option's ReConfigureOptions in dictionary order; with
		/// no options it does nothing.
		/// </summary>
		public void WriteOptionsToIniFile()
		{
			foreach (KeyValuePair<string, GMExtensionOption> keyValuePair in this.Options)
			{
				keyValuePair.Value.ReConfigureOptions(this.Name);
			}
		}

		/// <summary>
		/// Each field below backs one property above, in the same order.
		/// </summary>
		private string eu;

		private IList<GMExtensionInclude> ev;

		private IList<byte[]> ew;

		private bool ex;

		private string ey;

		private string ez;

		private string fa;

		private string fb;

		private string fc;

		private string fd;

		private string fe;

		private Dictionary<string, long> ff;

		private string fg;

		private string fh;

		private string fi;

		private string fj;

		private string fk;

		private string fl;

		private string fm;

		private string fn;

		private int fo;

		private IList<FrameworkInfo> fp;

		private IList<FrameworkInfo> fq;

		private string fr;

		private string fs;

		private string ft;

		private string fu;

		private string fv;

		private string fw;

		private string fx;

		private string fy;

		private string fz;

		private string ga;

		private string gb;

		private IList<FrameworkInfo> gc;

		private IList<FrameworkInfo> gd;

		private string ge;

		private string gf;

		private string gg;

		private string gh;

		private string gi;

		private string[] gj;

		private string gk;

		private string gl;

		private string gm;

		private string gn;

		private string go;

		private IDictionary<string, GMExtensionOption> gp;
	}
}
