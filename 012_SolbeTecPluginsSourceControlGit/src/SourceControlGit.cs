using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.Plugins.Attributes;
using GitPreferences = SolbeTec.Plugins.SourceControlGit.Preferences.SourceControlGitPreferences;
using GitToolSetting = SolbeTec.Plugins.SourceControlGit.Preferences.GitPathOptionsSetting;

namespace SolbeTec.Plugins.SourceControlGit
{
    /// <summary>
    /// The Git back end of the source control layer. Created when the start screen is ready, it
    /// registers itself with SourceControl, follows the loaded project's repository and runs the
    /// git executable named by the plug-in's preference. Its static lists are what the commit, log
    /// and conflict modules read; each status replaces them whole, so a reader never sees a list
    /// being filled. Host events are raised from the IDE tick, never from the worker running git.
    /// </summary>
    [ModuleName("GIT", "Git source control")]
    public class SourceControlGit : IModule, ISourceControl, IDisposable
    {
        public class FileStatus
        {
            /// <summary>git's one-letter status: M, A, D, T...</summary>
            public string Status;
            public string Filename;
        }

        public class Commit
        {
            public string Sha;
            public string Author;
            public string Date;
            public string Message;
            public string ShortMessage;
            public List<FileStatus> FilesChanged = new List<FileStatus>();
        }

        /// <summary>A file left unmerged, with the text of its three stages (null when absent).</summary>
        public class Conflict
        {
            public string Filename;
            public string Ancestor;
            public string Ours;
            public string Theirs;
        }

        /// <summary>The parsed lines of git status, paths relative to the repository root.</summary>
        public class StatusLists
        {
            public List<string> Staged = new List<string>();
            public List<string> Modified = new List<string>();
            public List<string> Added = new List<string>();
            public List<string> Deleted = new List<string>();
            public List<string> Conflicted = new List<string>();
        }

        public class GitResult
        {
            public int ExitCode;
            public string Output;
            public string Error;
            public bool Ok { get { return ExitCode == 0; } }
        }

        public static string RepoPath = string.Empty;
        /// <summary>The project folder relative to RepoPath ("" or "folder/").</summary>
        public static string RelativeProjectPath = string.Empty;
        /// <summary>Set while a merge waits for its commit, so a commit may go with nothing staged.</summary>
        public static bool ForceCommitState;
        public static List<string> StagedFiles = new List<string>();
        public static List<string> ModifiedFiles = new List<string>();
        public static List<string> AddedFiles = new List<string>();
        public static List<string> DeletedFiles = new List<string>();
        public static List<Conflict> ConflictedFiles = new List<Conflict>();
        public static List<Commit> Commits = new List<Commit>();

        /// <summary>The project folder the plug-in follows; null while no project is loaded.</summary>
        public static string ProjectFolder;

        public static GitPreferences Preferences
        {
            get { return PreferencesManager.Get<GitPreferences>() ?? new GitPreferences(); }
        }

        private static readonly ConcurrentQueue<KeyValuePair<string, object[]>> ms_events = new ConcurrentQueue<KeyValuePair<string, object[]>>();

        private ModulePackage m_ide;
        public ModulePackage Package { get { return m_ide; } }

        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            SourceControl.InitialiseSourceControlPlugin(this);

            IDE.OnProjectLoaded += OnProjectLoaded;
            IDE.OnProjectClosed += OnProjectClosed;
            if (IDE.IsProjectLoadingComplete)
                OnProjectLoaded();
        }

        public void Dispose()
        {
        }

        private void OnProjectLoaded()
        {
            // The host names the loaded project's folder ${project_dir}.
            if (MacroExpansion.IsDefined("project_dir"))
                OpenProject(MacroExpansion.Expand("${project_dir}"));
        }

        private void OnProjectClosed()
        {
            ProjectFolder = null;
            RepoPath = string.Empty;
            RelativeProjectPath = string.Empty;
        }

