/*
 * Animates one audio effect parameter as a keyframed track under an audio track, and lazily binds
 * the track to the effect object it drives. The track name decides the binding. The bus name maps
 * to the parent audio track's own AudioBus, and any other name is resolved through
 * GMAudioEffect.FromTrackName. After deserialisation each keyframe is finalised against this
 * track.
 */
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMAudioEffectTrack : GMParameterTrack
    {
        private IHasAudioParam m_effect;

        [DataMember]
        public KeyframeStore<AudioEffectKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public IHasAudioParam Effect => m_effect;
        public bool IsBusTrack => name == "audioEffect_bus";

        public GMAudioEffectTrack()
        {
            name = "variable";
            m_effect = null;
        }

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

        public IHasAudioParam InstantiateEffect(GMAudioTrack parentTrack)
        {
            // A cached effect is returned as is, so the first parent track passed in decides the
            // bus binding. A null result from FromTrackName is not cached, so the lookup runs
            // again on the next call.
            if (m_effect != null)
                return m_effect;
            if (IsBusTrack)
            {
                m_effect = parentTrack.Bus;
            }
            else
            {
                m_effect = GMAudioEffect.FromTrackName(name);
            }
            return m_effect;
        }

        private KeyframeStore<AudioEffectKeyframe> mKeyframes = new KeyframeStore<AudioEffectKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
