/*
 * Feeds hand-built git output to the plug-in's static parsers and checks the lists they return.
 * Status text is NUL-separated porcelain entries whose two letters give the index and work-tree
 * state. In the log text, 0x1E separates records and 0x1F separates fields, and each record ends
 * with a NUL-separated name-status file list.
 */
using System.Linq;
using Xunit;
using Git = SolbeTec.Plugins.SourceControlGit.SourceControlGit;

namespace SourceControlGit.Tests
{
    /// <summary>The reading of git's status and log output the plug-in's lists rest on.</summary>
    public class GitOutputTests
    {
        [Fact]
        public void Status_entries_go_to_staged_unstaged_new_deleted_and_conflicted()
        {
            // The entry after the rename, old.gml, is its source path and must not count as an
            // entry of its own; the ignored entry lands in no list.
            string output = string.Join("\0", "M  staged.gml", " M changed.gml", "MM both.gml", "A  added.gml", " D gone.gml",
                "?? new folder/new.gml", "UU edited.gml", "AA twice.gml", "DU deleted_by_us.gml", "R  renamed.gml", "old.gml", "!! ignored.gml", "");

            Git.StatusLists lists = Git.ParseStatus(output);

            // both.gml has M in both columns, so it appears in both Staged and Modified.
            Assert.Equal(new[] { "staged.gml", "both.gml", "added.gml", "renamed.gml" }, lists.Staged);
            Assert.Equal(new[] { "changed.gml", "both.gml" }, lists.Modified);
            Assert.Equal(new[] { "gone.gml" }, lists.Deleted);
            Assert.Equal(new[] { "new folder/new.gml" }, lists.Added);
            // UU, AA and DU are all unmerged states, so all three go to Conflicted rather than to
            // Staged or Deleted.
            Assert.Equal(new[] { "edited.gml", "twice.gml", "deleted_by_us.gml" }, lists.Conflicted);
        }

        [Fact]
        public void Log_records_give_commits_with_message_and_files()
        {
            string output = "\x1e" + "1111111aaaa\x1f" + "Ann\x1f" + "2026-12-13 10:00:00 +0000\x1f" + "Subject line\n\nBody text\n\x1f" + "\0\nM\0objects/a.gml\0D\0b.gml\0"
                          + "\x1e" + "2222222bbbb\x1f" + "Bob\x1f" + "2026-12-12 09:00:00 +0000\x1f" + "First\n\x1f" + "\0\nA\0objects/a.gml\0";

            var commits = Git.ParseLog(output);

            Assert.Equal(new[] { "1111111aaaa", "2222222bbbb" }, commits.Select(c => c.Sha));
            Assert.Equal("Subject line\n\nBody text", commits[0].Message);
            // ShortMessage is the first line of the message, and Message drops the trailing
            // newline.
            Assert.Equal("Subject line", commits[0].ShortMessage);
            Assert.Equal("Ann", commits[0].Author);
            Assert.Equal(new[] { "M objects/a.gml", "D b.gml" }, commits[0].FilesChanged.Select(f => f.Status + " " + f.Filename));
            Assert.Equal(new[] { "A objects/a.gml" }, commits[1].FilesChanged.Select(f => f.Status + " " + f.Filename));
        }
    }
}
