/*
 * Dispatches Command objects to the active view of a CodeEditor. The constructor fills a fixed
 * table, indexed by the base command's integer value, with a handler and a singleton flag. Execute
 * first loads the active view and its document into fields, then runs the handler between the
 * document's BeginCommand and PostOpRefresh. Every handler reads those fields, so handlers are
 * only meaningful when called through Execute. Most handlers forward straight to a DocumentView
 * method, some after checking document options or unpacking Args.
 */
using System;
using FendaRen.Text;
using FendaRen.Config;
using SolbeTec.Core.Utils;

namespace FendaRen.Commands
{
	internal class CommandExecutor
	{
		//--------------------------------------------------------
		delegate void CmdFunc( Command _cmd );
		//--------------------------------------------------------
		struct Cmd
		{
			/// <summary>
			/// Handler for one base command. A null slot means Execute ignores that command.
			/// </summary>
			public CmdFunc Func;
			/// <summary>
			/// Value that Execute returns for this command once the slot has a handler.
			/// </summary>
			public bool Singleton;
		};

		//--------------------------------------------------------
		private CodeEditor		m_codeEditor;
		/// <summary>
		/// Set at the start of each Execute and read by all handlers. It keeps the last view
		/// between calls.
		/// </summary>
		private DocumentView	m_view;
		private Document		m_document;
		private Cmd[]			m_commandFuncs;

		//--------------------------------------------------------
		public CommandExecutor( CodeEditor _editor )
		{
			m_codeEditor = _editor;

			// The table has 44 slots, so every base eCommand value registered or dispatched must
			// be below 44. Otherwise the array index throws IndexOutOfRangeException.
			m_commandFuncs = new Cmd[ 44 ];
			SetCmd( eCommand.MoveOne, MoveCursor );
			SetCmd( eCommand.MoveLine, MoveCursorLine );
			SetCmd( eCommand.MovePage, MoveCursorPage );
			SetCmd( eCommand.MoveToken, MoveCursorToken );
			SetCmd( eCommand.MoveDocument, MoveCursorDocument );
			SetCmd( eCommand.ScrollDocument, ScrollDocument );
			SetCmd( eCommand.DeleteBack, DeleteBack );
			SetCmd( eCommand.DeleteFwd, DeleteForward );
			SetCmd( eCommand.InsertText, InsertText );
			SetCmd( eCommand.InsertImeText, InsertImeText );
			SetCmd( eCommand.LineBreak, InsertLineBreak );
			SetCmd( eCommand.Tab, InsertTab );
            SetCmd(eCommand.TabOut, TabOut);
			SetCmd( eCommand.DeTab, DeTab );
			SetCmd( eCommand.SetCursorPos, SetCursorPos );
			SetCmd( eCommand.SelectAtCursorPos, SelectAtCursorPos );
			SetCmd( eCommand.SelectLine, SelectLine );
			SetCmd( eCommand.SelectAll, SelectAll );
			SetCmd( eCommand.Cut, DoCut );
			SetCmd( eCommand.Copy, DoCopy );
			SetCmd( eCommand.Paste, DoPaste );
			SetCmd( eCommand.DeleteWordStart, DeleteWordStart );
			SetCmd( eCommand.DeleteWordEnd, DeleteWordEnd );
			SetCmd( eCommand.DeleteLineBeforeCursor, DeleteLineBeforeCursor );
			SetCmd( eCommand.DeleteLineAfterCursor, DeleteLineAfterCursor );
			SetCmd( eCommand.Duplicate, Duplicate );
			SetCmd( eCommand.Home, Home );
			SetCmd( eCommand.End, End );
			SetCmd( eCommand.Undo, Undo );
			SetCmd( eCommand.Redo, Redo );
			SetCmd( eCommand.CommentBlock, CommentBlock );
			SetCmd( eCommand.UncommentBlock, UncommentBlock );
			SetCmd( eCommand.ShowCodeCompletion, ShowCodeCompletion, true );		// Treat as singleton to prevent scrolling during code completion
			SetCmd( eCommand.InsertCodeCompletion, InsertCodeCompletion );
			SetCmd( eCommand.Cancel, Cancel );
			SetCmd( eCommand.ShowSnippets, ShowSnippets );
			SetCmd( eCommand.InsertSnippet, InsertSnippet );

			SetCmd( eCommand.FoldAllRegions, FoldAllRegions );
			SetCmd( eCommand.UnfoldAllRegions, UnfoldAllRegions );
			SetCmd( eCommand.ExpandCollapseRegion, ExpandCollapseRegion );
			SetCmd( eCommand.NextPreviousRegion, NextPreviousRegion );

			SetCmd( eCommand.ToggleInsertOverwrite, ToggleOverwriteMode );
		}

