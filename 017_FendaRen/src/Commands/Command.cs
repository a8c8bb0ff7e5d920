/*
 * Wraps one editor command: an eCommand value that packs a base command with modifier flags, plus
 * an optional argument object.
 */
namespace FendaRen.Commands
{

	internal class Command
	{
		public eCommand Type;
		public object Args;

		//---------------------------------------------------------
		public eCommand BaseType
		{
			// Bits inside CommandMask give the base command. All other bits are modifiers, such as
			// direction or selection flags.
			get { return Type & eCommand.CommandMask; }
		}

		//---------------------------------------------------------
		public eCommand Modifiers
		{
			get { return Type & ~eCommand.CommandMask; }
		}
		
		//---------------------------------------------------------
		public eSelectionType SelectionType
		{
			get
			{
				// If both selection flags are set, ExtendSelection takes precedence and the result
				// is Line.
				eSelectionType result = eSelectionType.None;
				if ( ( Type & eCommand.ExtendSelection ) != 0 )
				{
					result = eSelectionType.Line;
				}
				else if ( ( Type & eCommand.ExtendColumnSelection ) != 0 )
				{
					result = eSelectionType.Column;
				}

				return result;
			}
		}

		//---------------------------------------------------------
		public Command( eCommand _cmd, object _args = null )
		{
			Type = _cmd;
			Args = _args;
		}
	}
}
