/*
 * Each Get call creates a new EntryPoints under a lock, stores it in the static field and returns
 * it.
 */
using YYPSerialiser;

namespace SolbeTec.Resources
{

	public static class YYPSerialiserInterface
	{
		private static object LockObject = new object();

		private static ISerialiseGMSC SerialiserInterface = null;

		public static ISerialiseGMSC Get()
		{
			lock (LockObject)
			{
				SerialiserInterface = new EntryPoints();
				return SerialiserInterface;
			}
		}
	}
}
