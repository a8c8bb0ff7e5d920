/*
 * Exposes the native welrezo.dll bus functions through IAudioBus, with buses and effects
 * identified by int handles. Each wrapper method calls its extern function, passes the returned
 * eResult to Result.Check and hands back any value the native side wrote through a ref argument.
 * The static constructor creates the shared MainBus once, before the type is first used.
 */
using System.Runtime.InteropServices;

using SolbeTec.Resources.WELREZO.Interfaces;
using SolbeTec.Resources.WELREZO.Stubs;
using SolbeTec.Resources.WELREZO.Enums;

namespace SolbeTec.Resources.WELREZO.Data
{
    /// <summary>
    /// Thin wrapper over the native welrezo.dll bus functions; every native result goes through
    /// Result.Check.
    /// </summary>
    internal class WELREZOAudioBus : IAudioBus, IStubbable
    {
        /// <summary>
        /// Created once by the static constructor, so the first touch of this type calls into
        /// welrezo.dll and fails then if the library cannot be loaded.
        /// </summary>
        public static readonly int MainBus;

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusCreate")]
        static extern eResult __BusCreate(ref int handle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusFree")]
        static extern eResult __BusFree(int busHandle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusGetParameter")]
        static extern eResult __BusGetParameter(int busHandle, int parameter, ref double val);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusSetParameter")]
        static extern eResult __BusSetParameter(int busHandle, int parameter, double val);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusGetEffect")]
        static extern eResult __BusGetEffect(int busHandle, int effectSlot, ref int effectHandle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusSetEffect")]
        static extern eResult __BusSetEffect(int busHandle, int effectSlot, int effectHandle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_BusClearEffect")]
        static extern eResult __BusClearEffect(int busHandle, int effectSlot);

        /// <summary>
        /// The runtime runs this before the first static member access or instance creation.
        /// Writing through ref into a static readonly field is allowed only here.
        /// </summary>
        static WELREZOAudioBus()
        {
            Result.Check(__BusCreate(ref MainBus));
        }

        /// <summary>
        /// The handle starts at -1 and is replaced by whatever the native create writes. Each bus
        /// made here is a separate handle, to be released with FreeBus.
        /// </summary>
        public int CreateBus()
        {
            int busHandle = -1;
            Result.Check(__BusCreate(ref busHandle));
            return busHandle;
        }
        public void FreeBus(int busHandle)
        {
            // -1 is the initial handle value used in this class, so passing a handle that was
            // never filled in returns without a native call.
            if (busHandle == -1) return;
            Result.Check(__BusFree(busHandle));
        }

        /// <summary>
        /// val starts at 0.0, and the native call writes the parameter value into it by ref.
        /// </summary>
        public double GetParameter(int busHandle, int parameter)
        {
            double val = 0.0;
            Result.Check(__BusGetParameter(busHandle, parameter, ref val));
            return val;
        }
        public void SetParameter(int busHandle, int parameter, double val)
        {
            Result.Check(__BusSetParameter(busHandle, parameter, val));
        }

        /// <summary>
        /// The slot's effect handle is written by ref over the -1 starting value.
        /// </summary>
        public int GetEffect(int busHandle, int effectSlot)
        {
            int effectHandle = -1;
            Result.Check(__BusGetEffect(busHandle, effectSlot, ref effectHandle));
            return effectHandle;
        }
        /// <summary>
        /// Places an effect handle into a numbered slot of the bus; ClearEffect empties the same
        /// kind of slot.
        /// </summary>
        public void SetEffect(int busHandle, int effectSlot, int effectHandle)
        {
            Result.Check(__BusSetEffect(busHandle, effectSlot, effectHandle));
        }
        public void ClearEffect(int busHandle, int effectSlot)
        {
            Result.Check(__BusClearEffect(busHandle, effectSlot));
        }
    }
}
