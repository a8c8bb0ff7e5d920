using FendaRen.Text;
using SolbeTec.Core.Utils;

namespace FendaRen
{
	public class CursorPos
	{
		int m_column = 0;															///< The column (char, or tab) position of the cursor
		public int Column
		{
			get { return m_column; }
			// Setting the column invalidates the cached display x (-1) until SetDisplayX
			// recomputes it.
			set { m_column = value; DisplayX = -1; }
		}
		public int Line = 0;														///< The line position of the cursor.
		int m_displayX = 0;															///< The X display position at which the cursor lies on the line (x position in string, not absolute screen position)
		public int DisplayX
		{
			get { return m_displayX; }
			set
			{
				if (m_displayX != value)
				{
					m_displayX = value;
				}
			}
		}
		/// <summary>
		/// Kept across up/down moves so the cursor goes back to its column on longer lines; -1
		/// means none is stored.
		/// </summary>
		public int StoredDisplayX = 0;												///< The X position stored to allow a line up / down to jump back to the same position when dropping down an empty line

		public void SetDisplayX(Document _doc)
		{
			m_displayX = _doc.CharPosToDisplayX(m_column, Line);
		}
		public TextPos GetPos()
		{
			return new TextPos(Line, m_column);
		}
		public CursorPos() { }
		public CursorPos(CursorPos _cp)
		{
			Assign(_cp);
		}
		public CursorPos(TextPos _pos)
		{
			Line = _pos.Line;
			SetColumn(_pos.Column);
		}
		public void SetColumn(int _col)
		{
			Column = _col;
			StoredDisplayX = -1;
		}
		public void Assign(CursorPos _cp)
		{
			// Copies only the position; both display x values are reset to -1 and must be
			// recalculated.
			m_column = _cp.Column;
			Line = _cp.Line;
			DisplayX = -1;
			StoredDisplayX = -1;
		}
	};
}
