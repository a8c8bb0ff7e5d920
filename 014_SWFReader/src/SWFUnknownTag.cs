namespace SWFReader
{
	/// <summary>
	/// Any tag the parser has no class for: only the header is read, and the parser skips the
	/// body by the header's size.
	/// </summary>
	public class SWFUnknownTag : SWFBaseTag
	{
		public SWFUnknownTag()
		{
		}
	}
}
