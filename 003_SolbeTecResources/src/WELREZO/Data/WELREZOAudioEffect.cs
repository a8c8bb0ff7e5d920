/*
 * Exposes the native welrezo.dll effect functions through IAudioEffect. Effects are int handles:
 * CreateEffect makes one from a type and an array of initial parameters, SetParameter changes a
 * single parameter, and FreeEffect releases the handle.
 */
using System.Runtime.InteropServices;

using SolbeTec.Resources.WELREZO.Interfaces;
using SolbeTec.Resources.WELREZO.Stubs;
using SolbeTec.Resources.WELREZO.Enums;

namespace SolbeTec.Resources.WELREZO.Data
{
    /// <summary>
    /// Wrapper over the native welrezo.dll effect functions; each native result goes through
    /// Result.Check.
    /// </summary>
    internal class WELREZOAudioEffect : IAudioEffect, IStubbable
    {
        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EffectCreate")]
        static extern eResult __EffectCreate(eAudioEffectType type, double[] parameters, ref int handle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EffectFree")]
        static extern eResult __EffectFree(int handle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EffectSetParam")]
        static extern eResult __EffectSetParam(int handle, int parameter, double value);

        /// <summary>
        /// The double array is marshalled as a pointer to its first element, and no length is
        /// passed, so the number of entries has to match what the native side expects for the given
        /// type.
        /// </summary>
        public int CreateEffect(eAudioEffectType type, double[] parameters)
        {
            int handle = -1;
            Result.Check(__EffectCreate(type, parameters, ref handle));
            return handle;
        }
        public void FreeEffect(int handle)
        {
            Result.Check(__EffectFree(handle));
        }
        public void SetParameter(int handle, int parameter, double value)
        {
            Result.Check(__EffectSetParam(handle, parameter, value));
        }
    }
}
