/*
 * Holds editor-wide configuration: language definitions keyed by file extension, a plain-text
 * fallback definition, and the snippet collection. GetCodeLanguageDef maps a filename to its
 * definition, and LoadSnippets adds snippets to the existing set.
 */
using System.Collections.Generic;
using FendaRen.Config.Languages;
using SolbeTec.Core.Utils;

namespace FendaRen.Config
{
	public class EditorConfig
	{
		//-----------------------------------------------------------
		private Dictionary<string, CodeDefinition>	m_codeDefs;
		private CodeDefinition						m_defaultCodeDef;
		private CodeSnippets						m_snippets;


		//-----------------------------------------------------------
		public void AddCodeLanguageDef( string _extension, CodeDefinition codeDef )
		{
			// Registering the same extension again replaces the earlier definition.
			m_codeDefs[ _extension ] = codeDef;
		}

		//-----------------------------------------------------------
		public CodeDefinition GetCodeLanguageDef( string _filename )
		{
			string	extension = MacroPath.GetExtension( _filename );
			CodeDefinition codeDef;

			// The first character of the extension is dropped before the lookup, so keys must be
			// stored without it. A file with no extension, or an unregistered one, gets the
			// plain-text definition.
			if ( extension.Length == 0 || !m_codeDefs.TryGetValue( extension.Substring( 1 ), out codeDef ) )
			{
				codeDef = m_defaultCodeDef;
			}
			return codeDef;
		}

		//-----------------------------------------------------------
		internal CodeSnippets GetSnippets()
		{
			return m_snippets;
		}

		//-----------------------------------------------------------
		public EditorConfig()
		{
			m_codeDefs = new Dictionary<string, CodeDefinition>();
			m_defaultCodeDef = new PlainTextDef();
			m_snippets = new CodeSnippets();
		}

		//-----------------------------------------------------------
		public void LoadSnippets( string[] _snippets )
		{
			// The constructor always creates a collection, so calls normally append. Snippets
			// sharing a first letter with existing ones replace them.
			if ( m_snippets == null )
			{
				m_snippets = new CodeSnippets( _snippets );
			}
			else
			{
				m_snippets.Append( _snippets );
			}
		}
	}
}
