/*
 * Describes a layer item that places a sprite asset, with the same inherit-or-local pattern for
 * its transform, frame, speed and tint values. Each getter reads the inherited item while settings
 * inheritance is on and an inherited item of this type exists; each setter breaks inheritance
 * before writing. flipX and flipY store nothing: they read and write the sign of scaleX and
 * scaleY, and the scale setters raise a flip change whenever a write turns the sign. A listener on
 * the referenced sprite relays selected sprite edits as spriteId changes, and UpdateInheritance
 * links the item to a same-named item on an inherited layer.
 */
namespace SolbeTec.Resources
{
	using System;
	using GMSCLibrary;
	using GMSCJsonLibrary.Versioning;
	using GMSCJsonTree;
	using SolbeTec.Inspector;

	/// <summary>
	/// GMRSpriteGraphic
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public class GMRSpriteGraphic : GMRItem
	{
		/// <summary>
		/// Current serialisation version, matched by the upgrade and downgrade pair below.
		/// </summary>
		public const int GMSCVersion = 1;

		#region Serialisation
		public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
		{
			return rootRecord;
		}

		public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
		{
			// Strips flexProperties, which version 0 records do not carry; the upgrade needs no
			// change.
			return rootRecord.EnsureRemoved("flexProperties");
		}
		#endregion

		private float mScaleX = 1.0f;
		private float mScaleY = 1.0f;
		private float mAnimationSpeed = 1.0f;
		private uint mColour = 0xffffffff;
		private GMSprite mSprite;
		private float mHeadPosition;
		private float mRotation;

		/// <summary>
		/// Null without an inherited item or when it is not a sprite item, which sends every getter
		/// to its local field.
		/// </summary>
		private GMRSpriteGraphic inheritedSprite => inheritedItem as GMRSpriteGraphic;

		#region stored properties

		[InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 10)]
		[GMSCSymbolicLink(typeof(FastSerialisation.ResourceSymbolicLink))]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public GMSprite spriteId
		{
			get {
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mSprite);
				}

