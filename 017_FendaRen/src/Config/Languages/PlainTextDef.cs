/*
 * Language definition used as the fallback for unrecognised files. It shows no status-bar text,
 * reports no symbol match with line and column set to zero, and turns code folding off.
 */
using FendaRen.Text;

namespace FendaRen.Config.Languages
{
	class PlainTextDef : CodeDefinition
	{
		//---------------------------------------------------------
		public PlainTextDef() 
		{ 
		}

		//---------------------------------------------------------
		public override string GetStatusBarString( Document _doc, int row, int column )
		{
			return "";
		}

		//---------------------------------------------------------
		public override ESymbolMatchType GetSymbolMatch( Document doc, CursorPos _cp, out int line, out int col )
		{
			line = 0;
			col = 0;
			return ESymbolMatchType.E_MATCH_OFF;
		}

		//---------------------------------------------------------
		public override bool AllowCodeFolding()
		{
			return false;
		}
	}
}
