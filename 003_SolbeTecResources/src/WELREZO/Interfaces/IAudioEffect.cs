/*
 * Delegates to create an effect from a type and doubles, then adjust or free it by handle.
 */
namespace SolbeTec.Resources.WELREZO.Interfaces
{
    public interface IAudioEffect
    {
        public delegate int Create(Enums.eAudioEffectType type, double[] parameters);
        public delegate void Free(int handle);
        public delegate void SetParameter(int handle, int parameter, double value);
    }
}
