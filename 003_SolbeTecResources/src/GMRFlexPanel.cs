using System;
using System.Runtime.Serialization;

using SolbeTec.Help;
using SolbeTec.Inspector;
using SolbeTec.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>Structure used to store common flexbox style values.</summary>
    [InspectableClass, DataContract]
    public class GMRFlexPanel : GMRUIContainer, IFlexCommon
    {
        /// <summary>The width of the element.</summary>
        private FlexValue mWidth = new FlexValue(100, eYGUnit.YGUnitPoint);
        /// <summary>The width of the element.</summary>
        [DataMember,
        Inspectable("Flex_Size", null, order: 200, customLayout: "Inspector_FlexValue_NoUndefined_Help", fieldName: "Inspector_Field_Width", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_NodeSize")]
        public FlexValue width { get => GetValue(mWidth); set => SetValueAndThrowChange(value, ref mWidth); }

        /// <summary>The height of the element.</summary>
        private FlexValue mHeight = new FlexValue(100, eYGUnit.YGUnitPoint);
        /// <summary>The height of the element.</summary>
        [DataMember,
        Inspectable(order: 210, customLayout: "Inspector_FlexValue_NoUndefined_Help", fieldName: "Inspector_Field_Height", category: "Inspector_Category_Properties")]
        public FlexValue height { get => GetValue(mHeight); set => SetValueAndThrowChange(value, ref mHeight); }

        /// <summary>The minimum width of the element.</summary>
        private FlexValue mMinWidth = new FlexValue();
        /// <summary>The minimum width of the element.</summary>
        [DataMember,
        InspectableLowerBound(localisedName: "Flex_MinSize", customLayout: "Inspector_FlexValue_NoAuto", lowerbound: 0, order: 220, fieldName: "Inspector_Field_Width", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_MinNodeSize")]
        public FlexValue minWidth { get => GetValue(mMinWidth); set => SetValueAndThrowChange(value, ref mMinWidth); }
        /// <summary>
        /// Writes minWidth only when it differs from a default-constructed FlexValue, so untouched
        /// limits stay out of the saved file. The same ShouldSerialize pattern below compares each
        /// field against its own initialiser value.
        /// </summary>
        public bool ShouldSerializeminWidth() => !mMinWidth.IsDefault;

        /// <summary>The minimum height of the element.</summary>
        private FlexValue mMinHeight = new FlexValue();
        /// <summary>The minimum height of the element.</summary>
        [DataMember,
        Inspectable(order: 230, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Height", category: "Inspector_Category_Properties")]
        public FlexValue minHeight { get => GetValue(mMinHeight); set => SetValueAndThrowChange(value, ref mMinHeight); }
        /// <summary>
        /// Omitted from output while it still equals the default-constructed FlexValue, matching
        /// minWidth.
        /// </summary>
        public bool ShouldSerializeminHeight() => !mMinHeight.IsDefault;

        /// <summary>The maximum width of the element.</summary>
        private FlexValue mMaxWidth = new FlexValue();
        /// <summary>The maximum width of the element.</summary>
        [DataMember,
        Inspectable("Flex_MaxSize", null, order: 240, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Width", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_MaxNodeSize")]
        public FlexValue maxWidth { get => GetValue(mMaxWidth); set => SetValueAndThrowChange(value, ref mMaxWidth); }
        /// <summary>
        /// A default-constructed FlexValue here means no maximum was set, and such a value is left
        /// out of the saved data.
        /// </summary>
        public bool ShouldSerializemaxWidth() => !mMaxWidth.IsDefault;

        /// <summary>The maximum height of the element.</summary>
        private FlexValue mMaxHeight = new FlexValue();
        /// <summary>The maximum height of the element.</summary>
        [DataMember,
        Inspectable(order: 250, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Height", category: "Inspector_Category_Properties")]
        public FlexValue maxHeight { get => GetValue(mMaxHeight); set => SetValueAndThrowChange(value, ref mMaxHeight); }
        /// <summary>
        /// Skipped when default, like the other size limits; a loaded file without this key keeps
        /// the field initialiser value.
        /// </summary>
        public bool ShouldSerializemaxHeight() => !mMaxHeight.IsDefault;

        /// <summary>How much this control will grow if free space is available.</summary>
        private float mFlexGrow = 0;
        /// <summary>How much this control will grow if free space is available.</summary>
        [DataMember,
        InspectableLowerBound(localisedName: "Flex_FlexGrowShrink", fieldIconStyle: "roomui_flexgrow_icon", lowerbound: 0, order: 260, category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_Grow")]
        public float flexGrow { get => GetValue(mFlexGrow); set => SetValueAndThrowChange(value, ref mFlexGrow); }
        /// <summary>
        /// Zero is the initial value, so only a non-zero grow factor is written. Changing the
        /// initialiser without changing this test would make files saved with the old default load
        /// with the new one.
        /// </summary>
        public bool ShouldSerializeflexGrow() => mFlexGrow != 0;

        /// <summary>How much this control will shrink if there is not enough space available.</summary>
        private float mFlexShrink = 0;
        /// <summary>How much this control will shrink if there is not enough space available.</summary>
        [DataMember,
        InspectableLowerBound(localisedName: "Flex_FlexGrowShrink", fieldIconStyle: "roomui_flexshrink_icon", lowerbound: 0, order: 270, category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_Shrink")]
        public float flexShrink { get => GetValue(mFlexShrink); set => SetValueAndThrowChange(value, ref mFlexShrink); }
        /// <summary>
        /// Shrink also starts at zero, so any non-zero factor is written, including values that
        /// only the inspector lower bound of 0 would stop.
        /// </summary>
        public bool ShouldSerializeflexShrink() => mFlexShrink != 0;

        /// <summary>The left distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        private FlexValue mPositionLeft = new FlexValue();
        /// <summary>The left distance from the direct parent to position the original element, if positioning mode is absolute.</summary>
        [DataMember,
        Inspectable("Flex_Inset", null, order: 330, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Left", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_Position")]
        public FlexValue positionLeft { get => GetValue(mPositionLeft); set => SetValueAndThrowChange(value, ref mPositionLeft); }
        /// <summary>
        /// Insets are skipped while default-constructed. They only affect layout when positionType
        /// is absolute.
        /// </summary>
        public bool ShouldSerializepositionLeft() => !mPositionLeft.IsDefault;

        /// <summary>The right distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        private FlexValue mPositionRight = new FlexValue();
        /// <summary>The right distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        [DataMember,
        Inspectable(order: 340, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Right", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_Position")]
        public FlexValue positionRight { get => GetValue(mPositionRight); set => SetValueAndThrowChange(value, ref mPositionRight); }
        /// <summary>
        /// Skipped while default, like the left inset.
        /// </summary>
        public bool ShouldSerializepositionRight() => !mPositionRight.IsDefault;

        /// <summary>The top distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        private FlexValue mPositionTop = new FlexValue();
        /// <summary>The top distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        [DataMember,
        Inspectable(order: 350, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Top", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_Position")]
        public FlexValue positionTop { get => GetValue(mPositionTop); set => SetValueAndThrowChange(value, ref mPositionTop); }
        /// <summary>
        /// Skipped while default, like the left inset.
        /// </summary>
        public bool ShouldSerializepositionTop() => !mPositionTop.IsDefault;

        /// <summary>The bottom distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        private FlexValue mPositionBottom = new FlexValue();
        /// <summary>The bottom distance from the direct parent to position the element, if positioning mode is absolute.</summary>
        [DataMember,
        Inspectable(order: 360, customLayout: "Inspector_FlexValue_NoAuto", fieldName: "Inspector_Field_Bottom", category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_Position")]
        public FlexValue positionBottom { get => GetValue(mPositionBottom); set => SetValueAndThrowChange(value, ref mPositionBottom); }
        /// <summary>
        /// Skipped while default, like the left inset.
        /// </summary>
        public bool ShouldSerializepositionBottom() => !mPositionBottom.IsDefault;

        /// <summary>Whether to clip UI content that extends outside the panel bounds</summary>
        private bool mClipContent;
        /// <summary>Whether to clip UI content that extends outside the panel bounds</summary>
        [SolbeTec.Inspector.Inspectable("Flex_ClipContent", null, category: "Inspector_Category_Properties", separator: true, order: 300, localisedDescription: "Flex_TT_ClipContent"), DataMember]
        public bool clipContent { get => GetValue(mClipContent); set => SetValueAndThrowChange(value, ref mClipContent); }
        /// <summary>
        /// Only true is written, because false is the field default.
        /// </summary>
        public bool ShouldSerializeclipContent() => mClipContent;

        /// <summary>The positioning mode for this element.</summary>
        private eYGPositionType mPositionType = eYGPositionType.YGPositionTypeRelative;
        /// <summary>The positioning mode for this element. This should be fixed to absolute mode for viewspace children</summary>
        [DataMember]
        public eYGPositionType positionType { get => GetValue(mPositionType); set => SetValueAndThrowChange(value, ref mPositionType); }
        /// <summary>
        /// Relative is the initial mode, so only other modes are saved. This property has no
        /// Inspectable attribute, so the inspector cannot change it and it is set in code.
        /// </summary>
        public bool ShouldSerializepositionType() => mPositionType != eYGPositionType.YGPositionTypeRelative;

        /// <summary>The alignment for this element that overrides the parents 'alignItems' style property.</summary>
        private eYGAlign mAlignSelf = eYGAlign.YGAlignAuto;
        /// <summary>The alignment for this element.</summary>
        [DataMember,
        Inspectable("Flex_AlignSelf", null, order: 320, category: "Inspector_Category_Properties", localisedDescription: "Flex_TT_AlignSelf", enumOrder: new int[] {
            (int)eYGAlign.YGAlignAuto,
            (int)eYGAlign.YGAlignStretch,
            (int)eYGAlign.YGAlignFlexStart,
            (int)eYGAlign.YGAlignFlexEnd,
            (int)eYGAlign.YGAlignCenter
        })]
        public eYGAlign alignSelf { get => GetValue(mAlignSelf); set => SetValueAndThrowChange(value, ref mAlignSelf); }
        /// <summary>
        /// Auto defers to the parent's alignItems, so it is the value left out of the saved data.
        /// </summary>
        public bool ShouldSerializealignSelf() => mAlignSelf != eYGAlign.YGAlignAuto;

        /// <summary>The alignment to use for items in this panel (those that are not using 'alignSelf').</summary>
        private eYGAlign mAlignItems = eYGAlign.YGAlignCenter;
        /// <summary>The alignment to use for items in this panel (those that are not using 'alignSelf').</summary>
        [DataMember,
        Inspectable("Flex_AlignItems", null, order: 410, category: "Inspector_Category_FlexProperties", localisedDescription: "Flex_TT_AlignItems", enumOrder: new int[] {
            (int)eYGAlign.YGAlignStretch,
            (int)eYGAlign.YGAlignFlexStart,
            (int)eYGAlign.YGAlignFlexEnd,
            (int)eYGAlign.YGAlignCenter
        })]
        public eYGAlign alignItems { get => GetValue(mAlignItems); set => SetValueAndThrowChange(value, ref mAlignItems); }

        /// <summary>The align content mode</summary>
        private eYGAlign mAlignContent = eYGAlign.YGAlignFlexStart;

        /// <summary>The align content options on how lines of items are aligned, along the cross axis.</summary>
        [DataMember, Inspectable("Flex_AlignContent", null, order: 450, category: "Inspector_Category_FlexProperties", localisedDescription: "Flex_AlignContent_TT", enumOrder: new int[] {
            (int)eYGAlign.YGAlignFlexStart,
            (int)eYGAlign.YGAlignFlexEnd,
            (int)eYGAlign.YGAlignCenter,
            (int)eYGAlign.YGAlignSpaceBetween,
            (int)eYGAlign.YGAlignSpaceAround,
            (int)eYGAlign.YGAlignSpaceEvenly
        }, enumHelpKey: "Help_alignContent_")]
        public eYGAlign alignContent { get => GetValue(mAlignContent); set => SetValueAndThrowChange(value, ref mAlignContent); }
        /// <summary>
        /// FlexStart is the initial value and the one left out of the file. alignItems,
        /// justifyContent and flexDirection have no ShouldSerialize method, so they are always
        /// written.
        /// </summary>
        public bool ShouldSerializealignContent() => mAlignContent != eYGAlign.YGAlignFlexStart;

        /// <summary>The way to justify items along the flex direction.</summary>
        private eYGJustify mJustifyContent = eYGJustify.YGJustifyCenter;
        /// <summary>The way to justify items along the flex direction.</summary>
        [DataMember,
        Inspectable("Flex_JustifyContent", null, order: 420, category: "Inspector_Category_FlexProperties", localisedDescription: "Flex_TT_JustifyContent")]
        public eYGJustify justifyContent { get => GetValue(mJustifyContent); set => SetValueAndThrowChange(value, ref mJustifyContent); }

        /// <summary>The Left margin for this element.</summary>
        private FlexValue mMarginLeft = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Left margin for this element.</summary>
        [DataMember,
        Inspectable("Flex_MarginPadding", null, order: 500, category: "Inspector_Category_Spacing", localisedDescription: "Flex_TT_Padding", customLayout: "Inspector_UIMarginPadding")]
        public FlexValue marginLeft { get => GetValue(mMarginLeft); set => SetValueAndThrowChange(value, ref mMarginLeft); }
        /// <summary>
        /// Margins start as 0 points, so the test is IsZeroPoint rather than IsDefault. A zero in
        /// another unit is still written.
        /// </summary>
        public bool ShouldSerializemarginLeft() => !mMarginLeft.IsZeroPoint;

        /// <summary>The Right margin for this element.</summary>
        private FlexValue mMarginRight = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Right margin for this element.</summary>
        [DataMember]
        public FlexValue marginRight { get => GetValue(mMarginRight); set => SetValueAndThrowChange(value, ref mMarginRight); }
        /// <summary>
        /// Skipped only when exactly zero points, matching marginLeft.
        /// </summary>
        public bool ShouldSerializemarginRight() => !mMarginRight.IsZeroPoint;

        /// <summary>The Top margin for this element.</summary>
        private FlexValue mMarginTop = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Top margin for this element.</summary>
        [DataMember]
        public FlexValue marginTop { get => GetValue(mMarginTop); set => SetValueAndThrowChange(value, ref mMarginTop); }
        /// <summary>
        /// Skipped only when exactly zero points, matching marginLeft.
        /// </summary>
        public bool ShouldSerializemarginTop() => !mMarginTop.IsZeroPoint;

        /// <summary>The Bottom margin for this element.</summary>
        private FlexValue mMarginBottom = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Bottom margin for this element.</summary>
        [DataMember]
        public FlexValue marginBottom { get => GetValue(mMarginBottom); set => SetValueAndThrowChange(value, ref mMarginBottom); }
        /// <summary>
        /// Skipped only when exactly zero points, matching marginLeft.
        /// </summary>
        public bool ShouldSerializemarginBottom() => !mMarginBottom.IsZeroPoint;

        /// <summary>The Left padding for this element.</summary>
        private FlexValue mPaddingLeft = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Left padding for this element.</summary>
        [DataMember]
        public FlexValue paddingLeft { get => GetValue(mPaddingLeft); set => SetValueAndThrowChange(value, ref mPaddingLeft); }
        /// <summary>
        /// Padding starts as 0 points, so it is tested with IsZeroPoint, the same way as the
        /// margins.
        /// </summary>
        public bool ShouldSerializepaddingLeft() => !mPaddingLeft.IsZeroPoint;

        /// <summary>The Right padding for this element.</summary>
        private FlexValue mPaddingRight = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Right padding for this element.</summary>
        [DataMember]
        public FlexValue paddingRight { get => GetValue(mPaddingRight); set => SetValueAndThrowChange(value, ref mPaddingRight); }
        /// <summary>
        /// Skipped only when exactly zero points, matching paddingLeft.
        /// </summary>
        public bool ShouldSerializepaddingRight() => !mPaddingRight.IsZeroPoint;

        /// <summary>The Top padding for this element.</summary>
        private FlexValue mPaddingTop = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Top padding for this element.</summary>
        [DataMember]
        public FlexValue paddingTop { get => GetValue(mPaddingTop); set => SetValueAndThrowChange(value, ref mPaddingTop); }
        /// <summary>
        /// Skipped only when exactly zero points, matching paddingLeft.
        /// </summary>
        public bool ShouldSerializepaddingTop() => !mPaddingTop.IsZeroPoint;

        /// <summary>The Bottom padding for this element.</summary>
        private FlexValue mPaddingBottom = new FlexValue(0, eYGUnit.YGUnitPoint);
        /// <summary>The Bottom padding for this element.</summary>
        [DataMember]
        public FlexValue paddingBottom { get => GetValue(mPaddingBottom); set => SetValueAndThrowChange(value, ref mPaddingBottom); }
        /// <summary>
        /// Skipped only when exactly zero points, matching paddingLeft.
        /// </summary>
        public bool ShouldSerializepaddingBottom() => !mPaddingBottom.IsZeroPoint;

        /// <summary>The horizontal gap between elements to automatically add.</summary>
        public float mGapColumn = 0;
        /// <summary>The horizontal gap, in pixels, that should be placed between each column.</summary>
        [DataMember,
        InspectableLowerBound(localisedName: "Flex_Gap",  lowerbound: 0, fieldIconStyle: "roomui_gapcol_icon", category: "Inspector_Category_Spacing", localisedDescription: "Flex_TT_GapColRow", order: 600)]
        public float gapColumn { get => GetValue(mGapColumn); set => SetValueAndThrowChange(value, ref mGapColumn); }
        /// <summary>
        /// Zero means no gap and is not written.
        /// </summary>
        public bool ShouldSerializegapColumn() => mGapColumn != 0;

        /// <summary>The vertical gap between elements to automatically add.</summary>
        public float mGapRow = 0;
        /// <summary>The vertical gap, in pixels, that should be placed between each row.</summary>
        [DataMember,
        InspectableLowerBound(lowerbound: 0, fieldIconStyle: "roomui_gaprow_icon", category: "Inspector_Category_Spacing", order: 610)]
        public float gapRow { get => GetValue(mGapRow); set => SetValueAndThrowChange(value, ref mGapRow); }
        /// <summary>
        /// Zero means no gap and is not written.
        /// </summary>
        public bool ShouldSerializegapRow() => mGapRow != 0;

        /// <summary>The main axis in a flex layout system where flex items are placed one after another</summary>
        private eYGFlexDirection mFlexDirection = eYGFlexDirection.YGFlexDirectionColumn;
        /// <summary>The main axis in a flex layout system where flex items are placed one after another</summary>
        [DataMember, Inspectable("Flex_Direction", null, order: 400, category: "Inspector_Category_FlexProperties", categoryIconStyle: "flex_properties_cat_icon", localisedDescription: "Flex_TT_FlexDirection", enumOrder: new int[] {
            (int)eYGFlexDirection.YGFlexDirectionColumn,
            (int)eYGFlexDirection.YGFlexDirectionRow,
            (int)eYGFlexDirection.YGFlexDirectionColumnReverse,
            (int)eYGFlexDirection.YGFlexDirectionRowReverse
        })]
        public eYGFlexDirection flexDirection { get => GetValue(mFlexDirection); set => SetValueAndThrowChange(value, ref mFlexDirection); }

        /// <summary>The writing direction</summary>
        private eYGDirection mLayoutDirection = eYGDirection.YGDirectionInherit;
        /// <summary>The writing direction in LTR or RTL, in the horizontal mode.</summary>
        [DataMember, Inspectable("Flex_LayoutDirection", null, order: 430, category: "Inspector_Category_FlexProperties", localisedDescription: "Flex_TT_LayoutDirection")]
        public eYGDirection layoutDirection { get => GetValue(mLayoutDirection); set => SetValueAndThrowChange(value, ref mLayoutDirection); }
        /// <summary>
        /// Inherit takes the writing direction from the parent, so only an explicit direction is
        /// saved.
        /// </summary>
        public bool ShouldSerializelayoutDirection() => mLayoutDirection != eYGDirection.YGDirectionInherit;

        /// <summary>The flexible nature of the flex layout where flex items are free to flex, if needed (there could be multiple flex lines).</summary>
        private eYGWrap mFlexWrap = eYGWrap.YGWrapNoWrap;
        /// <summary>The flexible nature of the flex layout where flex items are free to flex, if needed (there could be multiple flex lines).</summary>
        [DataMember, Inspectable("Flex_Wrap", null, order: 440, category: "Inspector_Category_FlexProperties", localisedDescription: "Flex_TT_Wrap")]
        public eYGWrap flexWrap { get => GetValue(mFlexWrap); set => SetValueAndThrowChange(value, ref mFlexWrap); }
        /// <summary>
        /// NoWrap keeps all items on one line, and it is the value left out of the file.
        /// </summary>
        public bool ShouldSerializeflexWrap() => mFlexWrap != eYGWrap.YGWrapNoWrap;

        // Types that can be children of GMRFlexPanel
        public override bool AcceptsChildType(Type _type)
        {
            // Only exact GMRFlexPanel is matched, so panel subclasses are refused. GMRItem is
            // accepted along with any type derived from it.
            return _type == typeof(GMRFlexPanel)
                || _type == typeof(GMRItem)
                || _type.IsSubclassOf(typeof(GMRItem));
        }
    }
}
