/*
 * Groups a list of sub-shapes with lists of fill styles and line style data, each exposed through
 * change-notifying properties. The copy constructor deep-copies all three lists element by
 * element, so a copy holds no element object of its source.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCLibrary;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMStyleGroup : ResourceBase
    {
        [DataMember]
        public List<GMSubShape> shapes { get => GetValue(mShapes); set => SetValueAndThrowChange(value, ref mShapes); }

        [DataMember]
        public List<FillStyleData> fillStyles { get => GetValue(mFillStyles); set => SetValueAndThrowChange(value, ref mFillStyles); }

        [DataMember]
        public List<LineStyleData> lineStyleData { get => GetValue(mLineStyleData); set => SetValueAndThrowChange(value, ref mLineStyleData); }

        /// <summary>
        /// Returns an empty string whatever name is passed.
        /// </summary>
        public override string GetPath(string _name = null) { return string.Empty; }

        #region Class members
        private List<GMSubShape> mShapes = new List<GMSubShape>();
        private List<FillStyleData> mFillStyles = new List<FillStyleData>();
        private List<LineStyleData> mLineStyleData = new List<LineStyleData>();
        #endregion // Class members

        #region Constructors

        public GMStyleGroup() : base() { }

        public GMStyleGroup(GMStyleGroup _other) : base()
        {
            // The new lists are pre-sized to the source counts; _other and its three lists must be
            // non-null.
            shapes = new List<GMSubShape>(_other.shapes.Count);
            fillStyles = new List<FillStyleData>(_other.fillStyles.Count);
            lineStyleData = new List<LineStyleData>(_other.lineStyleData.Count);

            for (int i=0; i<_other.shapes.Count; i++)
            {
                var newShape = new GMSubShape(_other.shapes[i]);
                shapes.Add(newShape);
            }
            for (int i = 0; i < _other.fillStyles.Count; i++)
            {
                // Each copy is created through Activator with the element's runtime type and the
                // element as the single argument, so a derived fill style is copied as that
                // derived type. Each such type therefore needs a public constructor that takes the
                // source element.
                var newFillStyle = (FillStyleData)Activator.CreateInstance(_other.fillStyles[i].GetType(), _other.fillStyles[i]);
                fillStyles.Add(newFillStyle);
            }

            for (int i = 0; i < _other.lineStyleData.Count; i++)
            {
                var newLineStyle = new LineStyleData(_other.lineStyleData[i]);
                lineStyleData.Add(newLineStyle);
            }
        }

        #endregion // Constructors
    }
}
