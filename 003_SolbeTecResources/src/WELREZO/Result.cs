/*
 * Turns native result codes into logging or exceptions. OK and Done pass straight through; any
 * other code fetches the library's last error text. Idx throws with it, the listed codes print it,
 * and anything else prints a generic line. Failed runs Check first, so it can also print or throw.
 */
using System.Runtime.InteropServices;

namespace SolbeTec.Resources.WELREZO
{
    internal class Result
    {
        [DllImport("welrezo.dll", EntryPoint = "WELREZO_GetErrorMsg")]
        internal static extern IntPtr __GetErrorMsg();

        internal static bool Failed(eResult res) => Check(res) is var r && r != eResult.OK && r != eResult.Done;

        internal static eResult Check(eResult res)
        {
            if (res == eResult.Done || res == eResult.OK)
            {
                return res;
            }

            // PtrToStringAnsi gives null for a zero pointer, which ?? turns into an empty message
            // after the prefix.
            string msg = "[welrezo] " + (Marshal.PtrToStringAnsi(__GetErrorMsg()) ?? string.Empty);
            switch (res)
            {
                case eResult.Idx: // fatal error
                    throw new Exception(msg);
                case eResult.Crit: // recoverable error
                case eResult.Init: // recoverable error
                case eResult.Ptr: // recoverable error
                case eResult.Op: // recoverable error
                case eResult.Inst: // recoverable error
                case eResult.Val: // recoverable error
                    Console.Write(msg);
                    break;
                default:
                    Console.WriteLine("[welrezo] Unknown error - please report this as a bug!");
                    break;
            }
            return res;
        }
    }
}
