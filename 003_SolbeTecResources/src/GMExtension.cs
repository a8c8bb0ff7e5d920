using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;
using SolbeTec.Resources.ExecutableCommandFramework;
using System.IO;

using GMSCLibrary;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;


namespace SolbeTec.Resources
{
    /// <summary>
    /// Extension resource. Files, options and framework entries are its sub-resources. User option
    /// values are kept outside the .yy, in options/extensions/&lt;name&gt;.json beside the project.
    /// </summary>
    [InspectableClass]
    [DataContract]
    public class GMExtension : ResourceBase, IResourceContainer, IAmPrefabbable
    {
        public bool isPrefabSelectable => true;
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

        private string mOptionsFile = "options.json";
        private ResourceList<GMExtensionOption> mOptions = new ResourceList<GMExtensionOption>() { };
        private bool mExportToGame = true;
        /// <summary>
        /// -1 has every bit set, so every target flag is on by default.
        /// </summary>
        private long mSupportedTargets = -1L;
        private string mExtensionVersion = "";
        private string mPackageId = "";
        private string mProductId = "";
        private string mAuthor = "";
        private string mLicense = "";
        private string mDescription = "";
        private string mHelpfile = "";
        private bool mIosProps = false;
        private bool mTvosProps = false;
        private bool mAndroidProps = false;
        private bool mHTML5Props = false;
        private bool mMacProps = false;
        private string mInstallDir = "";
        private ResourceList<GMExtensionFile> mFiles = new ResourceList<GMExtensionFile>() { };
        private string mHTML5CodeInjection = "";
        private string mClassname = "";
        private string mTvosclassname = "";
        private string mTvosdelegatename = "";
        private string mIosdelegatename = "";
        private string mAndroidclassname = "";
        private string mSourcedir = "";
        private string mAndroidsourcedir = "";
        private string mMacsourcedir = "";
        private string mMaccompilerflags = "";
        private string mTvosmaccompilerflags = "";
        private string mMaclinkerflags = "";
        private string mTvosmaclinkerflags = "";
        private string mIosplistinject = "";
        private string mTvosplistinject = "";
        private string mAndroidinject = "";
        private string mAndroidmanifestinject = "";
        private string mAndroidactivityinject = "";
        private string mGradleinject = "";
        private string mAndroidCodeInjection = "";
        private string mIosCodeInjection = "";
        private string mTvosCodeInjection = "";
        private string mMacCodeInjection = "";
        private ResourceList<GMExtensionFrameworkEntry> mIosSystemFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>() { };
        private ResourceList<GMExtensionFrameworkEntry> mTvosSystemFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>() { };
        private ResourceList<GMExtensionFrameworkEntry> mIosThirdPartyFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>() { };
        private ResourceList<GMExtensionFrameworkEntry> mTvosThirdPartyFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>() { };
        private ResourceList<string> mIncludedResources = new ResourceList<string>() { };
        private ResourceList<string> mAndroidPermissions = new ResourceList<string>() { };
        /// <summary>
        /// This has the same all-bits default as supportedTargets and is held per config.
        /// </summary>
        private long mCopyToTargets = -1L;
        private string mIosCocoaPods = "";
        private string mTvosCocoaPods = "";
        private string mIosCocoaPodDependencies = "";
        private string mTvosCocoaPodDependencies = "";
        private bool mHasConvertedCodeInjection = false;
        private bool isConvertingCodeInjection;


        #region GMEdit

        /// <summary>
        /// This must match the highest version handled by the upgrade and downgrade pair below.
        /// Raising it needs a matching new pair.
        /// </summary>
        public const int GMSCVersion = 1;

        public const string kExtAndroidSourceDir = "AndroidSource";
        public const string kExtIOSSourceDir = "iOSSource";
        public const string kExtIOSSourceFromMacDir = "iOSSourceFromMac";
        public const string kExtTVOSSourceDir = "tvOSSource";
        public const string kExtTVOSSourceFromMacDir = "tvOSSourceFromMac";

        // == SERIALISED PROPERTIES ==

        /// <summary>
        /// (User) extension options json filename, defaults to "options.json"
        /// </summary>
        [DataMember]
        public string optionsFile { get => GetValue(mOptionsFile); set => SetValueAndThrowChange(value, ref mOptionsFile); }

        /// <summary>
        /// Collection of Options - these are user adjustable
        /// User Options values are stored in the user directory but may possibly have defaults provided by the extension.
        /// </summary>
        [DataMember, Inspectable(CustomLayout = "Inspector_ExtensionOptions", Category = "Extension_ExtOptions", Order = 100, AllowCoalesce = false, GhostEdit = true)]
        public ResourceList<GMExtensionOption> options { get => GetValue(mOptions); set => SetValueAndAlwaysThrowChange(value, ref mOptions); }

        /// <summary>
        /// Whether to export the contents of this extension to the game (or RunTime).
        /// </summary>
        [DataMember]
        public bool exportToGame { get => GetValue(mExportToGame); set => SetValueAndThrowChange(value, ref mExportToGame); }

