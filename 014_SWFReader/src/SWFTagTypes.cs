/*
 * Plain int constants, one for each tag code this reader names. Codes missing from the list, such
 * as 3 or 7, have no constant here. The values are fixed by the SWF format, so changing one makes
 * the parser misread that tag.
 */
namespace SWFReader
{
	/// <summary>
	/// Tag codes of the SWF format, as the tag header's upper ten bits give them; SWFFileParser
	/// switches on these to pick the tag class.
	/// </summary>
	public static class SWFTagTypes
	{
		/// <summary>
		/// End (0) closes the tag list of the file or of a sprite, and ShowFrame (1) closes a
		/// frame.
		/// </summary>
		public const int Stag_End = 0;
		public const int Stag_ShowFrame = 1;
		public const int Stag_DefineShape = 2;
		public const int Stag_PlaceObject = 4;
		public const int Stag_RemoveObject = 5;
		public const int Stag_DefineBits = 6;
		public const int Stag_JPEGTables = 8;
		public const int Stag_SetBackgroundColour = 9;
		public const int Stag_DefineFont = 10;
		public const int Stag_DefineText = 11;
		public const int Stag_DoAction = 12;
		public const int Stag_DefineSound = 14;
		public const int Stag_StartSound = 15;
		public const int Stag_DefineBitsLossless = 20;
		public const int Stag_DefineBitsJPEG2 = 21;
		public const int Stag_DefineShape2 = 22;
		public const int Stag_PlaceObject2 = 26;
		public const int Stag_RemoveObject2 = 28;
		public const int Stag_DefineShape3 = 32;
		public const int Stag_DefineText2 = 33;
		public const int Stag_DefineBitsJPEG3 = 35;
		public const int Stag_DefineBitsLossless2 = 36;
		public const int Stag_DefineEditText = 37;
		public const int Stag_DefineSprite = 39;
		public const int Stag_FrameLabel = 43;
		public const int Stag_DefineFont2 = 48;
		public const int Stag_FileAttributes = 69;
		public const int Stag_PlaceObject3 = 70;
		public const int Stag_DefineFont3 = 75;
		public const int Stag_DefineShape4 = 83;
	}
}
