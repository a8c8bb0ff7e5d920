using System.Windows.Forms;

namespace SWFReader
{
	/// <summary>
	/// A named range of display list entries; End is exclusive.
	/// </summary>
	public class Frame
	{
		// Name of the frame
		public string Name
		{
			get;
			set;
		}

		// Start index of the frame in the display list
		public int Start
		{
			get;
			set;
		}

		// End index of the frame in the display list
		public int End
		{
			get;
			set;
		}

		// Constructor
		public Frame( string _name, int _start, int _end )
		{
			Name = _name;
			Start = _start;
			End = _end;
		}
	}
}