				// Reads the parent's property, so inheritance is followed through every level,
				// like the other getters.
				return inheritedSprite.spriteId;
			}
			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				DeleteOnNullId(value);

				// Taken after BreakInheritance and DeleteOnNullId, and used to move the change
				// listener from the old sprite to the newly stored one.
				var old = mSprite;
				this.UpdateResourceReference(value, ref mSprite);

				SetReferencedResourceListener(old, mSprite, SpriteChanged);
			}
		}

		void SpriteChanged(object _sender, string _property)
		{
			// Only origin, name, icon path and size edits are relayed, each with a spriteId
			// prefix, e.g. width becomes spriteId.width.
			if (_property == "xorigin" || _property == "yorigin" || _property == "name" || _property == "iconPath" || _property == "width" || _property == "height") {
				Throw_Change("spriteId." + _property);
			}
		}

		[Inspectable("GraphicProperties_FrameIndex", Category = "Inspector_Category_Properties", Order = 200)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float headPosition
		{
			get {
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mHeadPosition);
				}

				return inheritedSprite.headPosition;
			}

			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mHeadPosition);
			}
		}

		[Inspectable("InstanceProperties_Rotation", CustomLayout = "Inspector_RotationGadget", Category = "Inspector_Category_Properties", Order = 140)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float rotation
		{
			get {
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mRotation);
				}

				return inheritedSprite.rotation;
			}
			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mRotation);
			}
		}

		public bool flipX
		{
			get {
				if (inheritItemSettings == true && inheritedSprite != null) {
					return inheritedSprite.flipX;
				}

				// A zero scale reads as not flipped, since Math.Sign(0) is 0.
				return Math.Sign(scaleX) < 0;
			}

			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				// The wanted sign is -1 when flipped and 1 otherwise; on a mismatch the scale is
				// negated, e.g. scaleX 2 with flipX set to true becomes -2. A zero scale matches
				// neither sign, so it is negated to negative zero and the change is still raised.
				// The assignment goes through the scaleX setter, which raises its own flipX change
				// when the sign turns.
				if ((value ? -1 : 1) != Math.Sign(scaleX)) {
					scaleX = -scaleX;
					Throw_Change("flipX", null, true);
				}
			}
		}

		public bool flipY
		{
			get {
				if (inheritItemSettings == true && inheritedSprite != null) {
					return inheritedSprite.flipY;
				}

				return Math.Sign(scaleY) < 0;
			}

			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				// Same sign rule as flipX, applied to scaleY.
				if ((value ? -1 : 1) != Math.Sign(scaleY)) {
					scaleY = -scaleY;
					Throw_Change("flipY", null, true);
				}
			}
		}

		/// <summary>
		/// The range admits negative values so a flip can be entered as a scale; the setter itself
		/// does not clamp.
		/// </summary>
		[InspectableRange(LocalisedName = "CanvasItem_Scale", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", MinRange = -99999, MaxRange = 99999, Order = 120)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float scaleX
		{
			get {
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mScaleX);
				}

				return inheritedSprite.scaleX;
			}
			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				// The old value is kept to compare signs after the write; a flip change follows
				// only when SetValueAndThrowChange returns true and the sign differs, e.g. 1 to
				// -1, or 0 to 2.
				var X = mScaleX;

				if (this.SetValueAndThrowChange(value, ref mScaleX)) {
					if (Math.Sign(X) != Math.Sign(mScaleX)) {
						Throw_Change("flipX", null, true);
					}
				}
			}
		}

		[InspectableRange(LocalisedName = "CanvasItem_Scale", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", MinRange = -99999, MaxRange = 99999, Order = 130)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float scaleY
		{
			get {
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mScaleY);
				}

				return inheritedSprite.scaleY;
			}
			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				// Same sign comparison as scaleX, raising flipY.
				var Y = mScaleY;

				if (this.SetValueAndThrowChange(value, ref mScaleY)) {
					if (Math.Sign(Y) != Math.Sign(mScaleY)) {
						Throw_Change("flipY", null, true);
					}
				}
			}
		}

		/// <summary>
		/// Unlike the sequence item, this inspector range admits negative speeds, from -99 to 99.
		/// </summary>
		[InspectableRange(LocalisedName = "GraphicProperties_AnimationSpeed", Category = "Inspector_Category_Properties", MinRange = -99, MaxRange = 99, StepIncrement = 0.1f, Order = 210)]
		[System.Runtime.Serialization.DataMember]
		[CanInherit]
		public float animationSpeed
		{
			get {
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mAnimationSpeed);
				}

				return inheritedSprite.animationSpeed;
			}
			set {
				if (inheritedSprite != null) {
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
				if (inheritItemSettings == false || inheritedSprite == null) {
					return this.GetValue(mColour);
				}

				return inheritedSprite.colour;
			}

			set {
				if (inheritedSprite != null) {
					BreakInheritance();
				}

				this.SetValueAndThrowChange(value, ref mColour);
			}
		}

		#endregion stored properties

		public override void UpdateInheritance()
		{
			if (State != ResourceState.Active) {
				return;
			}

			base.UpdateInheritance();

			// With no link from the base pass, the same-named asset on the owner layer's inherited
			// asset layer becomes the source; otherwise it stays null.
			if (inheritedItemId == null) {
				inheritedItemId = (OwnerLayer?.inheritedLayer as GMRAssetLayer)?.assets.Find(x => x.name == name);
			}

			// Turns settings inheritance on only, and only when the owner layer inherits its
			// settings too.
			if (inheritedItem != null && OwnerLayer?.inheritLayerSettings == true) {
				inheritItemSettings = true;
			}
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);
			// Attaches the listener to the stored sprite with nothing to detach, then passes this
			// item's reference patches to the parent.
			SetReferencedResourceListener(null, mSprite, SpriteChanged);
			parent?.m_refPatchList.AddRange(m_refPatchList);
		}

		public override void PostImport(GMProject _project)
		{
			base.PostImport(_project);
			// Uses the getter, so an inherited sprite is checked too; GetReferencedResource
			// likewise may return the inherited sprite.
			DeleteOnNullId(spriteId);
		}

		public override ResourceBase GetReferencedResource() => spriteId;
	}
}
