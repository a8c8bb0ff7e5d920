/*
 * Defines a parameter track whose keyframes are held in a KeyframeStore of AssetKeyframe, starting
 * empty, with the track's name set to "variable". After the base post-deserialisation step, each
 * stored keyframe gets the project and this track, and the store is given this track as its owner.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMAssetTrack : GMParameterTrack
	{
		[DataMember]
		public KeyframeStore<AssetKeyframe> keyframes
		{
			get { return GetValue(mKeyframes, "keyframes"); }
			set { SetValueAndAlwaysThrowChange(value, ref mKeyframes, "keyframes"); }
		}

		KeyframeStore<AssetKeyframe> mKeyframes = new KeyframeStore<AssetKeyframe>();
		
		public GMAssetTrack()
		{
			this.name = "variable";
		}

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            IReadOnlyList<IKeyframe> l = keyframes.GetKeyframes();
            // GetKeyframes may return null, in which case no keyframe is post-deserialised.
            if (l != null) foreach (IKeyframe kf in l) kf.PostDeserialise(_project, this);
        }

		protected override void SetIChangeableOwners()
		{
			base.SetIChangeableOwners();
			// The null check covers a store replaced through the setter with null.
			if (keyframes != null) keyframes.Owner = this;
		}
	}
}
