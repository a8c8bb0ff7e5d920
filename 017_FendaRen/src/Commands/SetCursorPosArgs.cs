/*
 * Target of SetCursorPos. The constructor takes the character position before the line, while the
 * view call passes the line first.
 */
namespace FendaRen.Commands
{
	public struct SetCursorPosArgs
	{
		public int CharPos;
		public int Line;
		public eSelectionStyle SelectStyle;

		//-------------------------------------------------------
		public SetCursorPosArgs( int _charPos, int _line, eSelectionStyle _selStyle )
		{
			CharPos = _charPos;
			Line = _line;
			SelectStyle = _selStyle;
		}
	}

}