        /// <summary>
        /// Which targets the extension is supported on (Flags enumeration)
        /// </summary>
        [DataMember]
        public long supportedTargets { get => GetValue(mSupportedTargets); set => SetValueAndThrowChange(value, ref mSupportedTargets); }

        /// <summary>
        /// Version for the extension itself
        /// </summary>
        [DataMember]
        public string extensionVersion { get => GetValue(mExtensionVersion); set => SetValueAndThrowChange(value, ref mExtensionVersion); }

        /// <summary>
        /// Unique bit generated by the Marketplace for future use
        /// </summary>
        [DataMember]
        public string packageId { get => GetValue(mPackageId); set => SetValueAndThrowChange(value, ref mPackageId); }

        /// <summary>
        /// Unique bit generated by the Marketplace for future use
        /// </summary>
        [DataMember]
        public string productId { get => GetValue(mProductId); set => SetValueAndThrowChange(value, ref mProductId); }

        /// <summary>
        /// Author of the extension
        /// </summary>
        [DataMember]
        public string author { get => GetValue(mAuthor); set => SetValueAndThrowChange(value, ref mAuthor); }

        /// <summary>
        /// license for the content
        /// </summary>
        [DataMember]
        public string license { get => GetValue(mLicense); set => SetValueAndThrowChange(value, ref mLicense); }

        /// <summary>
        /// Description for the extension
        /// </summary>
        [DataMember]
        public string description { get => GetValue(mDescription); set => SetValueAndThrowChange(value, ref mDescription); }

        /// <summary>
        /// Optional Help information for the extension
        /// </summary>
        [DataMember]
        public string helpfile { get => GetValue(mHelpfile); set => SetValueAndThrowChange(value, ref mHelpfile); }

        /// <summary>
        /// whether the extension uses iOS properties
        /// </summary>
        [DataMember]
        public bool iosProps { get => GetValue(mIosProps); set => SetValueAndThrowChange(value, ref mIosProps); }

        /// <summary>
        /// whether the extension uses TvOS properties
        /// </summary>
        [DataMember]
        public bool tvosProps { get => GetValue(mTvosProps); set => SetValueAndThrowChange(value, ref mTvosProps); }

        /// <summary>
        /// whether the extension uses Android properties
        /// </summary>
        [DataMember]
        public bool androidProps { get => GetValue(mAndroidProps); set => SetValueAndThrowChange(value, ref mAndroidProps); }

        /// <summary>
        /// whether the extension uses HTML5 properties
        /// </summary>
        [DataMember]
        public bool html5Props { get => GetValue(mHTML5Props); set => SetValueAndThrowChange(value, ref mHTML5Props); }

        /// <summary>
        /// whether the extension uses Mac properties
        /// </summary>
        [DataMember]
        public bool macProps { get => GetValue(mMacProps); set => SetValueAndThrowChange(value, ref mMacProps); }

        /// <summary>
        /// The root folder to copy included extension files into. If blank, the root folder of the project executable.
        /// </summary>
        [DataMember]
        public string installdir { get => GetValue(mInstallDir); set => SetValueAndThrowChange(value, ref mInstallDir); }

        /// <summary>
        /// Collection of files in the extension
        /// </summary>
        [DataMember]
        public ResourceList<GMExtensionFile> files { get => GetValue(mFiles); set => SetValueAndAlwaysThrowChange(value, ref mFiles); }

        /// <summary>
        /// Code to inject into the HTML5 html file
        /// </summary>
        [DataMember]
        public string HTML5CodeInjection { get => GetConfigValue(mHTML5CodeInjection); set { SetConfigValueAndThrowChange(value, ref mHTML5CodeInjection); if (canConvertCodeInjection) { hasConvertedCodeInjection = true; } } }

        /// <summary>
        /// Java class name for this extension
        /// </summary>
        [DataMember]
        public string classname { get => GetValue(mClassname); set => SetValueAndThrowChange(value, ref mClassname); }

        /// <summary>
        /// ObjC class name for this extension
        /// </summary>
        [DataMember]
        public string tvosclassname { get => GetValue(mTvosclassname); set => SetValueAndThrowChange(value, ref mTvosclassname); }

        /// <summary>
        /// ObjC delegate name for this extension
        /// </summary>
        [DataMember]
        public string tvosdelegatename { get => GetValue(mTvosdelegatename); set => SetValueAndThrowChange(value, ref mTvosdelegatename); }

        /// <summary>
        /// ObjC delegate name for this extension
        /// </summary>
        [DataMember]
        public string iosdelegatename { get => GetValue(mIosdelegatename); set => SetValueAndThrowChange(value, ref mIosdelegatename); }

        /// <summary>
        /// Java class name for this extension
        /// </summary>
        [DataMember]
        public string androidclassname { get => GetValue(mAndroidclassname); set => SetValueAndThrowChange(value, ref mAndroidclassname); }

        /// <summary>
        /// Folder for the source files for this extension - no longer used
        /// </summary>
        [DataMember]
        public string sourcedir { get => GetValue(mSourcedir); set => SetValueAndThrowChange(value, ref mSourcedir); }

