/*
 * Declares the callback delegates, selection modes and contracts through which the code editor
 * gets text styling, code-completion results and coordinate conversions from whatever hosts it.
 */
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

using FendaRen.Text;

namespace FendaRen {
	#region Delegates
	public delegate void ScrollDocCallback(float _direction);
	public delegate void CursorMovedCallback(DocumentView _doc, CursorMovedArgs _args);
	public delegate void CompletionResultsCB(List<CodeCompItem> _items);

	delegate int LineEditOperation(int _line, int _column, string _text, bool _bMultiEdit);
	#endregion

	#region Code Editor Interfaces and Enums
	public enum eSelectionType {
		None,
		Line,
		Column,
		MultiEditColumn
	}
	
	public interface ITextStyleConfig {
		Colour		GetColour		(Config.eColourType _colType);
		FontTTF	GetFont			(Config.eColourType _colType);
		void		GetColourAndFont(Config.eColourType _colType, out Colour _colour, out FontTTF _font);

		Colour		SelectionColour		{ get; }
		Colour		HighlightColour		{ get; }
		Colour		BackgroundColour	{ get; }
		Colour		CurrentLineColour	{ get; }
		Colour		DebuggerLineColour	{ get; }
		Colour		BracketSuccessColour{ get; }
		Colour		BracketFailColour	{ get; }
		Colour		TabLinesColour		{ get; }

		float	SpaceWidth { get; }
		float	LineHeight { get; }
		bool	DisableRTL { get; }
	}

	public interface ICodeCompletionProvider {
		/// <summary>
		/// Results arrive through the callback rather than as a return value, so an implementation
		/// may deliver them after this call has returned.
		/// </summary>
		void	RequestCodeCompletion(string _candidate, CompletionResultsCB _result);
		/// <summary>
		/// The ref parameters let the provider both read and replace the start and end positions of
		/// the candidate word and the context string.
		/// </summary>
		string	GetCandidateWord(DocumentView _view, ref int _startPos, ref int _endPos, ref string context);
		int		MinCandidateLength { get; }
		int		PresentationDelay { get; }
		void	InsertCodeCompletion(CodeCompItem _selected);
	}

	public interface IDocumentViewer {
		int		GetVisibleLineCount();
		/// <summary>
		/// This method and the next are an opposite pair: one maps gadget coordinates to a cursor
		/// column and line, and the other maps a cursor column and line back to gadget coordinates.
		/// </summary>
		void	ClipPosToCursorPos(int _gadgetX, int _gadgetY, out int _cursorX, out int _cursorLine);
		void	CursorPosToClipPos(int _cursorX, int _cursorLine, out int _gadgetX, out int _gadgetY);
	}
	#endregion
}
