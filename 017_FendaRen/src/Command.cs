using System;
using FendaRen.CodeFolding;
using FendaRen.Text;

namespace FendaRen {
	namespace Commands {
		public enum eSelectionStyle {
			None = 0,
			ExtendCurrentSelection,
			NewSelection = None,
		}

		[Flags]
		public enum eCommand {
			Invalid = -1,
			None = 0,

			// general movement (can be combined with direction flags)
			MoveOne,										// move one character/word left/right/up/down (combine with direction flags)
			MoveToken,
			MoveLine,
			MovePage,
			MoveDocument,
			ScrollDocument,
			Home,
			End,

			// position changing
			InsertText,
			DeleteBack,							// delete char/word before insertion point
			DeleteFwd,								// delete char/word after insertion point
			LineBreak,
			Tab,
			TabOut,
			DeTab,
			Cut,
			Copy,
			Paste,

			// compound commands
			DeleteWordStart,
			DeleteWordEnd,
			DeleteLineBeforeCursor,
			DeleteLineAfterCursor,
			Duplicate,
			Undo,
			Redo,
			CommentBlock,
			UncommentBlock,

			// selection
			SetCursorPos,								// set cursor position OR cancel current selection (unextended cursor movement)
			SelectAtCursorPos,							// select word at cursor pos
			SelectLine,									// select whole line at cursor
			SelectAll,

			// misc
			ToggleBreakpoint,
			ShowCodeCompletion,
			InsertCodeCompletion,
			Cancel,
			ShowSnippets,
			InsertSnippet,

			FoldAllRegions,
			UnfoldAllRegions,
			ExpandCollapseRegion,
			NextPreviousRegion,

			ToggleInsertOverwrite,
			InsertImeText,

			/// <summary>
			/// Has to stay below CommandMask (0xFFF), or commands would overlap the flag bits.
			/// </summary>
			CommandCount,
			CommandMask = 0xFFF,

			// flags
			MoveUp							= 0x1000,
			MoveDown						= 0x2000,
			MoveLeft						= 0x4000,
			MoveRight						= 0x8000,
			ExtendSelection					= 0x10000,
			ExtendColumnSelection			= 0x20000
		}
	}
}
