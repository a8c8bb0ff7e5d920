/*
 * A room layer that refers to a path resource and a display colour. Each value comes from the
 * inherited path layer while layer settings are inherited and that layer exists; otherwise it
 * comes from this layer's own field.
 */
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using GMSCLibrary;
using System.Runtime.Serialization;
using EvdaRen.Common;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRPathLayer : GMRLayer
    {
        private GMPath mPathRes;
        private uint mColour = 0xFF0000FF;


        GMRPathLayer inheritedPathLayer => inheritedLayer as GMRPathLayer;

        [DataMember]
        [CanInherit, InspectableAssetRef(typeof(GMPath), "Inspector_AssetRefFW", Sticky = true, Order = 2)]
        [GMSCSymbolicLink(typeof(ResourceSymbolicLink))]
        public GMPath pathId
        {
            get
            {
                if (!inheritLayerSettings || inheritedPathLayer == null)
                    return this.GetValue(mPathRes);
                return inheritedPathLayer.pathId;
            }
            set 
            {
                // Inheritance is broken first so the new reference is stored locally and read
                // back.
                if (inheritedPathLayer != null)
                    BreakInheritance(false);
                this.UpdateResourceReference(value, ref mPathRes);
            }
        }

        [DataMember]
        [CanInherit, Inspectable("RoomProperties_Colour", CustomLayout = "Inspector_Colour", Category = "Inspector_Category_Properties", Order = 100)]
        public uint colour
        {
            get
            {
                if (!inheritLayerSettings || inheritedPathLayer == null)
                    return this.GetValue(mColour);
                return inheritedPathLayer.colour;
            }
            set
            {
                if (inheritedPathLayer != null)
                    BreakInheritance(false);
                this.SetValueAndThrowChange(value, ref mColour);
            }
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // Inheritance is resolved after the base post-deserialise step. The layer's pending
            // reference patches are then passed up to the parent before bad references are
            // removed.
            this.UpdateInheritance();
            parent?.m_refPatchList.AddRange(m_refPatchList);
            RemoveBadReferences();
        }
    }
}
