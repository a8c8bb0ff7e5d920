/*
 * Stores colour keyframes for a parameter track. After deserialisation each keyframe is finalised
 * against this track, and setting change owners makes this track the owner of its keyframe store.
 */
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMColourTrack : GMParameterTrack
    {
        [DataMember]
        public KeyframeStore<ColourKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMColourTrack() { name = "variable"; }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            // Keyframes are finalised only after the base track's own post-deserialise step has
            // run.
            var enm = keyframes.GetKeyframes();
            if (enm != null)
            {
                for (int i = 0; i < enm.Count; ++i)
                {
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

        private KeyframeStore<ColourKeyframe> mKeyframes = new KeyframeStore<ColourKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