        /// <summary>
        /// Folder for the Android and HTML5 source files for this extension
        /// </summary>
        [DataMember]
        public string androidsourcedir { get => GetValue(mAndroidsourcedir); set => SetValueAndThrowChange(value, ref mAndroidsourcedir); }

        /// <summary>
        /// Folder for the Mac source files for this extension
        /// </summary>
        [DataMember]
        public string macsourcedir { get => GetValue(mMacsourcedir); set => SetValueAndThrowChange(value, ref mMacsourcedir); }

        /// <summary>
        /// Additional macOS compiler command flags
        /// </summary>
        [DataMember]
        public string maccompilerflags { get => GetValue(mMaccompilerflags); set => SetValueAndThrowChange(value, ref mMaccompilerflags); }

        /// <summary>
        /// Additional tvOS compiler command flags
        /// </summary>
        [DataMember]
        public string tvosmaccompilerflags { get => GetValue(mTvosmaccompilerflags); set => SetValueAndThrowChange(value, ref mTvosmaccompilerflags); }

        /// <summary>
        /// Additional macOS linker command flags
        /// </summary>
        [DataMember]
        public string maclinkerflags { get => GetValue(mMaclinkerflags); set => SetValueAndThrowChange(value, ref mMaclinkerflags); }

        /// <summary>
        /// Additional tvOS linker command flags
        /// </summary>
        [DataMember]
        public string tvosmaclinkerflags { get => GetValue(mTvosmaclinkerflags); set => SetValueAndThrowChange(value, ref mTvosmaclinkerflags); }

        /// <summary>
        /// iOS plist injection code
        /// </summary>
        [DataMember]
        public string iosplistinject { get => GetValue(mIosplistinject); set => SetValueAndThrowChange(value, ref mIosplistinject); }

        /// <summary>
        /// tvOS plist injection code
        /// </summary>
        [DataMember]
        public string tvosplistinject { get => GetValue(mTvosplistinject); set => SetValueAndThrowChange(value, ref mTvosplistinject); }

        /// <summary>
        /// Android &lt;application&gt; injection code
        /// </summary>
        [DataMember]
        public string androidinject { get => GetValue(mAndroidinject); set => SetValueAndThrowChange(value, ref mAndroidinject); }

        /// <summary>
        /// Android &lt;manifest&gt; injection code
        /// </summary>
        [DataMember]
        public string androidmanifestinject { get => GetValue(mAndroidmanifestinject); set => SetValueAndThrowChange(value, ref mAndroidmanifestinject); }

        /// <summary>
        /// Android &lt;activity&gt; injection code
        /// </summary>
        [DataMember]
        public string androidactivityinject { get => GetValue(mAndroidactivityinject); set => SetValueAndThrowChange(value, ref mAndroidactivityinject); }

        /// <summary>
        /// Android gradle dependencies injection code
        /// </summary>
        [DataMember]
        public string gradleinject { get => GetValue(mGradleinject); set => SetValueAndThrowChange(value, ref mGradleinject); }

        // Android Code Injection
        [DataMember]
        public string androidcodeinjection
        {
            // Injection text is read and written per config rather than as a single value.
            get => GetConfigValue(mAndroidCodeInjection);
            set
            {
                SetConfigValueAndThrowChange(value, ref mAndroidCodeInjection);
                // A user edit on an active resource marks the injection as converted, so later
                // loads do not rebuild it from the legacy fields.
                if (canConvertCodeInjection)
                {
                    hasConvertedCodeInjection = true;
                }
            }
        }

        [DataMember]
        public bool hasConvertedCodeInjection
        {
            // This is serialised so the migration in PostDeserialise2 runs only while it is false.
            get => GetValue(mHasConvertedCodeInjection);
            set => SetValueAndThrowChange(value, ref mHasConvertedCodeInjection);
        }

        /// <summary>
        /// Only an edit made while the resource is active and not mid-migration counts as
        /// converting the injection text. Values assigned during loading leave
        /// hasConvertedCodeInjection alone, so a file with the flag false still has its legacy
        /// fields migrated in PostDeserialise2.
        /// </summary>
        private bool canConvertCodeInjection => State == ResourceState.Active && !isConvertingCodeInjection;

        // iOS Code Injection
        [DataMember]
        public string ioscodeinjection { get => GetConfigValue(mIosCodeInjection); set { SetConfigValueAndThrowChange(value, ref mIosCodeInjection); if (canConvertCodeInjection) { hasConvertedCodeInjection = true; } } }

        // tvOS Code Injection
        [DataMember]
        public string tvoscodeinjection { get => GetConfigValue(mTvosCodeInjection); set { SetConfigValueAndThrowChange(value, ref mTvosCodeInjection); if (canConvertCodeInjection) { hasConvertedCodeInjection = true; } } }

        // macOS Code Injection
        [DataMember]
        public string maccodeinjection { get => GetConfigValue(mMacCodeInjection); set { SetConfigValueAndThrowChange(value, ref mMacCodeInjection); if (canConvertCodeInjection) { hasConvertedCodeInjection = true; } } }

