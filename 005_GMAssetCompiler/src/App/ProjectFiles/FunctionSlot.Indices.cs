/*
 * Names the three stored values by what they index: an extension, a function and an include.
 */
namespace App.ProjectFiles
{
	internal sealed partial class FunctionSlot
	{
		public int ExtensionIndex { get => FirstValue; set => FirstValue = value; }
		public int FunctionIndex { get => SecondValue; set => SecondValue = value; }
		public int IncludeIndex { get => ThirdValue; set => ThirdValue = value; }
	}
}
