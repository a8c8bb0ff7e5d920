/*
 * Base type for parameter tracks; new instances start named "variable".
 */
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMParameterTrack : GMBaseTrack
    {
        public GMParameterTrack() { name = "variable"; }
    }
}
