/*
 * Scans every line of the current snapshot for #region and #endregion keywords and pairs them into
 * RegionDef spans. A line is checked only if it carries LineData, and only at the start of its
 * Keyword colour spans. A stack handles nesting, so the output is in closing order (inner regions
 * before outer) and needs sorting by the caller.
 */
using System.Collections.Generic;
using FendaRen.Config;
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
	internal class FoldParser
	{
		//---------------------------------------------------------
		static public List<CodeDefinition.RegionDef> CalculateFoldRegions( ITextBuffer _textBuffer )
		{
			var parseStack = new Stack<CodeDefinition.RegionDef>();
			var regions = new List<CodeDefinition.RegionDef>();

			ITextSnapshot snapshot = _textBuffer.CurrentSnapshot;
			for ( int i = 0; i < snapshot.LineCount; ++i )
			{
				var line = snapshot.GetLine( i );
				var lineText = line.GetText();

				var lineData = line.UserData as LineData;

				if ( lineData != null )
				{
					foreach ( var colSpan in lineData.colourSpans )
					{
						// Determine if this is a #start or #end
						if ( colSpan.type == eColourType.Keyword )
						{
							int		ix = colSpan.span.Start;
							if ( ColourCoding.MatchStringAt( lineText, ix, "#region" ) )
							{
								// The title is the rest of the line after the seven characters of
								// "#region", with trailing whitespace trimmed. The end line stays
								// -1 until it is popped.
								string	regionTitle = lineText.Substring( ix + 7 ).TrimEnd();

								parseStack.Push( new CodeDefinition.RegionDef( regionTitle, i, -1 ) );

								break;
							}
							else if ( ColourCoding.MatchStringAt( lineText, ix, "#endregion" ) && parseStack.Count > 0 )
							{
								// Closes the most recent open #region. An #endregion with nothing
								// open is ignored, and a #region still open after the last line is
								// never returned.
								var regionDef = parseStack.Pop();
								regionDef.EndLine = i;

								regions.Add( regionDef );

								break;
							}
						}
					}
				}
			}

			return regions;
		}
	}
}
