/*
 * Stores text asset keyframes on a resource track and finalises them after deserialisation. It
 * forwards this track's reference patches to its parent and reports the first keyframe's value Id
 * as its default resource.
 */
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMTextTrack : GMResourceTrack
    {
        [DataMember]
        public KeyframeStore<AssetTextKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMTextTrack() { name = "variable"; }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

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
            if (keyframes == null || keyframes.GetKeyframes().Count == 0) return null;
            // Uses as and ?. so a first value that is not an AssetTextKeyframe gives null instead
            // of throwing.
            var kf = keyframes.GetKeyframes()[0].First() as AssetTextKeyframe;
            return kf?.Id;
        }

        private KeyframeStore<AssetTextKeyframe> mKeyframes = new KeyframeStore<AssetTextKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
