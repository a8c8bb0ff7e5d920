/*
 * Builds and keeps up the shared table of path and URL macros that the program expands through
 * MacroExpansion. RegisterDefaultMacros fills the table once with "${name}" templates and a few
 * values that are expanded on the spot, and CreateDefaultDirectories then expands the directory
 * macros, creates those directories and re-points any macro whose folder cannot be made.
 * SetProjectFileNameMacros and ClearProjectFileNameMacros add and drop the macros tied to the open
 * project file. The Update methods swap a single tool or skin path, either back to its
 * runtime-relative default or to a caller path once that path is confirmed to exist.
 */
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Core;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Static holder for macro names, their "${name}" tokens and default values; every method here
    /// changes the global MacroExpansion table, so changes are seen by every later Expand call.
    /// </summary>
    public static class DefaultMacros
    {
        /// <summary>
        /// Public copy of the program directory name; the fallback paths in
        /// CreateDefaultDirectories reach it through the ${program_dir_name} macro that
        /// RegisterDefaultMacros registers from it.
        /// </summary>
        public const string ProgramDirName = "GameMakerStudio2";

        // Master build define
        public const bool MasterBuild = true;

        // Feed and site URLs
        private const string UpdateURI         = @"https://downloads.vendor.example/update-win.rss";
        /// <summary>
        /// Only the release feed and release-notes URIs are registered as macros in
        /// RegisterDefaultMacros; the Beta variants below are internal and are not added by any
        /// method shown here.
        /// </summary>
        private const string RuntimeURI        = @"https://downloads.vendor.example/Zeus-Runtime.rss";
        private const string ReleaseNotesURI   = @"https://downloads.vendor.example/ReleaseNotes.html";
        private const string RuntimeReleaseNotesURI = @"https://downloads.vendor.example/release-notes-runtime.html";
        internal const string BetaUpdateURI = @"https://downloads.vendor.example/update-win-Beta.rss";
        internal const string BetaRuntimeURI = @"https://downloads.vendor.example/Zeus-Runtime-Beta.rss";
        internal const string BetaReleaseNotesURI = @"https://downloads.vendor.example/ReleaseNotes-Beta.html";
        internal const string BetaRuntimeReleaseNotesURI = @"https://downloads.vendor.example/release-notes-runtime-Beta.html";

        // GMS Studio specific defines
        private const string ProgramName = @"GameMakerStudio2";
        private const string ProgramNamePretty = @"GameMaker Studio 2";
        /// <summary>
        /// A fixed absolute path used as the initial runtimeLocation; every Default*Path below is
        /// built on ${runtimeLocation}, so changing this value moves all of those tools together.
        /// </summary>
        private const string DefaultRuntimeLocation = @"C:\Temp\SolbeTec\runtime";
        /// <summary>
        /// Unlike DefaultRuntimeLocation, this value holds a macro token, so it follows wherever
        /// system_cache_directory points at the moment it is expanded.
        /// </summary>
        private const string DefaultRuntimeBaseLocation = @"${system_cache_directory}/runtimes";

        // GMS Specific values
        private const string DefaultIgorPath = @"${runtimeLocation}/bin/Igor.exe";
        /// <summary>
        /// These defaults stay unexpanded in the table, so each one resolves against the current
        /// runtimeLocation at expansion time; the Update methods restore them when a caller asks
        /// for the default.
        /// </summary>
        private const string DefaultAssetCompilerPath = @"${runtimeLocation}/bin/GMAssetCompiler.exe";
        private const string DefaultCompatibilityLibPath = @"${runtimeLocation}/lib/compatibility.zip";
        private const string DefaultRunnerPath = @"${runtimeLocation}/windows/Runner.exe";
        private const string DefaultX64RunnerPath = @"${runtimeLocation}/windows/x64/Runner.exe";
        private const string DefaultDebuggerPath = @"${runtimeLocation}/debugger/GMDebug.exe";
        private const string DefaultHtml5RunnerPath = @"${runtimeLocation}/html5/scripts.html5.zip";
        private const string DefaultWebServerPath = @"${runtimeLocation}/bin/GMWebServer.exe";
        /// <summary>
        /// Resolved through ${exe_path}, which is not registered in this class and must be in the
        /// table before the licenses path is expanded.
        /// </summary>
        private const string LicensesFolderPath = @"${exe_path}/Licenses";

        // Macro names
        internal const string BaseProjectMacro                  = "base_project";
        /// <summary>
        /// Macro keys are the bare names; the "${...}" forms further down are built from them, so
        /// renaming a key changes both the stored entry and every token that refers to it.
        /// </summary>
        internal const string ProgramDirNameMacro               = "program_dir_name";
        internal const string ProgramNameMacro                  = "program_name";
        internal const string ProgramNamePrettyMacro            = "program_name_pretty";
        internal const string UpdateURIMacro                    = "updateURI";
        internal const string RuntimeURIMacro                   = "runtimeURI";
        internal const string ReleaseNotesMacro                 = "releaseNotesURI";
        internal const string RuntimeReleaseNotesMacro          = "runtimeReleaseNotesURI";
        internal const string CarouselSlidesMacro               = "carouselSlidesURI";
        internal const string LicensesPathMacro                 = "licenses_path";

        // Project Paths
        public const string ProjectDirMacro                     = "project_dir";
        /// <summary>
        /// Project macros are written by SetProjectFileNameMacros and have no value until a project
        /// file has been given.
        /// </summary>
        internal const string ProjectNameMacro                  = "project_name";
        internal const string ProjectFullFilePathMacro          = "project_full_filename";
        internal const string ProjectCacheDirNameMacro          = "project_cache_directory_name";
        internal const string BaseProjectOptionsDirMacro        = "base_options_dir";
        internal const string ProjectOptionsDirMacro            = "options_dir";

        // Game Maker Paths
        internal const string SystemDirectoryMacro              = "system_directory";
        /// <summary>
        /// Directory macros the program expects to exist on disk; CreateDefaultDirectories expands
        /// several of them and replaces any that fail with fallbacks.
        /// </summary>
        internal const string SystemCacheDirectoryMacro         = "system_cache_directory";
        internal const string LocalDirectoryMacro               = "local_directory";
        internal const string LocalCacheDirectoryMacro          = "local_cache_directory";
        internal const string UserDirectoryMacro                = "user_directory";
        internal const string UserCacheDirectoryMacro           = "user_cache_directory";
        internal const string TempDirectoryMacro                = "temp_directory";
        internal const string AssetCompilerCacheDirectoryMacro  = "asset_compiler_cache_directory";
        internal const string MyProjectsDirectoryMacro          = "my_projects_directory";
        internal const string MyTemplateProjectsDirectoryMacro  = "my_template_projects_directory";
        internal const string IDECacheDirectoryMacro            = "ide_cache_directory";

        // Runtime Paths
        internal const string RuntimeLocationMacro              = "runtimeLocation";
        /// <summary>
        /// runtimeBaseLocation and runtimeLocation are registered separately, and the Default*Path
        /// values above use only runtimeLocation.
        /// </summary>
        internal const string RuntimeBaseLocationMacro          = "runtimeBaseLocation";
        internal const string IgorPathMacro                     = "igor_path";
        internal const string AssetCompilerPathMacro            = "asset_compiler_path";
        internal const string CompatibilityLibMacro             = "lib_compatibility_path";
        internal const string RunnerPathMacro                   = "runner_path";
        internal const string X64RunnerPathMacro                = "x64_runner_path";
        internal const string Html5RunnerPathMacro              = "html5_runner_path";
        internal const string WebServerPathMacro                = "webserver_path";

        // GUI Paths
        internal const string SkinPathMacro                     = "skin_path";
        internal const string UserSkinPathMacro                 = "user_skin_path";
        internal const string CurrentSkinMacro                  = "current_skin";
        internal const string DefaultSkinMacro                  = "default_skin";
        internal const string UserOverrideDirPathMacro          = "user_override_directory";

        // Executable paths
        internal const string JavaExecutableMacro               = "java_exe_path";
        internal const string ADBExecutableMacro                = "adb_exe_path";
        internal const string KeytoolExecutableMacro            = "keytool_exe_path";
        internal const string OpenSSLExecutableMacro            = "openssl_exe_path";

        // Parameter Names
        public const string BaseProject               = "${" + BaseProjectMacro + "}";
        /// <summary>
        /// Each token is a compile-time constant string such as "${project_dir}", so it can be
        /// passed straight to MacroExpansion.Expand or to MacroPath.Combine to build nested
        /// templates, and it is what the Update methods compare their argument against.
        /// </summary>
        public const string ProjectDir                = "${" + ProjectDirMacro + "}";
        public const string ProjectName               = "${" + ProjectNameMacro + "}";
        public const string ProjectFullFilePath       = "${" + ProjectFullFilePathMacro + "}";
        public const string ProjectCacheDirName       = "${" + ProjectCacheDirNameMacro + "}";
        public const string BaseProjectOptionsDir     = "${" + BaseProjectOptionsDirMacro + "}";
        public const string ProjectOptionsDir         = "${" + ProjectOptionsDirMacro + "}";
        public const string CarouselSlides            = "${" + CarouselSlidesMacro + "}";
        public const string LicensesPath              = "${" + LicensesPathMacro + "}";

        /// <summary>
        /// Directory tokens used by CreateDefaultDirectories; expanding one returns whatever path
        /// its macro currently holds.
        /// </summary>
        public const string SystemDirectory       = "${" + SystemDirectoryMacro + "}";
        public const string SystemCacheDirectory  = "${" + SystemCacheDirectoryMacro + "}";
        public const string LocalDirectory        = "${" + LocalDirectoryMacro + "}";
        public const string LocalCacheDirectory   = "${" + LocalCacheDirectoryMacro + "}";
        public const string UserDirectory         = "${" + UserDirectoryMacro + "}";
        public const string UserCacheDirectory    = "${" + UserCacheDirectoryMacro + "}";
        public const string TempDirectory         = "${" + TempDirectoryMacro + "}";
        public const string AssetCompilerCacheDirectory   = "${" + AssetCompilerCacheDirectoryMacro + "}";
        public const string IDECacheDirectory     = "${" + IDECacheDirectoryMacro + "}";
        public const string MyProjectsDirectory   = "${" + MyProjectsDirectoryMacro + "}";
        public const string MyTemplateProjectsDirectory = "${" + MyTemplateProjectsDirectoryMacro + "}";

        /// <summary>
        /// Runtime tool tokens; passing one of these unchanged to the matching Update method resets
        /// that tool to its default path.
        /// </summary>
        public const string RuntimeRSSFeed            = "${" + RuntimeURIMacro + "}";
        public const string RuntimeLocation           = "${" + RuntimeLocationMacro + "}";
        public const string AssetCompilerPath         = "${" + AssetCompilerPathMacro + "}";
        public const string IgorPath                  = "${" + IgorPathMacro + "}";
        public const string CompatibilityLibPath      = "${" + CompatibilityLibMacro + "}";
        public const string RunnerPath                = "${" + RunnerPathMacro + "}";
        public const string X64RunnerPath             = "${" + X64RunnerPathMacro + "}";
        public const string Html5RunnerPath           = "${" + Html5RunnerPathMacro + "}";
        public const string WebServerPath             = "${" + WebServerPathMacro + "}";

        public const string ReleaseNotes              = "${" + ReleaseNotesMacro + "}";
        public const string RuntimeReleaseNotes       = "${" + RuntimeReleaseNotesMacro + "}";

        public const string SkinPath                  = "${" + SkinPathMacro + "}";
        public const string UserSkinPath              = "${" + UserSkinPathMacro + "}";
        public const string CurrentSkin               = "${" + CurrentSkinMacro + "}";
        public const string DefaultSkin               = "${" + DefaultSkinMacro + "}";
        public const string UserOverrideDirectoryPath = "${" + UserOverrideDirPathMacro + "}";
        public const string JavaExecutable            = "${" + JavaExecutableMacro + "}";
        public const string ADBExecutable             = "${" + ADBExecutableMacro + "}";
        public const string KeytoolExecutable         = "${" + KeytoolExecutableMacro + "}";
        public const string OpenSSLExecutable         = "${" + OpenSSLExecutableMacro + "}";

        /// <summary>
        /// Registers the default macros and must run before CreateDefaultDirectories, which expands
        /// the skin and user-override macros added at the end of this method. Most values are
        /// stored as unexpanded templates and resolve later, but the skin entries call Expand
        /// straight away, so ${exe_path} must already be in the table when this runs.
        /// </summary>
        public static void   RegisterDefaultMacros()
        {
            MacroExpansion.Add("IDEVersionMajor", Assembly.GetExecutingAssembly().GetName().Version.Major.ToString());

            // The program directory name is added first, though nothing here expands it until
            // CreateDefaultDirectories uses it in a fallback path.
            MacroExpansion.Add(ProgramDirNameMacro, ProgramDirName);
            MacroExpansion.Add(ProgramNameMacro, ProgramName);
            MacroExpansion.Add(ProgramNamePrettyMacro, ProgramNamePretty);
            MacroExpansion.Add(RuntimeURIMacro, RuntimeURI);
            MacroExpansion.Add(UpdateURIMacro, UpdateURI);
            MacroExpansion.Add(ReleaseNotesMacro, ReleaseNotesURI);
            MacroExpansion.Add(RuntimeReleaseNotesMacro, RuntimeReleaseNotesURI);
            MacroExpansion.Add(RuntimeBaseLocationMacro, DefaultRuntimeBaseLocation);
            // runtimeLocation is added after runtimeBaseLocation but does not refer to it; it
            // holds the fixed DefaultRuntimeLocation.
            MacroExpansion.Add(RuntimeLocationMacro, DefaultRuntimeLocation);
            // Combined from the ${runtimeLocation} token, not from its expanded value, so the base
            // options folder follows any later change to runtimeLocation.
            MacroExpansion.Add(BaseProjectOptionsDirMacro, MacroPath.Combine(RuntimeLocation, "BaseProject", "options"));

            // GMS Specific values
            MacroExpansion.Add(AssetCompilerPathMacro, DefaultAssetCompilerPath);
            // Each tool macro holds a ${runtimeLocation}-based template until one of the Update
            // methods replaces it with an existing caller path.
            MacroExpansion.Add(IgorPathMacro, DefaultIgorPath);
            MacroExpansion.Add(CompatibilityLibMacro, DefaultCompatibilityLibPath);
            MacroExpansion.Add(RunnerPathMacro, DefaultRunnerPath);
            MacroExpansion.Add(X64RunnerPathMacro, DefaultX64RunnerPath);
            MacroExpansion.Add(Html5RunnerPathMacro, DefaultHtml5RunnerPath);
            MacroExpansion.Add(WebServerPathMacro, DefaultWebServerPath);
            MacroExpansion.Add(LicensesPathMacro, LicensesFolderPath);

            // Login and account services
            MacroExpansion.Add("YYLoginURL", "${loginURI}/api/2/login");
            // These account URLs are templates over ${loginURI} and ${accountsURI}; neither macro
            // is registered in this method, so both must be defined before these URLs are
            // expanded.
            MacroExpansion.Add("YYLogoutURL", "${loginURI}/api/2/logout");
            MacroExpansion.Add("YYLicenseURL", "${loginURI}/api/2/licence.plist");
            MacroExpansion.Add("YYTwoStepURL", "${loginURI}/api/2/two_step");
            MacroExpansion.Add("YYRegisterURL", "${accountsURI}/register");
            MacroExpansion.Add("YYProductsURL", "${accountsURI}/products");
            MacroExpansion.Add("YYTokenRefreshURL", "${loginURI}/api/2/refresh_token");
            // Stored as an opaque hex string exactly as given; nothing in this class expands,
            // parses or checks it.
            MacroExpansion.Add("YYLoginPublicKey", "2D2D2D2D2D424547494E205055424C4943204B45592D2D2D2D2D0A4D494942496A414E42676B71686B6947397730424151454641414F43415138414D49494243674B4341514541776D43313443613367722F51426D7667304171640A505A387971473544314235652B67326C6371446F327746714F744C684E596362454E6C4E535649486C527A332F367234583063776F6F764F646C33695A745A470A6C4B6C724B514A764E4950612F4741484F2F785045494579794C36735955636133694172394D416F4A7258786456554D594644536859716F526472446B4969750A586D36307871714458566C5052616F67356A7350484C69417157665A38395159476F336F475A3447546D2B4F2B4C676568554C7A6B6E6257656B6437363963500A4C74674D326F69445234507735565A646951375A3630567A677465506441326A615A6F672B42303935377A5438556C7852665551526B4D56784F553050456B760A767A75364C6E594F304B7854344F692B68702F46665737645951304C777131615750317A6B706841556649433274424E68385446563374436D4F3543454B34350A57514944415141420A2D2D2D2D2D454E44205055424C4943204B45592D2D2D2D2D0A");
            MacroExpansion.Add("identity_server", "https://stage-identity.vendor.example");
            // Holds several comma-separated site addresses in one macro value, so readers of this
            // macro must split it on commas.
            MacroExpansion.Add("YYInternetAvailabilitySites", "https://www.google.com,https://www.vendor.example,https://downloads.vendor.example/ReleaseNotes.html");
            MacroExpansion.Add("YYAccountsAvailabilitySites", "https://accounts.vendor.example/api/health-check");
            MacroExpansion.Add("YYMarketplaceAvailabilitySites", "https://marketplace.vendor.example/api/health-check");

            //Executables
            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                // Tool paths are relative, and only on Windows do they carry the .exe suffix.
                case OperatingSystem.Windows:
                    MacroExpansion.Add(JavaExecutableMacro, "bin/java.exe");
                    MacroExpansion.Add(ADBExecutableMacro, "platform-tools/adb.exe");
                    MacroExpansion.Add(KeytoolExecutableMacro, "bin/keytool.exe");
                    MacroExpansion.Add(OpenSSLExecutableMacro, "bin/openssl.exe");
                    break;

                // On Mac the Java entry is the bare name with no bin/ folder, while the other
                // three keep the same relative layout as the default case.
                case OperatingSystem.Mac:
                    MacroExpansion.Add(JavaExecutableMacro, "java");
                    MacroExpansion.Add(ADBExecutableMacro, "platform-tools/adb");
                    MacroExpansion.Add(KeytoolExecutableMacro, "bin/keytool");
                    MacroExpansion.Add(OpenSSLExecutableMacro, "bin/openssl");
                    break;

                // Every platform other than Windows and Mac uses bin/ and platform-tools/ paths
                // without a suffix.
                default:
                    MacroExpansion.Add(JavaExecutableMacro, "bin/java");
                    MacroExpansion.Add(ADBExecutableMacro, "platform-tools/adb");
                    MacroExpansion.Add(KeytoolExecutableMacro, "bin/keytool");
                    MacroExpansion.Add(OpenSSLExecutableMacro, "bin/openssl");
                    break;
            }

            // Expands ${exe_path} immediately, so the skin root is fixed to the executable folder
            // at the time of this call and will not follow later changes to exe_path.
            MacroExpansion.Add(SkinPathMacro, MacroPath.Combine(MacroExpansion.Expand("${exe_path}"), "GUI", "Skins"));
            // Both user paths keep the ${system_directory} token unexpanded, so they move with any
            // fallback that CreateDefaultDirectories applies to the system directory.
            MacroExpansion.Add(UserSkinPathMacro, MacroPath.Combine(SystemDirectory, "Skins"));
            MacroExpansion.Add(UserOverrideDirPathMacro, MacroPath.Combine(SystemDirectory, "User"));
            // Expands SkinPath, which the line above just registered; reordering these lines would
            // expand a macro that is not yet in the table.
            MacroExpansion.Add(DefaultSkinMacro, MacroPath.Combine(MacroExpansion.Expand(SkinPath), "Dark"));
            // The current skin starts out equal to the default skin, the Dark folder under the
            // skin root, until UpdateSkinPath replaces it.
            MacroExpansion.Add(CurrentSkinMacro, MacroPath.Combine(MacroExpansion.Expand(SkinPath), "Dark"));
        }

        /// <summary>
        /// For each directory it expands the macro and creates the folder if needed; on any
        /// exception it re-registers the macro with a fallback and creates that folder outside the
        /// try, so a second failure propagates to the caller. The system directory must be handled
        /// first, because the fallbacks for the system cache, user skins and user override are all
        /// built from ${system_directory}, which by then points at a folder that exists.
        /// </summary>
        internal static void CreateDefaultDirectories()
        {
            // When the system directory is newly created it is also opened to everyone through
            // GrantEveryoneAccess; a folder that already exists is left unchanged.
            try
            {
                string expanded = MacroExpansion.Expand(SystemDirectory);
                if(!Directory.Exists(expanded))
                {
                    Directory.CreateDirectory(expanded);
                    SolbeTec.FileAPI.FileSystem.GrantEveryoneAccess(expanded);
                }
            }
            catch
            {
                // Failed, set it to the default path
                MacroExpansion.Add(SystemDirectoryMacro, MacroPath.Combine("${CommonApplicationData}", "${program_dir_name}"));
                // The fallback sits under ${CommonApplicationData}; if creating it also fails, the
                // exception leaves this method and no later directory is processed.
                Directory.CreateDirectory(MacroExpansion.Expand(SystemDirectory));
            }

            try
            {
                // Same create-and-grant steps as the system directory, with a Cache folder under
                // ${system_directory} as the fallback.
                string expanded = MacroExpansion.Expand(SystemCacheDirectory);
                if (!Directory.Exists(expanded))
                {
                    Directory.CreateDirectory(expanded);
                    SolbeTec.FileAPI.FileSystem.GrantEveryoneAccess(expanded);
                }
            }
            catch
            {
                // Failed, set it to the default path
                MacroExpansion.Add(SystemCacheDirectoryMacro, MacroPath.Combine(SystemDirectory, "Cache"));
                Directory.CreateDirectory(MacroExpansion.Expand(SystemCacheDirectory));
            }

            try
            {
                // Directory.CreateDirectory does nothing for an existing folder, so the local
                // directory needs no existence check; unlike the system folders, no access grant
                // is made here.
                Directory.CreateDirectory(MacroExpansion.Expand(LocalDirectory));
            }
            catch
            {
                // Failed, set it to the default path
                MacroExpansion.Add(LocalDirectoryMacro, MacroPath.Combine("${ApplicationData}", "${program_dir_name}"));
                // The local fallback uses ${ApplicationData} instead of the common application
                // data root used for the system directory.
                Directory.CreateDirectory(MacroExpansion.Expand(LocalDirectory));
            }

            try
            {
                Directory.CreateDirectory(MacroExpansion.Expand(LocalCacheDirectory));
            }
            catch
            {
                // Failed, set it to the default path
                MacroExpansion.Add(LocalCacheDirectoryMacro, MacroPath.Combine(LocalDirectory, "Cache"));
                // The local cache fallback is built from the LocalDirectory token, so it lands
                // under whichever local directory the block above left in the table.
                Directory.CreateDirectory(MacroExpansion.Expand(LocalCacheDirectory));
            }

            try
            {
                // Expands the user skin template registered in RegisterDefaultMacros, normally the
                // Skins folder under the system directory.
                string expanded = MacroExpansion.Expand(UserSkinPath);
                if (!Directory.Exists(expanded))
                {
                    Directory.CreateDirectory(expanded);
                    SolbeTec.FileAPI.FileSystem.GrantEveryoneAccess(expanded);
                }
            }
            catch
            {
                // Failed, set it to the default path
                MacroExpansion.Add(UserSkinPathMacro, MacroPath.Combine(SystemDirectory, "Skins"));
                // The fallback is the same Skins-under-system-directory template as the default,
                // so a retry only succeeds if the system directory itself has changed or become
                // writable since the first attempt.
                Directory.CreateDirectory(MacroExpansion.Expand(UserSkinPath));
            }

            try
            {
                // Same steps as the skin folder, for the User override folder under the system
                // directory.
                string expanded = MacroExpansion.Expand(UserOverrideDirectoryPath);
                if (!Directory.Exists(expanded))
                {
                    Directory.CreateDirectory(expanded);
                    SolbeTec.FileAPI.FileSystem.GrantEveryoneAccess(expanded);
                }
            }
            catch
            {
                // Failed, set it to the default path
                MacroExpansion.Add(UserOverrideDirPathMacro, MacroPath.Combine(SystemDirectory, "User"));
                // As with skins, the fallback template matches the registered default, and a
                // repeated failure propagates out of the method.
                Directory.CreateDirectory(MacroExpansion.Expand(UserOverrideDirectoryPath));
            }
        }

        /// <summary>
        /// Derives all project macros from one project file path. MacroPath.GetFullPath is applied
        /// only to the full-path macro; the directory and name are taken from the path as given, so
        /// a relative argument yields a relative project_dir.
        /// </summary>
        internal static void SetProjectFileNameMacros(string _projectFilePath)
        {
            // GetFullPath is called twice, once for the log and once for the stored value, so the
            // logged text matches what is stored only if both calls return the same result.
            Log.WriteLine(eLog.Developer, "Setting ProjectFullFilePathMacro to '" + MacroPath.GetFullPath(_projectFilePath) + "'");
            MacroExpansion.Add(ProjectFullFilePathMacro, MacroPath.GetFullPath(_projectFilePath));

            // For "C:/Games/Pong/Pong.yyp" this gives "C:/Games/Pong", and the next step gives
            // "Pong".
            string projectDir = MacroPath.GetDirectoryName(_projectFilePath);
            Log.WriteLine(eLog.Developer, "Setting ProjectDirMacro to '" + projectDir  +"'");
            MacroExpansion.Add(ProjectDirMacro, projectDir);

            string projectName = MacroPath.GetFileNameWithoutExtension(_projectFilePath);
            Log.WriteLine(eLog.Developer, "Setting ProjectNameMacro to '" + projectName + "'");
            MacroExpansion.Add(ProjectNameMacro, projectName);

            // The general format for this is ('ProjectName'_'FullPathHashCode')
            // If the name is more than 10 characters long it is truncated and the hash code of the full name is added:
            // ('TruncatedProjectName'_'ProjectNameHashCode'_'FullPathHashCode')
            string projectCacheDirName = projectName.Replace(" ", "_") + "_" + _projectFilePath.GetHashCode().ToString("X");
            // The length test uses the untrimmed name. "Space Invaders Deluxe" has 21 characters,
            // so it becomes "Space_Inva_" plus the name hash in hex, an underscore, and the path
            // hash in hex; "Pong" stays "Pong_" plus the path hash. ToString("X") writes a
            // negative hash as eight hex digits, for example -1 as "FFFFFFFF".
            if (projectName.Length > 10)
                projectCacheDirName = projectName.Substring(0, 10).Replace(" ", "_") + "_" + projectName.GetHashCode().ToString("X") + "_" + _projectFilePath.GetHashCode().ToString("X");
            // Spaces are replaced only in the kept part of the name; other characters pass through
            // to the directory name unchanged.
            MacroExpansion.Add(ProjectCacheDirNameMacro, projectCacheDirName);

            // The options folder is taken from the project directory, not from the full path, so
            // it sits beside the project file.
            MacroExpansion.Add(ProjectOptionsDirMacro, MacroPath.Combine(projectDir, "options"));
        }

        /// <summary>
        /// Removes only the directory, name and full-path macros; the cache directory name and
        /// options directory set by SetProjectFileNameMacros are not removed here.
        /// </summary>
        internal static void ClearProjectFileNameMacros()
        {
            MacroExpansion.Remove(ProjectDirMacro);
            MacroExpansion.Remove(ProjectNameMacro);
            MacroExpansion.Remove(ProjectFullFilePathMacro);
        }

        /// <summary>
        /// Passing the unexpanded token "${asset_compiler_path}" restores the runtime-relative
        /// default, and any other value is first checked for existence. A path that does not exist
        /// leaves the current value in place.
        /// </summary>
        internal static void UpdateAssetCompilerPath(string _path)
        {
            // A plain string comparison against the token: an already expanded path that happens
            // to equal the default is not treated as a reset and goes through the existence check
            // instead.
            if (_path == AssetCompilerPath)
            {
                MacroExpansion.Remove(AssetCompilerPathMacro);
                MacroExpansion.Add(AssetCompilerPathMacro, DefaultAssetCompilerPath);
            }
            else
            {
                // This check uses the callback form of FileExists, so the macro changes only
                // inside the callback, possibly after this method has returned; callers cannot
                // rely on the new value being set when the call ends.
                SolbeTec.FileAPI.FileSystem.FileExists(_path, (object _res, object _ud) =>
                {
                    // The callback receives the result as an object and casts it to FileError; any
                    // result other than OK leaves the macro unchanged.
                    if ((FileError)_res == FileError.OK)
                    {
                        MacroExpansion.Remove(DefaultMacros.AssetCompilerPathMacro);
                        MacroExpansion.Add(DefaultMacros.AssetCompilerPathMacro, _path);
                    }
                });
            }
        }

        internal static void UpdateIgorPath(string _path)
        {
            if (_path == IgorPath)
            {
                MacroExpansion.Remove(DefaultMacros.IgorPathMacro);
                MacroExpansion.Add(DefaultMacros.IgorPathMacro, DefaultIgorPath);
            }
            else
            {
                SolbeTec.FileAPI.FileSystem.FileExists(_path, (object _res, object _ud) =>
                {
                    if ((FileError)_res == FileError.OK)
                    {
                        MacroExpansion.Remove(DefaultMacros.IgorPathMacro);
                        MacroExpansion.Add(DefaultMacros.IgorPathMacro, _path);
                    }
                });
            }
        }

        internal static void UpdateCompatibilityLibPath(string _path)
        {
            if (_path == CompatibilityLibPath)
            {
                MacroExpansion.Remove(DefaultMacros.CompatibilityLibMacro);
                MacroExpansion.Add(DefaultMacros.CompatibilityLibMacro, DefaultCompatibilityLibPath);
            }
            else
            {
                // This variant blocks on wait() and also accepts an existing directory, so the
                // macro is replaced before the method returns whenever the path is a file or a
                // folder.
                if (SolbeTec.FileAPI.FileSystem.FileExists(_path).wait() == FileError.OK || SolbeTec.FileAPI.FileSystem.DirectoryExists(_path).wait() == FileError.OK)
                {
                    MacroExpansion.Remove(DefaultMacros.CompatibilityLibMacro);
                    MacroExpansion.Add(DefaultMacros.CompatibilityLibMacro, _path);
                }
            }
        }

        internal static void UpdateRunnerPath(string _path)
        {
            if (_path == RunnerPath)
            {
                MacroExpansion.Remove(DefaultMacros.RunnerPathMacro);
                MacroExpansion.Add(DefaultMacros.RunnerPathMacro, DefaultRunnerPath);
            }
            else
            {
                // Same blocking file-or-directory check as the compatibility library, so the
                // 32-bit runner path may point at a folder.
                if (SolbeTec.FileAPI.FileSystem.FileExists(_path).wait() == FileError.OK || SolbeTec.FileAPI.FileSystem.DirectoryExists(_path).wait() == FileError.OK)
                {
                    MacroExpansion.Remove(DefaultMacros.RunnerPathMacro);
                    MacroExpansion.Add(DefaultMacros.RunnerPathMacro, _path);
                }
            }
        }

        internal static void UpdateX64RunnerPath(string _path)
        {
            if (_path == X64RunnerPath)
            {
                MacroExpansion.Remove(DefaultMacros.X64RunnerPathMacro);
                MacroExpansion.Add(DefaultMacros.X64RunnerPathMacro, DefaultX64RunnerPath);
            }
            else
            {
                // Unlike UpdateRunnerPath, the x64 runner uses the callback form and accepts only
                // a file, so a folder path is ignored and the update can happen after the method
                // returns.
                SolbeTec.FileAPI.FileSystem.FileExists(_path, (object _res, object _ud) =>
                {
                    if ((FileError)_res == FileError.OK)
                    {
                        MacroExpansion.Remove(DefaultMacros.X64RunnerPathMacro);
                        MacroExpansion.Add(DefaultMacros.X64RunnerPathMacro, _path);
                    }
                });
            }
        }

        internal static void UpdateHtml5RunnerPath(string _path)
        {
            if (_path == Html5RunnerPath)
            {
                MacroExpansion.Remove(DefaultMacros.Html5RunnerPathMacro);
                MacroExpansion.Add(DefaultMacros.Html5RunnerPathMacro, DefaultHtml5RunnerPath);
            }
            else
            {
                // The HTML5 runner accepts a file or a directory and is updated before the method
                // returns.
                if (SolbeTec.FileAPI.FileSystem.FileExists(_path).wait() == FileError.OK || SolbeTec.FileAPI.FileSystem.DirectoryExists(_path).wait() == FileError.OK)
                {
                    MacroExpansion.Remove(DefaultMacros.Html5RunnerPathMacro);
                    MacroExpansion.Add(DefaultMacros.Html5RunnerPathMacro, _path);
                }
            }
        }

        internal static void UpdateWebServerPath(string _path)
        {
            if (_path == WebServerPath)
            {
                MacroExpansion.Remove(DefaultMacros.WebServerPathMacro);
                MacroExpansion.Add(DefaultMacros.WebServerPathMacro, DefaultWebServerPath);
            }
            else
            {
                // The web server path accepts only an existing file and is updated from the
                // callback, as with the asset compiler.
                SolbeTec.FileAPI.FileSystem.FileExists(_path, (object _res, object _ud) =>
                {
                    if ((FileError)_res == FileError.OK)
                    {
                        MacroExpansion.Remove(DefaultMacros.WebServerPathMacro);
                        MacroExpansion.Add(DefaultMacros.WebServerPathMacro, _path);
                    }
                });
            }
        }

        /// <summary>
        /// Sets the current skin to the given path with no existence check, then notifies
        /// listeners; the default_skin macro is left unchanged.
        /// </summary>
        internal static void UpdateSkinPath(string _path)
        {
            MacroExpansion.Remove(DefaultMacros.CurrentSkinMacro);
            MacroExpansion.Add(DefaultMacros.CurrentSkinMacro, _path);
            // The notification is sent only when Skin.OnSkinChanged is set, so with no listener
            // the macro still changes but nothing is signalled.
            if (Skin.OnSkinChanged != null)
            {
                Skin.OnSkinChanged.Throw();
            }
        }
    }
}
