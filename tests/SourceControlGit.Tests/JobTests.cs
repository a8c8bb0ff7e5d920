/*
 * Runs the source-control plug-in's jobs against repositories created at run time, driving the
 * host example through commands, windows and frame pumping. StudioFixture starts the program once
 * for the whole Studio collection, so every test shares one running host and its plug-in state.
 * Status refreshes arrive over later frames. Several tests therefore count
 * "source_control_status_complete" entries in PluginManager.Executed before an action and wait
 * until that count grows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using StudioHost.Example;
using Xunit;

namespace SourceControlGit.Tests
{
    public class StudioFixture
    {
        public StudioFixture()
        {
            Host.Verbose = false;
            // Because the JobTests constructor takes the fixture, xUnit builds it before the first
            // test in the collection, and the program starts only once.
            Program.Start(null);
        }
    }

    [CollectionDefinition("Studio")]
    public class StudioCollection : ICollectionFixture<StudioFixture>
    {
    }

    /// <summary>The plug-ins' jobs, played by the host example on repositories made at run time.</summary>
    [Collection("Studio")]
    public class JobTests
    {
        public JobTests(StudioFixture _studio)
        {
        }

        [Fact]
        public void Status_module_marks_resources_after_save_and_import() => Program.StatusJob();

        [Fact]
        public void Commit_window_stages_unstages_reverts_and_commits() => Program.CommitJob();

        [Fact]
        public void Log_window_pages_commits_and_reverts_a_file_to_a_revision() => Program.LogJob();

        [Fact]
        public void Conflicts_window_resolves_with_theirs_mine_and_the_merge_tool() => Program.ConflictsJob();

        [Fact]
        public void Empty_git_path_or_no_repository_ends_in_the_error_path() => Program.ErrorJob();

        /// <summary>The project in a subfolder of the repository: Delete removes the untracked file listed.</summary>
        [Fact]
        public void Commit_window_deletes_an_untracked_file_with_the_project_in_a_repository_subfolder()
        {
            string game = Program.MakeRepository(Path.Combine("repo", "game")), repo = Path.GetDirectoryName(game);
            // Moving .git up one level makes game a subfolder of the repository, so the paths git
            // reports carry a game/ prefix.
            Directory.Move(Path.Combine(game, ".git"), Path.Combine(repo, ".git"));
            Host.Git(repo, "add", "-A");
            Host.Git(repo, "commit", "-q", "-m", "Project in game/");
            string scratch = Path.Combine(game, "notes", "scratch.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(scratch));
            File.WriteAllText(scratch, "scratch\n");
            Host.OpenProject(game);

            Host.Command("source_control_commit");
            Window window = Host.FindWindow("SourceControlGitCommit");
            TableListBox unstaged = window.FindGadget<TableListBox>("unstaged_files");
            // "[+]" marks an untracked file in the list, and the row text uses the path relative
            // to the repository root.
            Host.FramesUntil(() => Host.Rows(unstaged).Contains("[+] game/notes/scratch.txt"), "the untracked file listed");
            unstaged.Select(Host.Rows(unstaged).IndexOf("[+] game/notes/scratch.txt"));
            ContextMenu.Of(unstaged.Rows[0]).RetrieveEntry("menu_delete").Click();
            Host.FramesUntil(() => !File.Exists(scratch), "the file to be deleted");
            window.Close();
            Host.Frames(2);
        }

        /// <summary>The user reverts, then commits, and closes the commit window before each completes.</summary>
        [Fact]
        public void Commit_window_closed_before_a_revert_or_commit_completes_refreshes_without_an_exception()
        {
            string repo = Program.MakeRepository("revert-close"), changed = Path.Combine(repo, Program.ProjectFile(repo));
            string original = File.ReadAllText(changed);
            File.AppendAllText(changed, "\n// changed\n");
            Host.OpenProject(repo);

            Host.Command("source_control_commit");
            Window window = Host.FindWindow("SourceControlGitCommit");
            TableListBox unstaged = window.FindGadget<TableListBox>("unstaged_files");
            Host.FramesUntil(() => unstaged.Rows.Count == 1, "the changed file listed");
            unstaged.Select(0);
            ContextMenu.Of(unstaged.Rows[0]).RetrieveEntry("menu_revert").Click();
            // The log length is taken before closing the window, so the final check searches only
            // the messages written after the close.
            int logged = Log.GetLog().Length;
            window.Close();
            // The revert finishes after the window has closed; the file matching its original text
            // shows it ran.
            Host.FramesUntil(() => File.Exists(changed) && File.ReadAllText(changed) == original, "the revert");
            int done = PluginManager.Executed.Count(e => e.Key == "source_control_status_complete");
            Host.FramesUntil(() => PluginManager.Executed.Count(e => e.Key == "source_control_status_complete") > done, "the status after the revert");

            File.AppendAllText(changed, "\n// changed again\n");
            // Staging by hand gives the commit window one staged file to commit.
            Host.Git(repo, "add", "-A");
            Host.Command("source_control_commit");
            window = Host.FindWindow("SourceControlGitCommit");
            Host.FramesUntil(() => window.FindGadget<TableListBox>("staged_files").Rows.Count == 1, "the staged file listed");
            window.FindGadget<MultiLineTextBox>("commit_message").Text = "Change again";
            window.FindGadget<Button>("commit_commit").Click();
            window.Close();
            // An empty porcelain status means the commit took every staged change and left nothing
            // modified.
            Host.FramesUntil(() => Host.Git(repo, "status", "--porcelain").Trim().Length == 0, "the commit");
            done = PluginManager.Executed.Count(e => e.Key == "source_control_status_complete");
            Host.FramesUntil(() => PluginManager.Executed.Count(e => e.Key == "source_control_status_complete") > done, "the status after the commit");
            Assert.DoesNotContain("Exception in", Log.GetLog().Substring(logged));
        }

        /// <summary>
        /// 013 maps a file to the resource whose folder holds it: separators are normalised and
        /// only the first two parts name the folder; a path outside any resource changes nothing.
        /// </summary>
        [Fact]
        public void Status_update_maps_file_paths_to_their_resource()
        {
            int done = PluginManager.Executed.Count(e => e.Key == "source_control_status_complete");
            GMProject project = Host.OpenProject(Program.MakeRepository("mapping"));
            Host.FramesUntil(() => PluginManager.Executed.Count(e => e.Key == "source_control_status_complete") > done, "the status at load");
            ResourceBase player = project.FindResourceByName("obj_player"), sprite = project.FindResourceByName("spr_player");

            // The backslashes and the trailing slash are normalised away, and the
            // objects/obj_player part selects the resource.
            Command.execute("update_source_control_status", SourceControl.FileStatus.Modified, new List<string> { "objects\\obj_player\\Create_0.gml/" });
            // A leading slash is accepted as well, and FileStatus.Unknown shows up on the sprite
            // as NotInRepo.
            Command.execute("update_source_control_status", SourceControl.FileStatus.Unknown, new List<string> { "/sprites/spr_player/spr_player.yy", "datafiles/readme.txt" });
            Assert.Equal(ResourceSCMState.Modified, player.SCMState);
            Assert.Equal(ResourceSCMState.NotInRepo, sprite.SCMState);

            Command.execute("update_source_control_status", SourceControl.FileStatus.UnModified, new List<string> { "objects/obj_player/obj_player.yy" });
            // UnModified on one of the player's files resets the player to Unknown, while the
            // sprite keeps its earlier state.
            Assert.Equal(ResourceSCMState.Unknown, player.SCMState);
            Assert.Equal(ResourceSCMState.NotInRepo, sprite.SCMState);
        }
    }
}
