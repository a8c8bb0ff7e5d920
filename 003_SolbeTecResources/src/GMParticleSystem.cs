/*
 * Holds a particle system resource: an ordered list of emitters plus an origin, a draw order and
 * canvas backdrop settings, all serialised as data members and mostly shown in the inspector.
 * After loading, PostDeserialise2 attaches each emitter to this system and drops null entries. The
 * add, remove and reorder methods edit the emitter list and then raise a change on the emitters
 * property. Linking, unlinking and applying presets copy settings between an emitter here and a
 * project-level emitter with undo suppressed. The class also acts as a resource container whose
 * only sub-resources are its emitters, and a static extension class builds unique emitter names.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [InspectableClass]
    [DataContract]
    public class GMParticleSystem : ResourceBase, IResourceContainer, ICanvasSettings
    {
        /// <summary>
        /// Change name raised by ApplyPresetEmitter, in place of a property name, after an
        /// emitter's settings have been replaced from a preset.
        /// </summary>
        public const string PresetAppliedEvent = "PresetApplied";

        /// <summary>
        /// Backing fields with their initial values: the backdrop starts shown at 1366 by 768 with
        /// the reference image off and at half opacity, and the origin and offsets start at zero.
        /// </summary>
        private ResourceList<GMPSEmitter>	mEmitters = new ResourceList<GMPSEmitter>();
        private bool						mShowBackdrop = true;
        private string						mBackdropImagePath = "";
        private float						mBackdropImageOpacity = 0.5f;
        private int							mBackdropWidth = 1366;
        private int							mBackdropHeight = 768;
        private int							mOriginX;
        private int							mOriginY;
        private ePSysDrawOrder				mDrawOrder;
        private bool						mShowBackdropImage;
        private float						mBackdropXOffset;
        private float						mBackdropYOffset;

        public override string GetDirectory(string _name = null)
        {
            // Resolves to "particles" joined with the given name, else this resource's name, else
            // an empty string, so a null name still yields a path.
            return FileIO.PathCombine("particles", _name ?? name ?? string.Empty);
        }

        [DataMember]
        [Inspectable("Inspector_Origin", FieldName = "Inspector_Field_X", Category = "Inspector_Category_Properties", Order = 10)]
        public int xorigin
        {
            // The origin and draw order go through the Changeable helpers, passing this object and
            // the property name, while the other properties use the base class GetValue and
            // SetValue methods.
            get => Changeable.GetValue(mOriginX);
            set => Changeable.SetValueAndThrowChangeIn(value, ref mOriginX, this, nameof(xorigin));
        }

        [DataMember]
        [Inspectable("Inspector_Origin", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_Properties", Order = 20)]
        public int yorigin
        {
            get => Changeable.GetValue(mOriginY);
            set => Changeable.SetValueAndThrowChangeIn(value, ref mOriginY, this, nameof(yorigin));
        }

        [DataMember]
        [Inspectable("PSys_DrawOrder", Category = "Inspector_Category_Properties", Order = 30)]
        public ePSysDrawOrder drawOrder
        {
            get => Changeable.GetValue(mDrawOrder);
            set => Changeable.SetValueAndThrowChangeIn(value, ref mDrawOrder, this, nameof(drawOrder));
        }

        [DataMember]
        public ResourceList<GMPSEmitter> emitters
        {
			// Uses SetValueAndAlwaysThrowChange, unlike the other setters, so swapping in a list
			// object raises a change through a different helper.
			get => GetValue(mEmitters);
			set => SetValueAndAlwaysThrowChange(value, ref mEmitters);
		}

        [DataMember]
        [Inspectable("SequenceCanvas_BackdropEnabled", CustomLayout = "Inspector_Boolean_FW", Category = "Inspector_Category_CanvasFrame", Order = 40)]
        public bool showBackdrop
        {
			get { return GetValue(mShowBackdrop); }
			set { SetValueAndThrowChange(value, ref mShowBackdrop); }
		}

		[DataMember]
		[Inspectable("SequenceCanvas_BackdropImageRefEnabled", CustomLayout = "Inspector_Boolean_FW", Category = "Inspector_Category_CanvasFrame", Order = 90)]
		public bool showBackdropImage
		{
			get => GetValue(mShowBackdropImage);
			set => SetValueAndThrowChange(value, ref mShowBackdropImage);
		}

		[DataMember]
		[Inspectable("Inspector_BackdropImage", CustomLayout = "Inspector_ImageFileBrowser", Category = "Inspector_Category_CanvasFrame", Order = 100)]
        public string backdropImagePath
        {
			get { return GetValue(mBackdropImagePath); }
			set { SetValueAndThrowChange(value, ref mBackdropImagePath); }
		}

		[DataMember]
		[InspectableRange(LocalisedName="Inspector_Opacity", Category = "Inspector_Category_CanvasFrame", StepIncrement=0.1f, Order = 110, MinRange=0, MaxRange=1)]
        public float backdropImageOpacity
		{
			get { return GetValue(mBackdropImageOpacity); }
			set { SetValueAndThrowChange(value, ref mBackdropImageOpacity); }
		}

		[DataMember]
		[InspectableLowerBound(LocalisedName = "Inspector_BackdropSize", FieldName = "Inspector_Field_Width", Category = "Inspector_Category_CanvasFrame", 
            Order = 50, LowerBound = 1, AutoExpand = true, PrefabProp = true)]
		public int backdropWidth
		{
			get { return GetValue(mBackdropWidth); }
			set { SetValueAndThrowChange(value, ref mBackdropWidth); }
		}

		[DataMember]
		[InspectableLowerBound(LocalisedName = "Inspector_BackdropSize", FieldName = "Inspector_Field_Height", Category = "Inspector_Category_CanvasFrame", 
            Order = 60, LowerBound = 1, AutoExpand = true, PrefabProp = true)]
		public int backdropHeight
		{
			get { return GetValue(mBackdropHeight); }
			set { SetValueAndThrowChange(value, ref mBackdropHeight); }
		}

		[DataMember]
		[Inspectable("Inspector_Offset", FieldName = "Inspector_Field_X", Category = "Inspector_Category_CanvasFrame", Order = 120)]
		public float backdropXOffset
		{
			get => GetValue(mBackdropXOffset);
			set => SetValueAndThrowChange(value, ref mBackdropXOffset);
		}

		[DataMember]
		[Inspectable("Inspector_Offset", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_CanvasFrame", Order = 130)]
		public float backdropYOffset
		{
			get => GetValue(mBackdropYOffset);
			set => SetValueAndThrowChange(value, ref mBackdropYOffset);
		}

		public override void PostDeserialise2(GMProject _project)
		{
			base.PostDeserialise2(_project);

			// Null entries are skipped here and removed below, so every emitter that remains has
			// its parent set to this system before its own PostDeserialise runs.
			foreach (GMPSEmitter e in mEmitters)
            {
                if (e == null) continue;
                e.parent = this;
				e.PostDeserialise(_project);
			}

            if (mEmitters.Any(_em => _em == null)) {
                // Walks backwards so that removing an entry does not shift the indices still to be
                // visited; for example, nulls at 1 and 2 are removed as 2 then 1.
                for (int i = mEmitters.Count - 1; i >= 0; i--) {
                    if (mEmitters[i] == null) {
                        mEmitters.RemoveAt(i);
                    }
                }
            }
            RemoveBadReferences();
		}

		protected override void SetIChangeableOwners()
		{
			// Makes this system the owner of the emitter list, guarded because the emitters setter
			// can store null.
			if (emitters != null)
			{
				emitters.Owner = this;
			}
		}

		public GMPSEmitter AddEmitter(string _name, int _insertIndex)
		{
			var newEmitter = new GMPSEmitter();
            newEmitter.name = _name;
            // The parent is set before the emitter enters the list, so it already points at this
            // system when the insert happens.
            newEmitter.parent = this; // parent before insert
			// Clamps the index into 0..Count; with 3 emitters an index of 7 becomes 3, an append,
			// and -2 becomes 0.
			_insertIndex = Math.Min(_insertIndex, emitters.Count);
			_insertIndex = Math.Max(_insertIndex, 0);
			emitters.Insert(_insertIndex, newEmitter);
			Throw_Change(nameof(emitters), null, true);

            return newEmitter;
		}

        public bool AddEmitter(GMPSEmitter _emitter, int _insertIndex)
        {
            // An emitter with no name is refused and the list is left unchanged.
            if (string.IsNullOrEmpty(_emitter.name)) return false;

            _emitter.parent = this; // parent before insert
            _insertIndex = Math.Min(_insertIndex, emitters.Count);
            _insertIndex = Math.Max(_insertIndex, 0);
            emitters.Insert(_insertIndex, _emitter);
            Throw_Change(nameof(emitters), null, true);

            return true;
        }
        public bool RemoveEmitter(GMPSEmitter _emitter, bool _delete = true)
        {
            // Delete is called only when the emitter was actually in the list, and only if _delete
            // is true; passing false leaves the emitter intact for reuse.
            if (emitters.Remove(_emitter)) {
                if (_delete) _emitter.Delete();
                Throw_Change(nameof(emitters), null, true);
                return true;
            }
            return false;
        }

		public bool LinkEmitter(GMPSEmitter _emitter, string _presetName)
        {
            // Refuses null emitters, emitters already linked, emitters owned by another system and
            // empty preset names.
            if (_emitter == null) return false;
            if (_emitter.IsLinkedEmitter) return false;
            if (_emitter.parent != this) return false;
            if (string.IsNullOrEmpty(_presetName)) return false;

            GMProject project = this.project;

            // Check if this is an existing emitter - rather than an emitter we 
            // should embed into the particle system then use that one for the link.
            GMPSEmitter existingEmitter = project.LibraryEmitters.Find((_em) => { return _presetName.Equals(_em.name, StringComparison.OrdinalIgnoreCase); });
			// Undo stays suppressed through both branches; the catch reports the exception instead
			// of rethrowing, so the flag is always reset below.
			ProjectInfo.Current.UndoSuppressed = true;
			try
			{
				if (existingEmitter != null)
				{
					// The library emitter takes this emitter's settings, so after the link both
					// describe the same emitter.
					existingEmitter.CopyFrom(_emitter, false);

					_emitter.linkedEmitter = existingEmitter;
					_emitter.GMPresetName = null;
				}
				else
				{
					// The preset emitter name does not currently exist as an emitter so we need to clone our emitter into the project and ensure it has a 
					// unique name.
					string emitterName = ParticleSystemExtensions.MakeUniqueEmitterName(_emitter.parent as GMParticleSystem, _presetName);
					GMPSEmitter newEmitter = _emitter.DuplicateAs(emitterName) as GMPSEmitter;
					// The duplicate is added to the project and its storage, then
					// post-deserialised like a loaded emitter, before this emitter links to it.
					project.AddResource(newEmitter);
					project.AddResourceToStorage(newEmitter, true, true);
					newEmitter.PostDeserialise(project);


					// Actually link the new emitter...
					_emitter.linkedEmitter = newEmitter;
					_emitter.GMPresetName = null;
				}
			}
			catch (Exception e)
			{
				MessageIO.ShowDebugInfo("GMParticleSystem.LinkEmitter exception: " + e.Message);
			}
			ProjectInfo.Current.UndoSuppressed = false;

			return true;
        }

		public bool UnlinkEmitter(GMPSEmitter _emitter)
		{
			if (_emitter == null) return false;
			if (_emitter.parent != this) return false;
			// Only linked emitters can be unlinked.
			if (_emitter.linkedEmitter == null) return false;

			ProjectInfo.Current.UndoSuppressed = true;
			// The linked emitter is kept in a local before the link is cleared, so it can still be
			// copied from on the next line.
			var linkedEmitter = _emitter.linkedEmitter;
			_emitter.linkedEmitter = null;
			_emitter.CopyFrom(linkedEmitter, true);
			ProjectInfo.Current.UndoSuppressed = false;

			return true;
		}

		public bool ApplyPresetEmitter(GMPSEmitter _destEmitter, GMPSEmitter _presetEmitter)
        {
            if (_destEmitter == null) return false;
            if (_presetEmitter == null) return false;
            if (_destEmitter.parent != this) return false;

            ProjectInfo.Current.UndoSuppressed = true;
            _destEmitter.CopyFrom(_presetEmitter, false);
            // The link is made only when the preset belongs to the current project; other presets
            // are copied in without a link.
            if (_presetEmitter.parent == ProjectInfo.Current) _destEmitter.linkedEmitter = _presetEmitter;
            // Keeps the preset name only for presets where IsGMPreset is true, otherwise clears
            // it.
            _destEmitter.GMPresetName = _presetEmitter.IsGMPreset ? _presetEmitter.name : null;
            Throw_Change(PresetAppliedEvent);
            ProjectInfo.Current.UndoSuppressed = false;

            return true;
        }

        public bool ReorderEmitters(List<GMPSEmitter> _newOrder)
        {
            // The new order must hold exactly the same set of emitters as the current list, or
            // nothing is changed and false is returned.
            HashSet<GMPSEmitter> newOrder = new HashSet<GMPSEmitter>(_newOrder);
            if (!newOrder.SetEquals(emitters)) return false;

            // Copies by index for the current list length, overwriting each slot in turn.
            for (int i = 0; i < mEmitters.Count; ++i) mEmitters[i] = _newOrder[i];
            Throw_Change(nameof(emitters), null, true);
            return true;
        }

        public void GetBounds(out float x0, out float y0, out float x1, out float y1, float _minSize = 0)
        {
            // Starts the box at the origin, so the origin is always inside it even when there are
            // no emitters.
            x0 = x1 = xorigin;
            y0 = y1 = yorigin;

            float ex0, ey0, ex1, ey1;
            foreach (GMPSEmitter emitter in emitters) {
                emitter.GetBounds(out ex0, out ey0, out ex1, out ey1);
                x0 = Math.Min(x0, ex0);
                y0 = Math.Min(y0, ey0);
                x1 = Math.Max(x1, ex1);
                y1 = Math.Max(y1, ey1);
            }

            // Grows each axis evenly around its centre up to _minSize; for example, with bounds x
            // -10..30 and _minSize 100, the 60 shortfall moves x0 to -40 and x1 to 60.
            if (_minSize > 0) {
                float reqXSizeDiff = _minSize - (x1 - x0);
                float reqYSizeDiff = _minSize - (y1 - y0);
                if (reqXSizeDiff > 0) {
                    x0 = x0 - reqXSizeDiff * 0.5f;
                    x1 = x1 + reqXSizeDiff * 0.5f;
                }
                if (reqYSizeDiff > 0) {
                    y0 = y0 - reqYSizeDiff * 0.5f;
                    y1 = y1 + reqYSizeDiff * 0.5f;
                }
            }
        }

		/// <summary>
		/// Reports sub-resources but no children; the emitters are the sub-resources.
		/// </summary>
		public bool ContainsChildren() { return false; }
		public bool ContainsSubResources() { return true; }

		public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
		{
			List<ResourceBase> resources = new List<ResourceBase>();
			// Returns a flat list of the emitters passed through the caller's sort; _recursive is
			// not used.
			foreach (GMPSEmitter emitter in mEmitters) resources.Add(emitter);

			return _sort(resources);
		}

		/// <summary>
		/// Generic container add and remove always return false; emitters are added and removed
		/// only through AddEmitter and RemoveEmitter.
		/// </summary>
		public bool AddResource(ResourceBase _res) { return false; }
		public bool RemoveResource(ResourceBase _res) { return false; }

        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // A path that is given but is not this resource's hosted file path fails at once; a
            // blank path skips the check.
            if (!string.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath()) {
                _res = null;
                return false;
            }

            // The system's own name is matched before the emitter names, using case-sensitive
            // comparison, as is the emitter search.
            if (_resourceName == name) {
                _res = this;
                return true;
            }

            GMPSEmitter emitter = mEmitters.Find(x => { return x.name == _resourceName; });
            if (emitter != null) {
                _res = emitter;
                return true;
            }

            _res = null;
            return false;
        }
    }

    public static class ParticleSystemExtensions
    {
        public static bool ValidateEmitterName(this GMParticleSystem _ps, string _name)
        {
            if (string.IsNullOrEmpty(_name)) return false;
            // Rejects an empty name or one that exactly matches, case-sensitively, the name of an
            // existing emitter in this system.
            if (_ps.emitters != null && _ps.emitters.Any(_ch => _ch.name == _name)) return false;
            return true;
        }

        public static string MakeUniqueEmitterName(this GMParticleSystem _ps, string _baseName)
        {
            // The base name is returned unchanged when it is free; otherwise candidates from
            // GetCandidateRenamedName are tried with counts 1, 2, 3 and so on until one passes
            // validation.
            if (_ps.ValidateEmitterName(_baseName)) return _baseName;
            string retName = _baseName;
            int count = 0;
            do {
                retName = ResourceBase.GetCandidateRenamedName(_baseName, ++count);
            }
            while (!ValidateEmitterName(_ps, retName));
            return retName;
        }
    }

	/// <summary>
	/// Marker attribute with no members, usable only on properties.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class LinkedPropertyAttribute : Attribute
	{
	}
}
