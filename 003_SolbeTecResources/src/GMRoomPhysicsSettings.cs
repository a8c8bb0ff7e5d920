/*
 * Holds a room's physics world switch, gravity and pixel-to-metre scale, each of which can be
 * taken from the physics settings of another room. While inheritPhysicsSettings is true and that
 * room has settings, every [CanInherit] getter reads through to them. Setting any of these
 * properties breaks inheritance. Breaking inheritance first copies all inherited values into the
 * local fields by reflection, so values that were not touched keep what they showed. Changes go to
 * local watchers and then up to Owner, which also receives the undo and redo calls.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;
using System.Runtime.CompilerServices;
using EvdaRen.Common.Translation;
using EvdaRen.Common.Undo;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRoomPhysicsSettings : IChangeable
    {
        /// <summary>
        /// Not a data member. Its setter registers a listener that marks the owning room dirty
        /// whenever the inherited room changes.
        /// </summary>
        private GMRoom mInheritedRoom;
        // Serialised members
        private bool mInheritPhysicsSettings;
        private bool mPhysicsWorld = false;
        private float mPhysicsWorldGravityX = 0;
        private float mPhysicsWorldGravityY = 10;
        private float mPhysicsWorldPixToMetres = 0.1f;


        public GMRoom inheritedRoom
        {
            get { return Changeable.GetValue(mInheritedRoom); }
            // Throw_Change with no argument reports inheritedRoom, since CallerMemberName supplies
            // the setter's property name.
            set { Changeable.SetResource(ref mInheritedRoom, value, OnInheritedRoomChange, null); Throw_Change(); }
        }

        void OnInheritedRoomChange(object _sender, string _property)
        {
            (Owner as GMRoom)?.SetDirty();
        }

        /// <summary>
        /// This is null when there is no inherited room, which makes every getter use its local
        /// field.
        /// </summary>
        GMRoomPhysicsSettings inheritedSettings => inheritedRoom?.physicsSettings;

        [DataMember]
        public bool inheritPhysicsSettings
        {
            get
            {
                return Changeable.GetValue(mInheritPhysicsSettings);
            }
            set
            {
                // Turning inheritance on copies the inherited values in before the flag is stored.
                // While the flag is still false, each copied property's setter breaks inheritance
                // without recursing back here.
                if (value)
                    UpdateInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mInheritPhysicsSettings, this, nameof(inheritPhysicsSettings), true);
            }
        }

        [DataMember]
        [CanInherit]
        public bool PhysicsWorld
        {
            get
            {
                if (!inheritPhysicsSettings || inheritedSettings == null)
                    return Changeable.GetValue(mPhysicsWorld);
                return inheritedSettings.PhysicsWorld;
            }
            set
            {
                // Breaking inheritance snapshots every inherited value first; the value assigned
                // here then overwrites only this one field.
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorld, this, nameof(PhysicsWorld), true);
            }
        }

        [DataMember]
        [CanInherit]
        public float PhysicsWorldGravityX
        {
            get
            {
                if (!inheritPhysicsSettings || inheritedSettings == null)
                    return Changeable.GetValue(mPhysicsWorldGravityX);
                return inheritedSettings.PhysicsWorldGravityX;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorldGravityX, this, nameof(PhysicsWorldGravityX), true);
            }

        }

        [DataMember]
        [CanInherit]

        public float PhysicsWorldGravityY
        {
            get
            {
                if (!inheritPhysicsSettings || inheritedSettings == null)
                    return Changeable.GetValue(mPhysicsWorldGravityY);
                return inheritedSettings.PhysicsWorldGravityY;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorldGravityY, this, nameof(PhysicsWorldGravityY), true);
            }
        }

        [DataMember]
        [CanInherit]
        public float PhysicsWorldPixToMetres
        {
            get
            {
                if (!inheritPhysicsSettings || inheritedSettings == null)
                    return Changeable.GetValue(mPhysicsWorldPixToMetres);
                return inheritedSettings.PhysicsWorldPixToMetres;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorldPixToMetres, this, nameof(PhysicsWorldPixToMetres), true);
            }
        }

        /// <summary>
        /// When inheritance is on, the flag is read as true and then set to false.
        /// UpdateInheritance then writes each inherited value through its setter, and that setter's
        /// own BreakInheritance call sees false and stops. If inheritance was already off, nothing
        /// is copied.
        /// </summary>
        internal void BreakInheritance()
        {
            bool oldInherit = inheritPhysicsSettings;
            inheritPhysicsSettings = false;
            if (oldInherit) UpdateInheritance();
        }

        void UpdateInheritance()
        {
            if (inheritedSettings != null)
            {
                // GetProperties returns only public properties, so only public [CanInherit]
                // members are copied. A property whose get or set throws is skipped, and the rest
                // are still copied.
                PropertyInfo[] allProperties = GetType().GetProperties();
                foreach (var prop in allProperties)
                {
                    if (!prop.IsDefined(typeof(CanInheritAttribute)))
                        continue;

                    try
                    {
                        prop.SetValue(this, prop.GetValue(inheritedSettings));
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            // Raised even when there is no inherited room, so watchers of the inherit flag always
            // hear about the update.
            Throw_Change(nameof(inheritPhysicsSettings));
        }


        #region IChangeable Implementation

        /// <summary>
        /// Callbacks are kept per property name. Throw_Change notifies them before passing the
        /// change up to Owner.
        /// </summary>
        readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();


        [Inspector.InspectableIgnore]
        [UndoDisable]
        [IgnoreDataMember]
        public IChangeable Owner { get; set; }

        bool IChangeable.EventsSuppressed { get; set; }

        void IChangeable.PreUndo()
        {
            Owner?.PreUndo();
        }

        /// <summary>
        /// Undo and redo return this same object; the Pre and Post calls around them are forwarded
        /// to Owner.
        /// </summary>
        object IChangeable.Undo()
        {
            return this;
        }

        void IChangeable.PostUndo()
        {
            Owner?.PostUndo();
        }

        void IChangeable.PreRedo()
        {
            Owner?.PreRedo();
        }

        object IChangeable.Redo()
        {
            return this;
        }

        void IChangeable.PostRedo()
        {
            Owner?.PostRedo();
        }

        void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
        {
            // A null command is dropped. Nothing is stored when Owner is null either.
            if (_cmd == null)
                return;

            Owner?.StoreUndoCommand(_cmd);
        }

        public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
        {
            // When no object is given, the change is attributed to this instance. Local watchers
            // are told first, then the owner with the same property name and dirty flag.
            if (_object == null) _object = this;
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);
            Owner?.Throw_Change(_property, _object, _setDirty);
        }

        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        #endregion
    }
}
