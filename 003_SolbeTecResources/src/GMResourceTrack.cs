/*
 * Base type for resource tracks; new instances start named "variable".
 */
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMResourceTrack : GMBaseTrack
    {
       public GMResourceTrack() { name = "variable"; }
    }
}
