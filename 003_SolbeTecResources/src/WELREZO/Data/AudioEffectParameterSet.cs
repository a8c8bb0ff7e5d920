/*
 * Builds fresh parameter arrays per effect type through one switch, and derives index and count
 * lookups by rebuilding those arrays. Array position is the parameter index used by the rest of
 * the code, and every listed type puts bypass at 0 with range 0 to 1. Types the switch does not
 * list give null, so the count and index helpers need a listed type.
 */
using SolbeTec.Resources.WELREZO.Enums;

namespace SolbeTec.Resources.WELREZO.Data
{
    public static class AudioEffectParameterSet
    {
        #region Static Factory Methods
        /// <summary>
        /// Returns a newly created, and populated AudioEffectParameter[], via a switch statement based on the eAudioEffectType passed in.
        ///
        /// The resulting AudioEffectParameter[] is a template that should be deep-copied
        /// or any subsequent modifications made to the elements will result in undefined behaviour
        /// </summary>
        /// <param name="type">A member of SolbeTec.Resources.WELREZO.Enums.eAudioEffectType</param>
        /// <returns>An array of AudioEffectParameters to use as a template for a future AudioEffect</returns>
        public static AudioEffectParameter[]? Create(eAudioEffectType type)
        {
            // Every call allocates new parameter objects, so arrays from separate calls never
            // share elements.
            switch (type)
            {
                case eAudioEffectType.Bus:
                    // Gain's upper bound is float's maximum, so SetValue's clamp in practice
                    // limits only the lower end while keeping the value inside float range.
                    return new AudioEffectParameter[]
                    {
                        new AudioEffectParameter(eAudioEffectType.Bus, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                        new AudioEffectParameter(eAudioEffectType.Bus, "gain", typeof(float), 0.0, System.Single.MaxValue, 1.0),
                    };
                case eAudioEffectType.Bitcrusher:
                    // Factor and resolution are int-typed, so ValueType becomes VALUE_INT;
                    // SetValue does not round, and AsInt uses Convert.ToInt32, which rounds half
                    // to even, so a stored 8.5 reads back as 8.
                    return new AudioEffectParameter[]
                    {
                            new AudioEffectParameter(eAudioEffectType.Bitcrusher, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new AudioEffectParameter(eAudioEffectType.Bitcrusher, "gain", typeof(float), 0.0f, System.Single.MaxValue, 1.0),
                            new AudioEffectParameter(eAudioEffectType.Bitcrusher, "factor", typeof(int), 1, 100, 20),
                            new AudioEffectParameter(eAudioEffectType.Bitcrusher, "resolution", typeof(int), 2, 16, 8),
                            new AudioEffectParameter(eAudioEffectType.Bitcrusher, "mix", typeof(float), 0.0f, 1.0f, 0.8)
                    };
                case eAudioEffectType.Delay:
                    // Float literals such as 0.0f and 5.0f widen exactly to the double parameters,
                    // so mixing them with double literals changes no bound.
                    return new AudioEffectParameter[]
                    {
                        new (eAudioEffectType.Delay, "bypass", typeof(bool), 0.0f, 1.0, 0.0),
                        new (eAudioEffectType.Delay, "time", typeof(float), 0.0f, 5.0f, 0.2),
                        new (eAudioEffectType.Delay, "feedback", typeof(float), 0.0f, 1.0, 0.5),
                        new (eAudioEffectType.Delay, "mix", typeof(float), 0.0f, 1.0f, 0.35)
                    };
                case eAudioEffectType.Gain:
                    return new AudioEffectParameter[]
                    {
                        new (eAudioEffectType.Gain, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                        new (eAudioEffectType.Gain, "gain", typeof(float), 0.0f, System.Single.MaxValue, 0.5)
                    };
                // Hpf2 and Lpf2 share cutoff 10 to 21600 and q 1 to 100, differing only in cutoff
                // default, 1500 versus 500.
                case eAudioEffectType.Hpf2:
                    return new AudioEffectParameter[]
                    {
                        new (eAudioEffectType.Hpf2, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                        new (eAudioEffectType.Hpf2, "cutoff", typeof(float), 10.0, 21600.0, 1500.0),
                        new (eAudioEffectType.Hpf2, "q", typeof(float), 1.0f, 100.0f, 1.5f),
                    };
                case eAudioEffectType.Lpf2:
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.Lpf2, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.Lpf2, "cutoff", typeof(float), 10.0, 21600.0, 500.0),
                            new (eAudioEffectType.Lpf2, "q", typeof(float), 1.0f, 100.0f, 1.5f),
                    };
                case eAudioEffectType.Reverb1:
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.Reverb1, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.Reverb1, "size", typeof(float), 0.0f, 1.0, 0.7),
                            new (eAudioEffectType.Reverb1, "damp", typeof(float), 0.0f, 1.0, 0.1),
                            new (eAudioEffectType.Reverb1, "mix", typeof(float), 0.0f, 1.0f, 0.35),
                    };
                case eAudioEffectType.Tremolo:
                    // Shape is int-typed over 0 to 4; a set value is clamped to that range but
                    // stays a double until read through AsInt or AsValueType.
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.Tremolo, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.Tremolo, "rate", typeof(float), 0.0f, 20.0f, 5.0f),
                            new (eAudioEffectType.Tremolo, "intensity", typeof(float), 0.0f, 1.0, 1.0),
                            new (eAudioEffectType.Tremolo, "offset", typeof(float), 0.0f, 1.0, 0.0),
                            new (eAudioEffectType.Tremolo, "shape", typeof(int), 0, 4, 0)
                    };
                case eAudioEffectType.PeakEQ:
                    // PeakEQ, Hishelf and Loshelf share this layout; the gain lower bound of
                    // 0.000001 means SetValue(0) stores 0.000001, not zero.
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.PeakEQ, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.PeakEQ, "freq", typeof(float), 10.0, 21600.0, 1500.0),
                            new (eAudioEffectType.PeakEQ, "q", typeof(float), 1.0f, 100.0f, 1.0f),
                            new (eAudioEffectType.PeakEQ, "gain", typeof(float), 0.000001, System.Single.MaxValue, 0.01)
                    };
                case eAudioEffectType.Hishelf:
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.Hishelf, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.Hishelf, "freq", typeof(float), 10.0, 21600.0, 5000.0),
                            new (eAudioEffectType.Hishelf, "q", typeof(float), 1.0f, 100.0f, 1.0f),
                             new (eAudioEffectType.Hishelf, "gain", typeof(float), 0.000001, System.Single.MaxValue, 0.01)
                    };
                case eAudioEffectType.Loshelf:
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.Loshelf, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.Loshelf, "freq", typeof(float), 10.0, 21600.0, 500.0),
                            new (eAudioEffectType.Loshelf, "q", typeof(float), 1.0f, 100.0f, 1.0f),
                            new (eAudioEffectType.Loshelf, "gain", typeof(float), 0.000001, System.Single.MaxValue, 0.01)
                    };
                case eAudioEffectType.EQ:
                    // Only bypass is defined, so this type's parameter count is 1.
                    return new AudioEffectParameter[]
                    {
                        new (eAudioEffectType.EQ, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                    };
                case eAudioEffectType.Compressor:
                    // Seven entries, so GetParameterCount returns 7 here; threshold is clamped to
                    // 0.001 to 1.0 and attack to 0.001 to 0.1.
                    return new AudioEffectParameter[]
                    {
                            new (eAudioEffectType.Compressor, "bypass", typeof(bool), 0.0, 1.0, 0.0),
                            new (eAudioEffectType.Compressor, "ingain", typeof(float), 0.0f, System.Single.MaxValue, 1.0),
                            new (eAudioEffectType.Compressor, "threshold", typeof(float), 0.001, 1.0, 0.125),
                            new (eAudioEffectType.Compressor, "ratio", typeof(float), 1.0f, System.Single.MaxValue, 4.0f),
                            new (eAudioEffectType.Compressor, "attack", typeof(float), 0.001, 0.1, 0.05),
                            new (eAudioEffectType.Compressor, "release", typeof(float), 0.01, 1.0f, 0.25f),
                            new (eAudioEffectType.Compressor, "outgain", typeof(float), 0.0f, System.Single.MaxValue, 1.0f),
                    };
                // The Invalid value and any value without a case above land here.
                default: // Invalid/count/null
                    return null;
            }
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Copies CurrentValue in array order, giving the double[] shape that
        /// StubAudioEffect.Create takes; an empty input gives an empty array.
        /// </summary>
        public static double[] ToDoubleArray(AudioEffectParameter[] parameters)
        {
            double[] buffer = new double[parameters.Length];
            for (int i = 0; i < parameters.Length; ++i)
            {
                buffer[i] = parameters[i].CurrentValue;
            }
            return buffer;
        }

        /// <summary>
        /// Rebuilds the array for the parameter's EffectType and returns the first position whose
        /// Name matches by case-sensitive ordinal comparison, or -1; a Compressor "ratio" gives 3.
        /// If Create returns null, Array.FindIndex throws ArgumentNullException.
        /// </summary>
        public static int GetParameterIndex(AudioEffectParameter parameter)
        {
            return Array.FindIndex(Create(parameter.EffectType), param => param.Name == parameter.Name);
        }

        public static int GetParameterCount(eAudioEffectType type)
        {
            // Allocates a full array only to read its length; a type Create maps to null throws
            // NullReferenceException here.
            return Create(type).Length;
        }

        public static int GetParameterCount(AudioEffectParameter parameter)
        {
            // Counts by the parameter's EffectType, not by the length of any array the parameter
            // sits in.
            return GetParameterCount(parameter.EffectType);
        }
        #endregion
    }
}