        /// <summary>
        /// Collection of iOS frameworks from the iOS SDK to link into project
        /// </summary>
        [DataMember]
        public ResourceList<GMExtensionFrameworkEntry> iosSystemFrameworkEntries { get => GetValue(mIosSystemFrameworkEntries); set => SetValueAndAlwaysThrowChange(value, ref mIosSystemFrameworkEntries); }

        /// <summary>
        /// Collection of tvOS frameworks from the tvOS SDK to link into project
        /// </summary>
        [DataMember]
        public ResourceList<GMExtensionFrameworkEntry> tvosSystemFrameworkEntries { get => GetValue(mTvosSystemFrameworkEntries); set => SetValueAndAlwaysThrowChange(value, ref mTvosSystemFrameworkEntries); }

        /// <summary>
        /// Collection of iOS frameworks from the iOS SDK to link into project
        /// </summary>
        [DataMember]
        public ResourceList<GMExtensionFrameworkEntry> iosThirdPartyFrameworkEntries { get => GetValue(mIosThirdPartyFrameworkEntries); set => SetValueAndAlwaysThrowChange(value, ref mIosThirdPartyFrameworkEntries); }

        /// <summary>
        /// Collection of tvOS frameworks from the tvOS SDK to link into project
        /// </summary>
        [DataMember]
        public ResourceList<GMExtensionFrameworkEntry> tvosThirdPartyFrameworkEntries { get => GetValue(mTvosThirdPartyFrameworkEntries); set => SetValueAndAlwaysThrowChange(value, ref mTvosThirdPartyFrameworkEntries); }

        /// <summary>
        /// List of resources that are included with the extension (e.g. frameworks, bundles)
        /// </summary>
        [DataMember]
        public ResourceList<string> IncludedResources { get => GetValue(mIncludedResources); set => SetValueAndAlwaysThrowChange(value, ref mIncludedResources); }

        /// <summary>
        /// List of permissions to be include in manifest
        /// </summary>
        [DataMember]
        public ResourceList<string> androidPermissions { get => GetValue(mAndroidPermissions); set => SetValueAndAlwaysThrowChange(value, ref mAndroidPermissions); }

        /// <summary>
        /// Hidden from the inspector and stored per config, like the code injection strings.
        /// </summary>
        [DataMember,InspectableIgnore]
        public long copyToTargets { get => GetConfigValue(mCopyToTargets); set => SetConfigValueAndThrowChange(value, ref mCopyToTargets); }

        /// <summary>
        /// iOS CocoaPods specification
        /// </summary>
        [DataMember]
        public string iosCocoaPods { get => GetValue(mIosCocoaPods); set => SetValueAndThrowChange(value, ref mIosCocoaPods); }

        /// <summary>
        /// tvOS CocoaPods specification
        /// </summary>
        [DataMember]
        public string tvosCocoaPods { get => GetValue(mTvosCocoaPods); set => SetValueAndThrowChange(value, ref mTvosCocoaPods); }

        /// <summary>
        /// iOS CocoaPods dependency specification
        /// </summary>
        [DataMember]
        public string iosCocoaPodDependencies { get => GetValue(mIosCocoaPodDependencies); set => SetValueAndThrowChange(value, ref mIosCocoaPodDependencies); }

        /// <summary>
        /// tvOS CocoaPods dependency specification
        /// </summary>
        [DataMember]
        public string tvosCocoaPodDependencies { get => GetValue(mTvosCocoaPodDependencies); set => SetValueAndThrowChange(value, ref mTvosCocoaPodDependencies); }



        protected override bool isInterestedInModifications()
        {
            // Modification and deletion interest both test for the hosted file path, compared
            // ignoring case.
            return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
        }

        protected override bool isInterestedInDeletions()
        {
            return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
        }

        public override string GetPath(string _name = null)
        {
            // With no name at all this yields ".yy" alone.
            return (_name ?? name ?? string.Empty) + ".yy";
        }

        public override string GetDirectory(string _name = null)
        {
            // The result is "extensions/<name>", relative to the project folder, as
            // GetFullExtensionDirectory combines it.
            return FileIO.PathCombine("extensions", _name ?? name ?? string.Empty);
        }

        protected override IEnumerable<IExecutableCommand> GetDerivedSaveCommands(bool forceSave, string saveFrom)
        {
            yield return ExecutableCommand.InSequence(GetOptionSaveCommands());
        }

        public IEnumerable<IExecutableCommand> GetOptionSaveCommands()
        {
            // Option values must be copied into the config set before the set is written to disk,
            // which is why these two commands run in this order.
            yield return ExecutableCommand.Of("Save GMExtension options", () =>
            {
                // Save config options to setter
                foreach (GMExtensionOption opt in options)
                {
                    // The config set is keyed by the option's guid, the same key used when loading
                    // and when removing an option.
                    ExtensionOptionsConfigSet.SetExternalConfig(opt.guid, opt.ExternalConfigValues);
                }
            });

            yield return ExecutableCommand.Of("Save GMExtension external config", SaveExternalConfig);
        }

        /// <summary>
        /// Order matters here. Children get their parent and run their own post-deserialise first.
        /// Then bad references are removed, legacy injection is migrated, and external option
        /// values are loaded last.
        /// </summary>
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            // Assign new parent to children
            foreach (GMExtensionFile f in files)
            {
                f.parent = this;
                f.PostDeserialise(_project);
            }

