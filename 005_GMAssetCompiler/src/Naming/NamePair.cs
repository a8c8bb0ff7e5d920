/*
 * Pairs a decorated name with an undecorated name, both looked up by index in a shared string
 * table at construction and read-only afterwards.
 */
using System.Collections.Generic;
using App.GmlRewriting;

namespace Naming
{
	public sealed class NamePair
	{
		private string decorated;

		private string undecorated;

		public string Decorated
		{
			get
			{
				return decorated;
			}
			private set
			{
				decorated = value;
			}
		}

		public string Undecorated
		{
			get
			{
				return undecorated;
			}
			private set
			{
				undecorated = value;
			}
		}

		public NamePair(NameIndexPair pair, List<string> strings)
		{
			Decorated = strings[pair.DecoratedIndex];
			Undecorated = strings[pair.UndecoratedIndex];
		}
	}
}
