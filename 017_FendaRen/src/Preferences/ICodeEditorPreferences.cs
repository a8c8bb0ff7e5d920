/*
 * Groups the colour scheme and the behaviour options into one preferences object whose parts can
 * be swapped.
 */
using SolbeTec.Core.Utils;

namespace FendaRen.Preferences {
	public interface ICodeEditorPreferences {
		ICodeEditorColours	Colours { get; set; }
		ICodeEditorOptions	Options { get; set; }
	}
}
