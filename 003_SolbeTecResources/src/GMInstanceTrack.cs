/*
 * Stores instance asset keyframes on a resource track and finalises each one against this track
 * after deserialisation. It forwards this track's reference patches to its parent and reports the
 * first keyframe's value Id as its default resource.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMInstanceTrack : GMResourceTrack
    {
        [DataMember]
        public KeyframeStore<AssetInstanceKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMInstanceTrack() { name = "variable"; }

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
            // Null when there are no keyframes; otherwise the first value of the first keyframe is
            // cast to AssetInstanceKeyframe and its Id returned.
            if (keyframes == null || keyframes.GetKeyframes().Count == 0) return null;
            var kf = (AssetInstanceKeyframe)keyframes.GetKeyframes()[0].First();
            return kf.Id;
        }

        private KeyframeStore<AssetInstanceKeyframe> mKeyframes = new KeyframeStore<AssetInstanceKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
