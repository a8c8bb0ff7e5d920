/*
 * Pairs an integer moment with one event; it has no file path and takes its directory from its
 * parent, and deleting it deletes the event first.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMMoment : ResourceBase
	{
		private int mMoment;

		[DataMember]
		public int moment { get { return GetValue(mMoment); } set { SetValueAndThrowChange(value, ref mMoment); } }

		/// <summary>
		/// The Event for this step
		/// </summary>
		[DataMember]
		public GMEvent evnt { get { return GetValue(mEvnt); } set { SetValueAndThrowChange(value, ref mEvnt); } }
		private GMEvent mEvnt;

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}

		public override string GetDirectory(string _name = null)
		{
			return parent?.GetDirectory(_name);
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);
			// The event must point back here before its own post-deserialise runs.
			evnt.parent = this;
			evnt.PostDeserialise(_project);
			RemoveBadReferences();
		}
		
		public override void Delete()
		{
			evnt?.Delete();
			base.Delete();
		}

	}
}
