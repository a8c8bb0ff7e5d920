/*
 * Parses snippet definitions of the form name:line$line and stores them keyed by the first
 * character of the name. Each Snippet holds its lines plus an optional selection span, marked in
 * the text by a pair of '|' characters. A later snippet with the same first character replaces the
 * earlier one. GetSnippet addresses snippets by position in the dictionary's value order.
 */
using System;
using System.Collections.Generic;
using FendaRen.Text;

namespace FendaRen.Config
{
	internal class CodeSnippets
	{
		public class Snippet
		{
			public string	Name;
			public List<string> Lines;
			public LineSpan	SelectionSpan;
			public string SelectText;

			//-----------------------------------------------------------
			public bool Set( string _text )
			{
				// Determine name
				int	ixSep = _text.IndexOf( ':' );
				// The name must be non-empty and at least one character must follow the colon.
				// Otherwise Set returns false and the caller discards the snippet.
				if( ixSep > 0 && ixSep < _text.Length - 1 )
				{
					Name = _text.Substring( 0, ixSep );
					ixSep++;

					// Determine lines
					string	linesText = _text.Substring( ixSep, _text.Length - ixSep );
					// '$' separates lines and empty entries are dropped, so "$$" yields no blank
					// line.
					string[] snippetLines = linesText.Split( new char[] { '$' }, StringSplitOptions.RemoveEmptyEntries );

					if ( snippetLines.Length != 0 )
					{
						Lines = new List<string>(snippetLines);
						for ( int i = 0; i < Lines.Count; ++i )
						{
							string	line = Lines[ i ];
							int     selStart = line.IndexOf( '|' );
							if ( selStart >= 0 )
							{
								int selEnd = line.IndexOf( '|', selStart + 1 );
								if ( selEnd >= 0 && selEnd > selStart+1 )
								{
									SelectionSpan = new LineSpan( i, selStart, selEnd - selStart - 1 );

									string selText = line.Substring( selStart + 1, selEnd - selStart - 1 );
									SelectText = selText;

									Lines[ i ] = Lines[ i ].Remove( selStart, selEnd - selStart + 1 );
									Lines[ i ] = Lines[ i ].Insert( selStart, selText );
								}
							}
						}
						
						return true;
					}
				}


				return false;
			}
		}

		//-----------------------------------------------------------
		private Dictionary<char, Snippet>	m_snippets;

		//-----------------------------------------------------------
		public int Count
		{
			get
			{
				return m_snippets.Count;
			}
		}

		//-----------------------------------------------------------
		public Snippet GetSnippet( int _index )
		{
			// Builds a new array of all values on every call. The index follows Dictionary.Values
			// enumeration order.
			if ( _index >= 0 && _index < Count )
			{
				var values = new Snippet[ Count ];
				m_snippets.Values.CopyTo( values, 0 );
				return values[ _index ];
			}

			return null;
		}

		//-----------------------------------------------------------
		public CodeSnippets()
		{
			m_snippets = new Dictionary<char, Snippet>();
		}
	
		//-----------------------------------------------------------
		public CodeSnippets( string[] _snippetsList )
		{
			m_snippets = new Dictionary<char, Snippet>( _snippetsList.Length );
			foreach ( var snippetText in _snippetsList )
			{
				var snippet = new Snippet();
				if ( snippet.Set( snippetText ) )
				{
					// A snippet whose name starts with whitespace is skipped.
					string c = snippet.Name.Substring( 0, 1 );
					if( !string.IsNullOrWhiteSpace( c ) )
					{
						m_snippets[ c[ 0 ] ] = snippet;
					}
				}
			}
		}

		//-----------------------------------------------------------
		public void Append( IEnumerable<string> _snippetsList )
		{
			if ( _snippetsList == null )
			{
				return;
			}

			foreach ( var snippetText in _snippetsList )
			{
				var snippet = new Snippet();
				if ( snippet.Set( snippetText ) )
				{
					// Same keying as the constructor: a new snippet replaces any existing one with
					// the same first character.
					string c = snippet.Name.Substring( 0, 1 );
					if ( !string.IsNullOrWhiteSpace( c ) )
					{
						m_snippets[ c[ 0 ] ] = snippet;
					}
				}
			}
		}

	}
}
