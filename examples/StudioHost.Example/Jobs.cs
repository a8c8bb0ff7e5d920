/*
 * Plays a user of the source-control plug-ins. Each job works on its own repository from
 * MakeRepository and drives the studio through Host commands, gadget clicks and frames, then
 * checks both the studio's windows and git's own view of the repository. The studio does its work
 * over frames, so each step waits with Host.FramesUntil for a visible condition rather than a
 * fixed count of frames. A condition that never comes true throws a TimeoutException after 20 s,
 * and Run reports that as the job's failure. ErrorJob empties the git path preference and restores
 * it in a finally block, so that git stays usable afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace StudioHost.Example
{
    public static partial class Program
    {
        /// <summary>Copies 003's sample project (shipped beside the program) into the folder.</summary>
        public static void CopyProject(string _folder)
        {
            // Every file is copied with overwrite, so copying into a folder that already holds the
            // project replaces its files; files already there that the sample lacks are left in
            // place.
            string sample = Path.Combine(AppContext.BaseDirectory, "SampleProject");
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(_folder, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        // 1. Status module: after a save or an import, each resource shows its file's state.
        public static string StatusJob()
        {
            string repo = MakeRepository("status");
            // The sprite is kept out of the repository; the player's code is changed afterwards.
            Host.Git(repo, "rm", "-r", "-q", "--cached", "sprites");
            Host.Git(repo, "commit", "-q", "-m", "Sprites kept out");
            File.AppendAllText(Path.Combine(repo, "objects", "obj_player", "Create_0.gml"), "\n// faster\n");
            GMProject project = Host.OpenProject(repo);
            ResourceBase player = project.FindResourceByName("obj_player"), sprite = project.FindResourceByName("spr_player"), script = project.FindResourceByName("scr_hello");

            Host.SaveProject();
            // The states update only some frames after the save, so the wait covers both resources
            // at once.
            Host.FramesUntil(() => player.SCMState == ResourceSCMState.Modified && sprite.SCMState == ResourceSCMState.NotInRepo, "the states after the save");
            // scr_hello was never changed, and its state reads Unknown.
            Check(script.SCMState == ResourceSCMState.Unknown, "unchanged script shows " + script.SCMState);

            // The user commits outside the studio, then an import ends: the states follow.
            Host.Git(repo, "add", "-A");
            Host.Git(repo, "commit", "-q", "-m", "Sprite and faster player");
            // After the commit made outside the studio, ending an import makes the states refresh;
            // both resources then read Unknown, like the unchanged script.
            Host.Command("import_project_end");
            Host.FramesUntil(() => player.SCMState == ResourceSCMState.Unknown && sprite.SCMState == ResourceSCMState.Unknown, "the states after the import");
            return "after save: obj_player Modified, spr_player NotInRepo, scr_hello Unknown; after commit + import: all Unknown";
        }

        // 3. Log window: commits 100 at a time with their files; a file back to a revision.
        public static string LogJob()
        {
            string repo = MakeRepository("log");
            string file = ProjectFile(repo, 0);
            string full = Path.Combine(repo, file);
            // 105 commits plus the initial commit make 106, which the window shows as a page of
            // 100 ("0 - 100 / 106") and then a page of 6 ("100 - 106 / 106").
            for (int i = 1; i <= 105; ++i)
            {
                File.WriteAllText(full, "// revision " + i + "\n");
                Host.Git(repo, "commit", "-q", "-a", "-m", "Revision " + i);
            }
            Host.OpenProject(repo);

            Host.Command("source_control_log");
            Host.FramesUntil(() => Host.FindWindow("SourceControlGitLog") != null, "log window");
            Window window = Host.FindWindow("SourceControlGitLog");
            TableListBox history = window.FindGadget<TableListBox>("log_history"), files = window.FindGadget<TableListBox>("log_files");
            Label page = window.FindGadget<Label>("history_label");
            Host.FramesUntil(() => history.Rows.Count == 100 && page.Caption == "0 - 100 / 106", "first page of 100 commits");
            Check(Host.Rows(history)[0].EndsWith("- Revision 105"), "newest first: " + Host.Rows(history)[0]);

            window.FindGadget<Button>("history_right").Click();
            Host.FramesUntil(() => history.Rows.Count == 6 && page.Caption == "100 - 106 / 106", "second page");
            Check(Host.Rows(history).Last().EndsWith("- Initial project"), "oldest last: " + Host.Rows(history).Last());
            window.FindGadget<Button>("history_left").Click();
            Host.FramesUntil(() => history.Rows.Count == 100 && page.Caption == "0 - 100 / 106", "first page again");

            // Revision 42 is on the first page, because newest-first order puts revisions 105 down
            // to 6 there.
            history.Select(Host.Rows(history).FindIndex(r => r.EndsWith("- Revision 42")));
            // Each revision changed only this one file, so the file list for the revision is a
            // single row marked [M].
            Host.FramesUntil(() => Host.Rows(files).SequenceEqual(new[] { "[M] " + file }), "files of revision 42");
            Host.FramesUntil(() => window.FindGadget<MultiLineTextBox>("log_comment").Text == "Revision 42", "message of revision 42");

            files.Select(0);
            // Reverting from the log writes the file's content at the selected revision, which the
            // loop above wrote as "// revision 42\n". ReadText gives null while the file is
            // missing, so the wait simply tries again on the next frame.
            ContextMenu.Of(files.Rows[0]).RetrieveEntry("menu_revert").Click();
            Host.FramesUntil(() => Host.ReadText(full) == "// revision 42\n", "file back at revision 42");
            window.Close();
            Host.Frames(2);
            return "106 commits shown 100 + 6, revision 42 lists " + file + ", reverted it to revision 42";
        }

        // 4. Conflicts window: after a merge, use theirs, use mine, and the merge tool.
        public static string ConflictsJob()
        {
            string repo = MakeRepository("conflicts");
            File.WriteAllText(Path.Combine(repo, "notes.txt"), "notes\n");
            Host.Git(repo, "add", "notes.txt");
            Host.Git(repo, "commit", "-q", "-m", "Notes");
            // Two project files and one file outside the project are each rewritten on both
            // branches, which gives three conflicts.
            string[] names = { ProjectFile(repo, 0), ProjectFile(repo, 1), "notes.txt" };
            Host.Git(repo, "checkout", "-q", "-b", "theirs");
            foreach (string name in names)
                File.WriteAllText(Path.Combine(repo, name), "their " + name + "\n");
            Host.Git(repo, "commit", "-q", "-a", "-m", "Their changes");
            Host.Git(repo, "checkout", "-q", "main");
            foreach (string name in names)
                File.WriteAllText(Path.Combine(repo, name), "my " + name + "\n");
            Host.Git(repo, "commit", "-q", "-a", "-m", "My changes");
            // Host.Git does not throw for merge, because a merge that stops on conflicts exits
            // with a non-zero code.
            Host.Git(repo, "merge", "theirs");

            // The merge tool: a script that notes its arguments and writes mine + theirs as merged.
            string tool = Path.Combine(Root, "mergetool.sh"), noted = Path.Combine(Root, "mergetool.args");
            File.Delete(noted);
            // The script writes its arguments to the noted file, then concatenates its first and
            // second arguments into its fourth. With the options entered below, that puts mine
            // followed by theirs into the merged file.
            File.WriteAllText(tool, "#!/bin/sh\necho \"$@\" > '" + noted + "'\ncat \"$1\" \"$2\" > \"$4\"\n");
            // Makes the script executable for its owner; File.SetUnixFileMode is not supported on
            // Windows, and neither is the /bin/sh script.
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The user sets it on the plug-in's preference page.
            ISettingsGadget page = PreferencesWindow.Show(Host.MergeToolKey);
            ((Grid)page).FindGadget<FileInputGadget>("merge_tool").Enter(tool);
            ((Grid)page).FindGadget<TextBox>("merge_options").Enter("\"${scm_mine}\" \"${scm_theirs}\" \"${scm_base}\" \"${scm_merged}\"");
            PreferencesWindow.Apply(Host.MergeToolKey, page);

            Host.OpenProject(repo);
            Host.Command("source_control_conflicts");
            Host.FramesUntil(() => Host.FindWindow("SourceControlGitConflicts") != null, "conflicts window");
            Window window = Host.FindWindow("SourceControlGitConflicts");
            TableListBox conflicts = window.FindGadget<TableListBox>("conflicts");
            Host.FramesUntil(() => conflicts.Rows.Count == 3, "3 conflicts listed");
            // Both lists are sorted before they are compared, so the window's row order does not
            // matter.
            Check(Host.Rows(conflicts).OrderBy(r => r, StringComparer.Ordinal).SequenceEqual(names.OrderBy(r => r, StringComparer.Ordinal)), "conflicts: " + string.Join(", ", Host.Rows(conflicts)));

            // Row indexes are looked up by text, because each resolved conflict removes a row and
            // shifts the others.
            conflicts.Select(Host.Rows(conflicts).IndexOf(names[0]));
            window.FindGadget<Button>("theirs_button").Click();
            Host.FramesUntil(() => conflicts.Rows.Count == 2, "theirs to resolve " + names[0]);
            Check(File.ReadAllText(Path.Combine(repo, names[0])) == "their " + names[0] + "\n", "use theirs kept " + File.ReadAllText(Path.Combine(repo, names[0])));

            conflicts.Select(Host.Rows(conflicts).IndexOf(names[1]));
            window.FindGadget<Button>("mine_button").Click();
            Host.FramesUntil(() => conflicts.Rows.Count == 1, "mine to resolve " + names[1]);
            Check(File.ReadAllText(Path.Combine(repo, names[1])) == "my " + names[1] + "\n", "use mine kept " + File.ReadAllText(Path.Combine(repo, names[1])));

            conflicts.Select(0);
            window.FindGadget<Button>("merge_button").Click();
            // The user merges in the tool, then answers the studio's question.
            string n = names[2], merged = "my " + n + "\ntheir " + n + "\n";
            // The tool writes the merged text and the studio then asks its question, so the wait
            // needs both the text and the ConfirmDialog.
            Host.FramesUntil(() => Host.ReadText(Path.Combine(repo, n)) == merged && Host.Find<ConfirmDialog>() != null, "the merge tool to write " + n);
            string args = Host.ReadText(noted).Trim();
            // The arguments follow the merge_options order mine, theirs, base, merged; for
            // notes.txt that gives "notes.txt.ours notes.txt.theirs notes.txt.base notes.txt".
            Check(args == n + ".ours " + n + ".theirs " + n + ".base " + n, "merge tool arguments: " + args);
            Host.Find<ConfirmDialog>().Answer(ConfirmDialog.eResult.Yes);
            // After the Yes, the .ours file must be gone and git must list no unmerged path
            // (--diff-filter=U); git runs on every frame until both hold.
            Host.FramesUntil(() => !File.Exists(Path.Combine(repo, n + ".ours")) && Host.Git(repo, "diff", "--name-only", "--diff-filter=U").Trim().Length == 0, "merge to resolve " + n);
            Host.FramesUntil(() => conflicts.Rows.Count == 0, "the list to empty");
            window.Close();

            // The merge is concluded from the commit window, prefilled for it.
            Host.Command("source_control_commit");
            Window commit = Host.FindWindow("SourceControlGitCommit");
            // The commit button starts deactivated and becomes active some frames after the window
            // opens.
            Host.FramesUntil(() => !commit.FindGadget<Button>("commit_commit").Deactivated, "commit to be possible");
            Check(commit.FindGadget<MultiLineTextBox>("commit_message").Text == "Resolved conflicts.", "commit message not prefilled");
            commit.FindGadget<Button>("commit_commit").Click();
            Host.FramesUntil(() => Host.FindWindow("SourceControlGitCommit") == null, "merge commit");
            string parents = Host.Git(repo, "log", "-1", "--format=%P").Trim();
            // %P prints the parent hashes separated by spaces, so two hashes mean a merge commit.
            Check(parents.Split(' ').Length == 2, "merge commit parents: " + parents);
            return "3 conflicts; theirs -> " + Path.GetFileName(names[0]) + ", mine -> " + Path.GetFileName(names[1]) + ", tool ran with '" + args + "'; merge committed";
        }

        // 5. No git executable, or a project outside any repository: the plug-in's error path.
        public static string ErrorJob()
        {
            string repo = MakeRepository("errors");
            // An empty git path must make opening a project show the missing-git warning and leave
            // source control inactive.
            Host.SetGitPath("");
            try
            {
                Host.OpenProject(repo);
                MessageDialog warning = Host.Find<MessageDialog>();
                Check(warning != null && warning.Message == "sourcecontrolgit_nogit", "no warning for an empty git path");
                Check(!SourceControl.IsActive(), "source control active with no git executable");
                warning.Close();
                Host.Frames(2);
                // Closing the warning executes open_prefs_tree with the git path key as its first
                // argument, which PluginManager.Executed records last.
                Check(PluginManager.Executed.Last().Key == "open_prefs_tree" && (string)PluginManager.Executed.Last().Value[0] == Host.GitPathKey, "the warning did not lead to the git path preference");
            }
            finally
            {
                // Put back in finally, so a failed check here still leaves the git path set for
                // the rest of the run.
                Host.SetGitPath(Host.GitExecutable);
            }

            // Start set GIT_CEILING_DIRECTORIES to Root, so git finds no repository above this
            // folder.
            string plain = Path.Combine(Root, "not-a-repository");
            Directory.CreateDirectory(plain);
            CopyProject(plain);
            Host.OpenProject(plain);
            bool failed = false;
            SourceControlAction action = new SourceControlAction("SourceControlAction:Status");
            // The error handler only sets a flag; the wait below runs frames until the failed
            // status reports it.
            action.OnError += (string _d, object _u) => { failed = true; };
            action.Status(SourceControl.STATUS_ALL);
            action.End(false);
            Host.FramesUntil(() => failed, "the status to fail");
            // git's own message reaches Host.Output through the console hook that Host.Start
            // installs.
            Check(Host.Output.Any(l => l != null && l.Contains("not a git repository")), "git's message not shown");
            return "empty git path -> warning, then the git path preference; no repository -> status failed with git's message";
        }
    }
}
