using System;
using System.Runtime.Serialization;
using static SolbeTec.Resources.Changeable;
using System.Linq;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    /// <summary>
    /// One plotted channel of an animation curve. It takes its interpolation function from the
    /// parent curve and holds an ordered list of points.
    /// </summary>
    [DataContract]
    public class GMAnimCurveChannel : ResourceBase
    {
        private uint mColour;

        /// <summary>
        /// The colour that this channel will be plotted on the editor graph
        /// </summary>
        [DataMember]
        public uint colour
        {
            get { return GetValue<uint>(mColour); }
            set { SetValueAndThrowChangeIn<uint>(value, ref mColour, this, "colour"); }
        }

        [DataMember]
        public bool visible
        {
            get { return GetValue<bool>(mVisible); }
            set { SetValueAndThrowChangeIn<bool>(value, ref mVisible, this, "visible"); }
        }

        /// <summary>
        /// Public and initialised to true, so channels that were saved without a visible value load
        /// as visible.
        /// </summary>
        public bool mVisible = true;

        /// <summary>
        /// Function to use when applying the channel (pulled from parent)
        /// </summary>
        public eAnimCurveType function 
        {
            get
            {
                var curve = ParentCurve;
                // Falls back to Linear when the parent is not a GMAnimCurve, for example before
                // PostDeserialise2 has assigned it.
                return curve == null ? eAnimCurveType.Linear : curve.function;
            }
        }

        /// <summary>
        /// Array of points describing the channel
        /// </summary>
        [DataMember]
        public ResourceList<CurvePoint> points
        {
            get { return GetValue<ResourceList<CurvePoint>>(mPoints); }
            set { SetValueAndAlwaysThrowChangeIn<ResourceList<CurvePoint>>(value, ref mPoints, this, "points"); }
        }

        private ResourceList<CurvePoint> mPoints = new ResourceList<CurvePoint>();

        // Returns the CurvePoint at the passed index. returns null if the index is out of range.
        public CurvePoint GetPoint(int _ptIndex)
        {
            // Reads the backing field directly, bypassing the GetValue wrapper that the points
            // property uses.
            if (_ptIndex >= 0 && _ptIndex < mPoints.Count)
            {
                return mPoints[_ptIndex];
            }
            return null;
        }

        /// <summary>
        /// A channel is stored inside its curve's file and has no path of its own.
        /// </summary>
        public override string GetPath(string _name = null)
        {
            return String.Empty;
        }

        public GMAnimCurve ParentCurve
        {
            get { return parent as GMAnimCurve; }
        }

        #region Object Model

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
        }

        protected override void SetIChangeableOwners()
        {
            if (points != null)
            {
                points.Owner = this;
            }
        }

        #endregion
    }
}
