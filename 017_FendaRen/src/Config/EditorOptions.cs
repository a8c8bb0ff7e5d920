/*
 * Per-editor tab and display settings, with their default values.
 */
namespace FendaRen.Config
{
	public class EditorOptions
	{
		public bool		KeepTabs = true;
		public int		TabSize = 4;
		public bool		ShowWhitespace = true;
		public bool		ShowLineNumbers = true;
	}
}
