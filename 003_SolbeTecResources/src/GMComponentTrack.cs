/*
 * Adds nothing to the base track; group and clip-mask tracks derive from it.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMComponentTrack : GMBaseTrack
    {
        public GMComponentTrack() { }
    }
}
