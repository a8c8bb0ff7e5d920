/*
 * Keeps a GML editor in step with one action: the constructor makes an empty document in the
 * window's code box and listens for changes, Set loads an action's code, and each edit copies the
 * whole text back to that action.
 */
#region

using SolbeTec.DnD;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.TextEditor;
using FendaRen;

#endregion

namespace DnDMaker
{
	public class GroupCodeView
	{
		private readonly TextEditorPanel   m_codeBox;
		private readonly Document    m_document;
		private          DnDMaker.DnD.DnDAction m_currentAction;

		public GroupCodeView ( Window _window )
		{
			m_codeBox = _window.FindGadget<TextEditorPanel>( "textbox_code" );
			m_codeBox.DocumentView = TextEditorManager.TheCodeEditor.CreateDocumentAndView( string.Empty, TextEditorManager.DefaultEditorSettings, m_codeBox );
			m_codeBox.DocumentView.SetCodeLanguage( "gml" );
			m_document = m_codeBox.DocumentView.GetDocument();
			m_document.OnDocumentChanged += CodeChanged;
		}

		public void Set ( DnDMaker.DnD.DnDAction _action )
		{
			m_currentAction = _action;
			m_document.SetText( m_currentAction.Code );
		}

		private void CodeChanged ( DocumentView _doc )
		{
			// Edits made before the first Set are not kept.
			if ( m_currentAction == null )
				return;

			m_currentAction.Code = m_document.GetText();
		}
	}
}