        /// <summary>
        /// Follows the project in this folder. With no git executable set, the warning sends the
        /// user to the plug-in's preferences. Returns whether the folder is in a repository.
        /// </summary>
        public static bool OpenProject(string _projectFolder)
        {
            ProjectFolder = Path.GetFullPath(_projectFolder);
            RepoPath = string.Empty;
            RelativeProjectPath = string.Empty;

            if (string.IsNullOrEmpty(GitPath))
            {
                MessageDialog dlg = MessageDialog.ShowWarning("sourcecontrolgit_externaltoolerror", "sourcecontrolgit_nogit");
                dlg.OnCloseComplete += () => { Command.execute("open_prefs_tree", GitPreferences.PluginGitExecutablePath); };
                return false;
            }
            if (!FindRepository())
                return false;

            // The status module follows this project's resources.
            QueueEvent("source_control_git_status");
            SourceControlAction action = new SourceControlAction("SourceControlGit:Open");
            action.Status(SourceControl.STATUS_ALL);
            action.End(false);
            return true;
        }

        private static bool FindRepository()
        {
            if (!string.IsNullOrEmpty(RepoPath))
                return true;
            if (ProjectFolder == null)
                return false;

            GitResult result = RunGit(ProjectFolder, null, "rev-parse", "--show-toplevel");
            if (!result.Ok)
            {
                Report(result);
                return false;
            }
            string repo = Path.GetFullPath(result.Output.Trim());
            string relative = Path.GetRelativePath(repo, ProjectFolder).Replace('\\', '/');
            RelativeProjectPath = (relative == ".") ? string.Empty : relative.TrimEnd('/') + "/";
            RepoPath = repo;
            return true;
        }

        private static string GitPath
        {
            get { return Preferences.GitExecutablePath; }
        }

        private static void QueueEvent(string _name, params object[] _args)
        {
            ms_events.Enqueue(new KeyValuePair<string, object[]>(_name, _args));
        }

        [Function("source_control_git_tick", "ide_tick", "Raise the Git results on the IDE", "command")]
        public void Tick()
        {
            KeyValuePair<string, object[]> ev;
            while (ms_events.TryDequeue(out ev))
                Command.execute(ev.Key, ev.Value);
        }

        /// <summary>The log was asked for: read it; source_control_status_complete follows.</summary>
        [Function("source_control_git_read_log", "source_control_log", "Read the Git log", "command")]
        public void ReadLog()
        {
            SourceControlAction action = new SourceControlAction("SourceControlGit:Log");
            action.ShowLog(null);
            action.End(false);
        }

        private static void Report(GitResult _result)
        {
            string text = string.IsNullOrWhiteSpace(_result.Error) ? _result.Output : _result.Error;
            StudioConsole.WriteLine(eOutputStream.SourceControl, "git: " + text.Trim());
        }

