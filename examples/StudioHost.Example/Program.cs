/*
 * Runs the plug-in jobs from one entry point. Start prepares the work folder, the git environment,
 * the host and the plug-ins, and it does this only once. Main then runs five jobs in order,
 * turning each thrown exception into a failure line, and closes any project still open at the end.
 * MakeRepository gives each job a fresh repository with a single commit. ProjectFile picks tracked
 * .gml files in a stable order. The static Root is both the work folder and the sign that Start
 * has already run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace StudioHost.Example
{
    /// <summary>
    /// Plays the studio for the source-control plug-ins: StudioHost.Example [work folder]. Loads
    /// SourceControlGit.dll and SourceControlStatus.dll from its folder, then runs the jobs of the
    /// plug-ins on git repositories it makes in the work folder, printing one line per job.
    /// Exit 0 when all passed.
    /// </summary>
    public static partial class Program
    {
        /// <summary>
        /// The number of jobs that threw; it decides between exit code 0 and 1.
        /// </summary>
        static int ms_failed;
        /// <summary>
        /// Null until Start runs; Start uses it as its run-once guard, and every repository and
        /// tool file goes under it.
        /// </summary>
        public static string Root;

        public static int Main(string[] _args)
        {
            Start(_args.Length > 0 ? _args[0] : null);
            Run("1 status", StatusJob);
            Run("2 commit", CommitJob);
            Run("3 log", LogJob);
            Run("4 conflicts", ConflictsJob);
            Run("5 errors", ErrorJob);
            // Closes the last job's project so that its windows close before the program exits.
            if (ProjectInfo.Current != null)
                Host.CloseProject();
            Console.WriteLine(ms_failed == 0 ? "all jobs passed" : ms_failed + " job(s) failed");
            return ms_failed == 0 ? 0 : 1;
        }

        /// <summary>Starts the host, loads the plug-ins and raises start_screen_ready (once).</summary>
        public static void Start(string _root)
        {
            if (Root != null)
                return;
            // A missing argument gives a temp folder named "studiohost-example-" followed by 8 hex
            // digits of a new GUID.
            Root = Path.GetFullPath(_root ?? Path.Combine(Path.GetTempPath(), "studiohost-example-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Directory.CreateDirectory(Root);
            Console.WriteLine("work folder: " + Root);
            // git looks for repositories no higher than the work folder.
            Environment.SetEnvironmentVariable("GIT_CEILING_DIRECTORIES", Root);

            Host.Start(Root);
            string folder = AppContext.BaseDirectory;
            // Only the plug-in files present beside the program are loaded; a missing file is
            // skipped, and the jobs that need it then fail.
            var plugins = Host.LoadPlugins(new[] { "SourceControlGit.dll", "SourceControlStatus.dll" }.Select(f => Path.Combine(folder, f)).Where(File.Exists).ToArray());
            Console.WriteLine("plug-ins: " + string.Join(", ", plugins.Select(p => p.Name)));
            // The git path comes from GIT_PATH, or /usr/bin/git when that is unset or empty, and
            // is stored as a preference after the plug-ins are registered.
            Host.SetGitPath(Host.GitExecutable);
            Host.Command("start_screen_ready");
        }

        static void Run(string _name, Func<string> _job)
        {
            try
            {
                // A job returns its summary line on success; only the exception's message is
                // printed on failure.
                Console.WriteLine("[ok]   {0}: {1}", _name, _job());
            }
            catch (Exception e)
            {
                ms_failed++;
                Console.WriteLine("[FAIL] {0}: {1}", _name, e.Message);
            }
        }

        static void Check(bool _condition, string _what)
        {
            if (!_condition)
                throw new Exception(_what);
        }

        /// <summary>
        /// A git repository holding 003's sample project (copied), committed once; returns its
        /// folder. The project folder is the repository's root.
        /// </summary>
        public static string MakeRepository(string _name)
        {
            // Anything left from an earlier run in the same work folder is removed first, so each
            // job starts from one clean commit.
            string repo = Path.Combine(Root, _name);
            if (Directory.Exists(repo))
                Directory.Delete(repo, true);
            Directory.CreateDirectory(repo);
            CopyProject(repo);
            // The branch is named main because ConflictsJob checks out main by that name.
            Host.Git(repo, "init", "-q", "-b", "main");
            // The identity is set in the repository's own config, so commits do not depend on the
            // machine's global git settings.
            Host.Git(repo, "config", "user.name", "Studio User");
            Host.Git(repo, "config", "user.email", "user@studio.invalid");
            Host.Git(repo, "add", "-A");
            Host.Git(repo, "commit", "-q", "-m", "Initial project");
            return repo;
        }

        /// <summary>A tracked text file of the project to work on.</summary>
        public static string ProjectFile(string _repo, int _index = 0)
        {
            // ls-files prints one repository-relative path per line; dropping empty entries
            // removes the one left by the final newline, and ordinal sorting makes index 0 and
            // index 1 the same files in every repository made from the sample. An index past the
            // end throws.
            var files = Host.Git(_repo, "ls-files", "*.gml").Split('\n').Where(f => f.Length > 0).OrderBy(f => f, StringComparer.Ordinal).ToList();
            return files[_index];
        }

        static TableListBox List(Window _window, string _name)
        {
            return _window.FindGadget<TableListBox>(_name);
        }

        static void Click(Window _window, string _button)
        {
            _window.FindGadget<Button>(_button).Click();
        }

        // 2. Commit window: stage, unstage, revert, commit with a message; git log shows it.
        public static string CommitJob()
        {
            string repo = MakeRepository("commit");
            string changed = ProjectFile(repo, 0);
            string original = File.ReadAllText(Path.Combine(repo, changed));
            File.AppendAllText(Path.Combine(repo, changed), "\n// changed by the user\n");
            string second = ProjectFile(repo, 1);
            File.AppendAllText(Path.Combine(repo, second), "\n// also changed\n");
            // The new file goes beside the changed file; replacing backslashes gives the
            // forward-slash form in which git and the lists show paths.
            string added = Path.Combine(Path.GetDirectoryName(changed), "notes.txt").Replace('\\', '/');
            File.WriteAllText(Path.Combine(repo, added), "new file\n");
            Host.OpenProject(repo);

            Host.Command("source_control_commit");
            Window window = Host.FindWindow("SourceControlGitCommit");
            Check(window != null, "no commit window");
            TableListBox staged = List(window, "staged_files"), unstaged = List(window, "unstaged_files");
            // Three rows are expected: the two modified files marked [M] and the untracked notes
            // file marked [+].
            Host.FramesUntil(() => unstaged.Rows.Count == 3, "3 unstaged files");
            var shown = Host.Rows(unstaged);
            Check(shown.Contains("[M] " + changed) && shown.Contains("[M] " + second) && shown.Contains("[+] " + added), "unstaged list: " + string.Join(", ", shown));

            unstaged.Select(shown.IndexOf("[+] " + added));
            Click(window, "stage_selected");
            // Once staged, the new file shows as "[...]" in the staged list and leaves the
            // unstaged list.
            Host.FramesUntil(() => Host.Rows(staged).SequenceEqual(new[] { "[...] " + added }) && unstaged.Rows.Count == 2, "staged new file");

            staged.Select(0);
            Click(window, "unstage_selected");
            Host.FramesUntil(() => staged.Rows.Count == 0 && unstaged.Rows.Count == 3, "unstaged again");

            shown = Host.Rows(unstaged);
            unstaged.Select(shown.IndexOf("[M] " + changed));
            ContextMenu menu = ContextMenu.Of(unstaged.Rows[0]);
            menu.RetrieveEntry("menu_revert").Click();
            Host.FramesUntil(() => unstaged.Rows.Count == 2 && !Host.Rows(unstaged).Contains("[M] " + changed), "revert");
            // Revert must restore exactly the text that was read before the line was appended.
            Check(File.ReadAllText(Path.Combine(repo, changed)) == original, "revert left the file changed");

            Click(window, "stage_all");
            // After the revert, only the second file and the notes file are left, and both are
            // staged.
            Host.FramesUntil(() => staged.Rows.Count == 2 && unstaged.Rows.Count == 0, "stage all");
            Check(!window.FindGadget<Button>("commit_commit").Deactivated, "commit button stays locked");
            window.FindGadget<MultiLineTextBox>("commit_message").Text = "Add notes, change " + Path.GetFileName(second);
            Click(window, "commit_commit");
            Host.FramesUntil(() => Host.FindWindow("SourceControlGitCommit") == null, "commit window to close");

            // The output is the subject line from %s, followed by the name-status list of the
            // files the commit changed.
            string log = Host.Git(repo, "log", "-1", "--name-status", "--format=%s");
            Check(log.StartsWith("Add notes, change " + Path.GetFileName(second)) && log.Contains(added) && log.Contains(second), "git log: " + log);
            // Empty porcelain output means nothing is left modified, staged or untracked.
            Check(Host.Git(repo, "status", "--porcelain").Trim().Length == 0, "working folder not clean after commit");

            // Another user clones the repository into a folder through the clone window.
            string copy = Path.Combine(Root, "commit-clone");
            if (Directory.Exists(copy))
                Directory.Delete(copy, true);
            Host.Command("source_control_clone");
            Window clone = Host.FindWindow("SourceControlGitClone");
            // A local repository path is entered as the URL to clone from.
            clone.FindGadget<TextBox>("clone_url").Enter(repo);
            clone.FindGadget<FileInputGadget>("clone_folder").Enter(copy);
            Click(clone, "clone_ok");
            Host.FramesUntil(() => Host.FindWindow("SourceControlGitClone") == null, "the clone");
            // The clone's newest subject must equal the first line of the log read above.
            Check(Host.Git(copy, "log", "-1", "--format=%s").Trim() == log.Split('\n')[0], "the clone lacks the commit");
            return "listed 3 unstaged; staged, unstaged, reverted " + Path.GetFileName(changed) + "; committed 2 files: " + log.Split('\n')[0] + "; cloned it";
        }
    }
}
