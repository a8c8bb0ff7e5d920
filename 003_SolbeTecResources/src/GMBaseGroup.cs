/*
 * Base for group resources. It carries a target-platform mask that defaults to all platforms and
 * goes through the resource's config values. Group names must be unique, and while the project is
 * loading each group registers itself in the project's name lookup.
 */
using System.Runtime.Serialization;


namespace SolbeTec.Resources
{
	[DataContract]
	public class GMBaseGroup : ResourceBase
	{
		private eTargetPlatforms mTargets = eTargetPlatforms.AllPlatforms;

		[DataMember]
		public eTargetPlatforms targets
		{
			get
			{
				return (eTargetPlatforms)GetConfigValue((long)mTargets, "targets");
			}
			set
			{
				SetConfigValueAndThrowChange(value, ref mTargets, false, "targets");
			}
		}

		public override bool NameMustBeUnique()
		{
			return true;
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);
			if (ProjectInfo.IsLoading)
			{
				_project?.AddResourceNameLookup(this);
			}
		}
	}
}
