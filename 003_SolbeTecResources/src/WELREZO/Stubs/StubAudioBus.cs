/*
 * No-op bus functions that AudioBus uses by default. Create and GetEffect return -1 and
 * GetParameter returns -1.0, so under these functions every bus has handle -1 and SetLayout never
 * clears a slot.
 */
using SolbeTec.Resources.WELREZO.Interfaces;

namespace SolbeTec.Resources.WELREZO.Stubs
{
    public class StubAudioBus : IAudioBus
    {
        public static int Create() { return -1; }
        public static void Free(int busHandle) { }
        public static double GetParameter(int busHandle, int parameter) { return -1.0; }
        public static void SetParameter(int busHandle, int parameter, double val) { }
        public static int GetEffect(int busHandle, int effectSlot) { return -1; }
        public static void SetEffect(int busHandle, int effectSlot, int effectHandle) { }
        public static void ClearEffect(int busHandle, int effectSlot) { }
    }
}
