/*
 * Shows the Git history in a window with three parts: a paged revision list, the selected commit's
 * message and a paged list of its changed files. Tick builds the window on its first call and
 * starts StatusUpdate on a background task. StatusUpdate refills shared lists from
 * SourceControlGit.Commits under locks and sets dirty flags. Later ticks see those flags and queue
 * one-shot post-render handlers that rebuild the rows of the current page. Clicking a revision
 * selects it, and the context menus and file double-clicks send revert and diff actions for that
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SourceControl;

using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;

using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.SourceControlGit
{
  [ModuleName("GIT Log", "Shows the GIT repository log")]
  public class SourceControlGitLog : IModule, IDisposable
  {
    /// <summary>
    /// Sets the page size for both lists. Example: with 250 entries, the pages start at 0, 100 and
    /// 200, and the last label reads 200 - 250 / 250.
    /// </summary>
    private const int ITEM_COUNT = 100;
    private ModulePackage			m_ide;
    /// <summary>
    /// This field is static, so one log window is shared by all instances. Initialise deactivates a
    /// new instance while the window exists, and OnDestroyed clears the field.
    /// </summary>
    private static Window			m_window;
    private MultiLineTextBox		m_message;
    private TableListBox			m_revisions;
    private TableListBox			m_changelist;
    private ContextMenu				m_revision_menu;
    private ContextMenu				m_file_menu;
    private TitleBar				m_messageTitle;
    private TitleBar				m_filesTitle;
    /// <summary>
    /// Holds the full sha of the clicked revision row. It stays null until a row is clicked, and
    /// until then file paging and the message pane do nothing.
    /// </summary>
    private string					m_currentCommit;
    private int						m_historyStart = 0;
    private int						m_filesStart = 0;

    /// <summary>
    /// StatusUpdate, the paging handlers and selection set these flags. Tick clears them when it
    /// queues a rebuild.
    /// </summary>
    private bool					m_historyChanged;
    private bool					m_filesChanged;

    private Label					m_historyPageLabel;
    private Label					m_filesPageLabel;

    private Button					m_historyLeft;
    private Button					m_historyRight;
    private Button					m_filesLeft;
    private Button					m_filesRight;

    /// <summary>
    /// These are parallel lists: index i of the text list and of the sha list describe the same
    /// commit, so a page index maps straight to a row Tag.
    /// </summary>
    private List<string>												m_revisionHistory = new List<string>();
    private List<string>												m_revisionHistorySha = new List<string>();
    /// <summary>
    /// Keyed by full sha. Each pair holds the file name, used as the row Tag for diff and revert,
    /// and the display text "[status] name".
    /// </summary>
    private Dictionary<string, List<KeyValuePair<string, string>>>		m_revisionFiles = new Dictionary<string, List<KeyValuePair<string, string>>>();
    private Dictionary<string, string>									m_messages = new Dictionary<string, string>();

    public ModulePackage Package { get { return m_ide; } }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    private bool disposed = false;
    /// <summary>
    /// Only records that disposal happened; nothing is released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (false == this.disposed)
      {
        this.disposed = true;
      }
    }

    ~SourceControlGitLog()
    {
      Dispose(false);
    }

    public void Initialise(ModulePackage _ide)
    {
      m_ide = _ide;
      // If the shared window already exists, PluginManager is asked to deactivate this new
      // instance.
      if (null != m_window)
      {
        PluginManager.DeactivatePlugin(typeof(SourceControlGitLog), this);
      }
    }

    private void OnHistoryPageLeft()
    {
      if (m_historyStart == 0)
      {
        return;
      }
      // Example: moving left from a start of 250 gives 150, and from a start of 50 it clamps to 0.
      int new_start = Math.Max(0, m_historyStart - ITEM_COUNT);
      m_historyStart = new_start;
      m_historyChanged = true;    
      UpdateHistoryPage();
    }

    private void OnHistoryPageRight()
    {
      // Example with 250 revisions: a start of 100 moves to 200. From 200 the next start would be
      // 250, which is not below the count, so nothing changes.
      int new_start = Math.Min(m_revisionHistory.Count, m_historyStart + ITEM_COUNT);
      if (new_start >= m_revisionHistory.Count)
      {
        return;
      }
      m_historyStart = new_start;
      m_historyChanged = true;
      UpdateHistoryPage();
    }

    private void OnFilesPageLeft()
    {
      if (m_filesStart == 0)
      {
        return;
      }
      int new_start = Math.Max(0, m_filesStart - ITEM_COUNT);
      m_filesStart = new_start;
      m_filesChanged = true;
      UpdateFilesPage();
    }

    private void OnFilesPageRight()
    {
      if (m_currentCommit == null)
      {
        return;
      }
      int count = m_revisionFiles[m_currentCommit].Count();
      int new_start = Math.Min(count, m_filesStart + ITEM_COUNT);
      if (new_start >= count)
      {
        return;
      }
      m_filesStart = new_start;
      m_filesChanged = true;
      UpdateFilesPage();
    }

    private void UpdateHistoryPage()
    {      
      // Returns until Tick has found the label. Left is disabled on the first page, and right is
      // disabled once the page end reaches the total; with 100 items both are disabled.
      if (m_historyPageLabel == null)
      {
        return;
      }
      int new_index = Math.Min(m_revisionHistory.Count, m_historyStart + ITEM_COUNT);
      m_historyPageLabel.LocalisationCaption = "";
      m_historyPageLabel.Caption = m_historyStart + " - " + new_index + " / " + m_revisionHistory.Count;
      if (m_historyStart == 0)
      {
        m_historyLeft.Deactivated = true;
      }
      else
      {
        m_historyLeft.Deactivated = false;
      }
      if (new_index >= m_revisionHistory.Count)
      {
        m_historyRight.Deactivated = true;
      }
      else
      {
        m_historyRight.Deactivated = false;
      }
    }

    private void UpdateFilesPage()
    {
      if (m_filesPageLabel == null)
      {
        return;
      }
      // The indexer needs an entry for m_currentCommit, and StatusUpdate creates one for every
      // commit it processes.
      int count = m_revisionFiles[m_currentCommit].Count();
      int new_index = Math.Min(count, m_filesStart + ITEM_COUNT);
      m_filesPageLabel.LocalisationCaption = "";
      m_filesPageLabel.Caption = m_filesStart + " - " + new_index + " / " + count;
      if (m_filesStart == 0)
      {
        m_filesLeft.Deactivated = true;
      }
      else
      {
        m_filesLeft.Deactivated = false;
      }
      if (new_index >= count)
      {
        m_filesRight.Deactivated = true;
      }
      else
      {
        m_filesRight.Deactivated = false;
      }
    }

    [Function("source_control_commit_status", "source_control_status_complete", "Get Full Git Status Updates", "command")]
    public void StatusUpdate()
    {
      if (null == m_revisionHistory || null == m_revisionFiles)
      {
        return;
      }
      // The history lock is held while clearing and refilling, with the files lock inside it. The
      // render handlers in Tick take the same locks, so they never read a half-built list.
      // m_revisionFiles and m_messages are not cleared; their entries are overwritten per sha.
      lock (m_revisionHistory)
      {
        m_revisionHistory.Clear();
        m_revisionHistorySha.Clear();
        lock (m_revisionFiles)
        {
          IEnumerable<SourceControlGit.Commit> commits = SourceControlGit.Commits;
          if (commits != null)
          {
            for (int i = 0; i < commits.Count(); i++)
            {
              SourceControlGit.Commit commit = commits.ElementAt(i);
              // Pairs each commit with the next element of Commits, or with null for the last one.
              SourceControlGit.Commit previous = i < commits.Count() - 1 ? commits.ElementAt(i + 1) : null;
              this.ProcessCommit(commit, previous);
            }
          }
        }
      }
      // The flags are set after the locks are released, so the next Tick rebuilds both lists from
      // the new data.
      m_historyChanged = true;
      m_filesChanged = true;
    }

    private void ProcessCommit(SourceControlGit.Commit commit, SourceControlGit.Commit previous)
    {
      // Builds row text such as "[1a2b3c4] date | author - short message" from the first seven
      // characters of the sha, so a sha must be at least that long.
      string text = string.Format("[{0}] {1} | {2} - {3}", commit.Sha.Substring(0, 7), commit.Date, commit.Author, commit.ShortMessage);

      m_revisionHistory.Add(text);
      m_revisionHistorySha.Add(commit.Sha);
      m_messages[commit.Sha] = commit.Message;
      List<KeyValuePair<string, string>> fileChangeList = new List<KeyValuePair<string, string>>();
      foreach (SourceControlGit.FileStatus fileStatus in commit.FilesChanged)
      {
        fileChangeList.Add(new KeyValuePair<string, string>(fileStatus.Filename, string.Format("[{0}] {1}", fileStatus.Status, fileStatus.Filename)));
      }
      m_revisionFiles[commit.Sha] = fileChangeList;
     
    }

    private void UpdateRevision(float _x, float _y, eMouseButtons _buttons)
    {
      // Takes the first selected row's Tag, which is the full sha set when the row was built, and
      // resets the file list to its first page.
      m_currentCommit = m_revisions.GadgetSelections[0].Tag as string;
      m_filesChanged = true;
      m_filesStart = 0;
      UpdateFilesPage();
    }

    [Function("source_control_git_log_tick", "ide_tick", "Tick the module...", "command")]
    public void Tick()
    {
      if (null != m_window && m_window.Closing)
      {
        return;
      }
      if (null == m_window)
      {
        // Builds the window only once; the first gadget of the created layout is cast to the
        // window.
        var layoutGadgets = m_ide.WindowManager.CreateLayout("SourceControlGitLog");
        m_window = (layoutGadgets[0] as Window);
        m_ide.WindowManager.AddWindow(m_window, false, false, -1);
        m_ide.WindowManager.SetFocus(m_window, true, false, false);

        m_message = m_window.FindGadget<MultiLineTextBox>("log_comment", true);
        m_changelist = m_window.FindGadget<TableListBox>("log_files", true);
        m_revisions = m_window.FindGadget<TableListBox>("log_history", true);

        m_historyPageLabel = m_window.FindGadget<Label>("history_label", true);
        m_historyLeft = m_window.FindGadget<Button>("history_left", true);
        m_historyRight = m_window.FindGadget<Button>("history_right", true);
        m_filesPageLabel = m_window.FindGadget<Label>("files_label", true);
        m_filesLeft = m_window.FindGadget<Button>("files_left", true);
        m_filesRight = m_window.FindGadget<Button>("files_right", true);

        m_messageTitle = m_window.FindGadget<TitleBar>("title_message", true);
        m_filesTitle = m_window.FindGadget<TitleBar>("title_files", true);
        if (null != m_filesTitle)
        {
          // The title bars get an empty argument until a commit is selected; the sha replaces it
          // then.
          m_filesTitle.LocalisationArguments = new string[] { "" };
        }
        if (null != m_messageTitle)
        {
          m_messageTitle.LocalisationArguments = new string[] { "" };
        }

        if (m_historyLeft != null)
        {
          m_historyLeft.OnButtonClick += OnHistoryPageLeft;
        }
        if (m_historyRight != null)
        {
          m_historyRight.OnButtonClick += OnHistoryPageRight;
        }
        if (m_filesLeft != null)
        {
          m_filesLeft.OnButtonClick += OnFilesPageLeft;
        }
        if (m_filesRight != null)
        {
          m_filesRight.OnButtonClick += OnFilesPageRight;
        }

        // Destroying the window deactivates this module and clears the static field, so a later
        // instance can create a fresh window.
        m_window.OnDestroyed += delegate(GUIBase _)
        {
          PluginManager.DeactivatePlugin(typeof(SourceControlGitLog), this);
          m_window = null;
        };

        layoutGadgets = m_ide.WindowManager.CreateLayout("SourceControlGitLog_Revision_Menu");
        m_revision_menu = layoutGadgets[0] as ContextMenu;
        ((Button)m_revision_menu.RetrieveEntry("menu_revert", true)).OnButtonClick += OnRevertRevisionClick;

        layoutGadgets = m_ide.WindowManager.CreateLayout("SourceControlGitLog_File_Menu");
        m_file_menu = layoutGadgets[0] as ContextMenu;
        ((Button)m_file_menu.RetrieveEntry("menu_revert", true)).OnButtonClick += OnRevertFileClick;
        // The history loads on a background task, and the results reach the window through the
        // dirty flags on a later tick.
        Task.Run(delegate()
        {
          StatusUpdate();
        });
      }

      if (m_historyChanged)
      {
        // If the revisions table was not found, Tick returns with the flag still set, which also
        // skips the file pane.
        if (m_revisions == null)
        {
          return;
        }
        m_historyChanged = false;
        m_revisions.RequireRender = true;
        // The handler removes itself first, so it runs on one render only. It takes the history
        // lock, waiting for any running StatusUpdate. It then adds the current page's rows, each
        // with its sha Tag, the click handler and the revision menu.
        m_revisions.OnPostRender += delegate(TimeSpan _deltatime, rect _contentArea)
        {
          m_revisions.OnPostRender.RemoveThis();
          lock (m_revisionHistory)
          {
            m_revisions.RemoveAllListItems(false);
            int index = Math.Min(m_revisionHistory.Count, m_historyStart + ITEM_COUNT);
            for (int i = m_historyStart; i < index; i++)
            {
              Label item = new Label(m_revisionHistory[i]);
              item.HandleMouseEvents = false;
              GUIBase[] rowContents = new GUIBase[]
              {
              item
              };
              GridLayout[] layout = new GridLayout[]
              {
              new GridLayout(100f, eGridLayoutMode.RATIO)
              };
              TableRow revisionListItem = m_revisions.AddRow(rowContents, layout);
              revisionListItem.Tag = this.m_revisionHistorySha[i];
              revisionListItem.OnMouseDown += this.UpdateRevision;
              m_revision_menu.AttachToGadget(revisionListItem, true);
            }
            m_revisions.UpdateRowColouring();
            m_revisions.DirtyLayout();
            this.UpdateHistoryPage();
          }
        };
      }
      if (m_currentCommit == null)
      {
        return;
      }
      if (null == m_message)
      {
        return;
      }
      if (m_filesChanged)
      {
        m_filesChanged = false;
        if (m_filesTitle != null)
        {
          m_filesTitle.LocalisationArguments = new string[] { m_currentCommit };
        }
        if (m_messageTitle != null)
        {
          m_messageTitle.LocalisationArguments = new string[]
          {
          m_currentCommit
          };
        }
        // Looks up the message text by sha in m_messages, which StatusUpdate fills for each listed
        // commit.
        m_message.OnPostRender += delegate(TimeSpan _deltatime, rect _contentArea)
        {
          m_message.OnPostRender.RemoveThis();
          m_message.Text = m_messages[m_currentCommit];
          m_message.RequireRender = true;
        };
        m_changelist.RequireRender = true;
        // Rebuilds the file table once, under the files lock. If TryGetValue finds no entry, no
        // rows are added, and UpdateFilesPage still runs afterwards.
        m_changelist.OnPostRender += delegate(TimeSpan _deltatime, rect _contentArea)
        {
          m_changelist.OnPostRender.RemoveThis();
          lock (m_revisionFiles)
          {
            m_changelist.RemoveAllListItems(false);
            List<KeyValuePair<string, string>> fileList;
            if (m_revisionFiles.TryGetValue(this.m_currentCommit, out fileList))
            {
              int i = Math.Min(fileList.Count, m_filesStart + ITEM_COUNT);
              for (int j = this.m_filesStart; j < i; j++)
              {
                KeyValuePair<string, string> file = fileList[j];
                Label item = new Label(file.Value);
                item.HandleMouseEvents = false;
                GUIBase[] rowContents = new GUIBase[]
                {
                item
                };
                GridLayout[] layout = new GridLayout[]
                {
                new GridLayout(100f, eGridLayoutMode.RATIO)
                };
                TableRow changeListItem = m_changelist.AddRow(rowContents, layout);
                changeListItem.Tag = file.Key;
                // Each handler captures its own file pair but reads m_currentCommit when clicked.
                // It sends a Diff action for that file at that commit.
                changeListItem.OnMouseLeftDoubleClick += delegate(float _x, float _y, eMouseButtons _buttons)
                  {
                    SourceControlAction action = new SourceControlAction("SourceControlGit:Diff");
                    action.Diff(file.Key, m_currentCommit);
                    action.End(false);
                  };
                m_file_menu.AttachToGadget(changeListItem, true);
              }
              m_changelist.UpdateRowColouring();
              m_changelist.DirtyLayout();
            }
            UpdateFilesPage();
          }
        };
      }
    }

    private void OnRevertFileClick()
    {
      // Collects the Tags of the selected file rows as file names, reverts them in the current
      // commit and then requests a full status.
      List<string> files = new List<string>();
      foreach (GUIBase selectedFile in m_changelist.GadgetSelections)
      {
        files.Add(selectedFile.Tag as string);
      }
      SourceControlAction action = new SourceControlAction("SourceControlAction:OnRevertFileClick");
      action.RevertRevision(m_currentCommit, files);
      action.Status(SourceControl.STATUS_ALL);
      action.End(false);
    }

    private void OnRevertRevisionClick()
    {
      SourceControlAction action = new SourceControlAction("SourceControlAction:OnRevertRevisionClick");
      // Passes the single entry "*" as the file list, then requests a full status as the file
      // revert does.
      string[] files = { "*" };
      action.RevertRevision(m_currentCommit, new List<string>(files));
      action.Status(SourceControl.STATUS_ALL);
      action.End(false);
    }

    [Function("close_sourcecontrolgit_log", "close_project_layout", "Close Source Control (Git) Log", "function")]
    public void OnProjectClose()
    {
      // Closes the window when the project layout closes; nothing happens if no window is open.
      if (null != m_window)
      {
        m_window.Close(eWindowCloseReason.Deactivate);
      }
    }

  }
}
