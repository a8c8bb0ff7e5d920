/*
 * Exposes the native welrezo.dll emitter functions through IAudioEmitter, with emitters identified
 * by int handles. An emitter is created, routed to a bus handle with SetBus, and positioned and
 * shaped with the position, gain, pitch and falloff setters. Each native eResult is passed to
 * Result.Check, and FreeEmitter releases the handle.
 */
using System.Runtime.InteropServices;

using SolbeTec.Resources.WELREZO.Interfaces;
using SolbeTec.Resources.WELREZO.Stubs;

namespace SolbeTec.Resources.WELREZO.Data
{
    /// <summary>
    /// Wrapper over the native welrezo.dll emitter functions; each native result goes through
    /// Result.Check.
    /// </summary>
    public class WELREZOAudioEmitter : IAudioEmitter, IStubbable
    {
        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterCreate")]
        static extern eResult __EmitterCreate(ref int handle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterFree")]
        static extern eResult __EmitterFree(int handle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterSetBus")]
        static extern eResult __EmitterSetBus(int emitterHandle, int busHandle);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterSetPosition")]
        static extern eResult __EmitterSetPosition(int emitterHandle, double x, double y, double z);

        /// <summary>
        /// The argument is named pitch, but it is passed to WELREZO_EmitterSetGain and carries the
        /// gain value.
        /// </summary>
        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterSetGain")]
        static extern eResult __EmitterSetGain(int emitterHandle, double pitch);

        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterSetPitch")]
        static extern eResult __EmitterSetPitch(int emitterHandle, double pitch);

        /// <summary>
        /// Three falloff values passed in order: reference distance, maximum distance and factor.
        /// </summary>
        [DllImport("welrezo.dll", EntryPoint = "WELREZO_EmitterSetFalloff")]
        static extern eResult __EmitterSetFalloff(int emitterHandle, double falloffRef, double falloffMax, double falloffFac);

        /// <summary>
        /// The handle starts at -1 and is overwritten by the native create through ref.
        /// </summary>
        public int CreateEmitter()
        {
            int handle = -1;
            Result.Check(__EmitterCreate(ref handle));
            return handle;
        }
        /// <summary>
        /// Unlike WELREZOAudioBus.FreeBus, there is no -1 guard here, so every handle value reaches
        /// the native free.
        /// </summary>
        public void FreeEmitter(int handle)
        {
            Result.Check(__EmitterFree(handle));
        }
        /// <summary>
        /// busHandle is a bus handle such as one from IAudioBus.CreateBus; it is passed through
        /// without any managed check.
        /// </summary>
        public void SetBus(int emitterHandle, int busHandle)
        {
            Result.Check(__EmitterSetBus(emitterHandle, busHandle));
        }
        /// <summary>
        /// Three doubles passed as separate x, y, z arguments in that order.
        /// </summary>
        public void SetPosition(int emitterHandle, double x, double y, double z)
        {
            Result.Check(__EmitterSetPosition(emitterHandle, x, y, z));
        }
        public void SetGain(int emitterHandle, double pitch)
        {
            Result.Check(__EmitterSetGain(emitterHandle, pitch));
        }
        public void SetPitch(int emitterHandle, double pitch)
        {
            Result.Check(__EmitterSetPitch(emitterHandle, pitch));
        }
        /// <summary>
        /// No range checks in managed code; all three values go unchanged to the native call.
        /// </summary>
        public void SetFalloff(int emitterHandle, double falloffRef, double falloffMax, double falloffFac)
        {
            Result.Check(__EmitterSetFalloff(emitterHandle, falloffRef, falloffMax, falloffFac));
        }
    }
}
