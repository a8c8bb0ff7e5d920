/*
 * No-op effect functions: Create ignores its type and parameter array and returns handle -1, while
 * Free and SetParameter do nothing.
 */
using SolbeTec.Resources.WELREZO.Enums;
using SolbeTec.Resources.WELREZO.Interfaces;

namespace SolbeTec.Resources.WELREZO.Stubs
{
    public class StubAudioEffect : IAudioEffect
    {
        public static int Create(eAudioEffectType type, double[] parameters) { return -1; }
        public static void Free(int handle) { }
        public static void SetParameter(int handle, int parameter, double value) { }
    }
}
