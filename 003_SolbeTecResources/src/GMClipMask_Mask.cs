/*
 * A group track whose constructor tags it as the built-in Mask track.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMClipMask_Mask : GMGroupTrack
    {
        public GMClipMask_Mask() 
        {
            builtinName = eBuiltinTrack.Mask;
        }
    }
}
