/*
 * Describes a path resource holding a curve kind, a closed flag, a precision and an ordered list
 * of points, each read and written through the GetValue and set-value change helpers. Its files
 * live under a paths folder named after the resource. SetIChangeableOwners hands the point list
 * this resource as its owner.
 */
using SolbeTec.Inspector;
using System.Runtime.Serialization;
using GMSCJsonTree;
using SolbeTec.Json;

namespace SolbeTec.Resources
{
    [DataContract]
    [InspectableClass]
    public class GMPath : ResourceBase, IAmPrefabbable
    {
        public bool isPrefabSelectable => true;
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;
        /// <summary>
        /// kind is a plain integer shown with a split radio layout under a straight-lines label; no
        /// value is checked here.
        /// </summary>
        [DataMember]
        [Inspectable("PathEditor_StraightLines", _order: 28, CustomLayout = "Inspector_SplitRadio",
            Category="Inspector_Category_Properties", Order = 100)]
        public int kind {
            get {return GetValue (mKind, nameof(kind));}
            set {SetValueAndThrowChange (value, ref mKind, nameof(kind));}
        }
        int mKind;

        [DataMember]
        [Inspectable("PathEditor_Closed", _order: 39, Category = "Inspector_Category_Properties", Order = 110)]
        public bool closed
        {
            get {return GetValue (mClosed, nameof(closed));}
            set {SetValueAndThrowChange (value, ref mClosed, nameof(closed));}
        }
        bool mClosed;

        /// <summary>
        /// The inspector offers 1 to 8 and the default is 4; the setter itself does not clamp the
        /// value.
        /// </summary>
        [DataMember]
        [InspectableRange(LocalisedName = "PathEditor_Precision", Category="Inspector_Category_Properties",
            MinRange = 1, MaxRange=8, Order = 120)]
        public int precision
        {
            get {return GetValue (mPrecision, nameof(precision));}
            set {SetValueAndThrowChange (value, ref mPrecision, nameof(precision));}
        }
        int mPrecision = 4;

        [DataMember]
        [Inspectable(_order: 61,
            Category="Inspector_Category_PathPoints", CustomLayout = "Inspector_PathPoints", AllowCoalesce = false, Order = 200, PrefabProp = true)]
        public ResourceList<PathPoint> points
        {
            get {return GetValue (mPoints, nameof(points));}
            // Uses SetValueAndAlwaysThrowChange, where the other properties here use
            // SetValueAndThrowChange.
            set {SetValueAndAlwaysThrowChange (value, ref mPoints, nameof(points));}
        }
        /// <summary>
        /// Starts as an empty list, so a new path has non-null points.
        /// </summary>
        ResourceList<PathPoint> mPoints = new ResourceList<PathPoint>();

        public override string GetDirectory(string _name = null)
        {
            // For example, name Track gives paths/Track; with no name at all the result is just
            // paths.
            return FileIO.PathCombine("paths", _name ?? this.name ?? string.Empty);
        }

        public override void PostDeserialise2(GMProject _project)
        {
            // Only defers to the base class; no path-specific step follows.
            base.PostDeserialise2(_project);
        }

        protected override void SetIChangeableOwners()
        {
            // The null check covers a points list that was set to null.
            if (points != null) points.Owner = this;
        }
    }
}
