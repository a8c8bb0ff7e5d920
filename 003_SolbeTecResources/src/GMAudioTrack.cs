/*
 * Holds an audio track's keyframes and child tracks, and keeps the track's AudioBus in step with
 * the effect tracks among those children. Assigning tracks reorders the list and sets parents when
 * the track is active. It then rebuilds the bus layout from the valid non-bus effects, raises
 * PropertyChanged, and sends the resource change notification. Deserialisation finishes the
 * keyframes and hands reference patches up to the parent.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.WELREZO.Data;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMAudioTrack : GMResourceTrack, INotifyPropertyChanged
    {
        /// <summary>
        /// Reads through to the bus, so it reflects the layout last applied by AssertBusLayout.
        /// </summary>
        public int EffectSlotsUsed => Bus.EffectSlotsUsed;
        public WELREZO.Data.AudioBus Bus = new WELREZO.Data.AudioBus();

        public new event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public KeyframeStore<AudioKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMAudioTrack() { } //This should ONLY be used by deserialiser
        public GMAudioTrack(bool _init) { name = "variable"; }

        [DataMember]
        public override ResourceList<GMBaseTrack> tracks
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get => mTracks;
            set
            {
                if (value != null)
                {
                    // The resulting order is plain parameter tracks sorted by name, then effect
                    // tracks with the bus track first, then non-parameter tracks in their given
                    // order. OrderBy on a bool puts false first, and only the bus name gives
                    // false. OrderBy is stable, so the other effect tracks keep their relative
                    // order. Example: [resource R, parameter P, effect E, bus B] becomes [P, B, E,
                    // R].
                    mTracks = value
                        .Where( i => i is GMParameterTrack && !(i is GMAudioEffectTrack) ).OrderBy( i => i.name )
                        .Concat(value.Where( i => i is GMAudioEffectTrack ).OrderBy( i => i.name != "audioEffect_bus" )
                                .Concat(value.Where( i => !(i is GMParameterTrack) ))
                        ).ToResourceList();

                    // Parent links are written only while the track is active; otherwise the
                    // children's parent values are left unchanged.
                    if (State == ResourceState.Active)
                    {
                        foreach (var i in value)
                            i.parent = this;
                    }
                }
                else
                {
                    mTracks = null;
                }

                // Also runs when the list is null, which passes an empty effect list to the bus.
                AssertBusLayout();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("tracks"));
                
                Throw_Change("tracks");
            }
        }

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

        private KeyframeStore<AudioKeyframe> mKeyframes = new KeyframeStore<AudioKeyframe>(); // This is just a type wrapper and shouldn't be serialised

        /// <summary>
        /// Instantiating each effect here binds the bus track to this track's Bus and creates other
        /// effects on first use. Only valid effects from non-bus tracks go into the layout, in
        /// track order.
        /// </summary>
        private void AssertBusLayout()
        {
            var enabledEffects = new List<GMAudioEffect>();
            if (tracks != null)
            {
                foreach (var track in tracks)
                {
                    if (track is GMAudioEffectTrack effectTrack)
                    {
                        var effect = effectTrack.InstantiateEffect(this);
                        if (effect != null && effect.IsValid && !effectTrack.IsBusTrack)
                        {
                            enabledEffects.Add(effect as GMAudioEffect);
                        }
                    }
                }
            }
            
            Bus.SetLayout(enabledEffects);
        }
        
        public override ResourceBase getDefaultResource()
        {
            // Null when there are no keyframes; otherwise the Id of the first value in the first
            // keyframe, cast to AudioKeyframe.
            if (keyframes == null || keyframes.GetKeyframes().Count == 0) return null;
            var kf = (AudioKeyframe)keyframes.GetKeyframes()[0].First();
            return kf.Id;
        }
    }
}
