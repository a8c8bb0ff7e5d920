/*
 * Holds the editor's colour scheme: token and margin categories get a full ITextStyle with colour
 * and font settings, while selection, line and status bar colours are plain Colour values.
 */
using SolbeTec.Core.Utils;

namespace FendaRen.Preferences {
	public interface ICodeEditorColours {
		/// <summary>
		/// Most of these styles match an eColourType category, for example Keywords and Keyword, or
		/// Braces and Braces.
		/// </summary>
		ITextStyle					DefaultText					{ get; set; }
		ITextStyle					NormalText					{ get; set; }
		ITextStyle					Keywords					{ get; set; }
		ITextStyle					Values						{ get; set; }
		ITextStyle					Strings						{ get; set; }
		ITextStyle					Comments					{ get; set; }
		ITextStyle					Constants					{ get; set; }
		ITextStyle					BuiltinVariables			{ get; set; }
		ITextStyle					ObjectVariables				{ get; set; }
		ITextStyle					Functions					{ get; set; }
		ITextStyle					ScriptNames					{ get; set; }
		ITextStyle					ResourceNames				{ get; set; }
		ITextStyle					Enums						{ get; set; }
		ITextStyle					EnumEntries					{ get; set; }
		ITextStyle					Macros						{ get; set; }
		ITextStyle					LocalVariables				{ get; set; }
		ITextStyle					GlobalVariables				{ get; set; }
		ITextStyle					StaticVariables				{ get; set; }
		ITextStyle					LineNumberText				{ get; set; }
		ITextStyle					ReadOnlyLineNumberText		{ get; set; }
		ITextStyle					BookmarkLineNumberText		{ get; set; }
		ITextStyle					WhiteSpaceText				{ get; set; }
		ITextStyle					StructMember				{ get; set; }
		ITextStyle					ObsoleteSymbols				{ get; set; }
		ITextStyle					Braces						{ get; set; }
		
		/// <summary>
		/// Single colours without font settings, for selection, current, debugger and error lines,
		/// highlighting and bracket matching.
		/// </summary>
		Colour						SelectedLineNumber			{ get; set; }
		Colour						LineChange					{ get; set; }
		Colour						Background					{ get; set; }
		Colour						Selections					{ get; set; }
		Colour						DebuggerLineColour			{ get; set; }
		Colour						CurrentLine					{ get; set; }
		Colour						ErrorLine					{ get; set; }
		Colour						HighlightColour				{ get; set; }
		Colour						BracketMatchSuccess			{ get; set; }
		Colour						BracketMatchFail			{ get; set; }

		Colour						StatusBarTextSelected		{ get; set; }
		Colour						StatusBarTextLeft			{ get; set; }

		/// <summary>
		/// FoldedRegion and FoldedRegionTag are plain colours here, even though eColourType has
		/// categories with the same names.
		/// </summary>
		Colour						FoldedRegion { get; set; }
		Colour						FoldedRegionTag { get; set; }
		Colour						TabLinesColour { get; set; }
	}
}
