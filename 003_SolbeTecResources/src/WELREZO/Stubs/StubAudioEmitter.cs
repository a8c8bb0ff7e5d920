/*
 * No-op emitter functions. Create returns handle -1, and Free plus every position, falloff, gain,
 * pitch and bus setter ignore their arguments, so calls complete without any effect or error.
 */
using SolbeTec.Resources.WELREZO.Interfaces;

namespace SolbeTec.Resources.WELREZO.Stubs
{
    public class StubAudioEmitter : IAudioEmitter
    {
        public static int Create() { return -1; }
        public static void Free(int emitterHandle) { }
        public static void SetPosition(int emitterHandle, double x, double y, double z) { }
        public static void SetFalloff(int emitterHandle, double falloffRef, double falloffMax, double falloffFac) { }
        public static void SetGain(int emitterHandle, double gain) { }
        public static void SetPitch(int emitterHandle, double pitch) { }
        public static void SetBus(int emitterHandle, int busHandle) { }
    }
}
