/*
 * A component track whose constructor tags it as the built-in ClippingMask track.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMClipMaskTrack : GMComponentTrack
    {
        public GMClipMaskTrack() 
        { 
            builtinName = eBuiltinTrack.ClippingMask; 
        }
    }
}
