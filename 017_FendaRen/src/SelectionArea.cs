/*
Generic class for storing an area of selected text
*/
namespace FendaRen
{
	#region extensions...

	public static class SelectionTypeExtensions
	{
		/// <summary>
		/// Both plain column and multi-edit column selections are handled as column blocks.
		/// </summary>
		public static bool IsColumnSelection(this eSelectionType _selType)
		{
			return (_selType == eSelectionType.Column || _selType == eSelectionType.MultiEditColumn);
		}
	}
	#endregion

	/// <summary>
	/// Start and End are document text positions; the code that reads them expects Start to come
	/// first.
	/// </summary>
	public class SelectionArea
	{
		public FendaRen.Text.TextPos Start;
		public FendaRen.Text.TextPos End;
		public SelectionArea(FendaRen.Text.TextPos _start, FendaRen.Text.TextPos _end)
		{
			Start = _start;
			End = _end;
		}
	}//SelectionArea
}//ns FendaRen
