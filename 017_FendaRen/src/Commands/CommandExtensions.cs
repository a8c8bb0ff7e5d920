/*
 * Classifies commands as editing or non-editing, which Execute uses to decide what may run in a
 * read-only view.
 */
namespace FendaRen.Commands
{

	internal static class CommandExtensions
	{
		//---------------------------------------------------------
		public static bool IsEditOperation( this Command _cmd )
		{
			eCommand baseCmd = _cmd.BaseType;
			// Defaults to true, so any base command not listed below counts as an edit and is
			// skipped in read-only views.
			bool editOp = true;
			switch ( baseCmd )
			{
				case eCommand.MoveOne:
				case eCommand.MoveToken:
				case eCommand.MoveLine:
				case eCommand.MovePage:
				case eCommand.MoveDocument:
				case eCommand.Home:
				case eCommand.End:
				case eCommand.Copy:
				case eCommand.SetCursorPos:
				case eCommand.SelectAtCursorPos:
				case eCommand.SelectAll:
				case eCommand.ToggleBreakpoint:
				case eCommand.ShowCodeCompletion:
				case eCommand.Cancel:
				case eCommand.ShowSnippets:
				case eCommand.FoldAllRegions:
				case eCommand.UnfoldAllRegions:
				case eCommand.ExpandCollapseRegion:
				case eCommand.NextPreviousRegion:
				case eCommand.ToggleInsertOverwrite:
				{
					editOp = false;
				} break;
			}

			return editOp;
		}
	}
}
