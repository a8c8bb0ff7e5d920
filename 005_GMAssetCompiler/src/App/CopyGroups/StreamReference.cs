/*
 * Pairs a stream position with the object whose location belongs there.
 */
using System;

namespace App.CopyGroups
{
	public sealed class StreamReference
	{
		//LocationInFile
		public long Site { get; private set; }

		//Cached Object
		public object Target { get; private set; }

		public StreamReference(long site, object target)
		{
			this.Site = site;
			this.Target = target;
		}
	}
}
