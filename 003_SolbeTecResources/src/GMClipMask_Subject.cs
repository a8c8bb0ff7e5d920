/*
 * A group track whose constructor tags it as the built-in Subject track.
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMClipMask_Subject : GMGroupTrack
    {
        public GMClipMask_Subject()
        {
            builtinName = eBuiltinTrack.Subject;
        }
    }
}
