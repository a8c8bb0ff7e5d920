/*
 * GMEffectProp is one typed, named string setting of an effect layer that takes part in change
 * tracking. It keeps its own watcher table and passes change events, undo commands and undo/redo
 * steps on to its Owner. An edit to its value breaks inheritance on the layer that owns its owning
 * container. GMREffectLayer only adds the shared post-load step of refreshing inheritance, handing
 * reference patches to the parent and removing bad references.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMEffectProp : IChangeable
    {
        #region Public

        [DataMember]
        public eEffectPropType type { get { return Changeable.GetValue<eEffectPropType>(mType); } set { Changeable.SetValueAndThrowChangeIn<eEffectPropType>(value, ref mType, this, "type"); } }
        [DataMember]
        public string? name { get { return Changeable.GetValue<string?>(mName); } set { Changeable.SetValueAndThrowChangeIn<string?>(value, ref mName, this, "name"); } }
        [DataMember]
        public string? value
        {
            get { return Changeable.GetValue<string?>(mValue); }
            set
            {
                // Owner is the container the prop sits in, and that container's Owner is checked
                // for a layer; when that layer inherits its settings from another layer,
                // inheritance is broken before the new value is stored.
                if (Owner?.Owner is GMRLayer layer)
                    if (layer.inheritedLayer != null && layer.inheritLayerSettings)
                        layer.BreakInheritance(true);

                Changeable.SetValueAndThrowChangeIn<string?>(value, ref mValue, this, "value");
            }
        }

        /// <summary>
        /// Copies the value field directly, bypassing the setter, so no inheritance break occurs,
        /// then raises the change; a null source does nothing.
        /// </summary>
        internal void CopyValue(GMEffectProp? _prop)
        {
            if (_prop != null)
            {
                mValue = _prop.value;
                Throw_Change("value");
            }
        }
        #endregion

        #region Private

        private eEffectPropType mType;
        private string? mName;
        private string? mValue;
        #endregion

        #region Constructors

        public GMEffectProp() { }
        public GMEffectProp(eEffectPropType _type, string? _name, string? _value)
        {
            mType = _type;
            mName = _name;
            mValue = _value;
        }
        /// <summary>
        /// Copies only type, name and value; Owner and watchers start empty on the copy.
        /// </summary>
        public GMEffectProp(GMEffectProp _other)
        {
            mType = _other.mType;
            mName = _other.mName;
            mValue = _other.mValue;
        }
        #endregion

        #region IChangeable

        [InspectableIgnore, UndoDisable]
        [IgnoreDataMember]
        public IChangeable? Owner { get; set; }

        bool IChangeable.EventsSuppressed { get; set; }
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

        void IChangeable.PreUndo() { Owner?.PreUndo(); }
        /// <summary>
        /// Undo and Redo return the prop itself; the work of both is left to Owner through the Pre
        /// and Post calls.
        /// </summary>
        object IChangeable.Undo() { return this; }
        void IChangeable.PostUndo() { Owner?.PostUndo(); }

        void IChangeable.PreRedo() { Owner?.PreRedo(); }
        object IChangeable.Redo() { return this; }
        void IChangeable.PostRedo() { Owner?.PostRedo(); }

        void IChangeable.StoreUndoCommand(IUndoCommand? _cmd)
        {
            if (_cmd is null)
                return;

            // A null command is dropped here; any other is stored by Owner when there is one.
            Owner?.StoreUndoCommand(_cmd);
        }

        public void Throw_Change([CallerMemberName] string? _property = null, object? _object = null, bool _setDirty = true)
        {
            // Events default to this prop as the source so watchers and owners can tell which prop
            // changed.
            if (_object == null) _object = this;

            // Local watchers are notified first, then the event bubbles up through Owner with the
            // same property, source and dirty flag.
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);
            Owner?.Throw_Change(_property, _object, _setDirty);
        }

        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string? _property)
        {
            Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string? _property)
        {
            Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        #endregion
    }

    [DataContract]
    public class GMREffectLayer : GMRLayer, IResourceContainer
    {
        #region Override IResource
        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            UpdateInheritance();
            parent?.m_refPatchList.AddRange(m_refPatchList);
            RemoveBadReferences();
        }

        #endregion
    }
}
