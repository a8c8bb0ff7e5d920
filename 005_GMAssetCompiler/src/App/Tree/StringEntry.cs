/*
 * Wraps one string so that each distinct text shares one object identity.
 */
using System;

namespace App.Tree
{
	public sealed class StringEntry
	{
		public string String { get; private set; }

		public StringEntry(string value)
		{
			this.String = value;
		}
	}
}
