// Small types the model names and no file of this part holds, written from their callers.
using SolbeTec.Resources;

namespace SolbeTec.Resources.WELREZO.Data
{
	/// <summary>Marks an audio class that has a stub counterpart (see WELREZOStubSwitch).</summary>
	public interface IStubbable { }
}

namespace SolbeTec.Inspector
{
	/// <summary>The inspector panel an array editor adds to or removes from; drawn by the host.</summary>
	public class InspectorLayoutContainer
	{
	}
}

namespace SolbeTec.Resources
{
	public static class YieldExtension
	{
		/// <summary>A sequence of the one item.</summary>
		public static IEnumerable<T> Yield<T>(this T _item)
		{
			yield return _item;
		}
	}
}
