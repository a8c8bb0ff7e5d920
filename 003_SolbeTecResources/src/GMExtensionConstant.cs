/*
 * Holds one extension constant: a string value, empty by default, and a hidden flag, both
 * serialised as data members and read and written through the inherited accessors, with an empty
 * path.
 */
using System.Runtime.Serialization;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Inspector;
using System;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMExtensionConstant : ResourceBase
	{
        private string mValue = "";
        [DataMember]
        public string value { get { return GetValue(mValue); } set { SetValueAndThrowChange(value, ref mValue); } }
		private bool mHidden;
		[DataMember]
		public bool hidden { get { return GetValue(mHidden); } set { SetValueAndThrowChange(value, ref mHidden); } }

		public override string GetPath(string _name = null)
		{
			return String.Empty;
		}
    }
}
