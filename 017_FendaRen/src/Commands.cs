/*
 * Declares the contracts a host implements for the editor: document settings, callback-based
 * code-completion requests, and an editor client supplying line display metrics, resource lookups,
 * key mapping, tab and space widths and the system clipboard.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen.Text;

using System;
using System.Collections.Generic;


namespace FendaRen {
	public interface IDocumentSettings {
		Preferences.ICodeEditorOptions	Options		{ get; }
		ITextStyleConfig				StyleConfig { get; }
	}

	public interface IIntellisenseProvider {
		void RequestCodeCompletions(Document _doc, string _candidate, string _context, TextPos _wordPos, CompletionResultsCB _callback);
	}

	public interface IEditorClient {
		LineDisplayMetrics									CalculateLineDisplayMetrics(string _text, ColourSpan[] _cspans, Document _doc);
		Type												FindResourceType(string _candidateName);
		IEnumerable<KeyValuePair<string, IdReference>>		GetResourceNameList();
		/// <summary>
		/// Because eCommand is a flags enum, the returned value can combine a command with
		/// direction and selection flags.
		/// </summary>
		Commands.eCommand									GetKeymapCommand(string _keyCombo);
		int													GetTabWidth(Document _doc);
		int													GetSpaceWidth(Document _doc);
		void												SetSystemClipboardText(string _str);
		string												GetSystemClipboardText();
		bool												IsLayoutRestoring { get; }
	}

	
}
