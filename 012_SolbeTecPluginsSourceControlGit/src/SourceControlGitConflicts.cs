/*
 * Shows a window listing the repository's Git merge conflicts and lets the user resolve the
 * selected one by taking their version, our version, or running an external merge tool. Tick
 * builds the window on the first tick, wires the buttons and the row context menu to the same
 * handlers, and rebuilds the list after the next layout pass whenever StatusUpdate has raised the
 * update flag. The window, table and menu are static, so every instance shares them. A tool merge
 * writes base, ours and theirs copies beside the conflicted file and defines macros the tool's
 * options can use. It then launches the tool, echoes its output to the console and, once the user
 * confirms success, marks the merge, deletes the copies and refreshes status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using global::Core.CoreOS.FileAPI;
using SolbeTec.Core;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Attributes;
using SolbeTec.FileAPI;
using SolbeTec.TextEditor;
using FendaRen;
using SCProcess = System.Diagnostics.Process;

namespace SolbeTec.Plugins.SourceControlGit
{
    [ModuleName("GIT Conflicts", "Handle conflicts with a GIT repository")]
    public class SourceControlGitConflicts : IModule, IDisposable
    {
        private ModulePackage m_ide;
        public ModulePackage Package { get { return m_ide; } }

        private static Window m_window;
        /// <summary>
        /// Each row's Tag holds its SourceControlGit.Conflict, which the resolve handlers read back
        /// from the first selected row.
        /// </summary>
        private static TableListBox m_conflicts;
        private static ContextMenu m_menu;
        /// <summary>
        /// Set by StatusUpdate and consumed by Tick, so several status completions between ticks
        /// cause only one rebuild.
        /// </summary>
        private bool m_needupdate = false;

        #region Basic Setup

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
                disposed = true;
        }

        ~SourceControlGitConflicts()
        {
            Dispose(false);
        }

        /// <summary>
        /// Because m_window is static, a non-null value here means another instance already created
        /// the window, so this instance deactivates itself.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;
            if (null != m_window)
            {
                PluginManager.DeactivatePlugin(typeof(SourceControlGitConflicts), this);
            }
        }

        #endregion Basic Setup

        #region Updating

        /// <summary>
        /// Only raises the flag; the rebuild happens on a later tick. Until Tick has found the
        /// table, nothing is recorded, but Tick calls this itself right after building the window.
        /// </summary>
        [SolbeTec.Plugins.Attributes.Function("source_control_conflict_status", "source_control_status_complete", "Get Full Git Status Updates", "command")]
        public void StatusUpdate()
        {
                if (null != m_conflicts)
                {
                    lock (m_conflicts)
                    {
                        m_needupdate = true;
                    }
                }
        }

        #endregion Updating

        #region Ticking

        [SolbeTec.Plugins.Attributes.Function("source_control_git_conflicts_tick", "ide_tick", "Tick the module...", "command")]
        public void Tick()
        {
            // While the window is closing, the tick neither rebuilds it nor refreshes the list.
            if (null != m_window && m_window.Closing)
                return;

            if (null == m_window)
            {
                m_window = m_ide.WindowManager.CreateLayout("SourceControlGitConflicts")[0] as Window;
                m_ide.WindowManager.AddWindow(m_window);
                m_ide.WindowManager.SetFocus(m_window, true, false, false);

                m_conflicts = m_window.FindGadget<TableListBox>("conflicts", true);
                // Without the table the rest of the setup is skipped; since m_window is already
                // set, later ticks will not try to create the window again.
                if (null == m_conflicts)
                    return;

                // Choosing a row enables the resolve buttons and clearing the selection disables
                // them, so the handlers below normally have a row to act on.
                m_conflicts.OnGadgetSelected += (GUIBase _gadget, int _index) =>
                {
                    ActiveMergeButtons(true);
                    return;
                };

                m_conflicts.OnSelectionCleared += () =>
                {
                    ActiveMergeButtons(false);
                    return;
                };

                // Clears the shared reference and deactivates the plugin when the window goes
                // away.
                m_window.OnDestroyed += (GUIBase gadget) =>
                {
                    PluginManager.DeactivatePlugin(typeof(SourceControlGitConflicts), this);
                    m_window = null;
                };

                // Menu entries and window buttons are bound to the same handlers, so
                // right-clicking a row offers the same three actions as the buttons.
                m_menu = m_ide.WindowManager.CreateLayout("SourceControlGitConflicts_Menu")[0] as ContextMenu;
                var theirsbutton = m_menu.RetrieveEntry("menu_theirs", true);
                if (null != theirsbutton)
                    theirsbutton.OnButtonClick += OnTheirsClick;

                var minebutton = m_menu.RetrieveEntry("menu_mine", true);
                if (null != minebutton)
                    minebutton.OnButtonClick += OnMineClick;

                var mergetoolbutton = m_menu.RetrieveEntry("menu_merge", true);
                if (null != mergetoolbutton)
                    mergetoolbutton.OnButtonClick += OnMergeClick;

                var theirs = m_window.FindGadget<Button>("theirs_button", true);

                if (null != theirs)
                    theirs.OnButtonClick += OnTheirsClick;

                var mine = m_window.FindGadget<Button>("mine_button", true);
                if (null != mine)
                    mine.OnButtonClick += OnMineClick;

                var merge = m_window.FindGadget<Button>("merge_button", true);
                if (null != merge)
                    merge.OnButtonClick += OnMergeClick;

                var mergeTool = m_window.FindGadget<Button>("mergetool_button", true);
                if (null != mergeTool)
                    mergeTool.OnButtonClick += OnMergeToolClick;

                // Requests the first fill of the freshly built list.
                StatusUpdate();
            }

            if (m_needupdate)
            {
                // Cleared before the deferred work is queued so it is queued once per request.
                m_needupdate = false;
                // The rebuild runs after the window manager's layout pass, and the handler unhooks
                // itself first so it runs only once.
                WindowManager.OnPostLayout += () =>
                {
                    WindowManager.OnPostLayout.RemoveThis();

                    ClearConflicts();

                    if (null == m_conflicts)
                        return;

                    // One single-column row per conflicted file, showing its filename.
                    foreach (SourceControlGit.Conflict confile in SourceControlGit.ConflictedFiles)
                    {
                        var cols = new GUIBase[] { new Label(confile.Filename) };
                        var laylist = new GridLayout[] { new GridLayout(100,
                                                             eGridLayoutMode.GRID_PROPORTIONAL_POINTY_PIXELS,
                                                                                                          false) };
                        var row = m_conflicts.AddRow(cols, laylist);
                        // Attaching the menu per row lets the context menu act on whichever row is
                        // selected.
                        m_menu.AttachToGadget(row, true);

                        row.Tag = confile;
                    }
                    // Row colouring and layout are refreshed once after all rows are added rather
                    // than per row.
                    m_conflicts.UpdateRowColouring();
                    m_conflicts.DirtyLayout();
                    return;
                };
            }
        }

        private void OnTheirsClick()
        {
            // Only the first selected row is resolved; with no selection nothing happens.
            if (0 == m_conflicts.GadgetSelections.Count)
                return;

            SourceControlGit.Conflict file = m_conflicts.GadgetSelections[0].Tag as SourceControlGit.Conflict;

            SourceControlAction act1 = new SourceControlAction("Git:UseTheirs", null);
            act1.UseTheirs(file.Filename);
            act1.End(true);

            // The list is emptied at once, and the full status request that follows lets it be
            // repopulated from the updated conflict data.
            ClearConflicts();

            SourceControlAction act2 = new SourceControlAction("SourceControlAction:OnTheirsClick", null);
            act2.Status(SourceControl.STATUS_ALL);
            act2.End(true);
        }

        private void OnMineClick()
        {
            // Same flow as OnTheirsClick, but keeps our side of the conflict.
            if (0 == m_conflicts.GadgetSelections.Count)
                return;

            SourceControlGit.Conflict file = m_conflicts.GadgetSelections[0].Tag as SourceControlGit.Conflict;

            SourceControlAction act1 = new SourceControlAction("Git:UseOurs", null);
            act1.UseOurs(file.Filename);
            act1.End(true);

            ClearConflicts();

            SourceControlAction act2 = new SourceControlAction("SourceControlAction:OnMineClick", null); act2.Status(SourceControl.STATUS_ALL);
            act2.End(true);
        }

        private void OnMergeClick()
        {
            if (0 == m_conflicts.GadgetSelections.Count)
                return;

            // With no merge tool configured, a warning is shown and closing it opens the
            // preferences at the Git merge section.
            if (string.IsNullOrEmpty(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Path))
            {
                MessageDialog dlg = MessageDialog.ShowWarning("sourcecontrolgit_externaltoolerror", "sourcecontrolgit_nomergetool");
                dlg.OnCloseComplete += () => { Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Merge"); };
            }
            else
            {
                SourceControlGit.Conflict conflict = m_conflicts.GadgetSelections[0].Tag as SourceControlGit.Conflict;
                // Stays true unless the tool is found and started, so a missing executable or a
                // failed start both fall through to the same warning.
                bool error = true;

                if (FileSystem.FileExists(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Path, null, null).wait() == FileError.OK)
                {
                    // Macros and the side files must exist before Options is expanded, so the
                    // tool's arguments can refer to scm_mine, scm_theirs, scm_base and scm_merged.
                    SetMacros(conflict);
                    SetFiles(conflict);

                    // Output is redirected so the tool's text can be read in the background task
                    // below; the working directory is the expanded repository path.
                    ProcessStartInfo info = new ProcessStartInfo()
                    {
                        FileName = FileSystem.PlatformSafePath(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Path),
                        Arguments = MacroExpansion.Expand(SourceControlGit.Preferences.MergeToolPathOptionsSetting.Options),
                        WorkingDirectory = FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath)),
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                    };
                    SCProcess process = new SCProcess() { StartInfo = info };

                    try
                    {
                        process.Start();

                        // Reads the tool's output character by character on a background task and
                        // writes one console line per newline or NUL. For "ab\ncd" it appends a
                        // and b, stops at the newline, reads c and writes "ab"; it then appends c
                        // and d, hits end of stream (-1), writes "cd" and leaves the outer loop.
                        Task.Run(() =>
                        {
                            StringBuilder builder = new StringBuilder();
                            int cur = process.StandardOutput.Read();
                            while (-1 != cur)
                            {
                                while (-1 != cur && 0 != cur && 10 != cur)
                                {
                                    builder.Append((char)cur);
                                    cur = process.StandardOutput.Read();
                                };
                                cur = process.StandardOutput.Read();
                                StudioConsole.WriteLine(eOutputStream.Information, builder.ToString());
                                builder.Clear();
                            }
                            return;
                        }).ConfigureAwait(false);

                        // The dialog asks whether the merge succeeded. Only a Yes records the
                        // merge, removes the side files and finalises it, with full status
                        // refreshes after removing the copies and again after finalising. The
                        // process is closed whatever the answer.
                        ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult result) =>
                        {
                            if (ConfirmDialog.eResult.Yes == result)
                            {
                                SourceControlAction action = new SourceControlAction("SourceControlAction:Merge", null);
                                action.Merge(conflict.Filename);
                                action.End(false);

                                ClearConflicts();
                                RemoveFiles(conflict);

                                SourceControlAction act2 = new SourceControlAction("SourceControlAction:OnMergeClick", null);
                                act2.Status(SourceControl.STATUS_ALL);
                                act2.End(false);

                                SourceControlAction action2 = new SourceControlAction("SourceControlAction:FinaliseMerge", null);
                                action2.FinaliseMerge();
                                action2.End(false);

                                SourceControlAction act3 = new SourceControlAction("SourceControlAction:OnMergeClick", null);
                                act3.Status(SourceControl.STATUS_ALL);
                                act3.End(false);
                            }
                            if (null != process)
                                process.Close();
                        }, "SCM_Successful_Merge", "Dialog_Confirm", null, true, -1, null, false);

                        // Reached once the process has started and the dialog is up; the outcome
                        // of the merge itself is decided in the dialog callback.
                        error = false;
                    }
                    catch (Exception e)
                    {
                        YYDebug.PrintException("Error calling MergeTool", e);
                        error = true;
                    }
                }
                if (error)
                {
                    MessageDialog dlg = MessageDialog.ShowWarning("sourcecontrolgit_externaltoolerror", "sourcecontrolgit_nomergetool");
                    dlg.OnCloseComplete += () => { Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Merge"); };
                }
            }
        }

        /// <summary>
        /// Any earlier definitions are removed before adding, so each merge sees this conflict's
        /// names. For Filename "src/a.txt", scm_mine is "src/a.txt.ours", scm_theirs
        /// "src/a.txt.theirs", scm_base "src/a.txt.base" and scm_merged "src/a.txt".
        /// </summary>
        private void SetMacros(SourceControlGit.Conflict conflict)
        {
            // Setup local macros for mine, theirs & base for external merge tool project
            if (MacroExpansion.IsDefined("scm_mine")) MacroExpansion.Remove("scm_mine");
            if (MacroExpansion.IsDefined("scm_theirs")) MacroExpansion.Remove("scm_theirs");
            if (MacroExpansion.IsDefined("scm_base")) MacroExpansion.Remove("scm_base");
            if (MacroExpansion.IsDefined("scm_merged")) MacroExpansion.Remove("scm_merged");

            MacroExpansion.Add("scm_mine", string.Format("{0}.ours", conflict.Filename));
            MacroExpansion.Add("scm_theirs", string.Format("{0}.theirs", conflict.Filename));
            MacroExpansion.Add("scm_base", string.Format("{0}.base", conflict.Filename));
            MacroExpansion.Add("scm_merged", string.Format("{0}", conflict.Filename));
        }

        /// <summary>
        /// Writes the ancestor, ours and theirs contents to the files named by SetMacros, resolved
        /// against the repository root, so the tool receives three real files.
        /// </summary>
        private void SetFiles(SourceControlGit.Conflict conflict)
        {
            string RepoPathTemp = FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath));
            string baseFileName = MacroPath.Combine(RepoPathTemp, string.Format("{0}.base", conflict.Filename));
            string ourFileName = MacroPath.Combine(RepoPathTemp, string.Format("{0}.ours", conflict.Filename));
            string theirFileName = MacroPath.Combine(RepoPathTemp, string.Format("{0}.theirs", conflict.Filename));

            SaveFile(conflict.Ancestor, baseFileName);
            SaveFile(conflict.Ours, ourFileName);
            SaveFile(conflict.Theirs, theirFileName);
        }

        /// <summary>
        /// Deletes the same three side files SetFiles creates, built from the same names so the two
        /// stay in step.
        /// </summary>
        private void RemoveFiles(SourceControlGit.Conflict conflict)
        {
            string RepoPathTemp = FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath));
            string baseFileName = MacroPath.Combine(RepoPathTemp, string.Format("{0}.base", conflict.Filename));
            string ourFileName = MacroPath.Combine(RepoPathTemp, string.Format("{0}.ours", conflict.Filename));
            string theirFileName = MacroPath.Combine(RepoPathTemp, string.Format("{0}.theirs", conflict.Filename));

            FileSystem.DeleteFile(baseFileName, null, null, 0, null);
            FileSystem.DeleteFile(ourFileName, null, null, 0, null);
            FileSystem.DeleteFile(theirFileName, null, null, 0, null);
        }

        /// <summary>
        /// An empty or null blob writes no file, so that side has no copy for the tool. The write
        /// is awaited, and if the file is open in the text editor its buffer is set to the same
        /// text.
        /// </summary>
        private void SaveFile(string blob, string path)
        {
            if (String.IsNullOrEmpty(blob))
                return;

            FileSystem.WriteText(path, blob, eFileMode.WRITE).wait();
            Document doc = TextEditorManager.FindDocument(path);
            if (doc != null)
            {
                doc.SetText(blob);
            }
        }

        /// <summary>
        /// Lets the user set the merge tool's path and options directly.
        /// </summary>
        private void OnMergeToolClick()
        {
            Command.execute("open_prefs_tree", "machine.Plugins.Source Control (Git).Merge");
        }

        private void ClearConflicts()
        {
            // Locks on the same table object StatusUpdate uses while raising the flag.
            lock (m_conflicts)
                m_conflicts.RemoveAllListItems(false);

            // Emptying the list also drops any selection, so the resolve buttons are disabled to
            // match.
            ActiveMergeButtons(false);
        }

        /// <summary>
        /// Looks the buttons up by name on each call; any that the layout lacks are skipped. The
        /// buttons are disabled when _status is false.
        /// </summary>
        private void ActiveMergeButtons(bool _status)
        {
            Button theirsbutton = m_window.FindGadget<Button>("theirs_button", true);
            if (null != theirsbutton)
                theirsbutton.Deactivated = !_status;

            Button minebutton = m_window.FindGadget<Button>("mine_button", true);
            if (null != minebutton)
                minebutton.Deactivated = !_status;

            Button mergebutton = m_window.FindGadget<Button>("merge_button", true);
            if (null != mergebutton)
                mergebutton.Deactivated = !_status;
        }

        #endregion Ticking

        #region Project Close

        /// <summary>
        /// Closes the conflicts window with the project-closed reason when the project layout
        /// closes.
        /// </summary>
        [SolbeTec.Plugins.Attributes.Function("close_sourcecontrolgit_conflicts", "close_project_layout", "Close Source Control (Git) Conflicts", "function")]
        public void OnProjectClose()
        {
            if (null != m_window)
                m_window.Close(eWindowCloseReason.PROJECT_CLOSED);
        }

        #endregion Project Close
    }
}
