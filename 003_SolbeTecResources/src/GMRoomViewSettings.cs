/*
 * Holds a room's view switches: whether views are enabled, whether view backgrounds are cleared
 * and whether the display buffer is cleared. Each can be taken from another room's view settings.
 * While inheritViewSettings is true and the inherited room has view settings, each [CanInherit]
 * getter reads from them. Any setter breaks inheritance, and breaking it copies all inherited
 * values into the local fields by reflection before the new value is stored. Change notices go to
 * local watchers and then up to Owner.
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
    public class GMRoomViewSettings : IChangeable
    {
        /// <summary>
        /// Not a data member. Its setter subscribes a listener that marks the owning room dirty
        /// when the inherited room changes.
        /// </summary>
        private GMRoom mInheritedRoom;
        // Serialised members
        private bool mInheritViewSettings;
        private bool mEnableViews;
        private bool mClearViewBackground;
        /// <summary>
        /// Only clearDisplayBuffer defaults to true; the other two switches default to false.
        /// </summary>
        private bool mClearDisplayBuffer = true;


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
        /// This is null without an inherited room, so each getter uses its own field.
        /// </summary>
        GMRoomViewSettings inheritedSettings => inheritedRoom?.viewSettings;

        [DataMember]
        public bool inheritViewSettings
        {
            get
            {
                return Changeable.GetValue(mInheritViewSettings);
            }
            set
            {
                // Values are copied in while the flag is still false, so each copied property's
                // setter breaks inheritance without recursing.
                if (value)
                    UpdateInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mInheritViewSettings, this, nameof(inheritViewSettings), true);
            }
        }

        [DataMember]
        [CanInherit]
        public bool enableViews
        {
            get
            {
                if (!inheritViewSettings || inheritedSettings == null)
                    return Changeable.GetValue(mEnableViews);
                return inheritedSettings.enableViews;
            }
            set
            {
                // Inheritance is broken only when there is an inherited room; with no inherited
                // room, the value is just stored locally.
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mEnableViews, this, nameof(enableViews), true);
            }
        }

        [DataMember]
        [CanInherit]
        public bool clearViewBackground
        {
            get
            {
                if (!inheritViewSettings || inheritedSettings == null)
                    return Changeable.GetValue(mClearViewBackground);
                return inheritedSettings.clearViewBackground;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mClearViewBackground, this, nameof(clearViewBackground), true);
            }
        }

        [DataMember]
        [CanInherit]
        public bool clearDisplayBuffer
        {
            get
            {
                if (!inheritViewSettings || inheritedSettings == null)
                    return Changeable.GetValue(mClearDisplayBuffer);
                return inheritedSettings.clearDisplayBuffer;
            }
            set
            {
                if (inheritedSettings != null)
                    BreakInheritance();
                Changeable.SetValueAndThrowChangeIn(value, ref mClearDisplayBuffer, this, nameof(clearDisplayBuffer), true);
            }
        }


        /// <summary>
        /// When inheritance was on, the flag is turned off and the inherited values are snapshotted
        /// into the local fields. For example, an inherited enableViews of true stays true after
        /// clearViewBackground is changed.
        /// </summary>
        internal void BreakInheritance()
        {
            bool oldInherit = inheritViewSettings;
            inheritViewSettings = false;
            if (oldInherit) UpdateInheritance();
        }

        void UpdateInheritance()
        {
            if (inheritedSettings != null)
            {
                // Reflection picks up every public property marked [CanInherit]. An exception from
                // any single get or set is ignored.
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

            // Always raised for inheritViewSettings, whether or not anything was copied.
            Throw_Change(nameof(inheritViewSettings));
        }


        #region IChangeable Implementation

        /// <summary>
        /// Holds per-property callback lists that Throw_Change notifies before forwarding to Owner.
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
            // Returns this same object; Owner handles the Pre and Post undo steps.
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
            // A null command is dropped; otherwise the command goes to Owner, if one is set.
            if (_cmd == null)
                return;

            Owner?.StoreUndoCommand(_cmd);
        }

        public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
        {
            // Attributes the change to this instance when no object is given, then raises it
            // locally and on Owner in that order.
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
