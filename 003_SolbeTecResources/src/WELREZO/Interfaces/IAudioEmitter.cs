/*
 * Delegate signatures for emitter operations, each taking an integer emitter handle first except
 * Create.
 */
namespace SolbeTec.Resources.WELREZO.Interfaces
{
    public interface IAudioEmitter
    {
        public delegate int Create();
        public delegate void Free(int emitterHandle);
        public delegate void SetBus(int emitterHandle, int busHandle);
        /// <summary>
        /// All three falloff values are doubles, so swapping their order still compiles but passes
        /// the wrong values.
        /// </summary>
        public delegate void SetFalloff(int emitterHandle, double falloffRef, double falloffMax, double falloffFac);
        public delegate void SetGain(int emitterHandle, double gain);
        public delegate void SetPitch(int emitterHandle, double pitch);
        public delegate void SetPosition(int emitterHandle, double x, double y, double z);
    }
}
