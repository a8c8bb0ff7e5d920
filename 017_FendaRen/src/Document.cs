using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FendaRen.CodeFolding;
using FendaRen.Config;
using FendaRen.Config.Languages;
using FendaRen.Preferences;
using FendaRen.Text;
using FendaRen.Text.TextBuffer;
using FendaRen.Commands;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace FendaRen
{
	/// <summary>
	/// Holds one file's text buffer and the per-line data (colour spans, display metrics) that
	/// views read; several DocumentView instances can share one Document.
	/// </summary>
	public class Document
	{
		string m_sourceFile = null;				///< Full path name of the file associated with the file, or no valid name in ths case of a new file
		ITextBuffer m_textBuffer = null;		///< The internal text buffer containing the lines of text.
		List<DocumentView> m_views = new List<DocumentView>();	///< The associated editor views
		IEditorClient m_client;					///< The client that owns the document
		CodeEditor m_codeEditor;				///< The instance of the editor being used by the client
		IDocumentSettings m_settings = null;	///< The settings for the document, issued by the encapsulating dialog
		public string SourceFile
		{
			get { return m_sourceFile; }
			internal set
			{
				// The stored path has the project directory collapsed to a macro, so comparing and
				// renaming use the collapsed form.
				string new_val = MacroExpansion.Collapse("${project_dir}", value);

				if(new_val != m_sourceFile)
				{
					string old_file_name = m_sourceFile;
					m_sourceFile = new_val;
					// The first assignment (old value null) happens in the constructor and does
					// not count as a rename, so no event is raised.
					if(old_file_name != null && OnDocumentFileRenamed != null)
					{
						OnDocumentFileRenamed.Throw(this, old_file_name, m_sourceFile);
					}
				}
			}
		}
		public IdReference Id
		{
			get;
			internal set;
		}
		public IdReference ResourceId {
			get;
			internal set;
		}
		/// Identifier of the instance of a sub-resource, e.g. instance number for an object
		public IdReference SubresourceId {
			get;
			internal set;
		}
		public delegate void DocumentChangedEvent(DocumentView _doc);		///< Delegate for handling document changed events
		public delegate void DocumentCloseEvent(Document _doc);				///< A delegate for when we start closing a document.
		public delegate void DocumentModifiedState(Document _doc, bool _bModified);	///< A delegate for document 'modified' state change events.
		public delegate void DocumentRenameEvent(Document _doc, string _oldFilename, string _newFilename);	///< A delegate for when the document's file has been renamed
		public WeakEvent<DocumentChangedEvent> OnDocumentChanged = new WeakEvent<DocumentChangedEvent>();						///< An event for inform attached views that the document state has changed.
		public WeakEvent<DocumentModifiedState> OnDocumentModifiedStateChanged = new WeakEvent<DocumentModifiedState>();		///< An event to inform that the 'modified' state of the document has changed.
		public WeakEvent<DocumentCloseEvent> OnDocumentClosed = new WeakEvent<DocumentCloseEvent>();							///< Event called when the document is about to be closed, e.g. save if necessary
		public WeakEvent<System.Action> OnDocumentRefresh = new WeakEvent<System.Action>();										///< Event called when the document content has been changed externally and views of it should refresh themselves
		public delegate void OnCodeCompleteFinalised();																			///< Delegate to handle events from the code completion portion of the editor about when the finalisation of the chosen code has occurred.
		public OnCodeCompleteFinalised OnCodeCompFinalised;																		///< Event called when code completion event occurrs.
		public WeakEvent<DocumentRenameEvent> OnDocumentFileRenamed = new WeakEvent<DocumentRenameEvent>();				///< Event called when the document filename has been changed externally and the document's text editor should be updated accordingly
		bool m_bAllowSyntaxCheck = true;				///< Flag to say whether this document views are actually checking syntax, e.g.a view is overriding
		bool m_bModified = false;						///< Internal flag to remember whether the document has been modified.
		bool m_bColourCodingEnabled;					///< Flag to remember if colour coding is enabled or not. Used to identify if invalidation results in changes to this flag, requiring recolour
		TrackedLines m_breakpoints = null;              ///< Class to track breakpoints through the document's editor lifetime.
		float m_longestLineWidth = 0;					///< Internal variable to track the width in pixels of the longest line
		ITextSnapshotLine m_longestLine = null;			///< Reference to the longest line in front of the view area right now
		public float MaxRenderWidth {					///< Obtain the longest line from the document as a whole
			get {
				return m_longestLineWidth;
			}
		}
		internal void ClearLongestLine()
		{
			m_longestLineWidth = 0;
			m_longestLine = null;
		}
		/// <summary>
		/// Widths are compared only against lines seen so far; the longest line is a running
		/// maximum, not a scan of the whole document.
		/// </summary>
		internal void SetLongestVisibleLine(ITextSnapshotLine _lineRef, int _lineWidth)
		{
			if(_lineRef == null)
			{
				return;
			}
			if(m_longestLine == null)
			{
				m_longestLine = _lineRef;
				m_longestLineWidth = _lineWidth;
				return;
			}
			// The same line reporting again replaces its width outright, so a line that got
			// shorter can shrink the maximum.
			if(_lineRef == m_longestLine)
			{
				m_longestLineWidth = _lineWidth;
				return;
			}

			// Reset to the previous longest line's current measured width before comparing, so a
			// stale larger width doesn't beat the new line forever.
			LineData previous_longest = m_longestLine.UserData as LineData;
			if(previous_longest != null && previous_longest.displayMetrics != null)
			{
				// Previous longest line may no longer be current longest. Check...
				m_longestLineWidth = previous_longest.displayMetrics.GetLineWidth();
			}

			if(_lineWidth > m_longestLineWidth)
			{
				m_longestLineWidth = _lineWidth;
				m_longestLine = _lineRef;
			}
		}
		FoldData m_foldData;
		public delegate bool TextValidationDel(string _testString);			///< Generic text validator
		public TextValidationDel TextValidator { get; set; }				///< Delegete to handle text validation
		public bool AllowSyntaxCheck												///< Whether we want checking of syntax to be active on this document or not.
		{
			get { return m_bAllowSyntaxCheck; }
			set { m_bAllowSyntaxCheck = value; }
		}
		internal bool RecolourOnParse { get; set; }
		public bool DisableSyntaxError { get; internal set; }
		public bool AllowColourCoding														///< Per-document option whether to use syntax highlighting
		{
			// Plain text never gets syntax colouring, whatever the option says.
			get { return !(CodeDef is PlainTextDef) && m_settings.Options.EnableColourCoding; }
		}
		public bool AllowCodeCompletion														///< Per-document option whether to use code completion
		{
			// Plain text can still get completion when it has its own provider; the global option
			// must also be on.
			get { return (!(CodeDef is PlainTextDef) || CodeCompProvider != null) && m_settings.Options.EnableCodeCompletion; }
		}
		public bool AllowFunctionBracketsCompletion											///< Per-document option whether to use automatic function parameter info
		{
			get { return !(CodeDef is PlainTextDef) && m_settings.Options.EnableFunctionBracketsCompletion; }
		}
		public bool AllowCodeFolding														///< Per-document option whether to use code folding of various forms
		{
			get { return CodeDef.AllowCodeFolding(); }
		}
		public bool HasCodeFoldingRegions()
		{
			return m_foldData != null && m_foldData.FoldRegions.Count > 0;
		}
		public IReadOnlyList<DocumentView> Views
		{
			get { return m_views.AsReadOnly(); }
		}
		public CodeDefinition CodeDef { get; set; }				///< The language definition for this document from CodeEditor.Config
		public IDocumentSettings Settings			///< Settings for the document, issued by dialog box
		{
			get { return m_settings; }
			internal set { m_settings = value; }
		}
		public ICodeEditorOptions Options
		{
			get { return m_settings.Options; }
		}
		public ICodeCompletionProvider CodeCompProvider { get; set; } = null;				///< Provider to use for code completion. If null falls back to the standard global provider instance
		public bool OverwriteMode																///< Whether document is in overwrite mode or not
		{
			get { return m_codeEditor.OverwriteMode && Options.AllowOverwriteMode; }
		}
		public bool Modified
		{
			get { return m_bModified; }
			set
			{
				if (value != m_bModified)
				{
					m_bModified = value;
					// Clearing the flag makes the buffer treat its current text as unmodified, so
					// later undo back to here reads as unmodified.
					if(!m_bModified)
					{
						m_textBuffer.MarkCurrentStateAsOriginal();
					}
					if(OnDocumentModifiedStateChanged != null)
					{
						OnDocumentModifiedStateChanged.Throw(this, m_bModified);
					}
				}
			}
		}
		public bool Persistent { get; set; }					///< Whether the document has been touched by the user externally. Documents that are open, but not persistent can be closed by the DocumentManager when requested.
		internal IEditorClient Client
		{
			get { return m_client; }
		}
		public ITextBuffer TextBuffer
		{														///< Raw text buffer
			get { return m_textBuffer; }
		}

		internal FoldData FoldData
		{
			get { return m_foldData; }
		}

		bool m_bParsed = false;

		/// <summary>
		/// Order matters: SourceFile and CodeDef must be set before AllowColourCoding and IsParsed
		/// read them, and the buffer must exist before ColourCodeAll.
		/// </summary>
		public Document(string _fileName, string _data, IEditorClient _client, CodeEditor _editor, IDocumentSettings _settings, CodeDefinition _codeDef = null)
		{
			m_client = _client;
			m_codeEditor = _editor;
			m_settings = _settings;

			SourceFile = _fileName;
			CodeDef = _codeDef ?? CodeEditor.Config.GetCodeLanguageDef(_fileName);

			//2.3.7 line highlighting
			m_bColourCodingEnabled = AllowColourCoding;
			// Set before the buffer exists; it works only because the value matches the default
			// false and the setter exits without touching the buffer.
			Modified = false;

			// A null text becomes an empty document with one line.
			m_textBuffer = new TextBuffer(_data != null ? _data : "", Options.UndoStackSize);
			
			ColourCodeAll();

			// Ok now we have the text
			m_textBuffer.OnLinesDeleted += TextBuffer_OnLinesDeleted;

			m_bParsed = CodeDef.IsParsed(m_sourceFile);
			//2.3.7 Added for code folding
			m_foldData = new FoldData(this);
			// Fold regions come either from our own text scan or from the language's stored region
			// data for this file.
			if(AllowCodeFolding)
			{
				if(CodeDef.ManualRegionParse())
				{     // This is used for GML Code language which need to handle things a bit differently
					ParseRegions();
				}
				else
				{
					int version, num_regions;
					//At load time for non-gml the region data is already up to date
					List<CodeDefinition.RegionDef> region_defs = CodeDef.GetRegionsForScript(m_sourceFile, out version, out num_regions);
					if(region_defs != null)
					{
						m_foldData.Update(region_defs);
					}
				}
			}
		}
		public void ParseRegions()
		{
			List<CodeDefinition.RegionDef> region_defs = FoldParser.CalculateFoldRegions(TextBuffer);
			if(region_defs != null)
			{
				m_foldData.Update(region_defs);
			}
		}
		internal void OnDocumentParsed(bool _refsBuilt = false)
		{
			//Non-gml code need to update its fold region data after parsing as the text can have changed since loading.
			int version, num_regions;
			List<CodeDefinition.RegionDef> region_defs = CodeDef.GetRegionsForScript(m_sourceFile, out version, out num_regions);
			if(region_defs != null)
			{
				bool first = !m_foldData.Ready;
				// After the first load, regions are applied only when the region version equals
				// the count, so stale parse results don't overwrite current folds.
				if(first || version == num_regions) //Only update if our parsed version matches the source
				{
					m_foldData.Update(region_defs);
				}
				// Saved fold state can only be applied once regions exist, so views get it on the
				// first parse, not at creation.
				if(first && m_views.Count > 0)
				{
					// We need to apply the begining fold state, we couldn't do it earlier because the document wasn't correctly folded
					//  to match the saved open and closed text regions
					foreach(DocumentView view in m_views)
					{
						view.ApplyStoredFoldState();
					}
				}
			}
			if(!_refsBuilt)
			{
				// Recolour once when the document first becomes parsed, or every time if
				// RecolourOnParse is set, since parsed names change token colours.
				if(!m_bParsed || RecolourOnParse) // If we were not, previously, but now we are due to parse the document we need to recolour it
				{                                     // Usually this is just for functions to set their colour - also custom name added by users.
					m_bParsed = true;
					ColourCodeAll();
					if(OnDocumentRefresh != null)
					{
						OnDocumentRefresh.Throw();
					}
				}
			}
		}
		/// <summary>
		/// Tell the document it should no longer reference views. Needed to clean up on GC.
		/// </summary>
		public void Destroy()
		{
			// After this the document must not be used: event calls on these fields and any view
			// registration will fail on null.
			OnDocumentChanged = null;
			OnDocumentClosed = null;
			OnDocumentRefresh = null;
			OnCodeCompFinalised = null; //Clear our single cast delegate
			m_views = null;
			m_textBuffer.OnLinesDeleted = null;
		}
		public void OnCodeCompFinalisedEvent()
		{
			// Copied to a local so a handler cleared in between can't cause a null call.
			var cce = OnCodeCompFinalised;
			if (cce != null)
			{
				cce();
			}
		}
		internal void RegisterViewer(DocumentView _view)
		{
			m_views.Add(_view);
		}
		internal bool UnregisterViewer(DocumentView _view)
		{
			m_views.Remove(_view);
			// True when no views remain, telling the caller the document can be closed.
			return (m_views.Count == 0);
		}

		internal int GetRegisteredViewCount()
		{
			return m_views.Count;
		}
		private void TextBuffer_OnLinesDeleted(LinesDeletedArgs e)
		{
			if (m_breakpoints != null)
			{
				m_breakpoints.LinesDeleted(e.LinesDeleted);
			}
			// Drop the longest-line reference if that line is gone, so its width isn't read from a
			// removed line.
			if (m_longestLine != null && e.LinesDeleted.Contains(m_longestLine))
			{
				// The longest line shown was just deleted
				m_longestLine = null;
			}
			if(m_foldData != null)
			{
				m_foldData.LinesDeleted(e.LinesDeleted);
			}
		}

		public void Invalidate()
		{
			//2.3.7 added for line highlighting (see use of parse command)
			if(m_bColourCodingEnabled != AllowColourCoding)
			{     // Only strictly need to recolour if coding has switched on  / off.
				ColourCodeAll();
				m_bColourCodingEnabled = AllowColourCoding;
			}
			else
			{     // Clear display widths so they will be recalculated.
				// Colouring is unchanged, so only widths are cleared; they are measured again
				// lazily on next use.
				foreach(ITextSnapshotLine line in m_textBuffer.CurrentSnapshot.Lines)
				{
					LineData ld = line.UserData as LineData;
					if(ld != null)
					{
						ld.displayMetrics = null;
					}
				}
			}
		}

		public void PreferencesChanged()
		{
			Invalidate();
		}

		public string GetText()
		{
			return m_textBuffer.CurrentSnapshot.GetText();
		}

		/// <summary>
		/// Positions are (Line, Column) in the snapshot given at creation; later edits to the
		/// buffer don't affect it.
		/// </summary>
		public class TextSnapshotIterator // Iterator class works on a snapshot, to avoid worrying about changes to the buffer whilst using it
		{
			ITextSnapshot m_snapshot;
			TextPos m_tp;
			/// <summary>
			/// Converts to a flat index counting Environment.NewLine per line; e.g. on Windows line
			/// 2 column 3 after lines of 5 and 7 chars gives 5+2+7+2+3 = 19. Returns -1 when the
			/// line is past the end.
			/// </summary>
			public int ToIndex()
			{
				TextPos tp = m_tp;
				int lineNum = 0;
				int index = 0;
				foreach(ITextSnapshotLine line in m_snapshot.Lines)
				{
					if(lineNum == tp.Line)
					{
						return index + tp.Column;
					}
					index += line.Length + Environment.NewLine.Count();
					lineNum++;
				}
				return -1;
			}
			public TextPos GetTextPos()
			{
				return m_tp;
			}
			public TextSnapshotIterator(ITextSnapshot snapshot, TextPos tp)
			{
				m_tp = tp;
				m_snapshot = snapshot;
			}

			/// <summary>
			/// Steps one char back, skipping empty lines; at the document start it returns '\0' and
			/// a negative column. Query does not move the iterator; GetPrev does.
			/// </summary>
			public Char QueryPrev(out TextPos tp)
			{
				TextPos tp_new = m_tp;
				tp_new.Column--;
				// From column 0 it lands on the last character of the previous line, so line
				// breaks are not returned as characters.
				while(tp_new.Column < 0 && tp_new.Line > 0)
				{
					--tp_new.Line;
					tp_new.Column = m_snapshot.GetLine(tp_new.Line).Length - 1;
				}

				tp = tp_new;

				if(tp_new.Column < 0 || tp_new.Line < 0)
				{
					return default(char);
				}
				ITextSnapshotLine line = m_snapshot.GetLine(tp_new.Line);
				string text = line.GetText();
				return text[Math.Min(tp_new.Column, line.Length - 1)];
			}

			public Char GetPrev(out TextPos tp)
			{
				Char ch = QueryPrev(out m_tp);
				tp = m_tp;
				return ch;
			}

			/// <summary>
			/// Steps forward, skipping to column 0 of the next non-empty line; past the end it
			/// returns '\0' with Line equal to LineCount.
			/// </summary>
			public Char QueryNext(out TextPos tp)
			{
				TextPos tp_new = m_tp;
				++tp_new.Column;
				while(tp_new.Line < m_snapshot.LineCount && tp_new.Column >= m_snapshot.GetLine(tp_new.Line).Length)
				{
					++tp_new.Line;
					tp_new.Column = 0;
				}
				tp = tp_new;

				if(tp_new.Line >= m_snapshot.LineCount || tp_new.Line < 0)
				{
					return default(char);
				}
				else
				{
					return m_snapshot.GetLine(tp_new.Line).GetText()[tp_new.Column];
				}
			}
			public Char GetNext(out TextPos tp)
			{
				Char ch = QueryNext(out m_tp);
				tp = m_tp;
				return ch;
			}
		};
		public TextSnapshotIterator GetIterator(TextPos _tp)
		{
			return new TextSnapshotIterator(m_textBuffer.CurrentSnapshot, _tp);
		}
		public void SetText(string _newText)
		{
			if(_newText == null)
			{
				_newText = string.Empty;
			}

			// Replacing the whole buffer also drops its undo history; the handler must be hooked
			// again on the new buffer.
			m_textBuffer = new TextBuffer(_newText, Options.UndoStackSize);
			m_textBuffer.OnLinesDeleted += TextBuffer_OnLinesDeleted;
			ClearLongestLine();
			ColourCodeAll();

			if (m_breakpoints != null)
			{
				m_breakpoints.DocumentTextReplaced();
			}
			m_foldData.Update(null);

			if (OnDocumentChanged != null)
			{
				DocumentView dv = null;
				// A null view means the change came from no particular view.
				OnDocumentChanged.Throw(dv);
			}
		}
		public void AppendText(string _newText)
		{
			IList<Span> lines = LineParser.GetLineSpans(_newText);
			List<string> new_lines = new List<string>(lines.Count);
			foreach(Span span in lines)
			{
				string line = span.Length > 0 ? _newText.Substring(span.Start, span.Length) : "";
				new_lines.Add(line);            // we need to ensure we do get the new lines in the copy
			}
			// The first piece joins the current last line; any further pieces become new whole
			// lines after it.
			if(new_lines.Count > 0)
			{
				// Append the first block of text in the line that was the end, in case this lacked a newline at the end
				int old_line_count = GetLineCount();
				// GetLineLength returns 0 for an out-of-range line, so an empty buffer still
				// inserts at (0,0).
				int old_line_length = GetLineLength(old_line_count - 1);
				Insert(Math.Max(0, old_line_count - 1), old_line_length, new_lines[0]);
				// Take off the first line then we have a list of any full lines the user added. These can be easily added.
				if(new_lines.Count > 1)
				{
					new_lines.RemoveAt(0);
					m_textBuffer.InsertLines(old_line_count, new_lines);
				}

				RecolourChangedLines();
				if(OnDocumentChanged != null)
				{
					DocumentView dv = null;
					OnDocumentChanged.Throw(dv);
				}
			}
		}

		public string GetTextForLine(int _line)
		{
			string line_str = string.Empty;
			if(_line < GetLineCount() && _line > -1)
			{
				line_str = m_textBuffer.CurrentSnapshot.GetLine(_line).GetText();
			}
			return line_str;
		}
		/// <summary>
		/// Variant that will obscure if the document has a secret view.
		/// </summary>
		private string GetTextForLineWithObscurity(int _line)
		{
			// When any view is secret, every width measurement uses the masked text so positions
			// match what is drawn.
			DocumentView view = (m_views != null) ? m_views.FirstOrDefault(v => v.Secret) : null;
			if(view != null)
			{   // Secret view shows nothing but the right number of ***'s for each line
				int len = GetLineLength(_line);
				if(len != 0)
				{
					return new string(view.ObsuredChar, len);
				}
				return "";
			}
			return GetTextForLine(_line);
		}
		public LineData GetDataForLine(int _line)
		{
			LineData line_data = null;
			if(_line < GetLineCount() && _line > -1)
			{
				line_data = m_textBuffer.CurrentSnapshot.GetLine(_line).UserData as LineData;
			}
			return line_data;
		}
		public int GetLineLength(int _line)
		{
			if(_line < GetLineCount() && _line > -1)
			{
				return m_textBuffer.CurrentSnapshot.GetLine(_line).Length;
			}
			return 0;
		}
		public int GetLineCount()
		{
			return m_textBuffer.CurrentSnapshot.LineCount;
		}

		//Breakpoints----------------------------------

		public void SetBreakpoints(List<LineId> _lines)
		{
			if (m_breakpoints == null)
			{
				m_breakpoints = new TrackedLines(this);
			}
			m_breakpoints.Set(_lines);
		}

		public bool AddBreakpoint(LineId _lineId)
		{
			if (m_breakpoints == null)
			{
				m_breakpoints = new TrackedLines(this);
			}

			bool result = m_breakpoints.Add(_lineId);
			return result;
		}

		public bool RemoveBreakpoint(int _id)
		{
			if (m_breakpoints == null)
			{
				return false;
			}
			else
			{
				bool result = m_breakpoints.Remove(_id);
				return result;
			}
		}

		//Client callbacks----------------------------

		public void SetReadOnlyLines(IList<int> _lineNumberList)
		{
			int num_lines = GetLineCount();
			// Out-of-range line numbers are skipped without error; lines are only ever set
			// read-only here, never cleared.
			foreach(int lineno in _lineNumberList)
			{
				if(lineno >= 0 && lineno < num_lines)
				{
					m_textBuffer.CurrentSnapshot.GetLine(lineno).ReadOnly = true;
				}
			}
		}

		public IList<int> GetReadOnlyLines()
		{
			List<int> list = new List<int>();
			int line_no = 0;
			foreach(ITextSnapshotLine line in m_textBuffer.CurrentSnapshot.Lines)
			{
				if(line.ReadOnly)
				{
					list.Add(line_no);
				}
				++line_no;
			}
			return list;
		}

		//Edit stuff----------------------------------

		//This function shouldn't be used outside of Do(), code that uses TextBuffer interface directly
		//  should be in Command.cs not here!!
		internal void Delete(int line, int position, int length)
		{
			TextPos pos = new TextPos(line, position);
			m_textBuffer.Delete(pos, length);
		}

		//This function shouldn't be used outside of Do()
		internal void Insert(int line, int position, string _text)
		{
			// Rejected text is dropped silently; callers get no sign that nothing was inserted.
			if (TextValidator != null)
			{
				if (!TextValidator(_text))
					return;
			}
			TextPos pos = new TextPos(line, position);
			m_textBuffer.Insert(pos, _text);
		}

		/// <summary>
		/// This private variant strips \n and \r from the end of the string being inserted on each line added.
		/// This can happen because some dialogs add multiple lines of text on the middle of a line with an insert
		/// command. By the time the call here to insert lines has been made the line breaks have already been added, and
		/// now just need to not be inserted again.
		/// </summary>
		private string StripNewlineChars(string _text)
		{
			bool found = true;
			// Strips any mix of trailing \n and \r, e.g. "ab\r\n\n" becomes "ab".
			while (found)
			{
				bool rslt1 = false;
				if (_text.EndsWith("\n"))
				{
					_text = _text.Remove(_text.Length - 1);
					rslt1 = true;
				}
				bool rslt2 = false;
				if (_text.EndsWith("\r"))
				{
					_text = _text.Remove(_text.Length - 1);
					rslt2 = true;
				}
				found = rslt1 || rslt2;
			}
			return _text;
		}

		public void ReplaceLines(int _line, List<string> _text)
		{
			for (int i = 0; i < _text.Count; ++i)
			{
				_text[i] = StripNewlineChars(_text[i]);
				if (TextValidator != null)
				{
					// One rejected line aborts the whole replace before any change, but lines
					// checked earlier have already been stripped in the caller's list.
					if (!TextValidator(_text[i]))
						return;
				}
			}
			// We need to find the correct text to insert at the specified start
			// first delete any lines in the replace string
			// then insert the new lines (this is safer, because the delete can remove the line
			// whether or not a newline exists, whereas the insert can never modify an existing line)
			m_textBuffer.DeleteLines(_line, _text.Count);
			m_textBuffer.InsertLines(_line, _text);

			RecolourChangedLines();

			if (OnDocumentChanged != null)
			{
				DocumentView dv = null;
				OnDocumentChanged.Throw(dv);
			}
		}
		public void ReplaceText(string _text, string _replace, int _line, int _charNum)
		{
			TextEditInfo teInfo = new TextEditInfo();
			if(_line >= 0 && _line < GetLineCount() && (TextValidator == null || TextValidator(_replace)))
			{
				// Start is the end of the old text and end is its start, giving the edit its
				// selection for undo.
				teInfo.CursorStart = new TextPos(_line, _charNum + _text.Length);
				teInfo.CursorEnd = new TextPos(_line, _charNum);

				TextBuffer.BeginEdit(teInfo);

				Delete(_line, _charNum, _text.Length);
				Insert(_line, _charNum, _replace);
				RecolourChangedLines();
				Modified = true;
				DocumentView dv = (Views != null && Views.Count > 0) ? Views[0] : null;
				CodeDef.Dirty(this);
				if(OnDocumentChanged != null)
				{
					OnDocumentChanged.Throw(dv);
				}
			}
		}

		public void DeleteLines(int line, int length)
		{
			m_textBuffer.DeleteLines(line, length);
		}
		internal void DeleteLineBreak(int line)
		{
			m_textBuffer.JoinLines(line);
		}

		//----------------------------

		internal int DisplayXToCharPos(int _dispX, int _line)
		{
			if(GetLineCount() > 0)
			{
				// The line is clamped, so a y past the document maps to the first or last line.
				_line = MathHelper.Clamp(_line, 0, GetLineCount() - 1);
				ITextSnapshotLine snapshotLine = m_textBuffer.CurrentSnapshot.GetLine(_line);
				LineData ld = snapshotLine.UserData as LineData;
				if (ld == null)
				{                       //could happen during initialization
					return 0;
				}
				string lineText = GetTextForLineWithObscurity(_line);
				// Metrics are computed lazily and cached in the line data until Invalidate or
				// recolouring replaces them.
				if (ld.displayMetrics == null)
				{
					ld.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, ld.colourSpans, this);
				}
				return ld.displayMetrics.GetPosAtWidth(_dispX, m_client.GetSpaceWidth(this), lineText);
			}
			else
				return 0;
		}

		internal int CharPosToDisplayX(int _charPos, int _line, bool _useStartPos = true)
		{
			if (_line >= 0 && _line < GetLineCount())
			{
				ITextSnapshotLine snapshotLine = m_textBuffer.CurrentSnapshot.GetLine(_line);
				LineData ld = snapshotLine.UserData as LineData;

				// Line data is missing until the line has been coloured.
				if (ld == null)
				{                       //could happen during initialization
					Log.WriteLine(eLog.Info, "---- Document GetDisplayWidth line data is null, returning 0");
					return 0;
				}

				if (ld.displayMetrics == null)
				{
					string lineText = GetTextForLineWithObscurity(_line);
					ld.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, ld.colourSpans, this);
				}
				return ld.displayMetrics.GetWidthAtPos(_charPos, m_client.GetSpaceWidth(this), _useStartPos);
			}
			else
				return 0;
		}

		internal int GetCharDisplayWidth(int _charPos, int _line)
		{
			if (_line >= 0 && _line < GetLineCount())
			{
                ITextSnapshotLine snapshotLine = m_textBuffer.CurrentSnapshot.GetLine(_line);
                LineData ld = snapshotLine.UserData as LineData;

                if (ld != null)
				{
					if (ld.displayMetrics == null)
					{
						string lineText = GetTextForLineWithObscurity(_line);
						ld.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, ld.colourSpans, this);
					}
					return ld.displayMetrics.GetCharWidth(_charPos);
				}
			}
			return 0;
		}

		public int GetDisplayWidth(int _line)
		{
			if (_line >= 0 && _line < GetLineCount())
			{
                ITextSnapshotLine snapshotLine = m_textBuffer.CurrentSnapshot.GetLine(_line);
                LineData ld = snapshotLine.UserData as LineData;

                if (ld == null)
				{                       //This can happen during program initialisation -- this then gets
                    Log.WriteLine(eLog.Info, "---- Document GetDisplayWidth line data is null, returning 0");
					return 0;       // reduced with the next line update so shouldn't happen for long.
				}

				if (ld.displayMetrics == null)
				{
					string lineText = GetTextForLineWithObscurity(_line);
					ld.displayMetrics = m_client.CalculateLineDisplayMetrics(lineText, ld.colourSpans, this);
				}
				return ld.displayMetrics.GetLineWidth();
			}
			return 0;
		}
		//Padding functions-----------------------------------

		/// <summary>
		/// Create a string of whitespace starting from start pixel position and ending at end
		/// </summary>
		internal int WhitespaceIndentLine(int _line, int _displayIndent)
		{
			string whitespace = MakeWhitespace(0, _displayIndent);
			Insert(_line, 0, whitespace);

			return whitespace.Length;
		}
		internal string MakeWhitespace(int _dispWidthStart, int _displayWidthEnd)
		{
			string whitespace = string.Empty;
			int width = _displayWidthEnd - _dispWidthStart;
			if(width > 0)
			{
				if(Options.KeepTabs)
				{
					int tab_width = m_client.GetTabWidth(this);
					int num_tabs = 0;
					int remainder = width;
					//Calculate to the next tab stop //use integer division
					int tab_gap = tab_width - (_dispWidthStart) % tab_width;
					//Do we need more than one tab
					if(width >= tab_gap)
					{
						// With width 100 from start 40: one tab covers 24, then (100-24)/32 = 2
						// more, leaving 100-24-64 = 12 for spaces.
						num_tabs = 1 + (width - tab_gap) / tab_width;
						remainder -= tab_gap + (num_tabs - 1) * tab_width;
					}
					//Add spaces for what's left over
					int num_spaces = (int)(remainder / m_client.GetSpaceWidth(this) + 0.5);
					StringBuilder sb = new StringBuilder();
					sb.Append('\t', num_tabs);
					sb.Append(' ', num_spaces);
					whitespace = sb.ToString();
				}
				else
				{
					int num_spaces = (int)(width / m_client.GetSpaceWidth(this) + 0.5);
					whitespace = new string(' ', num_spaces);
				}
			}
			return whitespace;
		}
		internal void WhitespacePadLine(int _line, int _displayX)
		{
			//Get the current line width in x
			int displayWidth = GetDisplayWidth(_line);
			//Make whitespaces up to the place the user clicked
			if(displayWidth < _displayX)
			{
				string whitespace = MakeWhitespace(displayWidth, _displayX);

				//Insert the spaces at the end of the line
				Insert(_line, GetLineLength(_line), whitespace);
			}
		}
		//======================================================
		internal int DeTabLine(int _line)
		{
			string line = GetTextForLine(_line);
			int tabSize = Options.TabSize;
			int position;
			int length = TextUtil.UntabDeleteCount(line, tabSize, out position);
			if (length > 0)
			{
				Delete(_line, position, length);       // delete any text to the left of our desired indent position
			}
			return length;
		}
		/// <summary>
		/// Untabs (using Backspace button semantics) to align the cursor to the previous tabstop.
		/// </summary>
		internal int DeTabAtPosition(int _line, int _charPos)
		{
			string line = GetTextForLine(_line);

			//Prevent from untabbing past the start of the string
			if (_charPos <= 0)
				return 0;

			//Convert the _charPos to an x position
			int dispX = CharPosToDisplayX(_charPos, _line, true);

			int spaceWidth = m_client.GetSpaceWidth(this);
			//Find the previous tab stop position, go two tabstops back
			int previous_tabstop = GetPreviousTabStop(_line, dispX);
			//If the previous tabstop isn't over half a space away, use the next tabstop
			if (dispX - previous_tabstop < spaceWidth * 0.5f)
			{
				previous_tabstop = GetPreviousTabStop(_line, previous_tabstop);
			}

			//Iterate over the whitespace until we find the previous tabstop
			int i;
			// Walks left while the characters are whitespace, stopping at the first position at or
			// before the tab stop.
			for (i = _charPos; i > 0; i--)
			{
				int lastDispX = dispX;
				dispX = CharPosToDisplayX(i, _line, true);
				if (dispX <= previous_tabstop)
				{
					//We failed to go over half a space width if this branch happens.
					if (Math.Abs(previous_tabstop - lastDispX) < previous_tabstop - dispX && i < _charPos - 1)
					{
						//We can sit between space boundaries, so we should add a position back
						++i;
					}
					break;
				}
				//Untab jump should only work if the only thing left of the cursor is spaces.
				if (i - 1 < line.Length && !char.IsWhiteSpace(line[i - 1]))
				{
					break;
				}
			}

			//Always delete some spaces
			int deleteCount = _charPos - i;
			// When the cursor is past the line end, only real characters are deleted, but the
			// returned count includes the virtual columns.
			int startDeletePos = Math.Min(i, line.Length);
			int count = _charPos - startDeletePos;

			if (count > 0)
			{
				Delete(_line, startDeletePos, count);
			}
			return deleteCount;
		}

		internal int GetPreviousTabStop(int _line, int _displayX)
		{
			int tab_width = m_client.GetTabWidth(this);
			int pos = _displayX % tab_width;
			// Exactly on a stop with x > 0 goes to the stop before, e.g. width 32, x 64 gives 32;
			// x 70 gives 64.
			if (pos == 0 && _displayX > 0)
			{
				return _displayX - tab_width;
			}
			return _displayX - pos;
		}
		internal int GetNextTabStop(int _line, int _displayX)
		{
			int tab_width = m_client.GetTabWidth(this);
			// Always moves forward: on a stop it returns the next one, e.g. 64 gives 96.
			return _displayX + (tab_width - ((_displayX) % tab_width));
		}

		internal int GetSpaceWidth()
		{
			return m_client.GetSpaceWidth(this);
		}

		//----------------------------
		// Args can be in tabs or spaces
		internal int InsertTextAtDisplayX(int _line, int _displayX, string _text, out int _cposStart)
		{
			string line = GetTextForLine(_line);
			int cpos = DisplayXToCharPos(_displayX, _line);
			int cpos_end = 0;
			string prepend = string.Empty;
			// Past the line end the gap is filled with whitespace before the text; the start
			// position returned is after that padding.
			if (cpos > line.Length)         // If we are after the end of the line, need to move back, and then pad to the displayX position
			{
				int line_width = GetDisplayWidth(_line);
				prepend = MakeWhitespace(line_width, _displayX);
				_cposStart = line.Length + prepend.Length;
				Insert(_line, line.Length, prepend + _text);
				cpos_end = GetLineLength(_line);
			}
			else
			{
				_cposStart = cpos;
				Insert(_line, cpos, _text);
				cpos_end = cpos + _text.Length;             // Return the end as 1 beyond the last character
			}
			return cpos_end;
		}
		//-----------------------------

		internal int TrimSpacesCount(int _line, int _cpos)
		{
			string lineText = GetTextForLine(_line);
			// Counts only ' ' characters to the left of the position, not tabs.
			if (_cpos >= lineText.Length) { _cpos = lineText.Length; }
			int numSpaces = 0;
			for (int i = _cpos - 1; i >= 0; --i)
			{
				if (lineText[i] != ' ') break;
				++numSpaces;
			}
			return numSpaces;
		}

		internal void ColourCodeAll()
		{
			ColourCodeLines(0, GetLineCount());
		}

		/// <summary>
		/// ColourCodeLines()
		/// recolour all the lines between _from and _count
		/// </summary>

		internal void ColourCodeLines(int _from, int _count)
		{
			//TITAN Too few arguments, new line very likely created
			if (_count <= 0)
				return;

			ITextSnapshot snapshot = TextBuffer.CurrentSnapshot;
			int i = _from;
			int line_count = GetLineCount();

			bool finished = false;
			eColourType startCol, endCol = eColourType.None;

			//Get the start colour from one line before, or if we are recolouring the whole doc, use plain text
			startCol = (i > 0) ? (snapshot.GetLine(i - 1).UserData as LineData).endColour : eColourType.None;

			int count = _from + _count;

			int line_count_now = GetLineCount();

			while(!finished)
			{
				if (i >= line_count)
					break;

				ITextSnapshotLine baseLine = TextBuffer.CurrentSnapshot.GetLine(i);                // line so we can set some user data
				LineData ld = baseLine.UserData as LineData;
				if (ld != null)
					endCol = ld.endColour;
				else
					endCol = eColourType.Unknown;

				startCol = ColourCodeLine(baseLine, startCol, i);                            // This updates the endCol for the line

				i++;
				// Keeps going past the requested range until a line's new end colour matches its
				// old one, so an opened or closed multi-line span is recoloured down the file.
				// Unknown for uncoloured lines never matches.
				finished = i >= count && startCol == endCol;       // has to have finished the required lines and also drop out of any multiline colouring
			}
		}

		internal eColourType ColourCodeLine(ITextSnapshotLine _line, eColourType _startCol, int _lineNum)
		{
			eColourType endCol = eColourType.PlainText;
			// New line data each time, so cached display metrics are dropped along with the old
			// spans.
			LineData ld = new LineData();
			if (AllowColourCoding)
			{
				IList<ColourSpan> spans = ColourCoding.GetSpansForText(_line.GetText(), _startCol, this, out endCol, _lineNum);
				ld.colourSpans = spans.ToArray();
			}
			else
			{
				ColourSpan spans = new ColourSpan(0, _line.GetText().Length, eColourType.PlainText);
				ld.colourSpans = new ColourSpan[] { spans };
			}
			ld.endColour = endCol;
			_line.UserData = ld;
			return endCol;
		}

		internal void RecolourChangedLines()
		{
			TextChangeInfo chInfo = m_textBuffer.GetChangeInfo();
			if (chInfo != null)
			{
				// Breakpoints and folds are shifted with the same changed-line range as the
				// colouring.
				ColourCodeLines(chInfo.LineFrom, chInfo.LineTo - chInfo.LineFrom);
				if (m_breakpoints != null)
				{
					m_breakpoints.LinesChanged(chInfo);
				}
				m_foldData.LinesChanged(chInfo);
			}
		}

		internal void BeginCommand(DocumentView _view, Command _cmd)
		{
			_view.StoreCursorPos();
			_view.CurrentCommand = _cmd.BaseType;
		}

		internal void PostOpRefresh(DocumentView _view, Command _lastCmd)
		{
			RecolourChangedLines();
			// Check updates for code completion
			CodeEditor.CodeCompletion.Update(_lastCmd, _view);
			_view.PostOpUpdate(false);

			// Modified follows the buffer, so undoing back to the saved state clears it.
			if (_lastCmd.IsEditOperation())
			{
				Modified = m_textBuffer.Modified;
				if (OnDocumentChanged != null)
				{
					OnDocumentChanged.Throw(_view);
				}
			}
			_view.RaiseEvents();
			if (m_breakpoints != null)
			{
				// Only breakpoints that moved or were removed are reported, and only when there
				// are any.
				List<LineId> set = m_breakpoints.GetChanges();
				if (set != null)
				{
					m_codeEditor.OnBreakpointsUpdated.Throw(this, set);
				}
			}
		}
	}
}
