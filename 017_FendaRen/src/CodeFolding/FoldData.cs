/*
 * Keeps the fold regions of one document and rebuilds them from parsed region definitions. Update
 * takes the definitions (FoldParser produces this shape), drops ones that are out of range or
 * partly overlapping, and reuses any FoldRegion whose start-line object is unchanged so its state
 * carries over. After Update, m_foldRegions is sorted by FoldRegion.CompareTo, and
 * FindContainingRegions relies on that order. Between parses, LinesChanged re-reads line numbers
 * from the stored snapshot-line objects and LinesDeleted drops regions tied to removed lines.
 */
using System;
using System.Collections.Generic;
using FendaRen.Config;
using FendaRen.Text;

namespace FendaRen.CodeFolding
{
	internal class FoldData
	{
		//--------------------------------------------------------
		private List<FoldRegion>	m_foldRegions;
		private Document			m_document;

		//--------------------------------------------------------
		public bool				Ready { get; private set; }
		public List<FoldRegion>	FoldRegions { get { return m_foldRegions; } }

		//---------------------------------------------------------
		public FoldData( Document _doc )
		{
			m_document = _doc;
            m_foldRegions = new List<FoldRegion>();
		}

		//--------------------------------------------------------
		public void Update( List<CodeDefinition.RegionDef> _regions )
		{
			// Ready becomes true on any call, even when _regions is null, which leaves an empty
			// region list.
			Ready = true;

			ITextSnapshot	buffer = m_document.TextBuffer.CurrentSnapshot;
			int				lineCount = buffer.LineCount;

			var foldRegions = new List<FoldRegion>();

			if ( _regions != null )
			{
				// Validate (and sort!)
                _regions.Sort( ( _a, _b ) => _a.CompareTo( _b ) );

				int	curr = -1;
                foreach( var region in _regions )
                {
					++curr;

					// A start or end outside the current snapshot drops the definition entirely.
					if ( region.StartLine < 0 || region.StartLine >= lineCount )
					{
						continue;
					}
					else if ( region.EndLine < 0 || region.EndLine >= lineCount )
					{
						continue;
					}

					// Only include top-level regions
					// - ie. Ignore regions that include the start of other regions
					if(curr < _regions.Count-1)
					{
						var nextRegion = _regions[curr+1];
						// When the next region starts on this region's end line, this end moves up
						// one line so the two do not share a line. The change is written into the
						// caller's RegionDef.
						if(nextRegion.StartLine == region.EndLine)
						{
							region.EndLine--;
						}
						// A region that the next one starts inside and then runs past is dropped.
						// For example, 3..8 followed by 6..12 keeps only 6..12, while 3..8
						// followed by 4..6 keeps both.
						if(nextRegion.StartLine < region.EndLine && nextRegion.EndLine > region.EndLine)
						{
							continue;
						}
					}

					// Spans of one line, including those shortened to that above, do not fold.
					if ( region.EndLine > region.StartLine )
					{
						// Create or update region
						ITextSnapshotLine	startLine = buffer.GetLine( region.StartLine ), endLine = buffer.GetLine(region.EndLine);

						// Matching is by line-object reference, not by number, so a region
						// survives line shifts while its start line object stays the same.
						int	existingIx = m_foldRegions.FindIndex( reg => reg.StartLineObject == startLine );
						if ( existingIx == -1 )
						{
							// New fold region
							var foldRegion = new FoldRegion( region.StartLine, region.Tag );
							foldRegion.EndLine = region.EndLine;
							foldRegion.StartLineObject = startLine;
							foldRegion.EndLineObject = endLine;

							foldRegions.Add( foldRegion );
						}
						else
						{
							// Existing fold region
							// - carry over expanded state
							FoldRegion	existingRegion = m_foldRegions[ existingIx ];
							// The reused region keeps its StartLineObject and other state. Its
							// numbers, end object and tag come from the new definition.
							existingRegion.StartLine = region.StartLine;
							existingRegion.EndLine = region.EndLine;
							existingRegion.EndLineObject = endLine;
							existingRegion.Tag = region.Tag;
							foldRegions.Add( existingRegion );

							// Remove found item to leave all unfound
							// at end of list
							m_foldRegions.RemoveAt( existingIx );
						}
					}
                }
			}

			// clear lineref for any that no longer exist to prevent excess memory use
			foreach ( var foldRegion in m_foldRegions )
			{
				foldRegion.StartLineObject = null;
				foldRegion.EndLineObject = null;
			}

			m_foldRegions = foldRegions;
			m_foldRegions.Sort( ( FoldRegion _a, FoldRegion _b ) => { return _a.CompareTo( _b ); } );
		}

		//---------------------------------------------------------
		public List<FoldRegion> FindContainingRegions( int _lineNumber )
		{
			var curr = new List<FoldRegion>();

			foreach ( var region in m_foldRegions )
			{
				if ( _lineNumber > region.StartLine )
				{
					if ( _lineNumber <= region.EndLine )
					{
						curr.Add( region );
					}
				}
				else
				{
					break;
				}
			}

			return curr;
		}

		//--------------------------------------------------------
		public FoldRegion GetRegion( int _regionId )
		{
			return m_foldRegions.Find( _fr => _fr.Id == _regionId );
		}

		//--------------------------------------------------------
		public FoldRegion GetRegionAtLine( int _regionStart )
		{
			return m_foldRegions.Find( _fr => _fr.StartLine == _regionStart );
		}

		//--------------------------------------------------------
		public FoldRegion GetRegionAtEndLine( int _regionEnd )
		{
			return m_foldRegions.Find( _fr => _fr.EndLine == _regionEnd );
		}

		//--------------------------------------------------------
		public FoldRegion GetRegionByIndex( int _regionIx )
		{
			if ( _regionIx >= 0 && _regionIx < m_foldRegions.Count )
			{
				return m_foldRegions[ _regionIx ];
			}
			return null;
		}

		//--------------------------------------------------------
		public void LinesDeleted( ITextSnapshotLine[] _lines )
		{
			foreach ( var line in _lines )
			{
				// Only lines carrying FoldInfo refer to a region. Its Id picks the region to
				// remove, and the line references are cleared before removal.
				FoldInfo foldInfo = line.FoldInfo;
				if ( foldInfo != null )
				{
					FoldRegion existingRegion = GetRegion( foldInfo.Id );
					if ( existingRegion != null )
					{
						existingRegion.StartLineObject = null;
						existingRegion.EndLineObject = null;

						m_foldRegions.Remove( existingRegion );
					}
				}
			}
		}

		//--------------------------------------------------------
		internal void LinesChanged( TextChangeInfo _change )
		{
			// Runs only when the edit changed the line count. StartLine and EndLine are taken from
			// buffer.GetLineNumber on each region's stored line objects, so they follow inserted
			// or removed lines.
			if( _change.LineDelta != 0)
			{
				int lineFrom = _change.LineFrom;
				var buffer = m_document.TextBuffer.CurrentSnapshot;
				foreach( var fold in m_foldRegions)
				{
					int line = fold.StartLine;
					if( line >= lineFrom )
					{
						line += _change.LineDelta;
					}
					fold.StartLine = buffer.GetLineNumber( fold.StartLineObject );

					line = fold.EndLine;
					if ( line >= lineFrom )
					{
						line += _change.LineDelta;
					}
					fold.EndLine = buffer.GetLineNumber( fold.EndLineObject );
				}
			}
		}
	}
}
