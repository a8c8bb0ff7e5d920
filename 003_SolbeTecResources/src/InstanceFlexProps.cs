/*
 * Holds per-instance settings for placing an instance inside a UI layer: anchor, stretch, tile and
 * keep-aspect flags. It is not a resource itself but implements IChangeable on its own, keeping
 * its own table of watchers and passing undo hooks, undo commands and change notifications on to
 * its Owner, so an edit here also marks the owning object as changed. The stretch and tile enums
 * shown in the inspector are built from pairs of stored bool flags and written back into them.
 * Version 1 of its saved form drops the old visible field.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.Resources.YYPSerialiser;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;

namespace SolbeTec.Resources
{
    // This class is attached to an instance's properties to control 
    // its display logic when it's inside a UI layer.
    [DataContract]
    [InspectableClass]
    public class InstanceFlexProps : IChangeable, ISerialiserTypeTag
    {
        // SERIALISATION ---------------------------------------------------------------------------------------------
        public const int GMSCVersion = 1;
        /// <summary>
        /// Upgrading to version 1 removes the visible field from the record.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
        {
            return jsonTree.EnsureRemoved("visible");
        }

        /// <summary>
        /// Downgrading adds visible set to true, so every version 0 record made this way reads as
        /// visible.
        /// </summary>
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
        {
            return jsonTree.Add("visible", GMBool.True);
        }
        // END OF SERIALISATION --------------------------------------------------------------------------------------

        #region Serialisation
        [DataMember]
        public string resourceType
        {
            // The getter returns the runtime class name, and the setter ignores its value, so
            // whatever is read from a file has no effect.
            get
            {
                return this.GetType().Name;
            }
            set
            {

            }
        }
        #endregion

        /// <summary>
        /// Defaults to TopLeft and has no ShouldSerialize method, so the anchor is always written.
        /// </summary>
        eOrigin mAnchor = eOrigin.TopLeft;
        [DataMember]
        public eOrigin anchor
        {
            get
            {
                return Changeable.GetValue<eOrigin>(mAnchor);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<eOrigin>(value, ref mAnchor, this, "anchor", true);
            }
        }

        bool mStretchWidth = false;
        [DataMember]
        public bool stretchWidth
        {
            get
            {
                return Changeable.GetValue<bool>(mStretchWidth);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mStretchWidth, this, "stretchWidth", true);
            }
        }
        /// <summary>
        /// Stretch and tile flags are only written when true.
        /// </summary>
        public bool ShouldSerializestretchWidth() => mStretchWidth == true;

        bool mStretchHeight = false;
        [DataMember]
        public bool stretchHeight
        {
            get
            {
                return Changeable.GetValue<bool>(mStretchHeight);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mStretchHeight, this, "stretchHeight", true);
            }
        }
        public bool ShouldSerializestretchHeight() => mStretchHeight == true;

        /// <summary>
        /// The values are ordered so that Width (1) ORed with Height (2) gives WidthAndHeight (3),
        /// which the stretch getter relies on.
        /// </summary>
        public enum eStretch
        {
            None,
            Width,
            Height,
            WidthAndHeight
        }
        /// <summary>
        /// Computed from stretchWidth and stretchHeight and not stored itself; for example, both
        /// flags true gives 1 | 2, which is WidthAndHeight.
        /// </summary>
        [Inspectable("InstUI_Stretch", 
            Order = 130,
            LocalisedDescription = "Flex_TT_Stretch")]
        public eStretch stretch
        {
            get
            {
                eStretch ret = eStretch.None;
                if (stretchWidth)
                {
                    ret |= eStretch.Width;
                }
                if (stretchHeight)
                {
                    ret |= eStretch.Height;
                }
                return ret;
            }
            set
            {
                // Each flag is written through its own setter, so the two go through change
                // tracking one after the other; None clears both.
                stretchWidth = (value == eStretch.Width || value == eStretch.WidthAndHeight);
                stretchHeight = (value == eStretch.Height || value == eStretch.WidthAndHeight);
            }
        }

        public bool mTileH = false;
        [DataMember]
        public bool tileH
        {
            get
            {
                return Changeable.GetValue<bool>(mTileH);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mTileH, this, "tileH", true);
            }
        }
        public bool ShouldSerializetileH() => mTileH == true;

        bool mTileV = false;
        [DataMember]
        public bool tileV
        {
            get
            {
                return Changeable.GetValue<bool>(mTileV);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mTileV, this, "tileV", true);
            }
        }
        public bool ShouldSerializetileV() => mTileV == true;

        /// <summary>
        /// Same layout as eStretch: H (1) ORed with V (2) gives HV (3).
        /// </summary>
        public enum eTile
        {
            None,
            H,
            V,
            HV
        }
        [Inspectable("InstUI_Tile", 
            Order = 160,
            LocalisedDescription = "Flex_TT_Tile")]
        public eTile tile
        {
            get
            {
                eTile ret = eTile.None;
                if (tileH)
                {
                    ret |= eTile.H;
                }
                if (tileV)
                {
                    ret |= eTile.V;
                }
                return ret;
            }
            set
            {
                // HV sets both flags and None clears both, each through its own setter.
                tileH = (value == eTile.H || value == eTile.HV);
                tileV = (value == eTile.V || value == eTile.HV);
            }
        }

        bool mKeepAspect = false;
        [DataMember]
        [Inspectable("InstUI_KeepAspect", 
            Order = 140,
            LocalisedDescription = "Flex_TT_KeepAspect")]
        public bool keepAspect
        {
            get
            {
                return Changeable.GetValue<bool>(mKeepAspect);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mKeepAspect, this, "keepAspect", true);
            }
        }
        public bool ShouldSerializekeepAspect() => mKeepAspect == true;

        #region IChangeable functions

        /// <summary>
        /// Maps a property name to the callbacks watching it; the watch methods and Throw_Change
        /// all work on this table.
        /// </summary>
        readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

        /// <summary>
        /// Must be set by whoever holds this object; while it is null, undo hooks, undo commands
        /// and change notifications stop here.
        /// </summary>
        [InspectableIgnore]
        [UndoDisable]
        [IgnoreDataMember]
        public IChangeable Owner { get; set; }
        /// <summary>
        /// Stored for the interface, but nothing in this class reads it.
        /// </summary>
        bool IChangeable.EventsSuppressed { get; set; }

        void IChangeable.PreUndo()
        {
            Owner?.PreUndo();
        }

        /// <summary>
        /// Undo and Redo return this object unchanged, since nothing is restored here itself; the
        /// Pre and Post hooks are only passed to the owner.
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
            // if we don't have a cmd, just return, nothing to do.
            if (_cmd == null) return;

            // With no owner the command is dropped.
            Owner?.StoreUndoCommand(_cmd);
        }

        /// <summary>
        /// Local watchers are told first, then the owner gets the same property name, object and
        /// dirty flag; the object defaults to this instance, so a stretchWidth edit reaches the
        /// owner as stretchWidth with this object attached.
        /// </summary>
        public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
        {
            if (_object == null)
            {
                _object = this;
            }

            Changeable.ThrowChangeIn(watchedProperties, _property, _object);
            // Also throw change in container, so change to these settings also marks the resource as changed for serialisation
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
