/*
 * Represents an extension resource: its settings, native-build options and injected build text are
 * serialized properties, and it contains the extension's files, user options and framework
 * entries. Every property reads and writes through base helpers keyed by a property-name string,
 * so the base class sees each change. After loading, PostDeserialise2 links every child to this
 * resource and merges the older per-field injection strings into tagged code-injection blocks,
 * once only. It then loads per-user option values from options/extensions/<name>.json and hands
 * them to each option. Saving runs the reverse: option values are copied into
 * ExtensionOptionsConfigSet and then written to that JSON file, in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json;
using SolbeTec.Inspector;
using SolbeTec.Json;
using SolbeTec.Resources.ExecutableCommandFramework;

namespace SolbeTec.Resources
{
    [InspectableClass]
	[DataContract]
	public class GMExtension : ResourceBase, IResourceContainer, IAmPrefabbable
    {
		/// <summary>
		/// Public folder names for the per-platform native source directories; any code that builds
		/// these paths from the constants follows a change to their values.
		/// </summary>
		public const string kExtAndroidSourceDir = "AndroidSource";
		public const string kExtIOSSourceDir = "iOSSource";
		public const string kExtIOSSourceFromMacDir = "iOSSourceFromMac";
		public const string kExtTVOSSourceDir = "tvOSSource";
		public const string kExtTVOSSourceFromMacDir = "tvOSSourceFromMac";

		/// <summary>
		/// Set only while PostDeserialise2 merges the legacy injection fields.
		/// canConvertCodeInjection reads it so that the injection setters called during that merge
		/// do not set hasConvertedCodeInjection themselves.
		/// </summary>
		private bool isConvertingCodeInjection;

		#region IAmPrefabbable
		/// <summary>
		/// Always true, so an extension can always be picked as a prefab.
		/// </summary>
		public bool isPrefabSelectable
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Extensions default to Link mode when used as a prefab.
		/// </summary>
		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode
		{
			get { return IAmPrefabbable.eDefaultPrefabMode.Link; }
		}
		#endregion

		#region Serialized Values

		/// <summary>
		/// The location where the output options file ends up
		///	</summary>
		[DataMember]
		public string optionsFile
		{
			// The string passed to the helpers is the property's own name, as in every property
			// below; the getter goes through GetValue instead of returning the field directly.
			get { return GetValue<string>(mOptionsFile, "optionsFile"); }
			set { SetValueAndThrowChange<string>(value, ref mOptionsFile, "optionsFile"); }
		}
		/// <summary>
		/// Default name of the output options file when none has been set.
		/// </summary>
		private string mOptionsFile = "options.json";

		/// <summary>
		/// A list of extension user options.
		///	</summary>
		[Inspectable(Category="Extension_ExtOptions", Order=100, CustomLayout="Inspector_ExtensionOptions", GhostEdit = true, AllowCoalesce=false)]
		[DataMember]
		public ResourceList<GMExtensionOption> options
		{
			get { return GetValue<ResourceList<GMExtensionOption>>(mOptions, "options"); }
			// This list property, like every ResourceList property in this class, uses the
			// AlwaysThrowChange setter variant rather than SetValueAndThrowChange.
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionOption>>(value, ref mOptions, "options"); }
		}
		/// <summary>
		/// Starts as an empty list, not null, because PostDeserialise2, GetResources and
		/// CreateOption iterate or add to it without a null check.
		/// </summary>
		private ResourceList<GMExtensionOption> mOptions = new ResourceList<GMExtensionOption>();

		[DataMember]
		public bool exportToGame
		{
			get { return GetValue<bool>(mExportToGame, "exportToGame"); }
			set { SetValueAndThrowChange<bool>(value, ref mExportToGame, "exportToGame"); }
		}
		private bool mExportToGame = true;

		[DataMember]
		public long supportedTargets
		{
			get { return GetValue<long>(mSupportedTargets, "supportedTargets"); }
			set { SetValueAndThrowChange<long>(value, ref mSupportedTargets, "supportedTargets"); }
		}
		/// <summary>
		/// ~0 is the int -1, and casting it to long gives -1, which has all 64 bits set, so every
		/// target bit starts enabled.
		/// </summary>
		private long mSupportedTargets = (long)~0;

		[DataMember]
		public string extensionVersion
		{
			get { return GetValue<string>(mExtensionVersion, "extensionVersion"); }
			set { SetValueAndThrowChange<string>(value, ref mExtensionVersion, "extensionVersion"); }
		}
		private string mExtensionVersion = "";

		[DataMember]
		public string packageId
		{
			get { return GetValue<string>(mPackageId, "packageId"); }
			set { SetValueAndThrowChange<string>(value, ref mPackageId, "packageId"); }
		}
		private string mPackageId = "";

		[DataMember]
		public string productId
		{
			get { return GetValue<string>(mProductId, "productId"); }
			set { SetValueAndThrowChange<string>(value, ref mProductId, "productId"); }
		}
		private string mProductId = "";

		[DataMember]
		public string author
		{
			get { return GetValue<string>(mAuthor, "author"); }
			set { SetValueAndThrowChange<string>(value, ref mAuthor, "author"); }
		}
		private string mAuthor = "";

		[DataMember]
		public string license
		{
			get { return GetValue<string>(mLicense, "license"); }
			set { SetValueAndThrowChange<string>(value, ref mLicense, "license"); }
		}
		private string mLicense = "";

		[DataMember]
		public string description
		{
			get { return GetValue<string>(mDescription, "description"); }
			set { SetValueAndThrowChange<string>(value, ref mDescription, "description"); }
		}
		private string mDescription = "";

		[DataMember]
		public string helpfile
		{
			get { return GetValue<string>(mHelpfile, "helpfile"); }
			set { SetValueAndThrowChange<string>(value, ref mHelpfile, "helpfile"); }
		}
		private string mHelpfile = "";

		[DataMember]
		public bool iosProps
		{
			get { return GetValue<bool>(mIosProps, "iosProps"); }
			set { SetValueAndThrowChange<bool>(value, ref mIosProps, "iosProps"); }
		}
		private bool mIosProps = false;

		[DataMember]
		public bool tvosProps
		{
			get { return GetValue<bool>(mTvosProps, "tvosProps"); }
			set { SetValueAndThrowChange<bool>(value, ref mTvosProps, "tvosProps"); }
		}
		private bool mTvosProps = false;

		[DataMember]
		public bool androidProps
		{
			get { return GetValue<bool>(mAndroidProps, "androidProps"); }
			set { SetValueAndThrowChange<bool>(value, ref mAndroidProps, "androidProps"); }
		}
		private bool mAndroidProps = false;

		[DataMember]
		public bool html5Props
		{
			get { return GetValue<bool>(mHTML5Props, "html5Props"); }
			set { SetValueAndThrowChange<bool>(value, ref mHTML5Props, "html5Props"); }
		}
		private bool mHTML5Props = false;
		
		
		#region Install Directory
		[DataMember]
		public string installdir
		{
			get { return GetValue<string>(mInstallDir, "installdir"); }
			set { SetValueAndThrowChange<string>(value, ref mInstallDir, "installdir"); }
		}
		private string mInstallDir = "";
		#endregion

		/// <summary>
		/// A list of extension files.
		///	</summary>
		[DataMember]
		public ResourceList<GMExtensionFile> files
		{
			get { return GetValue<ResourceList<GMExtensionFile>>(mFiles, "files"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFile>>(value, ref mFiles, "files"); }
		}
		private ResourceList<GMExtensionFile> mFiles = new ResourceList<GMExtensionFile>();

		/// <summary>
		/// The code to inject into the HTML5 output.
		/// </summary>
		[DataMember]
		public string HTML5CodeInjection
		{
			// Reads and writes go through the config-aware helpers, so the value is resolved per
			// configuration rather than read straight from the field.
			get { return GetConfigValue<string>(mHTML5CodeInjection, "HTML5CodeInjection"); }
			set
			{
				// The value is stored first; the conversion flag is raised afterwards, and only
				// when canConvertCodeInjection allows it.
				SetConfigValueAndThrowChange<string>(value, ref mHTML5CodeInjection, false, "HTML5CodeInjection");
				// An edit made while the resource is active marks the new-format injection as in
				// use, so the legacy merge in PostDeserialise2 will not run again and overwrite
				// it.
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}
		private string mHTML5CodeInjection = "";

		/// <summary>
		/// The name of the ANDROID class for this extension
		///	</summary>
		[DataMember]
		public string classname
		{
			get { return GetValue<string>(mClassname, "classname"); }
			set { SetValueAndThrowChange<string>(value, ref mClassname, "classname"); }
		}
		private string mClassname = "";

		/// <summary>
		/// The name of the tvos class for this extension
		///	</summary>
		[DataMember]
		public string tvosclassname
		{
			get { return GetValue<string>(mTvosclassname, "tvosclassname"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosclassname, "tvosclassname"); }
		}
		private string mTvosclassname = "";

		/// <summary>
		/// The name of the tvos delegate for this extension
		///	</summary>
		[DataMember]
		public string tvosdelegatename
		{
			get { return GetValue<string>(mTvosdelegatename, "tvosdelegatename"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosdelegatename, "tvosdelegatename"); }
		}
		private string mTvosdelegatename = "";

		/// <summary>
		/// The name of the iOS delegate for this extension
		///	</summary>
		[DataMember]
		public string iosdelegatename
		{
			get { return GetValue<string>(mIosdelegatename, "iosdelegatename"); }
			set { SetValueAndThrowChange<string>(value, ref mIosdelegatename, "iosdelegatename"); }
		}
		private string mIosdelegatename = "";

		/// <summary>
		/// The name of the ANDROID class for this extension
		///	</summary>
		[DataMember]
		public string androidclassname
		{
			get { return GetValue<string>(mAndroidclassname, "androidclassname"); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidclassname, "androidclassname"); }
		}
		private string mAndroidclassname = "";

		/// <summary>
		/// Used for older projects.
		///	</summary>
		[DataMember]
		public string sourcedir
		{
			// Kept as a serialized string so project files that still carry this field load and
			// save it unchanged.
			get { return GetValue<string>(mSourcedir, "sourcedir"); }
			set { SetValueAndThrowChange<string>(value, ref mSourcedir, "sourcedir"); }
		}
		private string mSourcedir = "";

		/// <summary>
		/// Android source directory.
		///	</summary>
		[DataMember]
		public string androidsourcedir
		{
			get { return GetValue<string>(mAndroidsourcedir, "androidsourcedir"); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidsourcedir, "androidsourcedir"); }
		}
		private string mAndroidsourcedir = "";

		/// <summary>
		/// The source directory to copy files from for this extension on mac
		///	</summary>
		[DataMember]
		public string macsourcedir
		{
			get { return GetValue<string>(mMacsourcedir, "macsourcedir"); }
			set { SetValueAndThrowChange<string>(value, ref mMacsourcedir, "macsourcedir"); }
		}
		private string mMacsourcedir = "";

		/// <summary>
		/// The additional compiler flags to use when compile on MAC for example "-fno-objc-arc"
		///	</summary>
		[DataMember]
		public string maccompilerflags
		{
			get { return GetValue<string>(mMaccompilerflags, "maccompilerflags"); }
			set { SetValueAndThrowChange<string>(value, ref mMaccompilerflags, "maccompilerflags"); }
		}
		private string mMaccompilerflags = "";

		/// <summary>
		///  The additional compiler flags to use when compiling the TVOS files on MAC for example "-fno-objc-arc"
		///	</summary>
		[DataMember]
		public string tvosmaccompilerflags
		{
			get { return GetValue<string>(mTvosmaccompilerflags, "tvosmaccompilerflags"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosmaccompilerflags, "tvosmaccompilerflags"); }
		}
		private string mTvosmaccompilerflags = "";

		/// <summary>
		/// The additional linker flags to use when building on MAC os X for example: -weak_framework "CoreMotion" would add linking with CoreMotion.framework
		///	</summary>
		[DataMember]
		public string maclinkerflags
		{
			get { return GetValue<string>(mMaclinkerflags, "maclinkerflags"); }
			set { SetValueAndThrowChange<string>(value, ref mMaclinkerflags, "maclinkerflags"); }
		}
		private string mMaclinkerflags = "";

		/// <summary>
		///  The additional linker flags to use when building for TVOS on MAC os X for example: -weak_framework "CoreMotion" would add linking with CoreMotion.framework
		///	</summary>
		[DataMember]
		public string tvosmaclinkerflags
		{
			get { return GetValue<string>(mTvosmaclinkerflags, "tvosmaclinkerflags"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosmaclinkerflags, "tvosmaclinkerflags"); }
		}
		private string mTvosmaclinkerflags = "";

		/// <summary>
		/// The code to inject into the iPhoneiOS.plist file after the open bracket {
		///	</summary>
		[DataMember]
		public string iosplistinject
		{
			get { return GetValue<string>(mIosplistinject, "iosplistinject"); }
			set { SetValueAndThrowChange<string>(value, ref mIosplistinject, "iosplistinject"); }
		}
		private string mIosplistinject = "";

		/// <summary>
		/// The code to inject into the iPhoneTVOS.plist file after the open bracket {
		///	</summary>
		[DataMember]
		public string tvosplistinject
		{
			get { return GetValue<string>(mTvosplistinject, "tvosplistinject"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosplistinject, "tvosplistinject"); }
		}
		private string mTvosplistinject = "";

		/// <summary>
		/// The code to inject into the application_injection.xml file after the <application> tag
		///	</summary>
		[DataMember]
		public string androidinject
		{
			get { return GetValue<string>(mAndroidinject, "androidinject"); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidinject, "androidinject"); }
		}
		private string mAndroidinject = "";

		/// <summary>
		/// The code to inject into the AndroidManifest.xml file after the directive: <manifest
		///	</summary>
		[DataMember]
		public string androidmanifestinject
		{
			get { return GetValue<string>(mAndroidmanifestinject, "androidmanifestinject"); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidmanifestinject, "androidmanifestinject"); }
		}
		private string mAndroidmanifestinject = "";

		/// <summary>
		/// The code to inject into the event_injection.xml file after the <activity tag
		///	</summary>
		[DataMember]
		public string androidactivityinject
		{
			get { return GetValue<string>(mAndroidactivityinject, "androidactivityinject"); }
			set { SetValueAndThrowChange<string>(value, ref mAndroidactivityinject, "androidactivityinject"); }
		}
		private string mAndroidactivityinject = "";

		/// <summary>
		/// The code to inject into the build.gradle file for this project in the dependencies section
		///	</summary>
		[DataMember]
		public string gradleinject
		{
			get { return GetValue<string>(mGradleinject, "gradleinject"); }
			set { SetValueAndThrowChange<string>(value, ref mGradleinject, "gradleinject"); }
		}
		private string mGradleinject = "";

		/// <summary>
		/// The code to inject into the Android XML files
		///	</summary>
		[DataMember]
		public string androidcodeinjection
		{
			// Holds the tagged Android blocks that PostDeserialise2 builds from gradleinject,
			// androidmanifestinject, androidactivityinject and androidinject.
			get { return GetConfigValue<string>(mAndroidCodeInjection, "androidcodeinjection"); }
			set
			{
				// Same pattern as HTML5CodeInjection: store through the config setter, then raise
				// the conversion flag only when conversion is allowed.
				SetConfigValueAndThrowChange<string>(value, ref mAndroidCodeInjection, false, "androidcodeinjection");
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}
		private string mAndroidCodeInjection = "";

		/// <summary>
		/// Serialized marker. Once true, PostDeserialise2 skips the legacy-field merge for this
		/// resource on every later load.
		/// </summary>
		[DataMember]
		public bool hasConvertedCodeInjection
		{
			get { return GetValue<bool>(mHasConvertedCodeInjection, "hasConvertedCodeInjection"); }
			set { SetValueAndThrowChange<bool>(value, ref mHasConvertedCodeInjection, "hasConvertedCodeInjection"); }
		}
		private bool mHasConvertedCodeInjection = false;

		/// <summary>
		/// True only when the resource State is Active and no merge is in progress. Writes made in
		/// any other state, or by the merge itself, leave hasConvertedCodeInjection untouched.
		/// </summary>
		private bool canConvertCodeInjection
		{
			get { return this.State == ResourceState.Active && !isConvertingCodeInjection; }
		}

		/// <summary>
		/// The code to inject into the iPhoneiOS.plist file after the open brace {
		///	</summary>
		[DataMember]
		public string ioscodeinjection
		{
			// Holds the tagged iOS blocks built from iosplistinject, iosCocoaPods and
			// iosCocoaPodDependencies.
			get { return GetConfigValue<string>(mIosCodeInjection, "ioscodeinjection"); }
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref mIosCodeInjection, false, "ioscodeinjection");
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}
		private string mIosCodeInjection = "";

		/// <summary>
		/// The code to inject into the iPhoneTV.plist file after the open brace {
		///	</summary>
		[DataMember]
		public string tvoscodeinjection
		{
			// Holds the tagged tvOS blocks built from tvosplistinject, tvosCocoaPods and
			// tvosCocoaPodDependencies.
			get { return GetConfigValue<string>(mTvosCodeInjection, "tvoscodeinjection"); }
			set
			{
				SetConfigValueAndThrowChange<string>(value, ref mTvosCodeInjection, false, "tvoscodeinjection");
				if (canConvertCodeInjection)
				{
					hasConvertedCodeInjection = true;
				}
			}
		}
		private string mTvosCodeInjection = "";

		/// <summary>
		/// A list of GMExtensionFrameWorks.
		///	</summary>
		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry> iosSystemFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mIosSystemFrameworkEntries, "iosSystemFrameworkEntries"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mIosSystemFrameworkEntries, "iosSystemFrameworkEntries"); }
		}
		private ResourceList<GMExtensionFrameworkEntry> mIosSystemFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();

		/// <summary>
		/// A list of GMExtensionFrameWorks.
		///	</summary>
		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry> tvosSystemFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mTvosSystemFrameworkEntries, "tvosSystemFrameworkEntries"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mTvosSystemFrameworkEntries, "tvosSystemFrameworkEntries"); }
		}
		private ResourceList<GMExtensionFrameworkEntry> mTvosSystemFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();

		/// <summary>
		/// A list of GMExtensionFrameWorks.
		///	</summary>
		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry> iosThirdPartyFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mIosThirdPartyFrameworkEntries, "iosThirdPartyFrameworkEntries"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mIosThirdPartyFrameworkEntries, "iosThirdPartyFrameworkEntries"); }
		}
		private ResourceList<GMExtensionFrameworkEntry> mIosThirdPartyFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();

		/// <summary>
		/// A list of GMExtensionFrameWorks.
		///	</summary>
		[DataMember]
		public ResourceList<GMExtensionFrameworkEntry> tvosThirdPartyFrameworkEntries
		{
			get { return GetValue<ResourceList<GMExtensionFrameworkEntry>>(mTvosThirdPartyFrameworkEntries, "tvosThirdPartyFrameworkEntries"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<GMExtensionFrameworkEntry>>(value, ref mTvosThirdPartyFrameworkEntries, "tvosThirdPartyFrameworkEntries"); }
		}
		private ResourceList<GMExtensionFrameworkEntry> mTvosThirdPartyFrameworkEntries = new ResourceList<GMExtensionFrameworkEntry>();

		/// <summary>
		/// A list of extra resources that we depend upon.
		///	</summary>
		[DataMember]
		public ResourceList<string> IncludedResources
		{
			get { return GetValue<ResourceList<string>>(mIncludedResources, "IncludedResources"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<string>>(value, ref mIncludedResources, "IncludedResources"); }
		}
		private ResourceList<string> mIncludedResources = new ResourceList<string>();

		/// <summary>
		/// A list of Android Permissions we require
		///	</summary>
		[DataMember]
		public ResourceList<string> androidPermissions
		{
			get { return GetValue<ResourceList<string>>(mAndroidPermissions, "androidPermissions"); }
			set { SetValueAndAlwaysThrowChange<ResourceList<string>>(value, ref mAndroidPermissions, "androidPermissions"); }
		}
		private ResourceList<string> mAndroidPermissions = new ResourceList<string>();

		[DataMember] [InspectableIgnore]
		public long copyToTargets
		{
			// Per-configuration target mask, read and written through the config helpers; the
			// default, like supportedTargets, has all 64 bits set.
			get { return GetConfigValue<long>(mCopyToTargets, "copyToTargets"); }
			set { SetConfigValueAndThrowChange<long>(value, ref mCopyToTargets, false, "copyToTargets"); }
		}
		private long mCopyToTargets = (long)~0;

		/// <summary>
		///  A list of cocoapods to use with ios
		/// </summary>
		[DataMember]
		public string iosCocoaPods
		{
			get { return GetValue<string>(mIosCocoaPods, "iosCocoaPods"); }
			set { SetValueAndThrowChange<string>(value, ref mIosCocoaPods, "iosCocoaPods"); }
		}
		private string mIosCocoaPods = "";

		/// <summary>
		///  A list of cocoapods to use with tvos
		/// </summary>
		[DataMember]
		public string tvosCocoaPods
		{
			get { return GetValue<string>(mTvosCocoaPods, "tvosCocoaPods"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosCocoaPods, "tvosCocoaPods"); }
		}
		private string mTvosCocoaPods = "";

		/// <summary>
		///  A list of cocoadependencies to use with IOS
		/// </summary>
		[DataMember]
		public string iosCocoaPodDependencies
		{
			get { return GetValue<string>(mIosCocoaPodDependencies, "iosCocoaPodDependencies"); }
			set { SetValueAndThrowChange<string>(value, ref mIosCocoaPodDependencies, "iosCocoaPodDependencies"); }
		}
		private string mIosCocoaPodDependencies = "";

		/// <summary>
		///  A list of cocoadependencies to use with TVOS
		/// </summary>
		[DataMember]
		public string tvosCocoaPodDependencies
		{
			get { return GetValue<string>(mTvosCocoaPodDependencies, "tvosCocoaPodDependencies"); }
			set { SetValueAndThrowChange<string>(value, ref mTvosCocoaPodDependencies, "tvosCocoaPodDependencies"); }
		}
		private string mTvosCocoaPodDependencies = "";
		#endregion Serialized Values

		/// <summary>
		/// The comparison ignores case, so a modified-file path that differs from the hosted file
		/// path only in letter case still counts as a match.
		/// </summary>
		protected override bool isInterestedInModifications()
		{
			// Explicitly interested when the file changed out from under us...
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Checks the same modifiedFiles collection and uses the same case-insensitive match as the
		/// modification check.
		/// </summary>
		protected override bool isInterestedInDeletions()
		{
			// Explicitly interested if our hosted file is deleted...
			return modifiedFiles.Contains(GetHostedFilePath(), StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Extension specific resource name transformation.
		/// </summary>
		/// <returns>Resource path including extension</returns>
		public override string GetPath(string _name = null)
		{
			// The argument wins over the resource name, and an empty string is used when both are
			// null. For example, "MyExt" gives "MyExt.yy", and no name at all gives ".yy".
			return (_name ?? name ?? string.Empty) + ".yy";
		}

		/// <summary>
		/// Extension specific resource directory name transformation.
		/// </summary>
		/// <returns>Resource path not including extension</returns>
		public override string GetDirectory(string _name = null)
		{
			// Uses the same name fallback as GetPath, giving a path under "extensions", for
			// example "extensions" joined with "MyExt".
			return FileIO.PathCombine("extensions", _name ?? name ?? string.Empty);
		}

		/// <summary>
		/// An iterator, so nothing runs until the caller enumerates it and executes the commands.
		/// </summary>
		protected override IEnumerable<IExecutableCommand> GetDerivedSaveCommands(bool forceSave, string saveFrom)
		{
			// This first command copies each option's current values into
			// ExtensionOptionsConfigSet, keyed by option guid. It must run before the second
			// command, which writes that set to disk.
			yield return ExecutableCommand.Of("Save GMExtension options", delegate ()
			{
				// Update the external configs for all data blocks...
				foreach (var option in options)
				{
					ExtensionOptionsConfigSet.SetExternalConfig(option.guid, option.ExternalConfigValues);
				}
			});
			// Writes the whole config set to the options JSON file, including entries for options
			// that were not touched in this session.
			yield return ExecutableCommand.Of("Save GMExtension external config", SaveExternalConfig);
		}

		public override void PostDeserialise2(GMProject _project)
		{
			// The base step runs first; then each child gets its parent set before its own
			// PostDeserialise runs.
			base.PostDeserialise2(_project);

			foreach (var file in files)
			{
				file.parent = this;
				file.PostDeserialise(_project);
			}

			foreach (var fe in iosSystemFrameworkEntries)
			{
				fe.parent = this;
				fe.PostDeserialise(_project);
			}

			foreach (var fe in tvosSystemFrameworkEntries)
			{
				fe.parent = this;
				fe.PostDeserialise(_project);
			}

			foreach (var fe in iosThirdPartyFrameworkEntries)
			{
				fe.parent = this;
				fe.PostDeserialise(_project);
			}

			foreach (var fe in tvosThirdPartyFrameworkEntries)
			{
				fe.parent = this;
				fe.PostDeserialise(_project);
			}

			foreach (var option in options)
			{
				option.parent = this;
				option.PostDeserialise(_project);
			}

			// Runs after every child list has been linked to this resource.
			RemoveBadReferences();

			// Folds the older separate injection fields into the tagged code-injection properties.
			// This happens only on a load where the flag is still false.
			if (!hasConvertedCodeInjection)
			{
				// Raising the guard makes canConvertCodeInjection false, so the property
				// assignments below do not set the flag early.
				isConvertingCodeInjection = true;

				string fullText = "";

				// Each non-blank legacy field is wrapped in its own tag with CRLF line breaks and
				// followed by a blank line. If only gradleinject is "x", the result is
				// "<YYAndroidGradleDependencies>\r\nx\r\n</YYAndroidGradleDependencies>\r\n\r\n".
				if (!String.IsNullOrWhiteSpace(gradleinject) || !String.IsNullOrWhiteSpace(androidmanifestinject) || !String.IsNullOrWhiteSpace(androidactivityinject) || !String.IsNullOrWhiteSpace(androidinject))
				{
					if (!String.IsNullOrWhiteSpace(gradleinject))
					{
						fullText += $"<YYAndroidGradleDependencies>\r\n{gradleinject}\r\n</YYAndroidGradleDependencies>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(androidmanifestinject))
					{
						fullText += $"<YYAndroidManifestManifestInject>\r\n{androidmanifestinject}\r\n</YYAndroidManifestManifestInject>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(androidactivityinject))
					{
						fullText += $"<YYAndroidManifestActivityInject>\r\n{androidactivityinject}\r\n</YYAndroidManifestActivityInject>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(androidinject))
					{
						fullText += $"<YYAndroidManifestApplicationInject>\r\n{androidinject}\r\n</YYAndroidManifestApplicationInject>\r\n\r\n";
					}

					// Assigned only when at least one legacy Android field is non-blank; otherwise
					// any existing androidcodeinjection value is kept. The legacy fields
					// themselves are not cleared.
					androidcodeinjection = fullText;
				}

				if (!String.IsNullOrWhiteSpace(iosplistinject) || !String.IsNullOrWhiteSpace(iosCocoaPods) || !String.IsNullOrWhiteSpace(iosCocoaPodDependencies))
				{
					// Reset because the Android block above may have filled fullText.
					fullText = "";

					if (!String.IsNullOrWhiteSpace(iosplistinject))
					{
						fullText += $"<YYIosPlist>\r\n{iosplistinject}\r\n</YYIosPlist>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(iosCocoaPods))
					{
						fullText += $"<YYIosCocoaPods>\r\n{iosCocoaPods}\r\n</YYIosCocoaPods>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(iosCocoaPodDependencies))
					{
						fullText += $"<YYIosCocoaPodsDependencies>\r\n{iosCocoaPodDependencies}\r\n</YYIosCocoaPodsDependencies>\r\n\r\n";
					}

					// Replaces ioscodeinjection entirely with the tagged iOS text.
					ioscodeinjection = fullText;
				}

				if (!String.IsNullOrWhiteSpace(tvosplistinject) || !String.IsNullOrWhiteSpace(tvosCocoaPods) || !String.IsNullOrWhiteSpace(tvosCocoaPodDependencies))
				{
					// Reset again so no iOS text leaks into the tvOS result.
					fullText = "";

					if (!String.IsNullOrWhiteSpace(tvosplistinject))
					{
						fullText += $"<YYTvosPlist>\r\n{tvosplistinject}\r\n</YYTvosPlist>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(tvosCocoaPods))
					{
						fullText += $"<YYTvosCocoaPods>\r\n{tvosCocoaPods}\r\n</YYTvosCocoaPods>\r\n\r\n";
					}

					if (!String.IsNullOrWhiteSpace(tvosCocoaPodDependencies))
					{
						fullText += $"<YYTvosCocoaPodsDependencies>\r\n{tvosCocoaPodDependencies}\r\n</YYTvosCocoaPodsDependencies>\r\n\r\n";
					}

					// Replaces tvoscodeinjection entirely with the tagged tvOS text.
					tvoscodeinjection = fullText;
				}

				// The guard is lowered before the flag is set. The flag becomes true even if no
				// legacy field had content, so this merge runs at most once per resource.
				isConvertingCodeInjection = false;
				hasConvertedCodeInjection = true;
			}

			// Replaces ExtensionOptionsConfigSet from disk before the loop below reads from it; if
			// the order is swapped, options would get values from the stale set.
			LoadExternalConfig();
			foreach (var option in options)
			{
				Dictionary<string, Dictionary<string, string>> val;
				// The return value is ignored, so each option's ExternalConfigValues is
				// overwritten with whatever the lookup outputs, whether it found an entry or not.
				ExtensionOptionsConfigSet.TryGetExternalConfig(option.guid, out val);
				option.ExternalConfigValues = val;
			}
		}

		/// <summary>
		/// Every list property has a public setter, so any of them could be null here; each one is
		/// checked before its Owner is set to this resource.
		/// </summary>
		protected override void SetIChangeableOwners()
		{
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

			if (androidPermissions != null)
			{
				androidPermissions.Owner = this;
			}
		}

		/// <summary>
		/// Reports no direct children but does report sub-resources, which GetResources and
		/// GetResource supply.
		/// </summary>
		public bool ContainsChildren()
		{
			return false;
		}

		public bool ContainsSubResources()
		{
			return true;
        }

		/// <summary>
		/// Builds a flat list in this order: files, options, iOS system, tvOS system, iOS
		/// third-party, then tvOS third-party framework entries. When _recursive is set, each
		/// file's own resources are appended unsorted, and _sort is applied once to the whole list.
		/// </summary>
		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> toSort = new List<ResourceBase>();

			// Include all child resources
			foreach (var child in files)
			{
				toSort.Add(child);
			}

			// Add the options
			foreach (var config in options)
			{
				toSort.Add(config);
			};

			// Add the framework entries
			foreach (var entry in iosSystemFrameworkEntries)
			{
				toSort.Add(entry);
			}

			// Add the framework entries
			foreach (var entry in tvosSystemFrameworkEntries)
			{
				toSort.Add(entry);
			}

			// Add the framework entries
			foreach (var entry in iosThirdPartyFrameworkEntries)
			{
				toSort.Add(entry);
			}

			// Add the framework entries
			foreach (var entry in tvosThirdPartyFrameworkEntries)
			{
				toSort.Add(entry);
			}

			if (_recursive)
			{
				foreach (var child in files)
				{
					// Nested results are requested with ContainerSorting.None because the single
					// _sort call at the end orders the combined list.
					toSort.AddRange(child.GetResources(ContainerSorting.None, _recursive));
				}
			}

			return _sort(toSort);
		}


		/// <summary>
		/// Accepts only resources whose runtime type name is exactly "GMExtensionFile", which rules
		/// out subclasses. Returns true only when the file was added.
		/// </summary>
		public bool AddResource(ResourceBase _res)
		{
			if (_res == this)
			{
				return false;
			}

			// A resource already parented to this extension is refused, so re-adding it reports
			// false.
			if (_res.parent == this)
			{
				return false;
			}

			if (_res.GetType().Name == "GMExtensionFile")
			{
				GMExtensionFile file = _res as GMExtensionFile;

				// Allow for loading optimisation
				if (ProjectInfo.IsLoading == false || files.Contains(file) == false)
				{
					files.Add(file);
				}
				else 
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			return true;
		}

		public bool RemoveResource(ResourceBase _res)
		{
			// Returns false for anything that is not a GMExtensionFile or is not present in files.
			GMExtensionFile file = _res as GMExtensionFile;
			return file != null && files.Remove(file);
		}

		public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if (String.IsNullOrWhiteSpace(_resourcePath) == false && _resourcePath != GetHostedFilePath())
			{
				_res = null;
				return true;
			}

			// The search stops at the first match, in this order: this resource's own name, files,
			// the four framework-entry lists, and then, when recursive, each file's contents.
			// Names are compared with ==, so the match is exact and case-sensitive.
			if (_resourceName == name)
			{
				_res = this;
				return true;
			}

			var file = files.Find(x => x.name == _resourceName);
			if (file != null)
			{
				_res = file;
				return true;
			}

			var entry1 = iosSystemFrameworkEntries.Find(x => x.name == _resourceName);
			if (entry1 != null)
			{
				_res = entry1;
				return true;
			}

			var entry2 = tvosSystemFrameworkEntries.Find(x => x.name == _resourceName);
			if (entry2 != null)
			{
				_res = entry2;
				return true;
			}

			var entry3 = iosThirdPartyFrameworkEntries.Find(x => x.name == _resourceName);
			if (entry3 != null)
			{
				_res = entry3;
				return true;
			}

			var entry4 = tvosThirdPartyFrameworkEntries.Find(x => x.name == _resourceName);
			if (entry4 != null)
			{
				_res = entry4;
				return true;
			}

			// Each file is queried in list order, and the first one that reports true ends the
			// search with its _res.
			if (_recursive)
			{
				// Look into child containers...
				foreach (var child in files)
				{
					if (child.GetResource(_resourceName, _resourcePath, _recursive, out _res))
					{
						return true;
					}
				}
			}

			_res = null;
			return false;
		}

		#region Extension User Options
		/// <summary>
		/// Public and replaced wholesale by LoadExternalConfig. It maps each option guid to that
		/// option's external values and is what SaveExternalConfig serializes.
		/// </summary>
		public GMExtensionConfigSet ExtensionOptionsConfigSet = new GMExtensionConfigSet();

		/// <summary>
		/// |= does not short-circuit, so every file and option is visited even after an earlier one
		/// reports a change. The result is true if any of them changed.
		/// </summary>
		internal override bool ConfigRenamed(string _oldName, string _newName)
		{
			bool changed = base.ConfigRenamed(_oldName, _newName);

			if (files != null)
			{
				foreach (var file in files)
				{
					changed |= file.ConfigRenamed(_oldName, _newName);
				}
			}

			if (options != null)
			{
				foreach (var value in options)
				{
					changed |= value.ConfigRenamed(_oldName, _newName);
				}
			}

			return changed;
		}

		/// <summary>
		/// The parent is set before the name is chosen and the option is added; Throw_Change is
		/// raised by hand because the list is changed in place, not through the options setter.
		/// </summary>
		public GMExtensionOption CreateOption()
		{
			var option = new GMExtensionOption();
			option.parent = this;
			option.optName = GetUniqueOptionName("option_name", null);
			options.Add(option);
			Throw_Change("options");
			return option;
		}

		/// <summary>
		/// Also drops the option's stored values from the config set, so the next save writes no
		/// entry for its guid.
		/// </summary>
		public void RemoveOption(GMExtensionOption option)
		{
			options.Remove(option);
			ExtensionOptionsConfigSet.RemoveExternalConfig(option.guid);
			Throw_Change("options");
		}

		/// <summary>
		/// _except leaves one option out of the check, so an option being renamed does not clash
		/// with its own current name.
		/// </summary>
		private bool IsOptionNameUnique(string _name, GMExtensionOption _except = null)
		{
			bool _isUnique = !options.Where(o => o != _except).Any(o => o.name == _name);
			return _isUnique;
		}

		/// <summary>
		/// Tries the base name, then appends 1, 2 and so on until a name is free. If "foo" and
		/// "foo1" are taken, the result is "foo2". The loop always ends because the option list is
		/// finite.
		/// </summary>
		public string GetUniqueOptionName(string _name, GMExtensionOption _except = null)
		{
			string uniqueName = _name;
			int suffix = 1;

			while (!IsOptionNameUnique(uniqueName, _except))
			{
				uniqueName = _name + (suffix++);
			}

			return uniqueName;
		}

		public void LoadExternalConfig()
		{
			try
			{
				// Options are normally stored beside this resource's own project file.
				string projectPath = project.pathToYYP;
				// The user project is used instead when it is set, differs from this resource's
				// project, and its reference path does not contain "Cache/runtimes/runtime-".
				if (ProjectInfo.UserProject != null && ProjectInfo.UserProject != project && !FileIO.ResourceReferencePath(ProjectInfo.UserProject.pathToYYP).Contains("Cache/runtimes/runtime-"))
				{
					// This is an extension in another project, so we should put the options with that project
					projectPath = ProjectInfo.UserProject.pathToYYP;
				}

				string dir = Path.GetDirectoryName(projectPath);
				string optionsFolder = FileIO.PathCombine(dir, "options", "extensions");
				// A missing folder, a missing file or a blank file each reset the set to a new
				// empty GMExtensionConfigSet rather than keeping values from a previous load.
				if (!FileIO.CheckFolderExists(optionsFolder))
				{
					ExtensionOptionsConfigSet = new GMExtensionConfigSet();
					return;
				}

				string optionsFile = FileIO.PathCombine(optionsFolder, name + ".json");
				if (!FileIO.CheckFileExists(optionsFile))
				{
					ExtensionOptionsConfigSet = new GMExtensionConfigSet();
					return;
				}
				string jsonText = FileIO.ReadTextFile(optionsFile);

				if (String.IsNullOrWhiteSpace(jsonText))
				{
					ExtensionOptionsConfigSet = new GMExtensionConfigSet();
					return;
				}

				// Parsed with the shared default JSON settings, the same settings
				// SaveExternalConfig uses to write.
				ExtensionOptionsConfigSet = JsonConvert.DeserializeObject<GMExtensionConfigSet>(jsonText, JSONSerialiseInfo.DefaultSettings);
			}
			catch (Exception ex)
			{
				// Any failure is rethrown as a plain Exception that carries only the original
				// message, not the inner exception or its type.
				throw new Exception("Failed to load extension user options with error: '" + ex.Message + "'");
			}
		}

		public void SaveExternalConfig()
		{
			try
			{
				string dir = Path.GetDirectoryName(project.pathToYYP);

				// Same redirect to the user project as LoadExternalConfig, but without the
				// cache-path check, so this path selection can differ from the one used on load.
				if (ProjectInfo.UserProject != null && ProjectInfo.UserProject != project)
				{
					// This is an extension in another project, so we should put the options with that project
					dir = Path.GetDirectoryName(ProjectInfo.UserProject.pathToYYP);
				}

				string optionsFolder = FileIO.PathCombine(dir, "options", "extensions");
				// The folder is created on demand, whereas loading treats a missing folder as an
				// empty set.
				if (!FileIO.CheckFolderExists(optionsFolder))
				{
					FileIO.CreateFolder(optionsFolder);
				}

				string optionsFile = FileIO.PathCombine(optionsFolder, name + ".json");
				string jsonText = JsonConvert.SerializeObject(ExtensionOptionsConfigSet, JSONSerialiseInfo.DefaultSettings);
				// Overwrites any existing file with the whole serialized set.
				FileIO.WriteTextFile(optionsFile, jsonText);
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to save extension user options with error: '" + ex.Message + "'");
			}
		}

		/// <summary>
		/// Joins the project folder with GetDirectory(), for example the project folder, then
		/// "extensions", then the resource name.
		/// </summary>
		public string GetFullExtensionDirectory()
		{
			string extDir = FileIO.PathCombine(project.pathToProjectFolder, GetDirectory());
			return extDir;
		}
        #endregion
    }
}
