/*
 * Stores real-number keyframes for a parameter track. After deserialisation each keyframe is
 * finalised against this track, and setting change owners makes this track the owner of its
 * keyframe store.
 */
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRealTrack : GMParameterTrack
    {
        [DataMember]
        public KeyframeStore<RealKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMRealTrack() { name = "variable"; }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            var enm = keyframes.GetKeyframes();
            if (enm != null)
            {
                for (int i = 0; i < enm.Count; ++i)
                {
                    // Each keyframe's Owner is pointed at the store's keyframe collection before
                    // its own post-deserialise step runs.
                    enm[i].Owner = keyframes.Keyframes;
                    enm[i].PostDeserialise(_project, this);
                }
            }
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();
            if (keyframes != null)
            {
                keyframes.Owner = this;
            }
        }

        private KeyframeStore<RealKeyframe> mKeyframes = new KeyframeStore<RealKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