		//---------------------------------------------------------
		private void SetCmd( eCommand _type, CmdFunc _func, bool _singleton = false )
		{
			// Registering the same command twice replaces the earlier handler and flag.
			m_commandFuncs[ (int)_type ].Func = _func;
			m_commandFuncs[ (int)_type ].Singleton = _singleton;
		}

		//---------------------------------------------------------
		public bool Execute( Command _cmd )
		{
			// With no active view, or a view with no document, nothing runs and false is returned.
			m_view = m_codeEditor.ActiveView;
			if ( m_view == null )
			{
				return false;
			}

			m_document = m_view.GetDocument();
			if ( m_document == null )
			{
				return false;
			}

			eCommand baseCmd = _cmd.BaseType;
			// Modifier bits are removed first. For example, MoveOne with MoveLeft and
			// ExtendSelection set still lands in the MoveOne slot.
			Cmd cmd = m_commandFuncs[ (int)baseCmd ];
			if ( cmd.Func != null )
			{
				// Read-only views still run commands that IsEditOperation marks as non-edits. Edit
				// commands are skipped without BeginCommand or PostOpRefresh.
				if ( m_view.ReadOnly == false || _cmd.IsEditOperation() == false )
				{
					m_document.BeginCommand( m_view, _cmd );
					cmd.Func( _cmd );
					m_document.PostOpRefresh( m_view, _cmd );
				}
				// The result is the singleton flag, not success. A registered command skipped in a
				// read-only view still returns its flag, and an empty slot returns false.
				return cmd.Singleton;
			}

			return false;
		}

		//---------------------------------------------------------
		void End( Command _cmd )
		{
			m_view.End( _cmd.SelectionType );
		}

		//---------------------------------------------------------
		void Home( Command _cmd )
		{
			m_view.Home( _cmd.SelectionType );
		}

		//---------------------------------------------------------
		private void MoveCursor( Command _cmd )
		{
			// Direction bits are tested in the order Left, Right, Up, Down, and the first one set
			// wins. With none set, the cursor does not move. SelectionType decides whether the
			// move extends a line or column selection.
			eCommand	modifiers = _cmd.Modifiers;
			eSelectionType selectionType = _cmd.SelectionType;

			if ( ( modifiers & eCommand.MoveLeft ) != 0 )
			{
				m_view.MoveCursorLeft( selectionType );
			}
			else if ( ( modifiers & eCommand.MoveRight ) != 0 )
			{
				m_view.MoveCursorRight( selectionType );
			}
			else if ( ( modifiers & eCommand.MoveUp ) != 0 )
			{
				m_view.MoveCursorUp( selectionType, CursorMovedArgs.eMoveType.Default );
			}
			else if ( ( modifiers & eCommand.MoveDown ) != 0 )
			{
				m_view.MoveCursorDown( selectionType, CursorMovedArgs.eMoveType.Default );
			}
		}

		//---------------------------------------------------------
		private void MoveCursorLine( Command _cmd )
		{
			eCommand	modifiers = _cmd.Modifiers;
			eSelectionType selectionType = _cmd.SelectionType;

			// Left goes to the line start and Right to the line end. Up and Down bits are ignored
			// here.
			if ( ( modifiers & eCommand.MoveLeft ) != 0 )
			{
				m_view.MoveCursorLineStart( selectionType );
			}
			else if ( ( modifiers & eCommand.MoveRight ) != 0 )
			{
				m_view.MoveCursorLineEnd( selectionType );
			}
		}

		//---------------------------------------------------------
		private void MoveCursorPage( Command _cmd )
		{
			eCommand	modifiers = _cmd.Modifiers;
			eSelectionType selectionType = _cmd.SelectionType;

			// Only Up and Down apply. Horizontal bits are ignored.
			if ( ( modifiers & eCommand.MoveUp ) != 0 )
			{
				m_view.MoveCursorPageUp( selectionType );
			}
			else if ( ( modifiers & eCommand.MoveDown ) != 0 )
			{
				m_view.MoveCursorPageDown( selectionType );
			}
		}

