using System.Runtime.Serialization;
using System;
using SolbeTec.Resources.WELREZO.Enums;

namespace SolbeTec.Resources.WELREZO.Data
{
    [DataContract]
    public class AudioEffectParameter
    {       
        #region Type Conversions
        //Dictionary holding mappings for conversions from eValueType to the corresponding .NET Mscorlib Type
        private static Dictionary<eValueType, Type> ValueTypes = new Dictionary<eValueType, Type>
        {
            { eValueType.VALUE_INT,   typeof(int) },
            { eValueType.VALUE_FLOAT, typeof(float) },
            { eValueType.VALUE_BOOL,  typeof(bool) },
        };


        //Converts whatever .NET Type _type is to an eValueType
        //Can result in some loss of precision, but
        //the extra precision is never used for the currently recognised
        //AudioEffect parameters.
        private eValueType TypeToValueType(Type _type)
        {
            // Any type not in the table, such as double, falls back to float.
            eValueType valueType = eValueType.VALUE_FLOAT;
            foreach (var kv in ValueTypes)
            {
                if (kv.Value == _type)
                {
                    valueType = kv.Key;
                    break;
                }
            }
            return valueType;
        }
        
        
        //Converts _type to a corresponding .NET MsCorLib Type
        private Type ValueTypeToType(eValueType _type)
        {
            Type? mscorlibType = null;

            // Unknown enum values map to float, matching the fallback in TypeToValueType.
            if (!ValueTypes.TryGetValue(_type, out mscorlibType))
            {
                // Default to VALUE_FLOAT, as mandated by WELREZO...
                mscorlibType = typeof(float);
            }
            
            return mscorlibType;
        }

        //Property read by data node editors in order to retrieve some extra information about the parameter they're editing.
        public Type ActualValueType => ValueTypeToType(ValueType);
        #endregion
        
        #region Properties
        [DataMember] public eAudioEffectType EffectType { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public eValueType ValueType { get; set; }
        [DataMember] public double MinValue { get; set; }
        [DataMember] public double MaxValue { get; set; }
        [DataMember] public double DefaultValue { get; set; }
        [DataMember] public double CurrentValue { get; set; }
        #endregion


        #region Constructors
        /// <summary>
        /// Param-less constructor, used for deserialisation when loading GameMaker's sound project file format.
        /// </summary>
        public AudioEffectParameter()
        {
            EffectType = eAudioEffectType.Invalid;
            Name = string.Empty;
            // This resolves to VALUE_FLOAT through the lookup table.
            ValueType = TypeToValueType(typeof(float));
            MinValue = 0.0;
            MaxValue = 1.0;
            DefaultValue = 0.0;
            // Starts at the default so a fresh parameter reads 0.0 within the 0 to 1 range.
            CurrentValue = DefaultValue;
        }

        /// <summary>
        /// A constructor useful for templating parameter defaults
        /// </summary>
        /// <param name="effectType">A member of SolbeTec.Resources.WELREZO.Enums.eAudioEffectType</param>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="valueType">A .Net Type, that must be an mscorlib primitive.</param>
        /// <param name="minValue">Minimum value, as double for latitude</param>
        /// <param name="maxValue">Maximum value, as double, for latitude</param>
        /// <param name="defaultValue">Default value, as double for latitude</param>
        public AudioEffectParameter(eAudioEffectType effectType, string name, Type valueType, double minValue, double maxValue, double defaultValue)
        {
            EffectType = effectType;
            Name = name;
            ValueType = TypeToValueType(valueType);
            MinValue = minValue;
            MaxValue = maxValue;
            DefaultValue = defaultValue;
            // The current value is set without clamping, so a default outside the range is kept as
            // given.
            CurrentValue = defaultValue;
        }

        /// <summary>
        /// Copy-constructor
        /// </summary>
        /// <param name="other">Other AudioEffectParameter</param>
        public AudioEffectParameter(AudioEffectParameter other)
        {
            // Copies every field, including the current value, so the copy is independent of
            // template arrays.
            EffectType = other.EffectType;
            Name = other.Name;
            ValueType = other.ValueType;
            MinValue = other.MinValue;
            MaxValue = other.MaxValue;
            DefaultValue = other.DefaultValue;
            CurrentValue = other.CurrentValue;
        }
        #endregion


        #region Public facilities
        /// <summary>
        /// Converts the double value stored in CurrentValue to a System.Single using System.Convert
        /// and returns it.
        /// </summary>
        /// <returns>The value stored in CurrentValue as a System.Single</returns>
        public float AsFloat() { return System.Convert.ToSingle(CurrentValue); }
        
        /// <summary>
        /// Converts the double value stored in CurrentValue to a System.Boolean using System.Convert
        /// and returns it.
        /// </summary>
        /// <returns>The value as a boolean</returns>
        public bool AsBool() { return System.Convert.ToBoolean(CurrentValue); }

        /// <summary>
        /// Converts the double value stored in CurrentValue to a System.Int32 using System.Convert
        /// and returns it.
        /// </summary>
        /// <returns>The value Converted to an int</returns>
        public int AsInt() { return System.Convert.ToInt32(CurrentValue); }

        /// <summary>
        /// Converts the value stored in CurrentValue to a .Net Type type specified
        /// by ValueType and returns it.
        /// </summary>
        /// <returns>A System.Object wrapping a value of a System.Type corresponding to the ValueType</returns>
        public object AsValueType() { return System.Convert.ChangeType(CurrentValue, ValueTypeToType(ValueType)); }
        
        /// <summary>
        /// Assigns a new value to CurrentValue, clamped within [MinValue, MaxValue],
        /// the values are converted to double's implicitly
        /// </summary>
        /// <param name="val">The new value to store to CurrentValue</param>
        public void SetValue(object val) { CurrentValue = Math.Clamp(System.Convert.ToDouble(val), MinValue, MaxValue); }
        #endregion

        #region Enums
        /// <summary>
        /// The numeric values are part of the serialised form, so renumbering them changes how
        /// saved projects load.
        /// </summary>
        public enum eValueType : int
        {
            VALUE_FLOAT = 0,
            VALUE_INT = 1,
            VALUE_BOOL = 2,
        }
        #endregion
    }
}
