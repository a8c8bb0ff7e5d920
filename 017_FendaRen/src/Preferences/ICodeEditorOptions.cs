/*
 * Exposes the editor's behaviour switches and numeric limits, such as tab size, maximum line count
 * and undo stack size, all readable and writable.
 */
using SolbeTec.Core.Utils;

namespace FendaRen.Preferences {
	public interface ICodeEditorOptions {
		bool		KeepTabs							{ get; set; }
		int			TabSize								{ get; set; }
		bool		ShowWhitespace						{ get; set; }
		bool		ShowLineNumbers						{ get; set; }
		bool		ShowTabLines						{ get; set; }
		bool		EnableColourCoding					{ get; set; }
		int			MaxLineCount						{ get; set; }
		bool		AutoIndent							{ get; set; }
		bool		BraceIndent							{ get; set; }
		bool		EnableCodeCompletion				{ get; set; }
		bool		EnableFunctionBracketsCompletion	{ get; set; }
		bool		EnableContextMenu					{ get; set; }
		bool		AllowColumnSelection				{ get; set; }
		bool		AllowBlockComment					{ get; set; }
		bool		AllowOverwriteMode					{ get; set; }
		int			UndoStackSize						{ get; set; }
		bool		HighlightMatches					{ get; set; }
		bool		HighlightSymbolPairs				{ get; set; }
		bool		ShowObsoletes						{ get; set; }
	}
}