        /// <summary>
        /// Runs git with these arguments in the folder (the repository when null). A git path of
        /// several words (e.g. "xcrun git") is a command followed by its first arguments.
        /// </summary>
        public static GitResult RunGit(string _folder, string _input, params string[] _args)
        {
            string exe = GitPath ?? string.Empty;
            List<string> args = new List<string>();
            if (!File.Exists(exe) && exe.Contains(' '))
            {
                string[] words = exe.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                exe = words[0];
                args.AddRange(words.Skip(1));
            }
            args.AddRange(new[] { "-c", "core.quotepath=off" });
            args.AddRange(_args);

            ProcessStartInfo info = new ProcessStartInfo(exe)
            {
                WorkingDirectory = _folder ?? RepoPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["GIT_TERMINAL_PROMPT"] = "0";
            info.Environment["LC_ALL"] = "C";
            // A status does not take the index lock, so the user's own git commands never find
            // it held by the studio.
            info.Environment["GIT_OPTIONAL_LOCKS"] = "0";

            try
            {
                using (Process process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    if (_input != null)
                        process.StandardInput.Write(_input);
                    process.StandardInput.Close();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return new GitResult { ExitCode = process.ExitCode, Output = output, Error = error.Result };
                }
            }
            catch (Exception e)
            {
                return new GitResult { ExitCode = -1, Output = string.Empty, Error = exe + ": " + e.Message };
            }
        }

        /// <summary>Runs git in the repository; a failure is reported and gives false.</summary>
        private static bool Git(params string[] _args)
        {
            if (!FindRepository())
                return false;
            GitResult result = RunGit(RepoPath, null, _args);
            if (!result.Ok)
                Report(result);
            return result.Ok;
        }

        private static string GitOutput(params string[] _args)
        {
            GitResult result = RunGit(RepoPath, null, _args);
            return result.Ok ? result.Output : null;
        }

        private static bool IsAll(List<string> _paths)
        {
            return _paths == null || _paths.Count == 0 || _paths.Contains("*");
        }

        /// <summary>
        /// Parses "git status --porcelain=v1 -z": XY, a space and the path, NUL-ended. Unmerged
        /// pairs are conflicts; "??" is a file git does not know (added in the working folder);
        /// any other index letter is staged, and the working-folder letter M/T or D is a change
        /// left unstaged.
        /// </summary>
        public static StatusLists ParseStatus(string _output)
        {
            StatusLists lists = new StatusLists();
            string[] entries = _output.Split('\0');
            for (int i = 0; i < entries.Length; ++i)
            {
                string entry = entries[i];
                if (entry.Length < 4)
                    continue;
                char x = entry[0], y = entry[1];
                string path = entry.Substring(3);
                if (x == 'R' || x == 'C')
                    ++i;    // the original path follows

                if (x == 'U' || y == 'U' || (x == 'A' && y == 'A') || (x == 'D' && y == 'D'))
                {
                    lists.Conflicted.Add(path);
                    continue;
                }
                if (x == '?')
                {
                    lists.Added.Add(path);
                    continue;
                }
                if (x == '!')
                    continue;
                if (x != ' ')
                    lists.Staged.Add(path);
                if (y == 'M' || y == 'T')
                    lists.Modified.Add(path);
                else if (y == 'D')
                    lists.Deleted.Add(path);
            }
            return lists;
        }

        /// <summary>
        /// Parses "git log -z --name-status --no-renames" with the format
        /// RS sha US author US date US body US: one commit per record, then status/path pairs.
        /// </summary>
        public static List<Commit> ParseLog(string _output)
        {
            List<Commit> commits = new List<Commit>();
            foreach (string record in _output.Split('\x1e'))
            {
                string[] fields = record.Split('\x1f');
                if (fields.Length < 5)
                    continue;
                string message = fields[3].Trim();
                Commit commit = new Commit
                {
                    Sha = fields[0].Trim(),
                    Author = fields[1],
                    Date = fields[2],
                    Message = message,
                    ShortMessage = message.Split('\n')[0].Trim(),
                };
                string[] names = fields[4].Split('\0').Select(s => s.Trim('\n')).Where(s => s.Length > 0).ToArray();
                for (int i = 0; i + 1 < names.Length; i += 2)
                    commit.FilesChanged.Add(new FileStatus { Status = names[i].Substring(0, 1), Filename = names[i + 1] });
                commits.Add(commit);
            }
            return commits;
        }

        /// <summary>The path relative to the project folder, or null when it is outside it.</summary>
        public static string ToProjectPath(string _repoPath)
        {
            if (!_repoPath.StartsWith(RelativeProjectPath, StringComparison.Ordinal))
                return null;
            return _repoPath.Substring(RelativeProjectPath.Length);
        }

        private static List<string> ToProjectPaths(IEnumerable<string> _repoPaths)
        {
            return _repoPaths.Select(ToProjectPath).Where(p => !string.IsNullOrEmpty(p)).ToList();
        }

        private static void ReadLog(string _rev)
        {
            List<string> args = new List<string> { "log", "-z", "--name-status", "--no-renames", "--date=iso", "--format=%x1e%H%x1f%an%x1f%ad%x1f%B%x1f" };
            if (!string.IsNullOrEmpty(_rev))
                args.Add(_rev);
            // A repository with no commit yet has no log.
            string output = GitOutput(args.ToArray());
            Commits = (output == null) ? new List<Commit>() : ParseLog(output);
        }

        private static string Stage(int _stage, string _path)
        {
            return GitOutput("show", ":" + _stage + ":" + _path);
        }

        #region ISourceControl

        public bool create(string _path)
        {
            Directory.CreateDirectory(_path);
            GitResult result = RunGit(_path, null, "init", "-q");
            if (!result.Ok)
                Report(result);
            return result.Ok;
        }

        public bool destroy(string _path)
        {
            string gitFolder = Path.Combine(_path, ".git");
            if (!Directory.Exists(gitFolder))
                return false;
            foreach (string file in Directory.GetFiles(gitFolder, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(gitFolder, true);
            if (Path.GetFullPath(_path).TrimEnd('/', '\\') == RepoPath.TrimEnd('/', '\\'))
                RepoPath = string.Empty;
            return true;
        }

        public bool add(List<string> _target)
        {
            if (IsAll(_target))
                return Git("add", "-A");
            return Git(new[] { "add", "-A", "--" }.Concat(_target).ToArray());
        }

        public bool clone(string _url, string _path)
        {
            string folder = Path.GetFullPath(_path);
            string parent = Path.GetDirectoryName(folder.TrimEnd('/', '\\'));
            Directory.CreateDirectory(parent);
            GitResult result = RunGit(parent, null, "clone", "-q", _url, folder);
            if (!result.Ok)
                Report(result);
            return result.Ok;
        }

        /// <summary>Takes the paths out of the index (unstages them); "*" unstages everything.</summary>
        public bool remove(List<string> _paths)
        {
            if (!FindRepository())
                return false;
            bool hasHead = GitOutput("rev-parse", "-q", "--verify", "HEAD") != null;
            string[] paths = IsAll(_paths) ? new[] { "." } : _paths.ToArray();
            if (hasHead)
                return Git(new[] { "reset", "-q", "HEAD", "--" }.Concat(paths).ToArray());
            return Git(new[] { "rm", "-r", "-q", "--cached", "--" }.Concat(paths).ToArray());
        }

        /// <summary>
        /// Reads the whole status and the log, replaces the lists, and raises the per-file states
        /// (clean, then not in the repository, then modified, so a folder with any change shows it)
        /// and source_control_status_complete.
        /// </summary>
        public bool status(List<string> _paths)
        {
            if (!FindRepository())
                return false;
            GitResult result = RunGit(RepoPath, null, "status", "--porcelain=v1", "-z", "--untracked-files=all", "--no-renames");
            if (!result.Ok)
            {
                Report(result);
                return false;
            }
            StatusLists lists = ParseStatus(result.Output);

            List<Conflict> conflicts = lists.Conflicted.Select(f => new Conflict { Filename = f, Ancestor = Stage(1, f), Ours = Stage(2, f), Theirs = Stage(3, f) }).ToList();
            ForceCommitState = File.Exists(Path.Combine(RepoPath, ".git", "MERGE_HEAD"));
            StagedFiles = lists.Staged;
            ModifiedFiles = lists.Modified;
            AddedFiles = lists.Added;
            DeletedFiles = lists.Deleted;
            ConflictedFiles = conflicts;
            ReadLog(null);

            HashSet<string> changed = new HashSet<string>(lists.Staged.Concat(lists.Modified).Concat(lists.Deleted).Concat(lists.Conflicted));
            string tracked = GitOutput("ls-files", "-z") ?? string.Empty;
            List<string> clean = tracked.Split('\0').Where(f => f.Length > 0 && !changed.Contains(f)).ToList();

            QueueEvent("update_source_control_status", SourceControl.FileStatus.UnModified, ToProjectPaths(clean));
            QueueEvent("update_source_control_status", SourceControl.FileStatus.Unknown, ToProjectPaths(lists.Added));
            QueueEvent("update_source_control_status", SourceControl.FileStatus.Modified, ToProjectPaths(changed));
            QueueEvent("source_control_status_complete");
            return true;
        }

        public bool log(string _rev)
        {
            if (!FindRepository())
                return false;
            ReadLog(_rev);
            QueueEvent("source_control_status_complete");
            return true;
        }

        public bool commit(string _message)
        {
            return Git("commit", "-q", "--allow-empty-message", "-m", _message ?? string.Empty);
        }

        /// <summary>
        /// Puts the paths back as they are in HEAD, index and working folder; a path added since
        /// HEAD goes back to being unknown to git. "*" resets every tracked file.
        /// </summary>
        public bool revert_paths(List<string> _paths)
        {
            if (!FindRepository())
                return false;
            if (IsAll(_paths))
                return Git("reset", "-q", "--hard", "HEAD");
            bool ok = true;
            foreach (string path in _paths)
            {
                if (RunGit(RepoPath, null, "cat-file", "-e", "HEAD:" + path).Ok)
                    ok &= Git("checkout", "HEAD", "--", path);
                else
                    ok &= Git("rm", "-q", "--cached", "--", path);
            }
            return ok;
        }

        /// <summary>
        /// Puts the paths back as they were at the revision ("*": every file the revision
        /// changed); a path the revision does not hold is removed.
        /// </summary>
        public bool revert_revision(string _revision, List<string> _paths)
        {
            if (!FindRepository() || string.IsNullOrEmpty(_revision))
                return false;
            List<string> paths = _paths;
            if (IsAll(_paths))
            {
                string files = GitOutput("show", "--no-renames", "--name-only", "-z", "--format=", _revision);
                if (files == null)
                    return false;
                paths = files.Split('\0').Select(s => s.Trim('\n')).Where(s => s.Length > 0).ToList();
            }
            bool ok = true;
            foreach (string path in paths)
            {
                if (RunGit(RepoPath, null, "cat-file", "-e", _revision + ":" + path).Ok)
                    ok &= Git("checkout", _revision, "--", path);
                else
                    ok &= Git("rm", "-q", "-f", "--ignore-unmatch", "--", path);
            }
            return ok;
        }

        public bool isActive()
        {
            return !string.IsNullOrEmpty(GitPath) && ProjectFolder != null;
        }

        private static List<string> Unmerged()
        {
            string output = GitOutput("diff", "--name-only", "-z", "--diff-filter=U");
            return (output ?? string.Empty).Split('\0').Where(s => s.Length > 0).ToList();
        }

        public bool hasConflicts()
        {
            return FindRepository() && Unmerged().Count > 0;
        }

        public bool isConflicted(string _path)
        {
            if (!FindRepository())
                return false;
            string full = Path.GetFullPath(Path.Combine(RepoPath, _path));
            return Unmerged().Any(f => Path.GetFullPath(Path.Combine(RepoPath, f)) == full);
        }

        private static bool Resolve(string _side, string _filename)
        {
            if (!FindRepository())
                return false;
            // A side that deleted the file has no stage to check out: the file goes.
            if (!RunGit(RepoPath, null, "checkout", _side, "--", _filename).Ok)
                return Git("rm", "-q", "--", _filename);
            return Git("add", "--", _filename);
        }

        public bool useTheirs(string filename)
        {
            return Resolve("--theirs", filename);
        }

        public bool useOurs(string filename)
        {
            return Resolve("--ours", filename);
        }

        /// <summary>The file was merged by hand (or by the merge tool): mark it resolved.</summary>
        public bool merge(string filename)
        {
            return Git("add", "--", filename);
        }

        /// <summary>
        /// Succeeds once no file is left unmerged; a merge still in progress then waits for its
        /// commit (ForceCommitState).
        /// </summary>
        public bool finalise_merge()
        {
            if (!FindRepository() || Unmerged().Count > 0)
                return false;
            ForceCommitState = File.Exists(Path.Combine(RepoPath, ".git", "MERGE_HEAD"));
            return true;
        }

        /// <summary>
        /// Opens the diff tool on the file: the version before the commit (or HEAD) against the
        /// commit's (or the working file).
        /// </summary>
        public bool diff(string filename, string currentCommit)
        {
            GitToolSetting tool = Preferences.DiffToolPathOptionsSetting;
            if (tool == null || string.IsNullOrEmpty(tool.Path) || !FindRepository())
            {
                StudioConsole.WriteLine(eOutputStream.SourceControl, "git: no diff tool set");
                return false;
            }
            string folder = Path.Combine(Path.GetTempPath(), "sourcecontrolgit", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string name = Path.GetFileName(filename);
            string basePath = Path.Combine(folder, name + ".base");
            File.WriteAllText(basePath, GitOutput("show", (string.IsNullOrEmpty(currentCommit) ? "HEAD" : currentCommit + "^") + ":" + filename) ?? string.Empty);
            string theirsPath = Path.Combine(RepoPath, filename);
            if (!string.IsNullOrEmpty(currentCommit))
            {
                theirsPath = Path.Combine(folder, name + ".theirs");
                File.WriteAllText(theirsPath, GitOutput("show", currentCommit + ":" + filename) ?? string.Empty);
            }
            if (MacroExpansion.IsDefined("scm_base")) MacroExpansion.Remove("scm_base");
            if (MacroExpansion.IsDefined("scm_theirs")) MacroExpansion.Remove("scm_theirs");
            MacroExpansion.Add("scm_base", basePath);
            MacroExpansion.Add("scm_theirs", theirsPath);
            try
            {
                Process.Start(new ProcessStartInfo(tool.Path, MacroExpansion.Expand(tool.Options)) { UseShellExecute = false, WorkingDirectory = RepoPath });
                return true;
            }
            catch (Exception e)
            {
                StudioConsole.WriteLine(eOutputStream.SourceControl, "git: diff tool: " + e.Message);
                return false;
            }
        }

        #endregion ISourceControl
    }
}
