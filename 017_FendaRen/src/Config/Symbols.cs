/*
 * Enumerates the colour categories used to style text and the kinds of symbol the editor can
 * classify.
 */
namespace FendaRen.Config {
	public enum eColourType {
		Invalid							= -3,
		Unknown							= -2,
		None							= -1,

		// Text
		PlainText						,
		WhiteSpace						,
		LineNumbers						,
		ReadOnlyLineNumbers				,
		BookmarkLineNumbers				,
		Keyword							,
		Number							,
		String							,
		Comment							,
		Constant						,
		Variable						,
		BuiltInVariable					,
		Function						,
		Script							,
		Resource						,
		Enum							,
		EnumEntry						,
		Macro							,
		GlobalVariable					,
		LocalVariable					,
		StaticVariable					,
		StructMember					,
		ObsoleteSymbol					,
		GlobalComment					,
		SingleQuotedString				,
		DoubleQuotedString				,
		Braces							,
		FoldedRegion					,
		FoldedRegionTag					,

		/// <summary>
		/// PlainText is 0, so NumTypes equals the number of real categories, 29, and can size
		/// per-category arrays; the two aliases after it reuse existing values and so share those
		/// entries.
		/// </summary>
		NumTypes						,
		AtString						= DoubleQuotedString,
		AtSingleQuotedString			= SingleQuotedString
	}

	public enum eSymbolType {
		eInvalid = -1,
		eNone = 0,
		eEnumEntry,
		eGlobal,
		eLocal,
		eStatic,
		eVariable,
		eBuiltInVariable,
		eMacro,
		eEnum,
		eKeyword,
		eConstant,
		eFunction,
		eScript,
		eResource,
		eObsolete,
		eRegionKeyword,
		eStructMember,

		/// <summary>
		/// Likewise 17, one past eStructMember, counting eNone but not eInvalid.
		/// </summary>
		eMaxTypes
	};
}