            foreach (GMExtensionFrameworkEntry iframework in iosSystemFrameworkEntries)
            {
                iframework.parent = this;
                iframework.PostDeserialise(_project);
            }

            foreach (GMExtensionFrameworkEntry tframework in tvosSystemFrameworkEntries)
            {
                tframework.parent = this;
                tframework.PostDeserialise(_project);
            }

            foreach (GMExtensionFrameworkEntry iframework in iosThirdPartyFrameworkEntries)
            {
                iframework.parent = this;
                iframework.PostDeserialise(_project);
            }

            foreach (GMExtensionFrameworkEntry tframework in tvosThirdPartyFrameworkEntries)
            {
                tframework.parent = this;
                tframework.PostDeserialise(_project);
            }

            foreach (GMExtensionOption o in options)
            {
                o.parent = this;
                o.PostDeserialise(_project);
            }

            // Remove bad references in lists
            RemoveBadReferences();

            // Convert code injection for inspectable strings
            if (!hasConvertedCodeInjection)
            {
                // While this flag is set, the injection setters do not mark the resource as
                // converted, so the assignments below count as migration rather than user edits.
                // Conversion is marked explicitly once all three platforms are processed.
                isConvertingCodeInjection = true;

                // Each platform builds its text in a fixed tag order, and blank or whitespace-only
                // legacy fields are skipped. For example, gradleinject "x" on its own gives
                // "<YYAndroidGradleDependencies>\r\nx\r\n</YYAndroidGradleDependencies>\r\n\r\n".
                string newText = "";

                // Android
                if (!string.IsNullOrWhiteSpace(gradleinject) || !string.IsNullOrWhiteSpace(androidmanifestinject) || !string.IsNullOrWhiteSpace(androidactivityinject) || !string.IsNullOrWhiteSpace(androidinject))
                {
                    // This is reached only when at least one Android legacy field has content.
                    // Otherwise androidcodeinjection keeps whatever text it already had.
                    if (!string.IsNullOrWhiteSpace(gradleinject))
                    {
                        newText += "<YYAndroidGradleDependencies>\r\n" + gradleinject + "\r\n</YYAndroidGradleDependencies>\r\n\r\n";
                    }
                    if (!string.IsNullOrWhiteSpace(androidmanifestinject))
                    {
                        newText += "<YYAndroidManifestManifestInject>\r\n" + androidmanifestinject + "\r\n</YYAndroidManifestManifestInject>\r\n\r\n";
                    }
                    if (!string.IsNullOrWhiteSpace(androidactivityinject))
                    {
                        newText += "<YYAndroidManifestActivityInject>\r\n" + androidactivityinject + "\r\n</YYAndroidManifestActivityInject>\r\n\r\n";
                    }
                    if (!string.IsNullOrWhiteSpace(androidinject))
                    {
                        newText += "<YYAndroidManifestApplicationInject>\r\n" + androidinject + "\r\n</YYAndroidManifestApplicationInject>\r\n\r\n";
                    }

                    // This replaces any existing androidcodeinjection text. The legacy fields
                    // themselves are not cleared.
                    androidcodeinjection = newText;
                }

                // iOS
                if (!string.IsNullOrWhiteSpace(iosplistinject) || !string.IsNullOrWhiteSpace(iosCocoaPods) || !string.IsNullOrWhiteSpace(iosCocoaPodDependencies))
                {
                    // The reset is needed because newText still holds the Android blocks. Without
                    // it the iOS injection would begin with Android text.
                    newText = "";
                    if (!string.IsNullOrWhiteSpace(iosplistinject))
                    {
                        newText += "<YYIosPlist>\r\n" + iosplistinject + "\r\n</YYIosPlist>\r\n\r\n";
                    }

                    if (!string.IsNullOrWhiteSpace(iosCocoaPods))
                    {
                        newText += "<YYIosCocoaPods>\r\n" + iosCocoaPods + "\r\n</YYIosCocoaPods>\r\n\r\n";
                    }

                    if (!string.IsNullOrWhiteSpace(iosCocoaPodDependencies))
                    {
                        newText += "<YYIosCocoaPodsDependencies>\r\n" + iosCocoaPodDependencies + "\r\n</YYIosCocoaPodsDependencies>\r\n\r\n";
                    }

                    // This replaces any existing iOS injection text. The CocoaPods fields are
                    // folded into it alongside the plist text.
                    ioscodeinjection = newText;
                }

                // tvOS
                if (!string.IsNullOrWhiteSpace(tvosplistinject) || !string.IsNullOrWhiteSpace(tvosCocoaPods) || !string.IsNullOrWhiteSpace(tvosCocoaPodDependencies))
                {
                    // The same reset applies here, since newText may still hold iOS or Android
                    // text.
                    newText = "";
                    if (!string.IsNullOrWhiteSpace(tvosplistinject))
                    {
                        newText += "<YYTvosPlist>\r\n" + tvosplistinject + "\r\n</YYTvosPlist>\r\n\r\n";
                    }

                    if (!string.IsNullOrWhiteSpace(tvosCocoaPods))
                    {
                        newText += "<YYTvosCocoaPods>\r\n" + tvosCocoaPods + "\r\n</YYTvosCocoaPods>\r\n\r\n";
                    }

                    if (!string.IsNullOrWhiteSpace(tvosCocoaPodDependencies))
                    {
                        newText += "<YYTvosCocoaPodsDependencies>\r\n" + tvosCocoaPodDependencies + "\r\n</YYTvosCocoaPodsDependencies>\r\n\r\n";
                    }

                    tvoscodeinjection = newText;
                }

                isConvertingCodeInjection = false;
                // This is set even when no legacy field had content, so this block is not entered
                // again for this instance.
                hasConvertedCodeInjection = true;
            }

