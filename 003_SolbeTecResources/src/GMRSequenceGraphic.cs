/*
 * Describes a layer item that places a sequence asset, holding transform, playback and tint values
 * that can come from a matching item on an inherited layer. Each getter returns the inherited
 * item's value while inheritItemSettings is set and an inherited item of this same type exists,
 * and otherwise the local field. Each setter first breaks inheritance, then writes the local
 * field. UpdateInheritance links the item to a same-named item on the inherited layer, and a
 * listener on the referenced sequence relays selected sequence edits as changes of this item.
 */
namespace SolbeTec.Resources
{
	using GMSCLibrary;
	using GMSCJsonLibrary.Versioning;
	using GMSCJsonTree;
	using SolbeTec.Inspector;

	/// <summary>
	/// GMRSequenceGraphic
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMRSequenceGraphic : GMRItem
	{
		/// <summary>
		/// Current serialisation version; the static pair below converts records between version 0
		/// and this one.
		/// </summary>
		public const int GMSCVersion = 1;

		#region Serialisation
		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
		{
			return rootRecord;
		}

		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
		{
			// Version 0 records carry no flexProperties entry, so downgrading strips it; upgrading
			// returns the record unchanged.
			return rootRecord.EnsureRemoved("flexProperties");
		}
		#endregion

		/// <summary>
		/// Both scales and the speed default to 1 and the colour to all bits set; head position and
		/// rotation start at 0.
		/// </summary>
		private float mScaleX = 1f;
		private float mScaleY = 1f;
		private float mAnimationSpeed = 1f;
		private uint mColour = 0xffffffff;
		private GMSequence mSequence;
		private float mHeadPosition;
		private float mRotation;

		/// <summary>
		/// Null when there is no inherited item or it is of another item type, so every getter then
		/// falls back to its local field.
		/// </summary>
		private GMRSequenceGraphic inheritedSequence => inheritedItem as GMRSequenceGraphic;

		#region stored properties

		[InspectableAssetRef(typeof(GMSequence), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 10)]
		[GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public GMSequence sequenceId
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mSequence);
				}

				return inheritedSequence.sequenceId;
			}
			set {
				// Captured before the write so the listener can afterwards be moved from the old
				// sequence to the stored one.
				var old = mSequence;
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				DeleteOnNullId(value);
				this.UpdateResourceReference(value, ref mSequence);

				SetListener(old);
			}
		}

		void SetListener(GMSequence old)
		{
			SetReferencedResourceListener(old, mSequence, SequenceChanged);
		}

		void SequenceChanged(object _sender, string _property)
		{
			// Only name, any property ending in origin, seqWidth and seqHeight are relayed, each
			// with a sequenceId prefix, e.g. xorigin becomes sequenceId.xorigin; other sequence
			// edits raise nothing.
			if (_property == "name" || _property.EndsWith("origin") || _property == "seqWidth" || _property == "seqHeight") {
				Throw_Change("sequenceId." + _property);
			}
		}

		[Inspectable("GraphicProperties_HeadPosition", Category = "Inspector_Category_Properties", Order = 200)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float headPosition
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mHeadPosition);
				}

				return inheritedSequence.headPosition;
			}
			set {
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mHeadPosition);
			}
		}

		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float rotation
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mRotation);
				}

				return inheritedSequence.rotation;
			}
			set {
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mRotation);
			}
		}

		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float scaleX
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mScaleX);
				}

				return inheritedSequence.scaleX;
			}
			set {
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mScaleX);
			}
		}

		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float scaleY
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mScaleY);
				}

				return inheritedSequence.scaleY;
			}
			set {
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mScaleY);
			}
		}

		/// <summary>
		/// The 0 to 99 range is inspector metadata; the setter stores any value.
		/// </summary>
		[InspectableRange(LocalisedName = "GraphicProperties_AnimationSpeed", Category = "Inspector_Category_Properties", MinRange = 0, MaxRange = 99, StepIncrement = 0.1f, Order = 210)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float animationSpeed
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mAnimationSpeed);
				}

				return inheritedSequence.animationSpeed;
			}
			set {
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mAnimationSpeed);
			}
		}

		[Inspectable("RoomProperties_Colour", CustomLayout = "Inspector_Colour", Category = "Inspector_Category_Properties", Order = 150)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public uint colour
		{
			get {
				if (inheritItemSettings == false || inheritedSequence == null) {
					return this.GetValue(mColour);
				}

				return inheritedSequence.colour;
			}
			set {
				if (inheritedSequence != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mColour);
			}
		}

		#endregion stored properties

		public override void UpdateInheritance()
		{
			// Only active items resolve inheritance; other states leave the links as they are.
			if (State != ResourceState.Active) {
				return;
			}

			base.UpdateInheritance();

			if (inheritedItemId == null) {
				// When the base pass left no link, the asset with the same name on the owner
				// layer's inherited asset layer becomes the source; a missing layer or one of
				// another type leaves it null.
				inheritedItemId = (OwnerLayer?.inheritedLayer as GMRAssetLayer)?.assets.Find(x => x.name == name);
			}

			// Settings inheritance is only switched on here, never off, and only when the owner
			// layer also inherits its settings.
			if (inheritedItem != null && OwnerLayer?.inheritLayerSettings == true) {
				inheritItemSettings = true;
			}
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);

			// Hands this item's pending reference patches to the parent, then attaches the
			// listener to the stored sequence with no old one to detach.
			parent?.m_refPatchList.AddRange(m_refPatchList);
			SetListener(null);
		}

		public override void PostImport(GMProject _project)
		{
			base.PostImport(_project);
			// Goes through the getter, so an inherited sequence is checked as well.
			DeleteOnNullId(sequenceId);
		}

		public override ResourceBase GetReferencedResource() => sequenceId;
	}
}
