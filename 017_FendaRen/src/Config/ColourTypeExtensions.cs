/*
 * Adds two helpers to eColourType: whether a colour type can continue across lines, and a readable
 * name for display.
 */
namespace FendaRen.Config
{
	public static class ColourTypeExtensions
	{
		public static bool IsMultiline( this eColourType _type )
		{
			// Only global comments and single- and double-quoted strings count as multiline. Every
			// other type is treated as ending on its own line.
			return ( _type == eColourType.GlobalComment 
				|| _type == eColourType.SingleQuotedString 
				|| _type == eColourType.DoubleQuotedString );
		}

		public static string GetTypeName( this eColourType _type )
		{
			switch ( _type )
			{
			case eColourType.Keyword:
				{
					return "Keyword";
				}
			case eColourType.Constant:
				{
					return "Constant";
				}
			case eColourType.Variable:
				{
					return "Variable";
				}
			case eColourType.BuiltInVariable:
				{
					return "Built In Variable";
				}
			case eColourType.Function:
				{
					return "Function";
				}
			case eColourType.Script:
				{
					return "Script";
				}
			case eColourType.Resource:
				{
					return "Resource";
				}
			case eColourType.Enum:
				{
					return "Enum";
				}
			case eColourType.EnumEntry:
				{
					return "EnumEntry";
				}
			case eColourType.Macro:
				{
					return "Macro";
				}
			case eColourType.LocalVariable:
				{
					return "Local Variable";
                }
            case eColourType.StaticVariable:
                {
                    return "Static Variable";
                }
            case eColourType.GlobalVariable:
				{
					return "Global Variable";
				}
            case eColourType.ObsoleteSymbol:
                {
                    return "Obsolete";
                }
            case eColourType.StructMember:
                {
                    return "Struct Member";
                }

            // Types without a case here get an empty string, including GlobalComment and both
            // string types.
            default:
				{
					return "";
				}
			}
		}
	}
}