            // Prefab projects skip this step. LoadPrefabConfig repeats the same steps for callers
            // that need them on a prefab project.
            if (!_project.IsPrefabProject())
            {
                // Load external config values
                LoadExternalConfig(_project);

                // This runs after LoadExternalConfig, so each option reads the freshly loaded
                // config set by its guid.
                foreach (GMExtensionOption opt in options)
                {
                    // Fetch external config values
                    Dictionary<string, Dictionary<string, string>> configDictionary = new Dictionary<string, Dictionary<string, string>>();
                    ExtensionOptionsConfigSet.TryGetExternalConfig(opt.guid, out configDictionary);

                    opt.ExternalConfigValues = configDictionary;
                }
            }
        }

        protected override void SetIChangeableOwners()
        {
            // Each list is null-checked separately, since any of them may be null at this point.
            // Every list that exists gets this resource as its owner.
            if (options != null)
            {
                options.Owner = this;
            }
            if (files != null)
            {
                files.Owner = this;
            }
            if (iosSystemFrameworkEntries != null)
            {
                iosSystemFrameworkEntries.Owner = this;
            }
            if (tvosSystemFrameworkEntries != null)
            {
                tvosSystemFrameworkEntries.Owner = this;
            }
            if (iosThirdPartyFrameworkEntries != null)
            {
                iosThirdPartyFrameworkEntries.Owner = this;
            }
            if (tvosThirdPartyFrameworkEntries != null)
            {
                tvosThirdPartyFrameworkEntries.Owner = this;
            }
            if (IncludedResources != null)
            {
                IncludedResources.Owner = this;
            }
            if (androidPermissions!= null)
            {
                androidPermissions.Owner = this;
            }
        }

        #endregion

        #region IResourceContainer implementation

        /// <summary>
        /// This resource reports sub-resources but no children.
        /// </summary>
        public bool ContainsSubResources() { return true; }
        public bool ContainsChildren() { return false; }

        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            // Direct children are listed in a fixed order: files, then options, then the four
            // framework lists. IncludedResources and androidPermissions hold strings and are not
            // returned.
            List<ResourceBase> resources = new List<ResourceBase>();
            foreach (GMExtensionFile resource in files)
                resources.Add(resource);
            foreach (GMExtensionOption resource in options)
                resources.Add(resource);
            foreach (GMExtensionFrameworkEntry resource in iosSystemFrameworkEntries)
                resources.Add(resource);
            foreach (GMExtensionFrameworkEntry resource in tvosSystemFrameworkEntries)
                resources.Add(resource);
            foreach (GMExtensionFrameworkEntry resource in iosThirdPartyFrameworkEntries)
                resources.Add(resource);
            foreach (GMExtensionFrameworkEntry resource in tvosThirdPartyFrameworkEntries)
                resources.Add(resource);

            if (_recursive)
            {
                // Each file's own resources are gathered unsorted, so the single _sort call at the
                // end orders the whole list.
                foreach (GMExtensionFile resource in files)
                    resources.AddRange(resource.GetResources(ContainerSorting.None, _recursive));
            }

