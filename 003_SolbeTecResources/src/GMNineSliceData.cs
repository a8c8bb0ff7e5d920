/*
 * Holds a sprite's nine-slice settings: four guide offsets, guide and highlight colours, a
 * highlight style, an enabled flag and one tile mode per slice, all serialised through
 * DataContract members. Each property read goes through Changeable.GetValue, and each write goes
 * through a Changeable setter. Most setters then also raise a "nineslice"-prefixed change on the
 * Owner. Change events raised here reach callbacks in watchedProperties first and then the Owner
 * chain, while undo and redo hooks are forwarded to the Owner.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using GMSCLibrary;
using Newtonsoft.Json;
using SolbeTec.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMNineSliceData : IChangeable, YYPSerialiser.ISerialiserTypeTag
    {
        public enum eTileMode
        {
            Stretch,
            Repeat,
            Mirror,
            BlankRepeat,
            Hide
        };

        public enum eHighlightStyle
        {
            Inverted,
            Overlay
        }

        /// <summary>
        /// None (-1) marks no slice, and NumSlice counts the real slices Left through Centre, which
        /// are numbered 0 to 4.
        /// </summary>
        public enum eSlice
        {
            None = -1,
            Left,
            Top,
            Right,
            Bottom,
            Centre,
            NumSlice
        }

        private int mLeft;
        private int mTop;
        private int mRight;
        private int mBottom;
        private uint[] mGuideColour;
        private uint mHighlightColour;
        private eHighlightStyle mHighlightStyle;
        private bool mEnabled;
        private eTileMode[] mTileMode;

        /// <summary>
        /// The setter discards its input, so a serialised file cannot change this value: it always
        /// reports the runtime type name.
        /// </summary>
        [DataMember]
        public string resourceType
        {
            get { return this.GetType().Name; }
            set { }
        }

        /// <summary>
        /// The setter is empty, so every save writes "2.0" whatever version was loaded.
        /// </summary>
        [DataMember]
        public string resourceVersion
        {
            get { return "2.0"; }
            set { }
        }

        [DataMember]
        public int left
        {
            get
            {
                return Changeable.GetValue(mLeft);
            }
            set
            {
                // After the Changeable setter, the Owner also gets its own prefixed event name, so
                // an Owner can tell this guide from other properties named "left". With no Owner,
                // only the Changeable call takes effect.
                Changeable.SetValueAndThrowChangeIn(value, ref mLeft, this, "left");
                (this as IChangeable).Owner?.Throw_Change("ninesliceLeft");
            }
        }

        [DataMember]
        public int top
        {
            get
            {
                return Changeable.GetValue(mTop);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mTop, this, "top");
                (this as IChangeable).Owner?.Throw_Change("ninesliceTop");
            }
        }

        [DataMember]
        public int right
        {
            get
            {
                return Changeable.GetValue(mRight);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mRight, this, "right");
                (this as IChangeable).Owner?.Throw_Change("ninesliceRight");
            }
        }

        [DataMember]
        public int bottom
        {
            get
            {
                return Changeable.GetValue(mBottom);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mBottom, this, "bottom");
                (this as IChangeable).Owner?.Throw_Change("ninesliceBottom");
            }
        }

        /// <summary>
        /// The array is replaced as a whole, so writing a single element through the getter does
        /// not pass through this setter or notify the Owner.
        /// </summary>
        [DataMember]
        public uint[] guideColour
        {
            get
            {
                return Changeable.GetValue(mGuideColour);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mGuideColour, this, "guideColour");
                (this as IChangeable).Owner?.Throw_Change("guideColour");
            }
        }

        [DataMember]
        public uint highlightColour
        {
            get
            {
                return Changeable.GetValue(mHighlightColour);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mHighlightColour, this, "highlightColour");
                (this as IChangeable).Owner?.Throw_Change("ninesliceHighlightColour");
            }
        }

        [DataMember]
        public eHighlightStyle highlightStyle
        {
            get
            {
                return Changeable.GetValue(mHighlightStyle);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mHighlightStyle, this, "highlightStyle");
                (this as IChangeable).Owner?.Throw_Change("ninesliceHighlightStyle");
            }
        }

        [DataMember]
        public bool enabled
        {
            get
            {
                return Changeable.GetValue(mEnabled);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mEnabled, this, "enabled");
                (this as IChangeable).Owner?.Throw_Change("ninesliceEnabled");
            }
        }

        [DataMember]
        public eTileMode[] tileMode
        {
            get
            {
                return Changeable.GetValue(mTileMode);
            }
            set
            {
                // Unlike the other setters, this one uses the "Always" variant and raises no
                // separate Owner event.
                Changeable.SetValueAndAlwaysThrowChangeIn(value, ref mTileMode, this, "tileMode");
            }
        }
 
        /// <summary>
        /// Only the four edge slices have a guide. Centre, None and NumSlice fall through to 0, so
        /// for example GetGuideValue(eSlice.Centre) returns 0 even when all guides are set.
        /// </summary>
        public int GetGuideValue(eSlice _slice)
        {
            switch(_slice)
            {
                case eSlice.Left: return left;
                case eSlice.Right: return right;
                case eSlice.Top: return top;
                case eSlice.Bottom: return bottom;
            }
            return 0;
        }

        /// <summary>
        /// Maps a property name to the callbacks registered for it. It is filled by
        /// StartWatchingForChange, emptied by StopWatchingForChange and read by Throw_Change.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

        public GMNineSliceData()
        {
            // Owner is still null during construction, so these assignments raise no Owner-level
            // events.
            guideColour = new uint[4];

            // Sets all four guide colours to the same default.
            for (int i = 0; i < guideColour.Length; i++)
            {
                guideColour[i] = 0xFFFF00FF;
            }

            highlightColour = 0x66FF8A00;

            // Its length of five equals eSlice.NumSlice. Each entry defaults to the enum's zero
            // value, Stretch.
            tileMode = new eTileMode[5];
        }

        #region "Interface stuff"
        [InspectableIgnore]
        [UndoDisable]
        [IgnoreDataMember]
        public IChangeable Owner { get; set; }

        bool IChangeable.EventsSuppressed { get; set; }
        void IChangeable.PreUndo()
        {
            Owner?.PreUndo();
        }

        /// <summary>
        /// Returns the object itself rather than a snapshot, and Redo does the same.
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

        /// <summary>
        /// A null command is dropped here and is not forwarded to the Owner.
        /// </summary>
        void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
        {
            if (_cmd == null)
            {
                return;
            }

            Owner?.StoreUndoCommand(_cmd);
        }

        /// <summary>
        /// _property defaults to the calling member's name. A null _object is replaced by this, so
        /// watchers and owners always receive a sender.
        /// </summary>
        public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
        {
            if (_object == null)
            {
                _object = this;
            }

            // Notify our internal objects
            Changeable.ThrowChangeIn(watchedProperties, _property, _object);

            // Notify any owners.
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
        #endregion "Interface stuff"
    }
}
