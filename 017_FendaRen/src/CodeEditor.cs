/*
 * Keeps the set of open documents and their views, registering each added document by its
 * project-relative file name and, when it has one, by resource id. A view is created against a
 * document, and when its last view closes the document is destroyed unless it is Persistent. Each
 * ProcessInput call first passes input to the InputManager and then ticks code completion and
 * colouring for the active view. Commands either run at once through the CommandExecutor or are
 * queued on the InputManager. Configuration, clipboard, context menu and code completion live in
 * statics shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen.Commands;
using FendaRen.Config;
using FendaRen.Input;


namespace FendaRen
{
    public class CodeEditor
    {
        private static EditorConfig m_config = new EditorConfig();
        public static EditorConfig Config
        {
            get { return m_config; }
        }

        /// <summary>
        /// Shared by every editor instance; each constructor points it at that editor's client.
        /// </summary>
        private static Clipboard m_clipboard = new Clipboard();
        internal static Clipboard GetClipboard() { return m_clipboard; }

        /// <summary>
        /// Static, but each constructor replaces it, so every instance uses the completion manager
        /// of the most recently constructed editor.
        /// </summary>
        private static CodeCompletionMan m_codeCompletion;
        internal static CodeCompletionMan CodeCompletion { get { return m_codeCompletion; } }

        private static ContextMenuManager m_contextMenu = new ContextMenuManager();
        internal static ContextMenuManager ContextMenu { get { return m_contextMenu; } }

        /// <summary>
        /// Keyed by file name after the project_dir macro is collapsed, so every lookup by name
        /// must collapse the same way or it will miss.
        /// </summary>
        private Dictionary<string, Document> m_Documents;
        /// <summary>
        /// Keyed by the subresource id when there is one, else by the resource id; documents added
        /// with neither can only be found by name.
        /// </summary>
        private Dictionary<IdReference, Document> m_documentIdMap;

        private InputManager m_inputManager;
        private CommandExecutor m_commandExec;

        private IEditorClient m_client;

        private DocumentView m_activeView;

        public DocumentView ActiveView
        {
            get { return m_activeView; }
            // Only a real change of view dismisses code completion; assigning the current view
            // again leaves an open completion list in place.
            set
            {
                if (m_activeView != value)
                {
                    m_codeCompletion.Dismiss(false);
                    m_activeView = value;
                }
            }
        }

        public bool OverwriteMode { get; internal set; }

        public void ToggleOverwriteMode()
        {
            OverwriteMode = !OverwriteMode;
        }

        public WeakEvent<BreakpointsUpdatedEvent> OnBreakpointsUpdated;
        public delegate void BreakpointsUpdatedEvent(Document _doc, List<LineId> _lines);

        public WeakEvent<DocumentAddedEvent> OnDocumentAdded;
        public delegate void DocumentAddedEvent(Document _doc);

        public WeakEvent<ContextMenuRequestEvent> OnRequestContextMenu;
        public delegate void ContextMenuRequestEvent(DocumentView _view, int _cursorDispX, int _cursorLine, ContextMenuData _menuData);
		
        /// <summary>
        /// Unlike the weak events above, this is an ordinary event and is raised only by
        /// RaiseBookmarkDeletedEvent.
        /// </summary>
        public event EventHandler<BookmarkDeletedArgs> OnBookmarkDeleted;

        /// <summary>
        /// Construction
        /// </summary>
        public CodeEditor(IEditorClient _client)
        {
            m_client = _client;

            m_Documents = new Dictionary<string, Document>();
            m_documentIdMap = new Dictionary<IdReference, Document>();
            m_inputManager = new InputManager(_client);
            m_commandExec = new CommandExecutor(this);
            m_codeCompletion = new CodeCompletionMan(this);

            //Initialise internal statics
            m_clipboard.SetClient(_client);
        }

        /// <summary>
        /// Only documents registered by file name are notified; documents made by
        /// CreateDocumentAndView are not in the map.
        /// </summary>
        public void PreferencesChanged()
        {
            foreach (KeyValuePair<string, Document> kvp in m_Documents)
            {
                kvp.Value.PreferencesChanged();
            }
        }

        /// <summary>
        /// An existing entry with the same name or id is overwritten in the map but not destroyed,
        /// which is why _RemoveDocument checks identity before removing. Example: a null
        /// subresource with resource id R gives Id R, and two non-null ids give Id equal to the
        /// subresource.
        /// </summary>
        public Document AddDocument(string _fileName, IdReference _resourceId, IdReference _subresourceId, 
            string _data, IDocumentSettings _settings, CodeDefinition _codeDef = null)
        {
            IdReference docId = _subresourceId ?? _resourceId;

            _fileName = MacroExpansion.Collapse("project_dir", _fileName);

            Document newDoc = new Document(_fileName, _data, m_client, this, _settings, _codeDef);
            m_Documents[_fileName] = newDoc;
            newDoc.Id = docId;
            newDoc.ResourceId = _resourceId;
            newDoc.SubresourceId = _subresourceId;

            if (docId != null)
            {
                m_documentIdMap[docId] = newDoc;
            }

            // Subscribers see the document only after both maps hold it and its ids are set.
            if (OnDocumentAdded != null)
            {
                OnDocumentAdded.Throw(newDoc);
            }
            
            return newDoc;
        }

        public void UpdateDocumentSettings(Document _doc, IDocumentSettings _settings)
        {
            _doc.Settings = _settings;
        }


        /// <summary>
        /// Removes the document from both maps and destroys it; returns false when this document was
        /// not stored under its file name, though its id entry is still removed and the document still
        /// destroyed.
        /// </summary>
        internal bool _RemoveDocument(Document _doc)
        {
            Log.WriteLine(SolbeTec.Core.Utils.eLog.eDEBUG, "Discarding document {0}", _doc.SourceFile);

            Document stored;
            // The identity check stops an older document from evicting a newer one that was later
            // registered under the same file name.
            bool bRemoved = m_Documents.TryGetValue(_doc.SourceFile, out stored) && ReferenceEquals(stored, _doc)
                && m_Documents.Remove(_doc.SourceFile);

            if (_doc.Id != null && m_documentIdMap.TryGetValue(_doc.Id, out stored) && ReferenceEquals(stored, _doc))
            {
                m_documentIdMap.Remove(_doc.Id);
            }

            // Destroy runs even when neither map held the document, as with documents built by
            // CreateDocumentAndView.
            _doc.Destroy();

            return bRemoved;
        }

        /// <summary>
        /// Only empties both maps; the documents themselves are neither destroyed nor notified.
        /// </summary>
        public void ClearDocuments()
        {
            m_Documents.Clear();
            m_documentIdMap.Clear();
        }


        /// <summary>
        /// The new document is registered in neither map, so GetDocument will not return it and
        /// PreferencesChanged will not reach it.
        /// </summary>
        public DocumentView CreateDocumentAndView(string _text,IDocumentSettings _settings, IDocumentViewer _viewer)
        {
            return new DocumentView(new Document(string.Empty, _text, m_client, this, _settings), _viewer);
        }

        public DocumentView CreateDocumentAndView(string _filename, string _text, IDocumentSettings _settings, IDocumentViewer _viewer)
        {
            return new DocumentView(new Document(_filename, _text, m_client, this, _settings), _viewer);
        }

        /// <summary>
        /// Returns null when no document is stored under the collapsed name.
        /// </summary>
        public Document GetDocument(string _fileName)
        {
            Document tDoc = null;

            _fileName = MacroExpansion.Collapse("project_dir", _fileName);

            m_Documents.TryGetValue(_fileName, out tDoc);

            return tDoc;
        }

        public Document GetDocument(IdReference _id)
        {
            Document doc = null;
            m_documentIdMap.TryGetValue(_id, out doc);

            return doc;
        }

        /// <summary>
        /// Moves the document to the collapsed new name and updates its SourceFile, leaving the id
        /// map untouched. Stored fold state is renamed first, even when no open document matches
        /// and false is returned.
        /// </summary>
        public bool RenameDocument(string _oldFilename, string _newFilename)
        {
            Document tDoc = null;

            _oldFilename = MacroExpansion.Collapse("project_dir", _oldFilename);
            FendaRen.CodeFolding.StoredRegionState.DocumentRenamed(_oldFilename, _newFilename);

            if (m_Documents.TryGetValue(_oldFilename, out tDoc))
            {
                m_Documents.Remove(_oldFilename);

                _newFilename = MacroExpansion.Collapse("project_dir", _newFilename);

                // Indexer assignment overwrites any document already stored under the new name.
                m_Documents[_newFilename] = tDoc;
                tDoc.SourceFile = _newFilename;
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rekeys a document and reloads its text, taking it from the new file when _filecontents
        /// is null or empty. Views are notified through OnDocumentChanged only after SourceFile has
        /// changed.
        /// </summary>
        public void UpdateDocumentPath(string _oldFileName, string _newFileName, string _filecontents = "")
        {
            Document tDoc = null;

            _oldFileName = MacroExpansion.Collapse("project_dir", _oldFileName);
            if (m_Documents.TryGetValue(_oldFileName, out tDoc))
            {
                _newFileName = MacroExpansion.Collapse("project_dir", _newFileName);

                if (string.IsNullOrEmpty(_filecontents))
                {
                    string filecontents = "";
                    // The call blocks on wait(), and the code relies on the callback having stored
                    // the read text before SetText runs.
                    SolbeTec.FileAPI.FileSystem.ReadText(_newFileName, (_result, _userData) =>
                    {
                        filecontents = (string)_result;
                    }).wait();
                    tDoc.SetText(filecontents);
                }
                else
                    tDoc.SetText(_filecontents);
                tDoc.SourceFile = _newFileName;

                foreach (var _dv in tDoc.Views)
                {
                    tDoc.OnDocumentChanged.Throw(_dv);
                }

                m_Documents.Remove(_oldFileName);
                // Add throws if another document is already stored under the new name, unlike the
                // indexer assignment used by RenameDocument.
                m_Documents.Add(_newFileName, tDoc);
            }
        }

        /// <summary>
        /// A view created here also becomes active, which dismisses any completion list tied to the
        /// previous view.
        /// </summary>
        public DocumentView AddDocumentView(Document _sourceDoc, IDocumentViewer _viewer = null,  bool _allowCodeFolding = true)
        {
            DocumentView docView = new DocumentView(_sourceDoc, _viewer, _allowCodeFolding);

            // Switch to focus on the new document view.
            ActiveView = docView;

            return docView;
        }

        public void RemoveDocumentView(DocumentView _view)
        {
            Document doc = _view.GetDocument();

            if (doc != null)
            {
                if (doc.CodeDef != null)
                {
                    // Runs while the view is still registered with the document.
                    doc.CodeDef.ParseIfDirty(doc);
                }

                doc.UnregisterViewer(_view);

                // Fold state is stored from this view only when no remaining view supports
                // folding, so it is saved once, from the last folding view, and never while a
                // layout is being restored.
                if (!doc.Views.Any(_docView => _docView.AllowCodeFolding))
                {
                    if (_view.AllowCodeFolding && !m_client.IsLayoutRestoring)
                    {
                        _view.FoldState.StoreState();
                    }
                }
            }

            _view.Destroy();

            // Clearing goes through the ActiveView setter, which dismisses code completion.
            if (ActiveView == _view)
            {
                ActiveView = null;
            }

            // OnDocumentClosed fires before _RemoveDocument destroys the document, so handlers
            // still receive it intact.
            if (doc != null && doc.GetRegisteredViewCount() == 0 && !doc.Persistent)
            {
                if (doc.OnDocumentClosed != null)
                    doc.OnDocumentClosed.Throw(doc);
                _RemoveDocument(doc);
            }
        }

        /// <summary>
        /// Input is handled first so that the completion and colouring ticks see its effects; with
        /// no active view, only input is processed.
        /// </summary>
        public void ProcessInput(InputState m_InputState)
        {
            m_inputManager.HandleInput(m_InputState, this);

            if (ActiveView != null)
            {
                CodeCompletion.Tick(ActiveView);

                ActiveView.TickCodeColouring();
            }
        }

        /// <summary>
        /// Undo and redo go straight to the executor, unlike the queued commands further down.
        /// </summary>
        public void PerformUndo()
        {
            Command cmd = new Command(eCommand.Undo);
            m_commandExec.Execute(cmd);
        }

        public void PerformRedo()
        {
            Command cmd = new Command(eCommand.Redo);
            m_commandExec.Execute(cmd);
        }

        internal bool DoCommand(Command _cmd)
        {
            return m_commandExec.Execute(_cmd);
        }

        /// <summary>
        /// The chosen item is turned into a command and queued on the input manager instead of
        /// being executed here; a null command queues nothing.
        /// </summary>
        public void SelectCodeCompletion(int _index, bool _bApply)
        {
            Command cmd = CodeCompletion.SelectItem(_index, _bApply);

            if (cmd != null)
            {
                m_inputManager.QueueCommand(cmd);
            }
        }

        /// <summary>
        /// The IME segment, start and length are carried as ImeTextArgs on a queued InsertImeText
        /// command.
        /// </summary>
        public void SendIMECandidate(String segment, int start, int length)
        {
            m_inputManager.QueueCommand(new Command(eCommand.InsertImeText,
                                                    new ImeTextArgs { Segment = segment, Start = start, Length = length }));
        }

        /// <summary>
        /// Client application tells us a context menu item has been selected. Wait until we're out
        /// of the paint phase before executing.
        /// </summary>
        public void SelectContextMenuItem(ContextMenuItem _item)
        {
            // Items without an EditorCommand, such as separators and submenu headers, are ignored.
            if (_item != null && _item.EditorCommand != null)
            {
                m_inputManager.QueueCommand(_item.EditorCommand);
            }
        }

        /// <summary>
        /// Client requests context menu data
        /// </summary>
        public ContextMenuData GetContextMenu(DocumentView _docView, bool _codeEditor = true)
        {
            return ContextMenu.BuildDefaultMenu(_docView, _codeEditor);
        }

        public void DismissCodeCompletion()
        {
            CodeCompletion.Dismiss(true);
        }

        /// <summary>
        /// Raised synchronously with this editor as the sender; nothing happens when no handler is
        /// attached.
        /// </summary>
        internal void RaiseBookmarkDeletedEvent(Document _doc, int _bookmarkId)
        {
            if (OnBookmarkDeleted != null)
            {
                OnBookmarkDeleted(this, new BookmarkDeletedArgs(_doc, _bookmarkId));
            }
        }

        /// <summary>
        /// Finds the parsed file by its collapsed name; unknown files are ignored.
        /// </summary>
        public void OnDocumentParsed(string _codeFile)
        {
            _codeFile = MacroExpansion.Collapse("project_dir", _codeFile);

            Document doc;
            if (m_Documents.TryGetValue(_codeFile, out doc))
            {
                doc.OnDocumentParsed(false);
            }
        }

        /// <summary>
        /// Only documents that allow code folding are notified, and they are passed true instead of
        /// the false passed by OnDocumentParsed.
        /// </summary>
        public void OnCodeReferencesBuilt()
        {
            foreach (Document doc in m_Documents.Values)
            {
                if (doc.AllowCodeFolding)
                {
                    doc.OnDocumentParsed(true);
                }
            }
        }

        public void LoadStoredRegionStates(FendaRen.CodeFolding.RegionStateList regionStates)
        {
            FendaRen.CodeFolding.StoredRegionState.LoadState(regionStates);
        }

        public FendaRen.CodeFolding.RegionStateList GetStoredRegionStates()
        {
            // Any currently-open documents must have their current state stored first, as Get() is only intended to be
            // called during the shutdown process once all documents have been unloaded (closed). This is to avoid
            // writing the expensive state-store logic twice for code which doesn't change often.
            foreach (Document doc in m_documentIdMap.Values)
            {
                // Only documents in the id map that have at least one view are stored, and each
                // one from its first view.
                if (doc.AllowCodeFolding && doc.Views != null && doc.Views.Count > 0)
                {
                    doc.Views[0].FoldState.StoreState();
                }
            }
            return FendaRen.CodeFolding.StoredRegionState.GetState();
        }

        /// <summary>
        /// Event data for OnBookmarkDeleted: the owning document and the id of the removed
        /// bookmark.
        /// </summary>
        public class BookmarkDeletedArgs
        {
            public Document OwnerDoc;
            public int BookmarkId;

            public BookmarkDeletedArgs(Document _doc, int _bookmarkId)
            {
                BookmarkId = _bookmarkId;
                OwnerDoc = _doc;
            }
        }
    }


}
