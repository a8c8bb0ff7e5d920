/*
 * Holds a room's width, height and persistence, each of which can be taken from the settings of
 * another room. While inheritRoomSettings is true and that room has settings, the [CanInherit]
 * getters read from them, following any chain of inheriting rooms. Any setter breaks inheritance,
 * and breaking it first copies every inherited value into the local fields through reflection.
 * Change notices reach local watchers and then Owner, and undo and redo calls are forwarded to
 * Owner as well.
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
    public class GMRoomSettings : IChangeable
    {
        /// <summary>
        /// Not serialised here. Assigning it subscribes a listener that marks the owning room dirty
        /// when the inherited room changes.
        /// </summary>
        private GMRoom mInheritedRoom;
        // Serialised members
        private bool mInheritRoomSettings;
        /// <summary>
        /// These defaults apply when a value is neither inherited nor set: a new room is 1366 by
        /// 768.
        /// </summary>
        private int mWidth = 1366;
        private int mHeight = 768;
        private bool mPersistent;


        public GMRoom inheritedRoom
        {
            get { return Changeable.GetValue(mInheritedRoom); }
            set { Changeable.SetResource(ref mInheritedRoom, value, OnInheritedRoomChange, null); Throw_Change(); }
        }

        void OnInheritedRoomChange(object _sender, string _property)
        {
            (Owner as GMRoom)?.SetDirty();
        }

        /// <summary>
        /// This is null without an inherited room, so the getters fall back to their own fields.
        /// </summary>
        GMRoomSettings inheritedSettings => inheritedRoom?.roomSettings;

        [DataMember]
        public bool inheritRoomSettings
        {
            get
            {
                return Changeable.GetValue(mInheritRoomSettings);
            }
            set
            {
                // Inherited values are copied before the flag becomes true. Their setters see the
                // flag still false, so their BreakInheritance calls do nothing more.
                if (value)
                    UpdateInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mInheritRoomSettings, this, nameof(inheritRoomSettings), true);
            }
        }

        /// <summary>
        /// The lower bound of 1 is given to the inspector as an attribute; the setter shown does no
        /// range check of its own.
        /// </summary>
        [DataMember]
        [InspectableLowerBound(LowerBound = 1)]
        [CanInherit]
        public int Width
        {
            get
            {
                if (!inheritRoomSettings || inheritedSettings == null)
                    return Changeable.GetValue(mWidth);
                return inheritedSettings.Width;
            }
            set
            {
                // Breaking inheritance copies every inherited value in, and the assignment below
                // then replaces only Width.
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mWidth, this, nameof(Width), true);
            }
        }

        [DataMember]
        [InspectableLowerBound(LowerBound = 1)]
        [CanInherit]
        public int Height
        {
            get
            {
                if (!inheritRoomSettings || inheritedSettings == null)
                    return Changeable.GetValue(mHeight);
                return inheritedSettings.Height;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mHeight, this, nameof(Height), true);
            }
        }

        [DataMember]
        [CanInherit]
        public bool persistent
        {
            get
            {
                if (!inheritRoomSettings || inheritedSettings == null)
                    return Changeable.GetValue(mPersistent);
                return inheritedSettings.persistent;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mPersistent, this, nameof(persistent), true);
                
            }
        }

        /// <summary>
        /// Example: a room inheriting Height 720 that sets Width to 800 first copies Width and
        /// Height. It then stores 800, so Height still reads 720 from its own field. When the flag
        /// was already false, nothing is copied.
        /// </summary>
        internal void BreakInheritance()
        {
            bool oldInherit = inheritRoomSettings;
            inheritRoomSettings = false;
            if (oldInherit) UpdateInheritance();
        }

        void UpdateInheritance()
        {
            if (inheritedSettings != null)
            {
                // Every public [CanInherit] property is copied through its setter. A failure on
                // one property is swallowed, so the others still copy.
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

            // Raised whether or not anything was copied.
            Throw_Change(nameof(inheritRoomSettings));
        }


        #region IChangeable Implementation

        /// <summary>
        /// Maps property names to the callbacks registered through StartWatchingForChange.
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

        object IChangeable.Undo()
        {
            // Returns this object itself; the Pre and Post undo steps are left to Owner.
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
            // Null commands are ignored, and other commands go to Owner if there is one.
            if (_cmd == null)
                return;

            Owner?.StoreUndoCommand(_cmd);
        }

        public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
        {
            // The change is attributed to this instance unless another object is passed in. It is
            // raised locally and then forwarded to Owner with the same property and dirty flag.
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
