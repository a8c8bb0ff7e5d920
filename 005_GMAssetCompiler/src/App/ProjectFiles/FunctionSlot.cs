/*
 * Holds three public integer fields as a simple mutable record.
 */
namespace App.ProjectFiles
{
	internal sealed partial class FunctionSlot
	{
		public int FirstValue;

		public int SecondValue;

		public int ThirdValue;
	}
}
