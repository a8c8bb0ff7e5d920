/*
 * Holds the Git plugin's user preferences: the git executable path and the merge and diff tool
 * settings. Each is exposed through a property tagged with a Prefs attribute that carries its key,
 * a number, a description, a localisation key and a preference type. Every setter goes through
 * SetProperty, which stores the value and raises PropertyChanged. The constructor seeds a platform
 * default git path and fresh tool settings, and IsGitAvailable reads the current path and OS type
 * to report whether git can be used.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Core.CoreOS;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
    public class SourceControlGitPreferences : INotifyPropertyChanged
    {
        /// <summary>
        /// The three public keys are built by appending a suffix to this root, so changing it
        /// changes every stored key.
        /// </summary>
        private const string PluginRoot = "machine.Plugins.Source Control (Git)";
        public const string PluginGitExecutablePath = PluginRoot + ".GitExecutablePath";
        public const string PluginGitMergeToolPath = PluginRoot + ".Merge";
        public const string PluginGitDiffToolPath = PluginRoot + ".Diff";
        private const string PluginGitExecutablePathDescription = "The path to the git executable";
        private const string PluginGitMergeToolPathDescription = "The path to the git merge tool";
        private const string PluginGitDiffToolPathDescription = "The path to the git diff tool";

        private const string PluginGitExecutablePathLocalisation = "SourceControl_GitExecutablePath";
        private const string PluginGitMergeToolPathLocalisation = "SourceControl_GitMergeToolPath";
        private const string PluginGitDiffToolPathLocalisation = "SourceControl_GitDiffToolPath";

        private string _gitExecutablePath;
        private GitPathOptionsSetting _mergeToolPathOptionsSetting;
        private GitPathOptionsSetting _diffToolPathOptionsSetting;

        public event PropertyChangedEventHandler PropertyChanged;

        [Prefs(PluginGitExecutablePath, 0, PluginGitExecutablePathDescription, PluginGitExecutablePathLocalisation, ePrefType.STRING_PATH)]
        public string GitExecutablePath
        {
            get
            {
                return _gitExecutablePath;
            }
            set
            {
                SetProperty(ref _gitExecutablePath, value);
            }
        }

        [Prefs(PluginGitMergeToolPath, 50, PluginGitMergeToolPathDescription, PluginGitMergeToolPathLocalisation, ePrefType.MIXED_COMBO_LIST, "MergeTool")]
        public GitPathOptionsSetting MergeToolPathOptionsSetting
        {
            get
            {
                return _mergeToolPathOptionsSetting;
            }
            set
            {
                SetProperty(ref _mergeToolPathOptionsSetting, value);
            }
        }

        [Prefs(PluginGitDiffToolPath, 60, PluginGitDiffToolPathDescription, PluginGitDiffToolPathLocalisation, ePrefType.MIXED_COMBO_LIST, "DiffTool")]
        public GitPathOptionsSetting DiffToolPathOptionsSetting
        {
            get
            {
                return _diffToolPathOptionsSetting;
            }
            set
            {
                SetProperty(ref _diffToolPathOptionsSetting, value);
            }
        }

        public bool IsGitAvailable
        {
            get
            {
                // On Windows, git counts as available only when the path is non-empty and names an
                // existing file; an empty path falls through the break to false. Mac and iOS
                // return true without looking at the path, and any other OS type gives false.
                switch (global::Core.CoreOS.System.Platform.OSType)
                {
                    case global::Core.CoreOS.System.eOSType.MSWin:
                        if (!string.IsNullOrEmpty(GitExecutablePath))
                        {
                            return FileIO.CheckFileExists(GitExecutablePath);
                        }
                        break;
                    case global::Core.CoreOS.System.eOSType.Mac:
                    case global::Core.CoreOS.System.eOSType.iOS:
                        return true;
                }
                return false;
            }
        }

        public SourceControlGitPreferences()
        {
            // Each assignment here goes through SetProperty, so PropertyChanged is raised, but no
            // subscriber can be attached yet inside the constructor.
            SetGitExecutablePath();
            MergeToolPathOptionsSetting = new GitPathOptionsSetting();
            DiffToolPathOptionsSetting = new GitPathOptionsSetting();
        }

        private void SetGitExecutablePath()
        {
            var gitExecutablePath = string.Empty;
            switch (global::Core.CoreOS.System.Platform.OSType)
            {
                case global::Core.CoreOS.System.eOSType.Mac:
                    // Default Apple git executable path
                    gitExecutablePath = "xcrun git";
                    break;

                case global::Core.CoreOS.System.eOSType.iOS:
                    gitExecutablePath = "git";
                    break;

                // Every OS other than Mac or iOS, Windows included, tries this install location
                // and falls back to an empty string when no file is there. On Windows,
                // IsGitAvailable then reports false.
                default:
                    gitExecutablePath = @"C:\Program Files\Git\cmd\git.exe";
                    if (!File.Exists(gitExecutablePath))
                    {
                        gitExecutablePath = string.Empty;
                    }
                    break;
            }

            GitExecutablePath = gitExecutablePath;
        }

        /// <summary>
        /// The value is assigned and the event raised on every call, even when the new value equals
        /// the old one. CallerMemberName fills propertyName with the calling property's name, for
        /// example GitExecutablePath.
        /// </summary>
        private void SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = "")
        {
            property = value;
            // The null-conditional call skips raising the event when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