		//---------------------------------------------------------
		private void MoveCursorToken( Command _cmd )
		{
			eCommand	modifiers = _cmd.Modifiers;
			eSelectionType selectionType = _cmd.SelectionType;

			if ( ( modifiers & eCommand.MoveLeft ) != 0 )
			{
				m_view.MoveWordLeft( selectionType );
			}
			else if ( ( modifiers & eCommand.MoveRight ) != 0 )
			{
				m_view.MoveWordRight( selectionType );
			}
		}

		//---------------------------------------------------------
		private void MoveCursorDocument( Command _cmd )
		{
			eCommand	modifiers = _cmd.Modifiers;
			eSelectionType selectionType = _cmd.SelectionType;

			// Up jumps to the document start and Down to the document end.
			if ( ( modifiers & eCommand.MoveUp ) != 0 )
			{
				m_view.MoveCursorDocStart( selectionType );
			}
			else if ( ( modifiers & eCommand.MoveDown ) != 0 )
			{
				m_view.MoveCursorDocEnd( selectionType );
			}
		}

		//---------------------------------------------------------
		private void ScrollDocument( Command _cmd )
		{
			eCommand	modifiers = _cmd.Modifiers;
			eSelectionType selectionType = _cmd.SelectionType;

			// Differs from MoveCursor's up and down only in passing MaintainViewOffset as the move
			// type.
			if ( ( modifiers & eCommand.MoveUp ) != 0 )
			{
				m_view.MoveCursorUp( selectionType, CursorMovedArgs.eMoveType.MaintainViewOffset );
			}
			else if ( ( modifiers & eCommand.MoveDown ) != 0 )
			{
				m_view.MoveCursorDown( selectionType, CursorMovedArgs.eMoveType.MaintainViewOffset );
			}
		}

		//---------------------------------------------------------
		private void DeleteBack( Command _cmd )
		{
			m_view.DeleteBack();
		}

		//---------------------------------------------------------
		private void DeleteForward( Command _cmd )
		{
			m_view.DeleteForward();
		}

		//---------------------------------------------------------
		private void InsertText( Command _cmd )
		{
			// Args that are not a string, including null, are ignored.
			if ( _cmd.Args is String )
			{
				var text = (string)_cmd.Args;
				m_view.InsertText( text );
			}
		}

		//---------------------------------------------------------
		private void InsertImeText( Command _cmd )
		{
			// Args must be an ImeTextArgs. The direct cast throws InvalidCastException for another
			// type, and a null Args fails when Segment is read.
			var args = (ImeTextArgs)_cmd.Args;

			m_view.InsertImeText( args.Segment, args.Start, args.Length );
		}

		//---------------------------------------------------------
		private void InsertLineBreak( Command _cmd )
		{
			m_view.InsertLineBreak();
		}

		//---------------------------------------------------------
		private void InsertTab( Command _cmd )
		{
			m_view.InsertTab();
		}

		//---------------------------------------------------------
		private void TabOut( Command _cmd )
		{
			m_view.TabOut();
		}

		//---------------------------------------------------------
		private void DeTab( Command _cmd )
		{
			m_view.DeTab();
		}

		//---------------------------------------------------------
		private void SetCursorPos( Command _cmd )
		{
			// Args of any other type leaves the cursor where it is. The selection mode comes from
			// the command's flags, not from Args.
			if ( _cmd.Args is SetCursorPosArgs )
			{
				eSelectionType selectionType = _cmd.SelectionType;
				var args = (SetCursorPosArgs)_cmd.Args;

				m_view.SetCursorPos( args.Line, args.CharPos, args.SelectStyle, selectionType );
			}
		}

		//---------------------------------------------------------
		private void SelectAtCursorPos( Command _cmd )
		{
			m_view.SelectAtCursorPos();
		}

		//---------------------------------------------------------
		private void SelectLine( Command _cmd )
		{
			m_view.SelectLine();
		}

		//---------------------------------------------------------
		private void SelectAll( Command _cmd )
		{
			m_view._SelectAll();
		}

		//---------------------------------------------------------
		private void DoCut( Command _cmd )
		{
			// Cut, copy and paste each write their name to the APP log before running.
			Log.WriteLine( eLog.APP, "DoCut" );
			m_view.DoCut();
		}

		//---------------------------------------------------------
		private void DoCopy( Command _cmd )
		{
			Log.WriteLine( eLog.APP, "DoCopy" );
			m_view.DoCopy();
		}

		//---------------------------------------------------------
		private void DoPaste( Command _cmd )
		{
			Log.WriteLine( eLog.APP, "DoPaste" );
			m_view.DoPaste();
		}

