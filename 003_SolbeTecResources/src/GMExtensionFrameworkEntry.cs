/*
 * Describes a framework entry with a weak-reference flag and an integer embed setting; the
 * constructor writes the inherited name field directly, so each new entry starts named
 * placeholder.framework.
 */
using System.Runtime.Serialization;
using System;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMExtensionFrameworkEntry : ResourceBase
	{
		private bool mWeakReference;
		[DataMember]
		public bool weakReference { get { return GetValue(mWeakReference); } set { SetValueAndThrowChange(value, ref mWeakReference); } }
		private int mEmbed;
		[DataMember]
		public int embed { get { return GetValue(mEmbed); } set { SetValueAndThrowChange(value, ref mEmbed); } }

		public GMExtensionFrameworkEntry()
		{
			mName = "placeholder.framework";
		}

		public override string GetPath(string _name = null)
		{
			return String.Empty;
		}
	}
}
