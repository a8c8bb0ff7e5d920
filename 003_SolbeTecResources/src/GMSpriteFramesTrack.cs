/*
 * Tracks a sprite's frames as keyframes inside a sequence owned by that sprite. After
 * deserialisation the keyframes are rebound by position to the owning sprite's frame list, and
 * keyframes beyond the frame count are removed. The sequence length is then set to the sum of the
 * keyframe lengths. Reference patches are forwarded to the parent, and keyframes can be looked up
 * by the resource they show.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMSpriteFramesTrack : GMResourceTrack
    {
        private GMSprite mSpriteId;

        /// <summary>
        /// Always reads "frames" and discards any assignment, the constructor's included.
        /// </summary>
        public override string name { get => "frames"; set { } }

        [DataMember]
        [SolbeTec.Inspector.InspectableIgnore]
        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        public GMSprite spriteId { get => mSpriteId; set => UpdateResourceReference(value, ref mSpriteId); }

        [DataMember]
        public KeyframeStore<SpriteFrameKeyframe> keyframes { get => GetValue(mKeyframes); set => SetValueAndAlwaysThrowChange(value, ref mKeyframes); }

        public GMSpriteFramesTrack() { name = "variable"; }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            var enm = keyframes.GetKeyframes();
            if (enm != null)
            {
                int i = 0;
                var old_lengths = new List<float>();
                // This local parent is the owning sequence, and the sprite is that sequence's
                // owner. With no sprite, ecount is 0 and no keyframe is rebound, finalised or
                // removed.
                var parent = Owner as GMSequence;
                var sprite = parent?.Owner as GMSprite;
                int ecount = sprite?.frames?.Count ?? 0;
                float length = 0;

                foreach (Keyframe<SpriteFrameKeyframe> kfrm in enm)
                {
                    var value = kfrm.GetValue(0);
                    if (sprite != null)
                    {
                        // Keyframe i takes sprite frame i. Keys past the last frame are only
                        // collected here and removed after the loop. Example: 3 frames and 5
                        // keyframes of length 1 rebind keyframes 0 to 2, remove the keys of
                        // keyframes 3 and 4, and set length to 5.
                        if (i < ecount)
                        {
                            value.Id = sprite.frames[i];
                            kfrm.PostDeserialise(_project, this);
                        }
                        else
                        {
                            //Remove this remnant of the past
                            old_lengths.Add(kfrm.Key);
                        }
                    }
                    // Summed for every keyframe, including those collected for removal.
                    length += kfrm.Length;
                    ++i;
                }

                foreach (float key in old_lengths)
                {
                    keyframes.Remove(key, false);
                }

                parent.length = length;
            }

            // Outside the block, parent is the track's own parent again; its reference patch list
            // receives this track's entries.
            if (parent != null)
                parent.m_refPatchList.AddRange(m_refPatchList);
        }

        /// <summary>
        /// Linear scan that returns the first keyframe whose first value's Id equals _id under ==.
        /// Returns null when nothing matches or the store has no keyframe list.
        /// </summary>
        public Keyframe<SpriteFrameKeyframe> findFrameById(ResourceBase _id)
        {
            var track = keyframes;
            if (track.Keyframes == null) return null;

            foreach (var kfrm in track.Keyframes)
            {
                if (kfrm.GetValue(0).Id == _id)
                    return kfrm;
            }

            return null;
        }

        protected override void SetIChangeableOwners()
        {
            base.SetIChangeableOwners();
            if (keyframes != null)
            {
                keyframes.Owner = this;
            }
        }

        private KeyframeStore<SpriteFrameKeyframe> mKeyframes = new KeyframeStore<SpriteFrameKeyframe>(); // This is just a type wrapper and shouldn't be serialised
    }
}
