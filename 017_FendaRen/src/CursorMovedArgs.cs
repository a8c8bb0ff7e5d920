using System;

namespace FendaRen
{
	public class CursorMovedArgs : EventArgs
	{
		public enum eMoveType
		{
			Default,			//Move to an arbitrary cursor location
			/// <summary>
			/// The view scrolls by the same amount as the cursor, keeping the cursor at its place
			/// on screen.
			/// </summary>
			MaintainViewOffset,	//Move the viewport by the same offset as the cursor:
			CentreInView,		//Centre the cursor in the viewport.
		}

		public int Line;
		public int Column;
		public int DisplayX;
		public eMoveType MoveType;

		public CursorMovedArgs(int _line, int _column, int _displayX, eMoveType _moveType)
		{
			Line = _line;
			Column = _column;
			DisplayX = _displayX;
			MoveType = _moveType;
		}
	}
}