		//---------------------------------------------------------
		private void DeleteWordStart( Command _cmd )
		{
			m_view.DeleteWordStart();
		}

		//---------------------------------------------------------
		private void DeleteWordEnd( Command _cmd )
		{
			m_view.DeleteWordEnd();
		}

		//---------------------------------------------------------
		private void DeleteLineBeforeCursor( Command _cmd )
		{
			m_view.DeleteLineBeforeCursor();
		}

		//---------------------------------------------------------
		private void DeleteLineAfterCursor( Command _cmd )
		{
			m_view.DeleteLineAfterCursor();
		}

		//---------------------------------------------------------
		private void Duplicate( Command _cmd )
		{
			m_view.Duplicate();
		}

		//---------------------------------------------------------
		private void Undo( Command _cmd )
		{
			m_view.PerformUndo();
		}

		//---------------------------------------------------------
		private void Redo( Command _cmd )
		{
			m_view.PerformRedo();
		}

		//---------------------------------------------------------
		private void CommentBlock( Command _cmd )
		{
			// Both block-comment commands do nothing unless the document's options allow block
			// comments.
			if ( m_document.Options.AllowBlockComment )
			{
				m_view.CommentSelection();
			}
		}

		//---------------------------------------------------------
		private void UncommentBlock( Command _cmd )
		{
			if ( m_document.Options.AllowBlockComment )
			{
				m_view.UncommentSelection();
			}
		}

		//---------------------------------------------------------
		private void ShowCodeCompletion( Command _cmd )
		{
			// Skipped when the document does not allow code completion.
			if ( m_document.AllowCodeCompletion )
			{
				m_view.ShowCodeCompletion();
			}
		}

		//---------------------------------------------------------
		private void InsertCodeCompletion( Command _cmd )
		{
			// Goes through the static CodeEditor.CodeCompletion rather than m_view.
			CodeEditor.CodeCompletion.InsertCodeCompletion();
		}

		//---------------------------------------------------------
		private void Cancel( Command _cmd )
		{
			m_view.DoCancel();
		}

		//---------------------------------------------------------
		private void InsertSnippet( Command _cmd )
		{
			// Args must be a boxed int. An index outside the configured snippets makes GetSnippet
			// return null, which is passed on to the view unchanged.
			var idx = (int)_cmd.Args;
			var snippet = CodeEditor.Config.GetSnippets().GetSnippet( idx );
			
			m_view.InsertCodeSnippet( snippet );
		}

		//---------------------------------------------------------
		private void ShowSnippets( Command _cmd )
		{
			// Needs both the EnableContextMenu option and a subscriber to OnRequestContextMenu.
			// The menu is built before the subscriber check. The event receives the view, the
			// cursor's display column, the cursor's line and the menu data, in that order.
			if ( m_document.Options.EnableContextMenu )
			{
				var ctxMenuData = CodeEditor.ContextMenu.BuildSnippetsMenu();
				if ( m_codeEditor.OnRequestContextMenu != null )
				{
					int mx = m_view.CursorPos.DisplayX;
					int my = m_view.CursorPos.Line;
					m_codeEditor.OnRequestContextMenu.Throw( new object[] { m_view, mx, my, ctxMenuData } );
				}
			}
		}

		//---------------------------------------------------------
		private void FoldAllRegions( Command _cmd )
		{
			m_view.FoldAllRegions();
		}

		//---------------------------------------------------------
		private void UnfoldAllRegions( Command _cmd )
		{
			m_view.UnfoldAllRegions();
		}

		//---------------------------------------------------------
		private void ExpandCollapseRegion( Command _cmd )
		{
			m_view.ExpandCollapseRegion();
		}

		//---------------------------------------------------------
		private void NextPreviousRegion( Command _cmd )
		{
			// The MoveDown bit selects the next region. Any other modifiers, including MoveUp or
			// none at all, select the previous one.
			bool bNext = (_cmd.Modifiers & eCommand.MoveDown) != 0;
			m_view.NextPreviousRegion(bNext);
		}

		//---------------------------------------------------------
		private void ToggleOverwriteMode( Command _cmd )
		{
			// Reads the document from the view again and requires AllowOverwriteMode. The toggle
			// itself lives on CodeEditor, not on the view.
			if ( m_view.GetDocument() != null
				&& m_view.GetDocument().Options.AllowOverwriteMode )
			{
				m_codeEditor.ToggleOverwriteMode();
			}
		}
	}
}
