/*
 * Runs a commit window for a Git repository. It lists staged and unstaged files in two tables of
 * at most 100 rows per page, and lets the user stage, unstage, revert or delete entries and commit
 * with a message. Initialise builds the window and calls StatusAll, which queues a status action
 * and locks every button. StatusUpdate then copies the file sets from SourceControlGit into static
 * lists, unlocks the buttons and raises change flags. Tick turns those flags into a one-shot
 * rebuild of the table rows after the next render. Every action's completion calls StatusAll
 * again, so the lock, refresh and rebuild cycle repeats after each change.
 */
using System;
using System.Collections.Generic;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Gadgets;
using SolbeTec.Core.Utils.SourceControl;

using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.SourceControlGit
{
    [ModuleName("GIT Commit", "Commit changes to a GIT repository")]
    public class SourceControlGitCommit : IModule, IDisposable
    {
        /// <summary>
        /// Page size for both tables. For example, with 250 entries the pages start at 0, 100 and
        /// 200, and the last page shows 50 rows.
        /// </summary>
        private const int ITEM_COUNT = 100;
        private static Window           m_window            = null;
        private static MultiLineTextBox m_message           = null;
        private static TableListBox     m_staged            = null;
        private static TableListBox     m_unstaged          = null;
        private static ContextMenu      m_unstaged_menu     = null;
        /// <summary>
        /// Paths shown in the staged table. The entry at the same index in m_itemsToStageStatus is
        /// the marker printed before the path, so both lists are always cleared and appended
        /// together.
        /// </summary>
        private static List<string>     m_itemsToStage      = new List<string>();
        private static List<string>     m_itemsToStageStatus= new List<string>();
        /// <summary>
        /// Paths shown in the unstaged table, paired by index with m_itemsToUnStageStatus in the
        /// same way as the staged pair.
        /// </summary>
        private static List<string>     m_itemsToUnStage    = new List<string>();
        private static List<string>     m_itemsToUnStageStatus = new List<string>();
        /// <summary>
        /// Index of the first entry on the current page of each table. It is only changed in steps
        /// of ITEM_COUNT by the paging handlers.
        /// </summary>
        private static int              m_stagedStart       = 0;
        private static int              m_unstagedStart     = 0;
        /// <summary>
        /// When set, the next Tick schedules a row rebuild for that table and clears the flag.
        /// StatusUpdate and the paging handlers set it.
        /// </summary>
        private static bool             m_stagedChanges     = false;
        private static bool             m_unstagedChanges   = false;
        private ModulePackage           m_ide               = null;

        private static Label  m_stagedPageLabel   = null;
        private static Label  m_unstagedPageLabel = null;
        private static Button m_stagedLeft        = null;
        private static Button m_stagedRight       = null;
        private static Button m_unstagedLeft      = null;
        private static Button m_unstagedRight     = null;
    
        public ModulePackage    Package     { get { return m_ide; } }
        
        private bool        disposed = false;


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    
        /// <summary>
        /// Only records that disposal ran. The finalizer passes false and Dispose passes true, but
        /// both take the same path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~SourceControlGitCommit()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Builds the window from the SourceControlGit layouts and wires every handler. It ends
        /// with StatusAll, so the tables first appear empty with their labels set to Loading until
        /// status results arrive.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // An open window means another instance already owns the shared static state. This
            // instance deactivates itself instead of building a second window.
            if (null != m_window)
            {
                PluginManager.DeactivatePlugin(typeof(SourceControlGitCommit), this);
                return;
            }

            m_ide = _ide;

            // Any change on disk starts a new full status query. The handler is removed in
            // OnCloseComplete.
            FileSystem.OnFilesChanged               += OnFilesChanged;

            // The layout's first element is taken as the window. The commit and cancel buttons are
            // wired without a null check, while the stage and unstage buttons below are wired only
            // if the layout contains them.
            m_window                = m_ide.WindowManager.CreateLayout("SourceControlGitCommit")[0] as Window;
                                      m_window.FindGadget<Button>("commit_commit", true).OnButtonClick  += Ok_OnClick;
                                      m_window.FindGadget<Button>("commit_cancel", true).OnButtonClick  += Cancel_OnClick;
            
            Button unstageAllButton   = m_window.FindGadget<Button>("unstage_all", true);
            Button unstageSelectedButton = m_window.FindGadget<Button>("unstage_selected", true);
            Button stageAllButton     = m_window.FindGadget<Button>("stage_all", true);
            Button stageSelectedButton = m_window.FindGadget<Button>("stage_selected", true);

            if (null != unstageAllButton)  { unstageAllButton.OnButtonClick  += OnUnstageAll; }
            if (null != unstageSelectedButton) { unstageSelectedButton.OnButtonClick += OnUnstageSelected; }
            if (null != stageAllButton)    { stageAllButton.OnButtonClick    += OnStageAll; }
            if (null != stageSelectedButton)   { stageSelectedButton.OnButtonClick   += OnStageSelected; }



            // The page labels and arrows are kept in fields because the paging, locking and
            // unlocking code reaches them directly rather than looking them up each time.
            m_stagedPageLabel   = m_window.FindGadget<Label >("staged_page", true);
            m_stagedLeft        = m_window.FindGadget<Button>("staged_page_left", true);
            m_stagedRight       = m_window.FindGadget<Button>("staged_page_right", true);

            m_unstagedPageLabel = m_window.FindGadget<Label >("unstaged_page", true);
            m_unstagedLeft      = m_window.FindGadget<Button>("unstaged_page_left", true);
            m_unstagedRight     = m_window.FindGadget<Button>("unstaged_page_right", true);

            if (null != m_stagedLeft)    { m_stagedLeft.OnButtonClick    += OnStagedPageLeft; }
            if (null != m_stagedRight)   { m_stagedRight.OnButtonClick   += OnStagedPageRight; }
            if (null != m_unstagedLeft)  { m_unstagedLeft.OnButtonClick  += OnUnstagedPageLeft; }
            if (null != m_unstagedRight) { m_unstagedRight.OnButtonClick += OnUnstagedPageRight; }


            m_staged            = m_window.FindGadget<TableListBox>("staged_files", true);
            m_unstaged          = m_window.FindGadget<TableListBox>("unstaged_files", true);
            m_message           = m_window.FindGadget<MultiLineTextBox>("commit_message", true);

            // With ForceCommitState set, the message starts filled in, so Ok_OnClick skips the
            // empty-message prompt. UnlockAllButtons also enables commit in this state even with
            // nothing staged.
            m_message.Text      = SourceControlGit.ForceCommitState ? "Resolved conflicts." : string.Empty; 
            
            if (null != m_staged)
            {
                // MultiSelect lets GadgetSelections return several rows, so the selected-stage,
                // selected-unstage, revert and delete handlers can act on many paths at once.
                m_staged.MultiSelect = true;
            }

            if (null != m_unstaged)
            {
                m_unstaged.MultiSelect = true;
            }

            m_ide.WindowManager.AddWindow(m_window);
            m_ide.WindowManager.SetFocus(m_window);
	        // Clearing these references turns the null guards in StatusUpdate, Tick,
	        // LockAllButtons and the selection handlers into early exits once the window has gone.
	        // It also lets a later Initialise build a new window.
	        m_window.OnCloseComplete += ()=>
		        {
			        m_window = null;
			        m_message = null;
			        m_staged = null;
			        m_unstaged = null;

			        PluginManager.DeactivatePlugin(typeof(SourceControlGitCommit), this);
			        FileSystem.OnFilesChanged -= OnFilesChanged;
		        };
            // The context menu holds revert, delete and revert-all. Tick attaches it to each
            // unstaged row as the rows are rebuilt.
            m_unstaged_menu                               = m_ide.WindowManager.CreateLayout("SourceControlGitCommit_Menu")[0] as ContextMenu;
            m_unstaged_menu.RetrieveEntry("menu_revert", true).OnButtonClick     += OnRevertClick;
            m_unstaged_menu.RetrieveEntry("menu_delete", true).OnButtonClick     += OnDeleteClick;
            m_unstaged_menu.RetrieveEntry("menu_revert_all", true).OnButtonClick += OnRevertAllClick;

            // Update the staged and unstaged lists
            StatusAll();
        }

        /// <summary>
        /// Both path lists are ignored. Any change triggers the same full status refresh.
        /// </summary>
        private void OnFilesChanged(IReadOnlyList<string> _changed, IReadOnlyList<string> _deleted)
        {
            StatusAll();
        }

        /// <summary>
        /// Moves back one page, clamped at zero. For example, a start of 200 becomes 100. Setting
        /// the flag makes the next Tick rebuild the rows for the new page.
        /// </summary>
        private void OnStagedPageLeft()
        {
            if (m_stagedStart == 0) { return; }

            m_stagedStart   = Math.Max(0, m_stagedStart - ITEM_COUNT);
            m_stagedChanges = true;

            UpdateStagedPage();
        }

        /// <summary>
        /// Moves forward only when a further page exists. With 250 entries and a start of 100, idx
        /// is 200, which is below 250, so the page moves. From a start of 200, idx is 250, so
        /// nothing changes.
        /// </summary>
        private void OnStagedPageRight()
        {
            int idx = Math.Min(m_itemsToStage.Count, m_stagedStart + ITEM_COUNT);
            if (idx >= m_itemsToStage.Count) { return; }

            m_stagedStart   = idx;
            m_stagedChanges = true;

            UpdateStagedPage();
        }

        
        /// <summary>
        /// Same clamped step back as OnStagedPageLeft, applied to the unstaged table.
        /// </summary>
        private void OnUnstagedPageLeft()
        {
            if (m_unstagedStart == 0) { return; }

            m_unstagedStart   = Math.Max(0, m_unstagedStart - ITEM_COUNT);
            m_unstagedChanges = true;

            UpdateUnstagedPage();
        }

        /// <summary>
        /// Same forward check as OnStagedPageRight, applied to the unstaged list count.
        /// </summary>
        private void OnUnstagedPageRight()
        {
            int idx = Math.Min(m_itemsToUnStage.Count, m_unstagedStart + ITEM_COUNT);
            if (idx >= m_itemsToUnStage.Count) { return; }

            m_unstagedStart   = idx;
            m_unstagedChanges = true;

            UpdateUnstagedPage();            
        }

        /// <summary>
        /// Writes the caption "start - end / total" and enables each arrow only if it can move.
        /// With 250 entries and a start of 100, the caption reads "100 - 200 / 250" and both arrows
        /// are active. With an empty list it reads "0 - 0 / 0" and both arrows are deactivated.
        /// </summary>
        private void UpdateStagedPage()
        {
            if (null == m_stagedPageLabel) { return; }
            if (null == m_window) { return; }

            int end = Math.Min(m_itemsToStage.Count, m_stagedStart + ITEM_COUNT);

            // Clears the Loading key that LockAllButtons set before the numeric caption is
            // written.
            m_stagedPageLabel.LocalisationCaption = "";
            m_stagedPageLabel.Caption   = m_stagedStart + " - " + end + " / " + m_itemsToStage.Count;
            
            if (0 == m_stagedStart)
            {
                m_stagedLeft.Deactivated = true;
            }
            else
            {
                m_stagedLeft.Deactivated = false;
            }

            if (end >= m_itemsToStage.Count)
            {
                m_stagedRight.Deactivated = true;
            }
            else
            {
                m_stagedRight.Deactivated = false;
            }
        }

        /// <summary>
        /// Mirrors UpdateStagedPage for the unstaged label and arrows.
        /// </summary>
        private void UpdateUnstagedPage()
        {
            if (null == m_unstagedPageLabel) { return; }
            if (null == m_window) { return; }

            int end = Math.Min(m_itemsToUnStage.Count, m_unstagedStart + ITEM_COUNT);

            m_unstagedPageLabel.LocalisationCaption = "";
            m_unstagedPageLabel.Caption   = m_unstagedStart + " - " + end + " / " + m_itemsToUnStage.Count;
            
            if (0 == m_unstagedStart)
            {
                m_unstagedLeft.Deactivated = true;
            }
            else
            {
                m_unstagedLeft.Deactivated = false;
            }

            if (end >= m_itemsToUnStage.Count)
            {
                m_unstagedRight.Deactivated = true;
            }
            else
            {
                m_unstagedRight.Deactivated = false;
            }
        }

        /// <summary>
        /// Unstages everything by passing the single path "*". It does nothing when the staged list
        /// is empty. The buttons stay locked until StatusUpdate unlocks them after the refresh.
        /// </summary>
        private void OnUnstageAll()
        {
            if (0 == m_itemsToStage.Count) { return; }

            LockAllButtons();
            SourceControlAction removeFromRepo = new SourceControlAction("SourceControlAction:UnStageSelected", null);
            removeFromRepo.RemoveFromRepository(new List<string>() {"*"});

            // Every action here follows the same order: construct it, queue the operation,
            // subscribe to OnCompleted, then call End.
            removeFromRepo.OnCompleted += (string _res, object _uD) =>
            {
                StatusAll();
            };

            removeFromRepo.End();
        }

        /// <summary>
        /// Collects the row tags of the selected staged rows and unstages only those paths.
        /// </summary>
        private void OnUnstageSelected()
        {
            if (null == m_staged) { return; }

            List<string> selections = new List<string>();
            foreach (var header in m_staged.GadgetSelections)
            {
                // Backslashes become forward slashes, so a tag such as "src\a.cs" is sent as
                // "src/a.cs". Tags are strings because Tick sets each row's Tag from the item
                // list.
                selections.Add((header.Tag as string).Replace("\\","/"));
            }

            // With no selection the handler returns before locking, so the buttons stay usable.
            if (0 == selections.Count) { return; }

            LockAllButtons();
            SourceControlAction removeFromRepo = new SourceControlAction("SourceControlAction:UnStage", null);
            removeFromRepo.RemoveFromRepository(selections);
            removeFromRepo.OnCompleted += (string _res, object _uD) =>
                                           {
                                               StatusAll();
                                           };
            removeFromRepo.End();
        }

        /// <summary>
        /// Stages every unstaged change with "*". It does nothing when the unstaged list is empty.
        /// </summary>
        private void OnStageAll()
        {
            if (0 == m_itemsToUnStage.Count) { return; }

            LockAllButtons();

            SourceControlAction removeFromRepo = new SourceControlAction("SourceControlAction:StageAll", null);
            removeFromRepo.AddToRepository(new List<string>() {"*"});

            removeFromRepo.OnCompleted += (string _res, object _uD) =>
            {
                StatusAll();
            };

            removeFromRepo.End();
        }

        /// <summary>
        /// Stages only the selected unstaged rows, with the same slash conversion and
        /// empty-selection exit as OnUnstageSelected.
        /// </summary>
        private void OnStageSelected()
        {
            if (null == m_unstaged) { return; }

            List<string> selections = new List<string>();
            foreach (var header in m_unstaged.GadgetSelections)
            {
                selections.Add((header.Tag as string).Replace("\\","/"));
            }

            if (0 == selections.Count) { return; }

            LockAllButtons();
            SourceControlAction removeFromRepo = new SourceControlAction("SourceControlAction:StageSelected", null);
            removeFromRepo.AddToRepository(selections);
            removeFromRepo.OnCompleted += (string _res, object _uD) =>
                                          {
                                              StatusAll();
                                          };
            removeFromRepo.End();
        }
        
        /// <summary>
        /// Deactivates every action and paging button and sets both page labels to Loading. It then
        /// empties both tables, so no stale row can be selected while an action runs.
        /// </summary>
        private void LockAllButtons()
        {
            DeactivateButton("stage_all",           true);
            DeactivateButton("commit_commit",       true);
            DeactivateButton("commit_cancel",       true);
            DeactivateButton("unstage_all",         true);
            DeactivateButton("stage_selected",      true);
            DeactivateButton("staged_page_left",    true);
            DeactivateButton("unstage_selected",    true);
            DeactivateButton("staged_page_right",   true);
            DeactivateButton("unstaged_page_left",  true);
            DeactivateButton("unstaged_page_right", true);

            m_stagedPageLabel.LocalisationCaption = "Loading";
            m_unstagedPageLabel.LocalisationCaption = "Loading";


            // Rows come back only when Tick rebuilds them after StatusUpdate or a page change sets
            // the change flags. Once the window has closed the lists are null and nothing is
            // cleared.
            if (null == m_unstaged || null == m_staged) { return; }

            lock (m_unstaged)
            {
                m_unstaged.RemoveAllListItems();
            }

            lock (m_staged)
            {
                m_staged.RemoveAllListItems();
            }
        }

        /// <summary>
        /// Re-enables all buttons. Commit stays deactivated unless at least one file is staged or
        /// ForceCommitState is set; for example, with zero staged and no forced state, only commit
        /// remains locked. The staged arrows are corrected straight after by UpdateStagedPage in
        /// the same post-layout handler.
        /// </summary>
        private void UnlockAllButtons()
        {
            var canCommit = (0 < m_itemsToStage.Count || SourceControlGit.ForceCommitState);
            DeactivateButton("stage_all",           false);
            DeactivateButton("commit_commit",       !canCommit);
            DeactivateButton("commit_cancel",       false);
            DeactivateButton("unstage_all",         false);
            DeactivateButton("stage_selected",      false);
            DeactivateButton("staged_page_left",    false);
            DeactivateButton("unstage_selected",    false);
            DeactivateButton("staged_page_right",   false);
            DeactivateButton("unstaged_page_left",  false);
            DeactivateButton("unstaged_page_right", false);
        }

        /// <summary>
        /// Locks or unlocks the button based on the given boolean.
        /// </summary>
        /// <param name="buttonName">Name of the button to lock/unlock.</param>
        /// <param name="deactivate">Locks the button if true, unlocks the button if false.</param>
        private void DeactivateButton(string buttonName, bool deactivate)
        {
            // An empty name is ignored. The null-conditional lookup makes the call do nothing once
            // the window reference has been cleared on close.
            if (string.IsNullOrEmpty(buttonName))
            {
                return;
            }

            Button BTN = m_window?.FindGadget<Button>(buttonName, true);
            if (null == BTN)
            {
                return;
            }
            BTN.Deactivated = deactivate;
        }

        /// <summary>
        /// Reverts the selected unstaged rows, passing their tags unchanged, then refreshes status
        /// when the action completes.
        /// </summary>
        private void OnRevertClick()
        {
            if (null == m_unstaged) { return; }

            List<string> items = new List<string>();
            foreach (var header in m_unstaged.GadgetSelections)
            {
                items.Add(header.Tag as string);
            }

            SourceControlAction revertAction = new SourceControlAction("SourceControlAction:OnRevertClick", null);
            revertAction.RevertPaths(items);
            revertAction.OnCompleted += (string _res, object _uD) =>
            {
                StatusAll();
            };
            revertAction.End();
        }

        /// <summary>
        /// Deletes the selected unstaged entries from disk and refreshes status once every delete
        /// has run.
        /// </summary>
        private void OnDeleteClick()
        {
            if (null == m_unstaged) { return; }

            var paths = new List<string>();

            // Each row contributes one path, so the path list matches the selection in size and
            // order.
            foreach (var header in m_unstaged.GadgetSelections)
            {
                // Tags are relative to the repository, so each one is expanded against its folder
                // and made platform-safe before deletion.
                paths.Add(FileSystem.PlatformSafePath(MacroExpansion.Expand(SourceControlGit.RepoPath + "/" + header.Tag)));
            }

            SourceControlAction deleteAction = new SourceControlAction("SourceControlAction:OnDeleteClick", null);
            foreach (string path in paths)
            {
                 // A path without an extension goes down the directory branch. For example,
                 // ".../build" is deleted as a directory and ".../main.cs" as a file.
                 if (string.Empty == MacroPath.GetExtension(path))
                 {
                     deleteAction.DeleteDirectory(path);
                 }
                 else
                 {
                     deleteAction.DeleteFile(path);
                 }
            }

            // A single completion handler covers all the queued deletes.
            deleteAction.OnCompleted += (_res, _uD) =>
                                        {
                                            StatusAll();
                                        };
            deleteAction.End();
        }

        /// <summary>
        /// Reverts every change with "*" and needs no selection.
        /// </summary>
        private void OnRevertAllClick()
        {
            SourceControlAction revertAction = new SourceControlAction("SourceControlAction:OnRevertAllClick", null);
            revertAction.RevertPaths(new List<string>() {"*"});
            revertAction.OnCompleted += (string _res, object _uD) =>
                                        {
                                            StatusAll();
                                        };
            revertAction.End();
        }


        /// <summary>
        /// Only an exactly empty message triggers the prompt; whitespace counts as text. Commit
        /// then runs only on CONFIRM, and any other answer leaves the window open and unchanged.
        /// </summary>
        private void Ok_OnClick()
        {
            if (string.Empty == m_message.Text)
            {
                ConfirmDialog.ShowDialog("YesNoDialog", _res =>
                {
                    if (_res == ConfirmDialog.eResult.CONFIRM)
                    {
                        OnCommit();
                    }

                },"SourceControlGit_NoCommitMessage", "Dialog_Confirm");
                return;
            }
            OnCommit();
        }

        /// <summary>
        /// Locks the UI and commits with the current message. On completion it refreshes status and
        /// then closes the window. The null-conditional close covers a window that was already
        /// closed in the meantime.
        /// </summary>
        private void OnCommit()
        {
            LockAllButtons();

            SourceControlAction commitAction = new SourceControlAction("SourceControlAction:Commit_Ok", null);
            commitAction.Commit(m_message.Text);
            commitAction.OnCompleted += (string _res, object _uD) =>
                                        {
                                            StatusAll();
                                            m_window?.Close();
                                        };
            commitAction.End();
        }

        /// <summary>
        /// Closing raises OnCloseComplete, which clears the shared references and unhooks the
        /// file-change handler.
        /// </summary>
        private void Cancel_OnClick()
        {
            m_window.Close();
        }
    
        /// <summary>
        /// Queues a full status query and locks the UI. The results come back through StatusUpdate,
        /// which refills the lists and unlocks the buttons.
        /// </summary>
        public void StatusAll()
        {
            SourceControlAction action = new SourceControlAction("SourceControlAction:Status", null);
            action.Status(SourceControl.STATUS_ALL);
            action.End();

            LockAllButtons();
        }

        
        /// <summary>
        /// With a non-empty RelativeProjectPath, paths outside that prefix are dropped and kept
        /// paths retain the prefix. For example, with prefix "game/", "game/a.cs" is kept as is and
        /// "tools/b.cs" is skipped. With an empty prefix, removing zero characters leaves the path
        /// unchanged.
        /// </summary>
        private void AddFileToList(string _status, string _filepath, List<string> _fileList, List<string> _statusList)
        {

            if (string.Empty != SourceControlGit.RelativeProjectPath)
            {
                if (false == _filepath?.StartsWith(SourceControlGit.RelativeProjectPath))
                {
                    return;
                }
            }
            else
            {
                _filepath = _filepath.Remove(0, SourceControlGit.RelativeProjectPath.Length);
            }



            // Appending to both lists together keeps a path and its marker at the same index.
            _fileList.Add(_filepath);
            _statusList.Add(_status);
        }

        /// <summary>
        /// Refills both item lists from the SourceControlGit status sets. Staged files are marked
        /// "[...]". Unstaged files are marked "[M]", "[+]", "[-]" and "[C]" in that order, so
        /// modified files fill the first pages. The method returns early once the window's tables
        /// are gone.
        /// </summary>
        [Function("source_control_commit_status_complete", "source_control_status_complete", "Get Full Git Status Updates", "command")]
        public void StatusUpdate()
        {
            if (null == m_unstaged || null == m_staged) { return; }

            // Tick's deferred rebuild takes the same lock while it reads these lists, so it never
            // sees a half-filled pair.
            lock (m_itemsToStage)
            {
            m_itemsToStage.Clear();
            m_itemsToStageStatus.Clear();

                foreach (var staged in SourceControlGit.StagedFiles)
                {
                    AddFileToList("[...]", staged, m_itemsToStage, m_itemsToStageStatus);
                }
            }

            lock(m_itemsToUnStage)
            {
            m_itemsToUnStage.Clear();
            m_itemsToUnStageStatus.Clear();

                foreach (var unstaged in SourceControlGit.ModifiedFiles)
                {
                    AddFileToList("[M]", unstaged, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
                foreach (var unstaged in SourceControlGit.AddedFiles)
                {
                    AddFileToList("[+]", unstaged, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
                foreach (var unstaged in SourceControlGit.DeletedFiles)
                {
                    AddFileToList("[-]", unstaged, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
                foreach (SourceControlGit.Conflict conflict in SourceControlGit.ConflictedFiles)
                {
                    AddFileToList("[C]", conflict.Filename, m_itemsToUnStage, m_itemsToUnStageStatus);
                }
            }

            // Each post-layout handler removes itself on its first run, so it fires only once per
            // status update. This first one blanks the status label if the window is still open.
            WindowManager.OnPostLayout += ()=>
            {
                WindowManager.OnPostLayout.RemoveThis();

                if (null == m_window) { return; }

                Label transitionText = m_window.FindGadget<Label>("status", true);
                if (null != transitionText)
                {
                    transitionText.LocalisationCaption = "";
                    transitionText.Caption = "";
                }

            };

            // Unlocking waits for the next layout, so the buttons return only after this update
            // has been laid out. UpdateStagedPage then sets the staged arrows from the new counts.
            WindowManager.OnPostLayout += ()=>
            {
                WindowManager.OnPostLayout.RemoveThis();

                UnlockAllButtons();
                UpdateStagedPage();
            };

            // The unstaged caption updates immediately, while the staged caption waits for the
            // post-layout handler above. Raising both flags makes the next Tick rebuild both
            // tables.
            UpdateUnstagedPage();
            m_stagedChanges   = true;
            m_unstagedChanges = true;
        } // End StatusUpdate()
        
    
        /// <summary>
        /// Skips while the window is closing. For each raised flag it clears the flag and schedules
        /// a one-shot post-render rebuild of that table's current page. A missing staged table
        /// returns before the unstaged branch is reached.
        /// </summary>
        [Function("source_control_git_commit_tick", "ide_tick", "Tick the module", "command")]
        public void Tick()
        {
            if (null != m_window && true == m_window.Closing) { return; }


            if (m_stagedChanges)
            {
                if (null == m_staged) { return; }

                m_stagedChanges = false;

                // The rebuild is deferred to the table's own post-render, and the handler removes
                // itself so each flag produces one rebuild.
                m_staged.OnPostRender += (_deltatime, _contentArea) =>
                {
                    m_staged.OnPostRender.RemoveThis();
                    lock(m_itemsToStage)
                    {
                        m_staged.RemoveAllListItems();

                        int end     = Math.Min(m_itemsToStage.Count, m_stagedStart + ITEM_COUNT);

                        for (int i = m_stagedStart; i < end; ++i)
                        {
                            // Row text is the marker followed by the path, for example "[M]
                            // src/a.cs".
                            Label itemLabel = new Label(m_itemsToStageStatus[i] + " " + m_itemsToStage[i]);
                            itemLabel.HandleMouseEvents = false;
                            GUIBase[] items = new GUIBase[] { itemLabel };
                            GridLayout[] itemLayout = new GridLayout[]
                            {
                                new GridLayout(100, eGridLayoutMode.PERCENTAGE)
                            };
                            
                            
                            TableRow row = m_staged.AddRow(items, itemLayout);

                            // The tag carries the repository path that the selection handlers and
                            // Diff read back.
                            row.Tag = m_itemsToStage[i];

                            // Double-clicking a row opens a diff for that row's path.
                            row.OnMouseLeftDoubleClick += (_x, _y, _buttons) =>
                            {
                                var ssca =  new SourceControlAction("SourceControlGit:Diff", null);
                                ssca.Diff(row.Tag as string, null);
                                ssca.End();
                            };
                        }

                        // Row colouring is recalculated once, after all rows of the page exist.
                        m_staged.UpdateRowColouring();

                        m_staged.DirtyLayout();
                    }
                };
            }

            


            if (m_unstagedChanges)
            {
                if (null == m_unstaged) { return; }

                m_unstagedChanges = false;



                m_unstaged.OnPostRender += (_deltatime, _contentArea) =>
                {
                    m_unstaged.OnPostRender.RemoveThis();
                    lock (m_itemsToUnStage)
                    {
                        m_unstaged.RemoveAllListItems();

                        int end     = Math.Min(m_itemsToUnStage.Count, m_unstagedStart + ITEM_COUNT);

                        for (int i = m_unstagedStart; i < end; ++i)
                        {
                            Label itemLabel = new Label(m_itemsToUnStageStatus[i] + " " + m_itemsToUnStage[i]);
                            itemLabel.HandleMouseEvents = false;
                            GUIBase[] items = new GUIBase[] { itemLabel };
                            GridLayout[] itemLayout = new GridLayout[] 
                            {
                                new GridLayout(100, eGridLayoutMode.PERCENTAGE)
                            };
                            
                            TableRow row = m_unstaged.AddRow(items, itemLayout);

                            // Every unstaged row gets the revert and delete context menu. Staged
                            // rows get none.
                            m_unstaged_menu.AttachToGadget(row, true);
                            row.Tag = m_itemsToUnStage[i];

                            row.OnMouseLeftDoubleClick += (_x, _y , _buttons) =>
                                                          {
                                                              var ssca =  new SourceControlAction("SourceControlGit:Diff", null);
                                                              ssca.Diff(row.Tag as string, null);
                                                              ssca.End();
                                                          };
                        }

                        m_unstaged.UpdateRowColouring();

                        m_unstaged.DirtyLayout();
                    }
                };
            }

            
        } //End Tick()

        /// <summary>
        /// Closing when a project closes runs the same OnCloseComplete cleanup as the cancel
        /// button.
        /// </summary>
        [Function("close_sourcecontrolgit_commit", "close_project_layout", "Close Source Control (Git) Commit", "function")]
        public void OnProjectClose()
        {
            if (null != m_window)
            {
                m_window.Close();
            }
        } // End OnProjectClose()
    } // End class SourceControlGitCommit
}// End namespace SolbeTec.Plugins.SourceControlGit