            return _sort(resources);
        }

        public bool AddResource(ResourceBase _res)
        {
            // A resource cannot be added to itself, and re-adding a resource already parented here
            // reports false.
            if (_res == this) return false;
            if (_res.parent == this) return false;
            // Only GMExtensionFile is accepted, and it is matched by exact type name, so derived
            // types are refused.
            if (_res.GetType().Name == "GMExtensionFile")
            {
                GMExtensionFile res = _res as GMExtensionFile;
                // Duplicates are refused only while the project is loading. At other times the
                // same file can be added again.
                if (ProjectInfo.IsLoading && files.Contains(res)) return false;
                files.Add(res);
                return true;
            }
            return false;
        }
        public bool RemoveResource(ResourceBase _res)
        {
            // Only files can be removed here. Options and framework entries return false.
            GMExtensionFile res = _res as GMExtensionFile;
            if (res == null) return false;
            return files.Remove(res);
        }
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // path represents the (partial) folder path of the asset we are searching for, so if it is present, it must
            // match the (partial) path we are looking at right now.
            if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
            {
                // A path that does not match ends the search with true and a null result. Callers
                // must check _res, not only the return value.
                _res = null;
                return true;
            }

            // Check extension first
            if (_resourceName == name)
            {
                // The extension itself is matched before any child, so a child sharing its name is
                // never returned. Children are then searched in this order: files, iOS system,
                // tvOS system, iOS third-party, then tvOS third-party frameworks. The first match
                // wins.
                _res = this;
                return true;
            }

            // Now check extension files
            GMExtensionFile childFile = files.Find(x => x.name == _resourceName);
            if (childFile != null)
            {
                _res = childFile;
                return true;
            }

            GMExtensionFrameworkEntry iosSysFramework = iosSystemFrameworkEntries.Find(x => x.name == _resourceName);
            if (iosSysFramework != null)
            {
                _res = iosSysFramework;
                return true;
            }

            GMExtensionFrameworkEntry tvosSysFramework = tvosSystemFrameworkEntries.Find(x => x.name == _resourceName);
            if (tvosSysFramework != null)
            {
                _res = tvosSysFramework;
                return true;
            }

            GMExtensionFrameworkEntry iosThirdFramework = iosThirdPartyFrameworkEntries.Find(x => x.name == _resourceName);
            if (iosThirdFramework != null)
            {
                _res = iosThirdFramework;
                return true;
            }

            GMExtensionFrameworkEntry tvosThirdFramework = tvosThirdPartyFrameworkEntries.Find(x => x.name == _resourceName);
            if (tvosThirdFramework != null)
            {
                _res = tvosThirdFramework;
                return true;
            }

            if (_recursive)
            {
                // Only files are descended into, and the same name and path are passed down.
                foreach (GMExtensionFile file in files)
                {
                    if (file.GetResource(_resourceName, _resourcePath, _recursive, out _res)) return true;
                }
            }

            _res = null;
            return false;
        }

        #endregion

        #region Custom Extension Options

        public GMExtensionConfigSet ExtensionOptionsConfigSet = new GMExtensionConfigSet();

        internal override bool ConfigRenamed(string _oldName, string _newName)
        {
            // The code uses |= so that every file and option still receives the rename after one
            // has reported a change. The result is true if any of them changed.
            bool res = base.ConfigRenamed(_oldName, _newName);
            if (files != null)
            {
                foreach (GMExtensionFile file in files)
                {
                    res |= file.ConfigRenamed(_oldName, _newName);
                }
            }
            if (options != null)
            {
                foreach (GMExtensionOption opt in options)
                {
                    res |= opt.ConfigRenamed(_oldName, _newName);
                }
            }
            return res;
        }

        /// <summary>
        /// Create a new option, set it's parent to the extension and add it to the list.
        /// </summary>
        /// <returns></returns>
        public GMExtensionOption CreateOption()
        {
            // Create new option
            GMExtensionOption opt = new GMExtensionOption();

            // Assign unique name
            opt.parent = this;
            // The name is chosen before the option joins the list. With "option_name" and
            // "option_name1" present, the new option gets "option_name2".
            opt.optName = GetUniqueOptionName("option_name");

            // Add to options set
            options.Add(opt);

            // Adding to the list does not go through the options setter, so the change must be
            // raised by hand.
            Throw_Change("options");

            return opt;
        }

        /// <summary>
        /// Remove the GMExtensionOption
        /// </summary>
        /// <param name="option"></param>
        public void RemoveOption(GMExtensionOption option)
        {
            options.Remove(option);

            // Also remove association with external config
            ExtensionOptionsConfigSet.RemoveExternalConfig(option.guid);

            // The change is raised by hand for the same reason as in CreateOption.
            Throw_Change("options");
        }

        /// <summary>
        /// Check the given option name is unique within this extension
        /// </summary>
        private bool IsOptionNameUnique(string _name, GMExtensionOption _except = null)
        {
            // _except lets an option being renamed keep its current name without clashing with
            // itself. The comparison is exact and case-sensitive.
            return !options.Where(o => o != _except).Any(o => o.name == _name);
        }
        /// <summary>
        /// Returns a unique option name based on the given one by using increasing number suffix
        /// </summary>
        public string GetUniqueOptionName(string _name, GMExtensionOption _except = null)
        {
            string name = _name;
            int i = 1;

            while (!IsOptionNameUnique(name, _except))
            {
                // The suffix is always appended to the original base, giving "a1" then "a2" rather
                // than "a12". The bare name is tried before any suffix.
                name = _name + (i++).ToString();
            }
            return name;
        }

        /// <summary>
        /// Load the User Config based on a Prefab Project
        /// This is necessary because the behaviour of the Extensions differs depending on whether it's a Prefab, where it draws from the root dir, 
        /// and where it's a proper project that's opened - where it draws from the projects /options dir
        /// </summary>
        public void LoadPrefabConfig(GMProject _project)
        {
            // Load external config values
            LoadExternalConfig(_project);

            foreach (GMExtensionOption opt in options)
            {
                Dictionary<string, Dictionary<string, string>> configDictionary = new Dictionary<string, Dictionary<string, string>>();
                ExtensionOptionsConfigSet.TryGetExternalConfig(opt.guid, out configDictionary);

                opt.ExternalConfigValues = configDictionary;
            }

        }

        /// <summary>
        /// Load the External JSON Config values for this extension
        /// </summary>
        public void LoadExternalConfig(GMProject _project)
        {
            // Any failure, including malformed JSON, is rethrown as a plain Exception that carries
            // only the inner message.
            try
            {
                // Careful: the project in ProjectInfo.project is not necessarily the one in
                // which you are editing your extension, in the case of being from prefab.
                // The project passed in via _project is the one we need to seek the options config
                // path from, so we pass that into this function.
                string projPath = _project.pathToYYP;

                // However, if we are in a prefab project, we need to check if a session project
                // exists to put the options in.
                if (ProjectInfo.UserProject != null && ProjectInfo.UserProject != _project)
                {
                    // A user project whose path contains "Cache/runtimes/runtime-" is not used as
                    // the home for options. In that case options stay with the folder of _project.
                    if (!FileIO.ResourceReferencePath(ProjectInfo.UserProject.pathToYYP).Contains(@"Cache/runtimes/runtime-"))
                    {
                        projPath = ProjectInfo.UserProject.pathToYYP;
                    }
                }

                // Establish existance of user options folder & file closest on disk to the given project
                string projDir = Path.GetDirectoryName(projPath);
                string userOptionsDir = FileIO.PathCombine(projDir, "options", "extensions");
                // A missing folder, a missing file or a blank file each leaves an empty config
                // set. Values from any previous load are not kept.
                if (!FileIO.CheckFolderExists(userOptionsDir))
                {
                    ExtensionOptionsConfigSet = new GMExtensionConfigSet();
                    return;
                }


                // Loading and saving both name the file after the extension, so renaming the
                // extension points both at a different file.
                string configSetPath = FileIO.PathCombine(userOptionsDir, name + ".json");
                if (!FileIO.CheckFileExists(configSetPath))
                {
                    ExtensionOptionsConfigSet = new GMExtensionConfigSet();
                    return;
                }

                // Get json
                string json = FileIO.ReadTextFile(configSetPath);

                // Check validity of json
                if (string.IsNullOrWhiteSpace(json))
                {
                    ExtensionOptionsConfigSet = new GMExtensionConfigSet();
                    return;
                }

                // Set options in GMExtension
                ExtensionOptionsConfigSet = JsonConvert.DeserializeObject<GMExtensionConfigSet>(json, JSONSerialiseInfo.DefaultSettings);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to load extension user options with error: '" + ex.Message + "'");
            }
        }

        /// <summary>
        /// Save the External JSON Config values for this extension
        /// </summary>
        public void SaveExternalConfig()
        {
            try
            {
                // Don't save json if no options have been set.
                if (ExtensionOptionsConfigSet.configurables != null)
                {
                    // This returns without writing when no option holds a non-blank value. For
                    // example, a single value of "  " counts as blank. Any existing file is then
                    // left untouched. A null configurables map skips this check, and the set is
                    // written.
                    if (!ExtensionOptionsConfigSet.configurables.Any(_x => _x.Value != null && _x.Value.Any(_y => _y.Value != null && _y.Value.Any(_z => !string.IsNullOrWhiteSpace(_z.Value))))) return;
                }

                // Determine if we are saving a prefab project's builtin config, or a normal project's.
                string userdir = Path.GetDirectoryName(project.pathToYYP);
                // Any user project other than this one takes the options file, unless it is a runtime cache project.
                if (ProjectInfo.UserProject != null && ProjectInfo.UserProject != project)
                {
                    if (!FileIO.ResourceReferencePath(ProjectInfo.UserProject.pathToYYP).Contains(@"Cache/runtimes/runtime-"))
                    {
                        userdir = Path.GetDirectoryName(ProjectInfo.UserProject.pathToYYP);
                    }
                }

                // Establish existance of user options folder & file based on this extension, creating folders & files as necessary.
                string userOptionsDir = FileIO.PathCombine(userdir, "options", "extensions");
                if (!FileIO.CheckFolderExists(userOptionsDir))
                {
                    // The folder is created on demand, so the first save in a project without it
                    // succeeds.
                    FileIO.CreateFolder(userOptionsDir);
                }

                string configSetPath = FileIO.PathCombine(userOptionsDir, name + ".json");

                // Serialise all options
                string json = JsonConvert.SerializeObject(ExtensionOptionsConfigSet, JSONSerialiseInfo.DefaultSettings);

                // Write to file
                FileIO.WriteTextFile(configSetPath, json);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to save extension user options with error: '" + ex.Message + "'");
            }
        }


        #endregion

        public string GetFullExtensionDirectory()
        {
            return FileIO.PathCombine(project.pathToProjectFolder, GetDirectory(null));
        }

        #region Versioning

        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // These are the two fields that version 1 adds, defaulting to false and empty.
            rootRecord.Add("macProps", GMBool.False);
            rootRecord.Add("maccodeinjection", GMString.Of(string.Empty));

            return rootRecord;
        }

        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            // This removes exactly the two fields the upgrade adds, so a round trip restores the
            // version 0 shape.
            rootRecord.Remove("macProps");
            rootRecord.Remove("maccodeinjection");

            return rootRecord;
        }

        #endregion
    }
}
