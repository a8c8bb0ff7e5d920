using System.Runtime.InteropServices;

namespace Naming
{
	/// <summary>
	/// A decorated and an undecorated name as two indexes into a string list, as the native
	/// compiler hands them back.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NameIndexPair
	{
		public int DecoratedIndex;
		public int UndecoratedIndex;
	}
}
