/*
 * Plain holder for two settable integers, Other and Amount, with no logic.
 */
namespace GMAssetCompiler
{
	public sealed class GMKerning
	{
		public int Other { get; set; }
		public int Amount { get; set; }
	}
}
