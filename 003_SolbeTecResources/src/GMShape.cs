/*
 * Holds a vector shape resource: its precision, bounds, triangulation and bake flags, and a list
 * of style groups, each exposed through change-notifying properties. Each static Serialisation_
 * method moves a saved record by one format version. Upgrades add a field with a default value,
 * and downgrades remove it again. The copy constructor duplicates the scalar fields and
 * deep-copies every style group.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO.Compression;
using GMSCJsonLibrary.Versioning;
using System;
using GMSCJsonTree;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [GMSCFileRoot]
    [DataContract]
    public class GMShape : ResourceBase
    {
        /// <summary>
        /// Current saved format version; the upgrade and downgrade methods below cover steps
        /// between versions 0 and 2.
        /// </summary>
        public const int GMSCVersion = 2;
        [DataMember]
        public float precision { get => GetValue(mPrecision); set => SetValueAndThrowChange(value, ref mPrecision); }

        [DataMember]
        public bool hiddenGeometryClipped { get => GetValue(mHiddenGeometryClipped); set => SetValueAndThrowChange(value, ref mHiddenGeometryClipped); }

        [DataMember]
        public float minX { get => GetValue(mMinX); set => SetValueAndThrowChange(value, ref mMinX); }

        [DataMember]
        public float minY { get => GetValue(mMinY); set => SetValueAndThrowChange(value, ref mMinY); }

        [DataMember]
        public float maxX { get => GetValue(mMaxX); set => SetValueAndThrowChange(value, ref mMaxX); }

        [DataMember]
        public float maxY { get => GetValue(mMaxY); set => SetValueAndThrowChange(value, ref mMaxY); }

        [DataMember]
        public bool triangulated { get => GetValue(mTriangulated); set => SetValueAndThrowChange(value, ref mTriangulated); }

        [DataMember]
        public bool baked { get => GetValue(mBaked); set => SetValueAndThrowChange(value, ref mBaked); }

        [DataMember]
        public List<GMStyleGroup> styleGroups { get => GetValue(mStyleGroups); set => SetValueAndThrowChange(value, ref mStyleGroups); }

        /// <summary>
        /// Returns an empty string whatever name is passed.
        /// </summary>
        public override string GetPath(string _name = null) { return string.Empty; }
        // GMSC Versioning
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Version 1 adds precision, giving records from version 0 a value of 0.
            rootRecord.Add("precision", GMNumber.Of(0));
            return (VersionChangeResult)rootRecord;
        }
        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
        {
            // Version 2 adds hiddenGeometryClipped, giving older records a value of false.
            rootRecord.Add("hiddenGeometryClipped", GMBool.Of(false));
            return (VersionChangeResult)rootRecord;
        }
        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
        {
            // Each downgrade undoes the matching upgrade by removing the field that version added,
            // so the stored value is dropped.
            rootRecord.Remove("hiddenGeometryClipped");
            return (VersionChangeResult)rootRecord;
        }
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            rootRecord.Remove("precision");
            return (VersionChangeResult)rootRecord;
        }

        #region Class members
        private float mPrecision;
        private bool mHiddenGeometryClipped;
        private float mMinX;
        private float mMinY;
        private float mMaxX;
        private float mMaxY;
        private bool mTriangulated;
        private bool mBaked;
        /// <summary>
        /// Starts empty, so a default-constructed shape has a non-null list for the copy
        /// constructor to read.
        /// </summary>
        private List<GMStyleGroup> mStyleGroups = new();
        #endregion // Class members

        #region Constructors

        public GMShape() : base() { }
        
        /// <summary>
        /// Requires _other and its styleGroups to be non-null. Values go through the property
        /// setters. ResourceBase state comes from the parameterless base constructor, not from
        /// _other.
        /// </summary>
        public GMShape(GMShape _other)
        {
            precision = _other.precision;
            hiddenGeometryClipped = _other.hiddenGeometryClipped;
            minX = _other.minX;
            minY = _other.minY;
            maxX = _other.maxX;
            maxY = _other.maxY;
            triangulated = _other.triangulated;
            baked = _other.baked;

            // Each group is copied through GMStyleGroup's copy constructor, so the new shape holds
            // no group object of _other.
            styleGroups = new List<GMStyleGroup>(_other.styleGroups.Count);
            for (int i = 0; i < _other.styleGroups.Count; i++)
            {
                var newStyleGroup = new GMStyleGroup(_other.styleGroups[i]);
                styleGroups.Add(newStyleGroup);
            }
        }

        #endregion // Constructors
    }
}
