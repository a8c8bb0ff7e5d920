/*
 * Font style flags, and a text style holding a colour, font name, style and size.
 */
using System;
using SolbeTec.Core.Utils;

namespace FendaRen.Preferences {
	[Flags]
	public enum eFontStyle : int {
		/// <summary>
		/// At -1 every bit is set, so check for use_default before testing single flags; bold
		/// combined with italic equals bold_italic.
		/// </summary>
		use_default = -1,
		regular = 0,
		bold = 1,
		italic = 2,
		bold_italic = 3,
		underline = 4,
		strikethrough = 8,
	}
	
	public interface ITextStyle {
		Colour		colour	{ get; set; }
		string		name	{ get; set; }
		eFontStyle	style	{ get; set; }
		int			aa		{ get; set; }
		int			size	{ get; set; }
	}
}
