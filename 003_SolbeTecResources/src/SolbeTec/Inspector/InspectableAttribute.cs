/*
 * InspectableAttribute describes how a member appears in an inspector and also works as a runtime
 * accessor. Once AttachedProperty, AttachedField, AttachedMethod or AttachedObject is filled in,
 * GetTargetType, GetValue and SetValue use the first one present, in that order. If a ProxyObject
 * is set, its Target is set to the invocation target and the property is read or written on the
 * proxy instead. Each subclass overrides Copy to call its own copy constructor, so a copy keeps
 * both its type and its settings.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SolbeTec.Inspector
{
    /////////////////////////////////////////
    [AttributeUsage(AttributeTargets.Class)]
    public class InspectableLayoutAttribute : Attribute
    {
        public bool FillLayout;

        /////////////////////////////////////////
        public InspectableLayoutAttribute()
        {
        }
    }

    /////////////////////////////////////////
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class InspectableAttribute : Attribute
    {
        /// <summary>
        /// Null, so category arguments left at their default mean no category.
        /// </summary>
        public const string NO_CATEGORY = null;

        /// <summary>
        /// True when automatic naming is requested or when no localised name was given.
        /// </summary>
        public bool PrefersGeneratedName
        {
            get { return (AutoGenerateName || LocalisedName == null); }
        }

        public bool AutoGenerateName { get; set; }
        public string CustomLayout { get; set; }
        public string Category { get; set; }
        public bool CreateCategory { get; set; }
        public string CategoryIcon { get; set; }
        public string CategoryIconStyle { get; set; }
        public bool AutoExpand { get; set; } = true;
        /// <summary>
        /// int.MaxValue doubles as the main constructor's marker for "no explicit order given".
        /// </summary>
        public int Order { get; set; } = int.MaxValue;
        public int[] EnumOrder { get; set; }
        public string EnumHelpKey { get; set; }
        public bool SameLine { get; set; }
        public bool AllowCoalesce { get; set; } = true;

        /// <summary>
        /// Readonly, so it can only be filled by this class's constructors. SetValue consults it
        /// before writing.
        /// </summary>
        public readonly InspectableInputAcceptor AcceptorFunction;

        public bool IsLocalised { get; set; } = true;

        public string LocalisedName { get; set; }
        public string LocalisedDescription { get; set; }
        public string ElementName { get; set; }
        public string FieldName { get; set; }
        public string FieldIconStyle { get; set; }
        public bool WideField { get; set; }
        public bool FieldInsert { get; set; }
        public bool Ignore { get; set; }
        public bool PrefabProp { get; set; } = true;
        public bool GhostEdit { get; set; } = true;
        public bool Sticky { get; set; }

        /// <summary>
        /// Derived from SeparatorLabel: true stores an empty label and false stores null. A
        /// separator without text is therefore the empty string, not null.
        /// </summary>
        public bool Separator { get { return (SeparatorLabel != null); } set { SeparatorLabel = (value ? "" : null); } }
        public string SeparatorLabel { get; set; }

        public float StepIncrement { get; set; }

        public IInspectorProxy ProxyObject { get; set; }

        /////////////////////////////////////////
        public InspectableAttribute(InspectableAttribute _attrib)
        {
            // Copies every setting, including the attached members, the invocation target and the
            // proxy. Reference values such as EnumOrder and ProxyObject are shared with the
            // source, not duplicated.
            LocalisedName = _attrib.LocalisedName;
            LocalisedDescription = _attrib.LocalisedDescription;
            ElementName = _attrib.ElementName;
            FieldName = _attrib.FieldName;
            FieldInsert = _attrib.FieldInsert;
            WideField = _attrib.WideField;
            FieldIconStyle = _attrib.FieldIconStyle;
            IsLocalised = _attrib.IsLocalised;
            Ignore = _attrib.Ignore;
            Category = _attrib.Category;
            CreateCategory = _attrib.CreateCategory;
            CategoryIcon = _attrib.CategoryIcon;
            CategoryIconStyle = _attrib.CategoryIconStyle;
            AutoExpand = _attrib.AutoExpand;
            Order = _attrib.Order;
            EnumOrder = _attrib.EnumOrder;
            EnumHelpKey = _attrib.EnumHelpKey;
            SameLine = _attrib.SameLine;
            AllowCoalesce = _attrib.AllowCoalesce;
            AcceptorFunction = _attrib.AcceptorFunction;
            CustomLayout = _attrib.CustomLayout;
            AutoGenerateName = _attrib.AutoGenerateName;
            AttachedObject = _attrib.AttachedObject;
            AttachedField = _attrib.AttachedField;
            AttachedProperty = _attrib.AttachedProperty;
            AttachedMethod = _attrib.AttachedMethod;
            IsDelegate = _attrib.IsDelegate;
            Sticky = _attrib.Sticky;
            SeparatorLabel = _attrib.SeparatorLabel;
            StepIncrement = _attrib.StepIncrement;
            PrefabProp = _attrib.PrefabProp;
            GhostEdit = _attrib.GhostEdit;
            InvocationTarget = _attrib.InvocationTarget;
            ProxyObject = _attrib.ProxyObject;
        }

        /////////////////////////////////////////
        public InspectableAttribute()
        {
        }

        /////////////////////////////////////////
        public InspectableAttribute(string _localisedname = null, string _localiseddescription = null,
                                          [CallerLineNumber] int _order = 0, int order = int.MaxValue, string customLayout = null,
                                          string fieldName = null, string category = NO_CATEGORY, string localisedDescription = null,
                                          bool separator = false, int[] enumOrder = null, string categoryIconStyle = null, string fieldIconStyle = null, string enumHelpKey = null)
        {
            LocalisedName = _localisedname;
            // The named localisedDescription argument wins over the positional one when both are
            // given.
            LocalisedDescription = localisedDescription ?? _localiseddescription;
            Category = category;
            Order = order != int.MaxValue ? order : _order;
            // Assigning Separator sets SeparatorLabel to "" or null through the property above.
            CustomLayout = customLayout; FieldName = fieldName; Separator = separator; EnumOrder = enumOrder;
            CategoryIconStyle = categoryIconStyle; FieldIconStyle = fieldIconStyle; EnumHelpKey = enumHelpKey;
        }

        /////////////////////////////////////////
        public virtual InspectableAttribute Copy()
        {
            return new InspectableAttribute(this);
        }

        /// <summary>
        /// True for anything not attached to a method, and for a method flagged with IsDelegate.
        /// </summary>
        public bool IsFieldOrProperty { get { return (this.AttachedMethod is null || (IsDelegate)); } }

        public bool IsDelegate { get; set; }
        public FieldInfo AttachedField { get; set; }
        public PropertyInfo AttachedProperty { get; set; }
        public MethodInfo AttachedMethod { get; set; }
        public object AttachedObject { get; set; }

        public object InvocationTarget { get; set; }

        /////////////////////////////////////////
        public virtual bool IsReadOnly()
        {
            // Read-only means one of three cases: this is an InspectableReadOnlyAttribute, a
            // property has no setter or no public setter, or a field is readonly. For example, a
            // property with a private set gets null from GetSetMethod(false) and is read-only.
            // Methods and AttachedObject are never read-only here.
            return this is InspectableReadOnlyAttribute
                   || (this.AttachedProperty != null
                       && (this.AttachedProperty.CanWrite == false
                           || this.AttachedProperty.GetSetMethod(false) == null))
                   || (this.AttachedField != null && this.AttachedField.IsInitOnly);
        }

        /////////////////////////////////////////
        public Type GetTargetType()
        {
            // Property, then field, then method, then AttachedObject. The first one present
            // decides the type.
            if (this.AttachedProperty != null)
            {
                return this.AttachedProperty.PropertyType;
            }

            if (this.AttachedField != null)
            {
                return this.AttachedField.FieldType;
            }

            if (this.AttachedMethod != null)
            {
                return this.AttachedMethod.ReturnType;
            }

            // Null when nothing is attached.
            return this.AttachedObject?.GetType();
        }

        /////////////////////////////////////////
        public object GetValue(object _invocationTarget)
        {
            if (this.AttachedProperty != null)
            {
                if (this.ProxyObject != null)
                {
                    // The proxy's Target is overwritten on every call and the property is read
                    // from the proxy. The property must therefore belong to the proxy's type, or
                    // reflection throws TargetException.
                    this.ProxyObject.Target = _invocationTarget;
                    return this.AttachedProperty.GetValue(ProxyObject);
                }
                else
                {
                    return this.AttachedProperty.GetValue(_invocationTarget);
                }
            }
            else if (this.AttachedField != null)
            {
                return this.AttachedField.GetValue(_invocationTarget);
            }
            else if (this.AttachedMethod != null && this.AttachedMethod.ReturnType != typeof(void))
            {
                return this.AttachedMethod.Invoke(_invocationTarget, null);
            }

            return this.AttachedObject;
        }

        /////////////////////////////////////////
        public void SetValue(object _value, object _invocationTarget)
        {
            // Types must match exactly, except that a nullable target accepts its underlying type
            // and an interface or object target accepts any assignable value; otherwise a subclass
            // or a boxed value of another numeric type throws rather than being converted. Null
            // skips the check.
            Type targetType = this.GetTargetType();
            // Example: a target of int? accepts a boxed int, and an object target accepts
            // anything. A long target given a boxed int throws.
            if (_value != null && _value.GetType() != targetType
                && !(targetType != null
                     && (_value.GetType() == Nullable.GetUnderlyingType(targetType)
                         || ((targetType.IsInterface || targetType == typeof(object))
                             && targetType.IsAssignableFrom(_value.GetType())))))
            {
                throw new InvalidOperationException("InspectableAttribute SetValue(_value) type of " +
                                                    "_value mismatch from GetTargetType, fix " +
                                                    "implicit casting attempt");
            }

            // A rejected value is dropped silently, without an exception.
            if (this.AcceptorFunction != null && this.AcceptorFunction(_value) == false)
            {
                return;
            }

            if (this.AttachedProperty != null)
            {
                // CanWrite only requires that a setter exists, so this may write properties that
                // IsReadOnly reports as read-only. A property without any setter is skipped
                // silently.
                if (this.AttachedProperty.CanWrite)
                {
                    if (this.ProxyObject != null)
                    {
                        this.ProxyObject.Target = _invocationTarget;
                        this.AttachedProperty.SetValue(ProxyObject, _value);
                    }
                    else
                    {
                        this.AttachedProperty.SetValue(_invocationTarget, _value);
                    }
                }
            }
            else if (this.AttachedField != null)
            {
                // Readonly fields are skipped silently, with no exception.
                if (this.AttachedField.IsInitOnly == false)
                {
                    this.AttachedField.SetValue(_invocationTarget, _value);
                }
            }
            else
            {
                // With no property or field attached, the value is stored on AttachedObject, even
                // when a method is attached. GetValue on a non-void method still returns the
                // method's result, not this stored value.
                this.AttachedObject = _value;
            }
        }
    }

}
