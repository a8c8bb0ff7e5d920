using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	[InspectableClass]
	public class GMPath : ResourceBase, IAmPrefabbable
	{
		/// <summary>
		/// Default of 4 segments sits within the inspector's 1..8 range; the setter itself does not
		/// clamp.
		/// </summary>
		private int mPrecision = 4;
		private int mKind;
		private bool mClosed;
		private ResourceList<PathPoint> mPoints = new ResourceList<PathPoint>();

		public bool isPrefabSelectable => true;

		public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

		/// <summary>
		/// How to interpolate between path points: straight lines or curves
		/// </summary>
		[DataMember]
		[Inspectable("PathEditor_StraightLines", null, 28, Category = "Inspector_Category_Properties", Order = 100, CustomLayout = "Inspector_SplitRadio")]
		public int kind { get { return GetValue(mKind); } set { SetValueAndThrowChange(value, ref mKind); } }
		/// <summary>
		/// Closed or open curve
		/// </summary>
		[DataMember]
		[Inspectable("PathEditor_Closed", null, 39, Category = "Inspector_Category_Properties", Order = 110)]
		public bool closed { get { return GetValue(mClosed); } set { SetValueAndThrowChange(value, ref mClosed); } }
		/// <summary>
		/// How many segments to add between each path point
		/// </summary>
		[DataMember]
		[InspectableRange(LocalisedName = "PathEditor_Precision", Category = "Inspector_Category_Properties", MinRange = 1, MaxRange = 8, Order = 120)]
		public int precision { get { return GetValue(mPrecision); } set { SetValueAndThrowChange(value, ref mPrecision); } }
		/// <summary>
		/// List of points on the path
		/// </summary>
		[DataMember]
		[Inspectable("", null, 61, Category = "Inspector_Category_PathPoints", Order = 200, CustomLayout = "Inspector_PathPoints", AllowCoalesce = false, PrefabProp = true)]
		public ResourceList<PathPoint> points { get { return GetValue(mPoints); } set { SetValueAndAlwaysThrowChange(value, ref mPoints); } }

		/// <summary>
		/// Get the directory within which this's source directory is saved
		/// </summary>
		/// <param name="_name">For overridding the name used</param>
		/// <returns>The relative path to the directory within the project</returns>
		public override string GetDirectory(String _name = null)
		{
			// A null name gives just "paths" so callers never get a null path.
			return FileIO.PathCombine("paths", _name ?? name ?? string.Empty);
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);
		}

		protected override void SetIChangeableOwners()
		{
			// Points may be null after deserialisation; ownership routes their change
			// notifications through this path.
			if (points != null) points.Owner = this;
		}
	}
}
