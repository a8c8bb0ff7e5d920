/*
 * A component track with no added members; the mask and subject tracks extend it.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMGroupTrack : GMComponentTrack
    {
        public GMGroupTrack() { }
    }
}
