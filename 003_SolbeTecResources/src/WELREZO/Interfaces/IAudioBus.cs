/*
 * Delegate signatures for bus operations, each taking an integer bus handle first except Create.
 */
namespace SolbeTec.Resources.WELREZO.Interfaces
{
    public interface IAudioBus
    {
        public delegate void ClearEffect(int busHandle, int effectSlot);
        /// <summary>
        /// Create takes no arguments and returns an int, the type every other delegate here takes
        /// as bus handle.
        /// </summary>
        public delegate int Create();
        public delegate void Free(int busHandle);
        public delegate int GetEffect(int busHandle, int effectSlot);
        public delegate double GetParameter(int busHandle, int parameter);
        public delegate void SetEffect(int busHandle, int effectSlot, int effectHandle);
        public delegate void SetParameter(int busHandle, int parameter, double val);
    }
}
