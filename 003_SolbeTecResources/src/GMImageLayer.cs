/*
 * Describes one entry in a sprite's layer list: visibility, lock, blend mode, opacity and a
 * display name. Each is read and written through the change-tracking accessors.
 */
using System;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A single layer that appears in the layer list.
	/// </summary>
	[DataContract]
	public class GMImageLayer : ResourceBase
	{
		/// <summary>
		/// Layers start visible.
		/// </summary>
		private bool mVisible = true;
		[DataMember]
		public bool visible
		{
			get { return GetValue(mVisible, "visible"); }
			set { SetValueAndThrowChange(value, ref mVisible, "visible"); }
		}

		#region Public Properties

		private bool mIsLocked;
		[DataMember]
		public bool isLocked
		{
			get { return GetValue(mIsLocked, "isLocked"); }
			set { SetValueAndThrowChange(value, ref mIsLocked, "isLocked"); }
		}

		/// <summary>
		/// Blend mode starts at the enum's default value.
		/// </summary>
		private eLayerBlendType mBlendMode;
		[DataMember]
		public eLayerBlendType blendMode
		{
			get { return GetValue(mBlendMode, "blendMode"); }
			set { SetValueAndThrowChange(value, ref mBlendMode, "blendMode"); }
		}

		/// <summary>
		/// Opacity uses a 0 to 100 scale and starts fully opaque at 100. The attribute gives the
		/// inspector that same range.
		/// </summary>
		private float mOpacity = 100.0f;
		[DataMember]
		[InspectableRange(MinRange = 0, MaxRange = 100)]
		public float opacity
		{
			get { return GetValue(mOpacity, "opacity"); }
			set { SetValueAndThrowChange(value, ref mOpacity, "opacity"); }
		}

		/// <summary>
		/// Starts empty rather than null.
		/// </summary>
		private string mDisplayName = string.Empty;
		[DataMember]
		public string displayName
		{
			get { return GetValue(mDisplayName, "displayName"); }
			set { SetValueAndThrowChange(value, ref mDisplayName, "displayName"); }
		}

		#endregion

		/// <summary>
		/// Each new layer gets a fresh GUID string as its name, so names differ between layers.
		/// displayName is a separate field that starts empty.
		/// </summary>
		public GMImageLayer()
		{
			name = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Layers report an empty path.
		/// </summary>
		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}
	}
}
