/*
 * Models a room layer that can hold nested sub-layers and can mirror a same-named, same-typed
 * layer from a parent room through inheritedLayer. Inheritable getters read the inherited layer
 * while the matching inherit flag is on, and otherwise read the local field. Setters for grid and
 * effect settings break that link before storing a local value. UpdateInheritance finds the source
 * layer, and UpdateInheritedLayers rebuilds the child list to mirror the source's children. While
 * linked, changes on the source reach InheritedLayer_OnChanged through a change subscription, and
 * visibility and freezing cascade down the layer tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	[DataContract]
	public class GMRLayer : ResourceBase, IResourceContainer, IEffectLayer
	{
		private bool mVisible = true;

		[DataMember]
		[CanInherit]
		public bool visible
		{
			// Precedence is a hidden parent layer first, then the inherited layer when
			// inheritVisibility is set, then the local field; for example, a parent with visible
			// false makes this return false even when mVisible is true.
			get
			{
				if (parent is GMRLayer parentLayer && parentLayer.visible == false)
					return parentLayer.visible;

				if (inheritVisibility && inheritedLayer != null)
					return inheritedLayer.visible;

				return GetValue(mVisible);
			}
			set
			{
				// While loading, the value is stored directly, without cascading to children or
				// touching inheritance.
				if (ProjectInfo.IsLoading)
				{
					SetValueAndThrowChange(value, ref mVisible);
					return;
				}

				if (State == ResourceState.Active)
				{
					// If this resource in an active state and we explicitly change the visible value, we should break inheritance.
					if (inheritedLayer != null && inheritVisibility)
						inheritVisibility = false;
				}

				// Don't allow a change while the parent layer is hidden
				if (parent is GMRLayer parentLayer && parentLayer.visible == false)
					return;

				// If we are being set to visible, then first set this layer's visibility.
				// Otherwise all child layers will be set to visible before we set this layer's value
				// which would result in no change to this value.
				if (value == true)
					SetValueAndThrowChange(value, ref mVisible);

				// Apply visibility to child layers.
				foreach (var subLayer in layers)
					subLayer.visible = value;

				// If we are being set to not visible, then set visibility to false after we have applied it to all sub layers.
				// Otherwise all child layers would not get set to false from above.
				if (value == false)
					SetValueAndThrowChange(value, ref mVisible);
			}
		}

		[DataMember]
		[CanInherit]
		[Inspectable("Layer_Depth", Category = "Inspector_Category_Properties", CustomLayout = "Inspector_LayerDepth", AllowCoalesce = false, Order = 500)]
		public int depth
		{
			get
			{
				// Depth comes from the inherited layer only when inheritLayerDepth is set and a
				// source layer exists.
				if (!inheritLayerDepth || inheritedLayer == null)
					return GetValue(mDepth);
				return inheritedLayer.depth;
			}
			// Unlike the grid and effect setters, this one does not break inheritance, so a stored
			// value only shows once inheritLayerDepth is false or there is no source layer.
			set
			{
				SetValueAndThrowChange(value, ref mDepth);
			}
		}

		[DataMember]
		[CanInherit]
		public bool userdefinedDepth
		{
			get
			{
				return GetValue(mUserdefinedDepth);
			}
			set
			{
				SetValueAndThrowChange(value, ref mUserdefinedDepth);
			}
		}

		[DataMember]
		public bool inheritLayerDepth
		{
			get
			{
				return GetValue(mInheritLayerDepth);
			}
			set
			{
				SetValueAndThrowChange(value, ref mInheritLayerDepth);
			}
		}

		[DataMember]
		public bool inheritLayerSettings
		{
			get
			{
				return GetValue(mInheritLayerSettings);
			}
			set
			{
				// UpdateInheritance returns at once unless the layer is Active, so while the layer
				// is not Active, flipping this flag only stores it.
				SetValueAndThrowChange(value, ref mInheritLayerSettings);
				UpdateInheritance();
			}
		}

		private GMRLayer parentLayer
		{
			get { return parent as GMRLayer; }
		}

		[DataMember]
		public bool inheritVisibility
		{
			get
			{
				return GetValue(mInheritVisibility);
			}
			set
			{
				SetValueAndThrowChange(value, ref mInheritVisibility);

				// Signal to dependant layers that their visibility property should be updated
				// as the value of this property could have been updated
				TraverseLayers((GMRLayer _layer) => { _layer.Throw_Change("visible"); return true; });
			}
		}

		/// <summary>
		/// This is a depth-first, pre-order walk of this layer and its descendants; the first call
		/// that returns false stops the whole walk. For example, with A holding children B and C, a
		/// false from B means C is never visited and A's call returns false.
		/// </summary>
		internal bool TraverseLayers(System.Func<GMRLayer, bool> _func)
		{
			if (!_func(this))
				return false;

			if (layers != null)
			{
				foreach (var layer in layers)
				{
					if (!layer.TraverseLayers(_func))
						return false;
				}
			}

			return true;
		}

		[DataMember]
		public bool inheritSubLayers
		{
			get
			{
				return GetValue(mInheritSubLayers);
			}
			set
			{
				// The rebuild runs only when the stored value actually changed and no project is
				// loading.
				if (SetValueAndThrowChange(value, ref mInheritSubLayers) 
					&& !ProjectInfo.IsLoading)
				{
					// When the chain no longer inherits, the rebuild keeps every existing child as
					// a local layer with inheritLayerSettings cleared.
					UpdateInheritedLayers(isInheritingSubLayers, true);
				}
			}
		}

		public bool isInheritingSubLayers
		{
			// This is true only if the owning room inherits layers, this flag is on, and every
			// ancestor layer also inherits sub-layers, checked recursively up the parent chain.
			get
			{
				if (OwnerRoom?.inheritLayers != true)
					return false;
				if (inheritSubLayers == false)
					return false;
				if (parentLayer != null && parentLayer.isInheritingSubLayers == false)
					return false;
				return true;
			}
		}
		private bool mInheritVisibility = true;
		private bool mInheritSubLayers = true;

		[DataMember]
		[CanInherit]
		public int gridX
		{
			get
			{
				if (!inheritLayerSettings || inheritedLayer == null)
					return GetValue(mGridX);
				return inheritedLayer.gridX;
			}
			set
			{
				// While Active, BreakInheritance clears inheritLayerSettings, so the getter reads
				// this local field from then on; the other settings revert to their own local
				// fields, because nothing is copied from the source.
				if (inheritedLayer != null)
					BreakInheritance();
				SetValueAndThrowChange(value, ref mGridX);
			}
		}

		[DataMember]
		[CanInherit]
		public int gridY
		{
			get
			{
				if (!inheritLayerSettings || inheritedLayer == null)
					return GetValue(mGridY);
				return inheritedLayer.gridY;
			}
			set
			{
				if (inheritedLayer != null)
					BreakInheritance();
				SetValueAndThrowChange(value, ref mGridY);
			}
		}
		private int mGridX = 32;
		private int mGridY = 32;

		[DataMember]
		public ResourceList<GMRLayer> layers
		{
			get
			{
				return GetValue(mLayers);
			}
			set
			{
				// Each assigned child is reparented to this layer before the change is announced.
				mLayers = value;
				if (mLayers != null)
				{
					foreach (var layer in mLayers)
						layer.parent = this;
				}
				Throw_Change("layers");

				//Should the layer inheritance break?
				if (ResourceState.Active == State && inheritSubLayers)
				{
					//Should we break the inheritance?
					if (ShouldBreakLayerInheritance())
						inheritSubLayers = false;
				}
			}
		}
		private ResourceList<GMRLayer> mLayers = new ResourceList<GMRLayer>();

		[DataMember]
		public bool hierarchyFrozen
		{
			get
			{
				return GetValue(mHierarchyFrozen);
			}
			set
			{
				// if we are trying to unfreeze the layer but it is inheritly frozen, don't allow it!
				var layer = parent as GMRLayer;
				// A child cannot be unfrozen while its parent layer is frozen.
				if (value == false && layer?.hierarchyFrozen == true)
					return;

				// The freeze cascades only when the value actually changed and the layer is
				// Active, first to GMRItem entries in the non-recursive resource list and then to
				// each child layer, which repeats the same rule.
				if (SetValueAndThrowChange(value, ref mHierarchyFrozen) && ResourceState.Active == State)
				{
					//Freeze all the layers instances(children could also be layers)
					foreach (var item in GetResources(ContainerSorting.None, false).Where(_id => _id is GMRItem))
						(item as GMRItem).frozen = value;

					//Freeze all of the layers that are parented to this layer
					foreach (var layer2 in layers)
						layer2.hierarchyFrozen = value;
				}
			}
		}
		private bool mHierarchyFrozen;

		[DataMember]
		[CanInherit]
		[Inspectable("Inspector_Category_FiltersEffects", Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectsCategory", CreateCategory = true, AllowCoalesce = false, Order = 510)]
		public bool effectEnabled
		{
			get
			{
				if (!inheritLayerSettings || inheritedLayer == null)
					return GetValue<bool>(mEffectEnabled);
				return inheritedLayer.effectEnabled;
			}
			set
			{
				// This follows the same break-then-store pattern as gridX.
				if (inheritedLayer != null)
					BreakInheritance();
				SetValueAndThrowChange(value, ref mEffectEnabled);
			}
		}
		private bool mEffectEnabled = true;

		[DataMember]
		[CanInherit]
		[Inspectable("RoomEffect_EffectType", Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectType", AllowCoalesce = false, Order = 520)]
		public string effectType
		{
			get
			{
				if (!inheritLayerSettings || inheritedLayer == null)
					return GetValue(mEffectType);
				return inheritedLayer.effectType;
			}
			set
			{
				if (inheritedLayer != null)
					BreakInheritance();
				SetValueAndThrowChange(value, ref mEffectType);
			}
		}
		private string mEffectType;

		[DataMember]
		[Inspectable("", Category = "Inspector_Category_FiltersEffects", CustomLayout = "Inspector_LayerEffectProps", AllowCoalesce = false, Order = 530)]
		public ResourceList<GMEffectProp> properties
		{
			get
			{
				return GetValue(mProperties);
			}
			set
			{
				SetValueAndAlwaysThrowChange(value, ref mProperties);
			}
		}
		private ResourceList<GMEffectProp> mProperties = new ResourceList<GMEffectProp>();

		private int mDepth;
		private bool mUserdefinedDepth;
		private bool mInheritLayerDepth;
		public GMRLayer inheritedLayer
		{
			get { return mInheritedLayer; }
			// Assigning the current source again is ignored, so a layer never subscribes twice. On
			// a real change, the old source's subscription is dropped before the new one is added,
			// so only the current source reaches InheritedLayer_OnChanged.
			set
			{
				if (value != mInheritedLayer)
				{
					// Stop watching old one
					if (mInheritedLayer != null)
						mInheritedLayer.StopWatchingForChange(InheritedLayer_OnChanged);
					mInheritedLayer = value;
					Throw_Change("inheritedLayer");
					// Start watching for change
					if (mInheritedLayer != null)
						mInheritedLayer.StartWatchingForChange(InheritedLayer_OnChanged);
				}
			}
		}
		private GMRLayer mInheritedLayer;

		private bool mInheritLayerSettings;

		public GMRoom OwnerRoom
		{
			get
			{
				return mOwnerRoom;
			}
			set
			{
				// This notifies on every assignment, even when the room is unchanged.
				mOwnerRoom = value;
				Throw_Change("OwnerRoom");
			}
		}

		private GMRoom mOwnerRoom;

		/// <summary>
		/// This is true only inside UpdateInheritedLayers, to suppress the break check in the
		/// layers setter.
		/// </summary>
		private bool m_updatingInheritedLayers;

		/// <summary>
		/// The source layer is searched for first in the parent room's top-level layers, then, for
		/// a sub-layer, in the children of the parent layer's source; a match from the second
		/// search replaces one from the first. Effect properties are then copied, and each child is
		/// updated recursively.
		/// </summary>
		public virtual void UpdateInheritance()
		{
			// Do nothing unless active
			if (ResourceState.Active != State)
				return;

			//If we are changing to/from inheritance mode we should check to see if we are a child
			//of a room or a layer.
			if (OwnerRoom?.parentRoom != null)
			{
				// A match needs the same name and the exact same runtime type.
				var parentLayer = OwnerRoom.parentRoom.layers.Find(x => x.name == name && x.GetType() == GetType());
				if (parentLayer != null)
				{
					inheritedLayer = parentLayer;
				}
			}

			if (parent is GMRLayer parentSubLayer)
			{
				var parentLayer = parentSubLayer.inheritedLayer;
				if (parentLayer != null)
				{
					var parentLayerSubLayer = parentLayer.layers.Find(x => x.name == name && x.GetType() == GetType());
					if (parentLayerSubLayer != null)
					{
						inheritedLayer = parentLayerSubLayer;
					}
				}
			}

			if (inheritLayerSettings)
				InheritAll(false);

			if (inheritedLayer != null && inheritLayerSettings)
			{
				CopyEffectProperties();
			}

			if (inheritSubLayers)
			{
				foreach (var layer in layers)
				{
					// Outside loading, the child's inheritLayerSettings setter is used, because
					// that setter itself calls UpdateInheritance; during loading,
					// UpdateInheritance is called directly.
					if (!ProjectInfo.IsLoading)
					{
						//Set the layer to inherit and it should inherit whatever we are inheriting.
						//Going through this route ensures that we actually copy the current state of the layer.
						layer.inheritLayerSettings = inheritLayerSettings;
					}
					else
					{
						layer.UpdateInheritance();
					}
				}
			}
		}

		/// <summary>
		/// With _break true and a source present, each [CanInherit] property is read from the
		/// source and written onto this layer through reflection, so it keeps its current look
		/// after detaching. A failure on any one property is swallowed and the rest still copy. In
		/// every Active case, inheritLayerSettings ends up false.
		/// </summary>
		public virtual void BreakInheritance(bool _break = false)
		{
			// Do nothing unless active.
			if (ResourceState.Active != State)
				return;

			if (_break && inheritedLayer != null)
			{
				foreach (var prop in GetType().GetProperties())
				{
					if (prop.IsDefined(typeof(CanInheritAttribute)))
					{
						// not all of these properties are implemented so catch any exceptions here.
						try
						{
							// Reading from the source goes through its getter, which may itself
							// resolve through the source's own inheritance or hidden parent.
							prop.SetValue(this, prop.GetValue(inheritedLayer));
						}
						catch (Exception)
						{
						}
					}
				}
			}

			if (inheritLayerSettings)
				inheritLayerSettings = false;
		}

		public virtual void InheritAll(bool _fromNewRoom = true)
		{
			// With _fromNewRoom true, this sets the three inherit flags on this layer and every
			// descendant; with false, it only walks the tree.
			if (_fromNewRoom)
			{
				inheritLayerSettings = true;
				inheritLayerDepth = true;
				inheritVisibility = true;
			}

			foreach (var subLayer in layers)
				subLayer.InheritAll(_fromNewRoom);
		}

		internal virtual void RemoveInheritance()
		{
			// The values are copied before the link is cleared, so the subtree keeps its
			// appearance; each child is then detached the same way.
			BreakInheritance(true);
			inheritedLayer = null;

			foreach (var subLayer in layers)
				subLayer.RemoveInheritance();
		}

		internal virtual void RemoveDeletedItem(GMRItem _item)
		{
		}

		/// <summary>
		/// This merges the children with the source's children. For example, ours [A (local only),
		/// B] against the source's [B, C] gives: B is relinked to the source's B, C is duplicated
		/// from the source, and A is kept local at the front, giving [A, B, C].
		/// </summary>
		internal void UpdateInheritedLayers(bool _inherit, bool _inheritLayerSettings)
		{
			if (inheritedLayer == null)
				return;

			// Stop the layers setter from breaking inheritance while we rebuild the list.
			m_updatingInheritedLayers = true; 

			var currentLayers = new ResourceList<GMRLayer>();
			// This works on a copy, so matched children can be removed from it; whatever remains
			// is not inherited.
			var layersToDelete = new ResourceList<GMRLayer>(layers.ToList());

			if (inheritSubLayers && _inherit)
			{
				var iLayers = new ResourceList<GMRLayer>(inheritedLayer.layers.ToList());
				foreach (var iLayer in iLayers)
				{
					// Find if the new child is already one of our children or not,
					// matching both the layer name and the layer type.
					var sub_layer = layersToDelete.Find(x => x.name == iLayer.name && x.GetType() == iLayer.GetType());
					if (sub_layer != null)
					{
						sub_layer.inheritedLayer = _inherit ? iLayer : null;

						if (_inheritLayerSettings)
							sub_layer.inheritLayerSettings = _inherit;

						layersToDelete.Remove(sub_layer);
						// The matched child then rebuilds its own children against its new source.
						sub_layer.UpdateInheritedLayers(_inherit, _inheritLayerSettings);
					}
					else
					{
						// A new child is a duplicate of the source's child, linked back to it,
						// given this layer as parent and the same room, and then recursively
						// rebuilt.
						var new_layer = iLayer.Duplicate(true, iLayer.project, false) as GMRLayer;
						new_layer.name = iLayer.name;
						new_layer.parent = this;
						new_layer.inheritedLayer = iLayer;
						new_layer.OwnerRoom = OwnerRoom;
						new_layer.UpdateInheritedLayers(_inherit, _inheritLayerSettings);

						// Outside loading, the new layer is post-deserialised before its
						// inheritLayerSettings is set, and that setter triggers its
						// UpdateInheritance.
						if (!ProjectInfo.IsLoading)
						{
							new_layer.PostDeserialise(project);
							new_layer.inheritLayerSettings = _inherit;
						}
						sub_layer = new_layer;
					}

					currentLayers.Add(sub_layer);
				}
			}

			// keep any local layers that are not inherited, without inherited settings.
			for (int i = layersToDelete.Count - 1; i >= 0; i--)
			{
				var layer = layersToDelete[i];
				layer.inheritLayerSettings = false;
				currentLayers.Insert(0, layer);
			}

			// This goes through the setter, which reparents and notifies, while the flag still
			// blocks the break check.
			layers = currentLayers;

			m_updatingInheritedLayers = false;
		}

		//Does this layer contain any inconsistent changes which should break inheritance
		internal bool ShouldBreakLayerInheritance()
		{
			// The check returns false while rebuilding, when there is no source layer list, or
			// when there is no owning room; otherwise GMRoom decides whether the two layer lists
			// differ.
			if (m_updatingInheritedLayers)
				return false;

			var layersLeft = inheritedLayer?.layers;
			if (layersLeft == null)
				return false;

			if (OwnerRoom == null)
				return false;

			return GMRoom.InheritanceLayersDiffer(layersLeft, layers);
		}

		void InheritedLayer_OnChanged(object _sender, string _propertyName)
		{
			// This only reacts while inheritLayerSettings is on and the source is active.
			if (inheritLayerSettings && inheritedLayer != null && inheritedLayer.IsActive)
			{
				if (_sender == inheritedLayer)
				{
					var l1 = _sender as GMRLayer;
					switch (_propertyName)
					{
						case "name":
							// An empty name on the source is never copied.
							if (!string.IsNullOrEmpty(l1.name))
								name = l1.name;
							break;
						case "properties":
							CopyEffectProperties();
							break;
						case "effectType":
							// The effectType getter already reads from the source, so
							// re-announcing the change is enough here.
							Throw_Change(_propertyName);
							break;
						default:
							break;
					}
				}
				else if (_sender is GMEffectProp prop && _propertyName == "value")
				{
					// A property value change is copied onto the local property with the same
					// name; if there is no such local property, it is ignored.
					var p = mProperties.Find(_prop => _prop.name == prop.name);
					if (p != null)
						p.CopyValue(prop);
				}
			}
		}

		private void CopyEffectProperties()
		{
			// Nothing is copied without a project, or while it is saving or loading.
			if (project != null && !project.isSaving && !project.isLoading)
			{
				if (inheritedLayer != null)
				{
					// Each source property is cloned, so later edits to the local list do not
					// touch the source's entries.
					var clone = inheritedLayer.properties.Select(_prop => new GMEffectProp(_prop));
					mProperties = new ResourceList<GMEffectProp>(clone);

					foreach (var prop in properties)
						prop.Owner = mProperties;
					mProperties.Owner = this;

					// The rebuilt list is assigned back through the setter, so listeners are
					// notified.
					properties = mProperties;

					// The local effectType is synced, and announced only when it actually differs.
					if (mEffectType != inheritedLayer.effectType)
					{
						mEffectType = inheritedLayer.effectType;
						Throw_Change("effectType");
					}
				}
			}
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);

			// Children get their parent and room before their own PostDeserialise, so their
			// Finalise can read OwnerRoom from this layer.
			foreach (var layer in layers)
			{
				layer.parent = this;
				layer.OwnerRoom = OwnerRoom;
				layer.PostDeserialise(_project);
			}

			RemoveBadReferences();
			Finalise();
		}

		protected override void SetIChangeableOwners()
		{
			if (layers != null)
				layers.Owner = this;
			if (mProperties != null)
			{
				mProperties.Owner = this;
				foreach (var prop in mProperties)
					prop.Owner = mProperties;
			}
		}

		public override void Finalise()
		{
			//Set the resouce (this) owner room
			if (parent is GMRoom)
				OwnerRoom = (GMRoom)parent;
			else if (parent is GMRLayer)
				OwnerRoom = ((GMRLayer)parent).OwnerRoom;

			base.Finalise();
		}

		public override void Restore()
		{
			// Children are restored first, then this layer.
			foreach (var layer in layers)
				layer.Restore();

			base.Restore();
		}

		public override void Delete()
		{
			// Children are deleted first, then this layer.
			foreach (var layer in layers)
				layer.Delete();

			base.Delete();
		}

		public override string GetPath(string _name = null)
		{
			return string.Empty;
		}

		public GMRLayer() { }

		public virtual bool ContainsChildren() { return false; }
		public virtual bool ContainsSubResources() { return true; }

		/// <summary>
		/// Each layer is followed by its own descendants when _recursive is true, and _sort is
		/// applied at every level. For example, A with child A1 plus B gives [A, A1, B] before the
		/// top-level sort.
		/// </summary>
		public virtual IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			var result = new System.Collections.Generic.List<ResourceBase>();
			foreach (var layer in layers)
			{
				result.Add(layer);
				if (_recursive)
					result.AddRange(layer.GetResources(_sort, _recursive));
			}

			return _sort(result);
		}

		public virtual bool AddResource(ResourceBase _res)
		{
			var layer = _res as GMRLayer;
			// Non-layer resources are rejected; during loading, the duplicate check is skipped.
			if (layer != null && (ProjectInfo.IsLoading || !layers.Contains(layer)))
			{
				layers.Add(layer);
				return true;
			}
			return false;
		}

		public virtual bool RemoveResource(ResourceBase _res)
		{
			var layer = _res as GMRLayer;
			if (layer != null)
				return layers.Remove(layer);
			return false;
		}

		/// <summary>
		/// Matching is by name only: first this layer, then each child in turn, searching a child's
		/// subtree before checking the next sibling.
		/// </summary>
		public virtual bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
		{
			if (_resourceName == name)
			{
				_res = this;
				return true;
			}

			foreach (var layer in layers)
			{
				if (_resourceName == layer.name)
				{
					_res = layer;
					return true;
				}
				if (_recursive && layer.GetResource(_resourceName, _resourcePath, _recursive, out _res))
					return true;
			}

			_res = null;
			return false;
		}
	}
}
