/*
 * Stores nested sequence keyframes on a resource track whose traits mark children as ignoring the
 * origin. Deserialisation finalises the keyframes and forwards reference patches to the parent.
 * The first keyframe's value Id serves as the default resource.
 */
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMSequenceTrack : GMResourceTrack
    {
        [DataMember]
        public KeyframeStore<AssetSequenceKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMSequenceTrack() { name = "variable"; traits = eTrackTraits.ChildrenShouldIgnoreOrigin; }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // Re-applied after the base step, so whatever traits came from the saved data or the
            // base class are replaced with ChildrenShouldIgnoreOrigin.
            traits = eTrackTraits.ChildrenShouldIgnoreOrigin;

            var enm = keyframes.GetKeyframes();
            if (enm != null)
            {
                for (int i = 0; i < enm.Count; ++i)
                {
                    enm[i].PostDeserialise(_project, this);
                }
            }

            // Appends this track's pending reference patches to the parent's list so they are
            // gathered above this track; a track with no parent keeps them.
            if (parent != null)
                parent.m_refPatchList.AddRange(m_refPatchList);
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();
            if (keyframes != null)
            {
                keyframes.Owner = this;
            }
        }
        
        public override ResourceBase getDefaultResource()
        {
            // Null when there are no keyframes; otherwise the first value of the first keyframe is
            // cast to AssetSequenceKeyframe and its Id returned.
            if (keyframes == null || keyframes.GetKeyframes().Count == 0) return null;
            var kf = (AssetSequenceKeyframe)keyframes.GetKeyframes()[0].First();
            return kf.Id;
        }

        private KeyframeStore<AssetSequenceKeyframe> mKeyframes = new KeyframeStore<AssetSequenceKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
