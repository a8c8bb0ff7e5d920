/*
 * X/Y origin returned by yyRect.Place, with (-1, -1) for a null target.
 */
namespace FileTransfer
{
	public sealed class PackPosition
	{
		public int X;
		public int Y;
		public PackPosition(int x, int y)
		{
			X = x;
			Y = y;
		}
	}
}
