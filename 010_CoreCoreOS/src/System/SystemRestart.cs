/*
 * Holds platform hooks for restarting the application and for creating or removing a shutdown
 * reason. Each wrapper calls its hook, or does nothing when no hook is set.
 */
using System;

namespace Core.CoreOS.System
{
    public static class SystemRestart
    {
        public delegate void ShutdownReasonCreateDelegate(string _reason);
        public delegate void ShutdownReasonDestroyDelegate();
        public static ShutdownReasonCreateDelegate ShutdownReasonCreate;
        public static ShutdownReasonDestroyDelegate ShutdownReasonDestroy;
        public static Action PlatformRestart 
        {
            get;
            set;
        }

        /// <summary>
        /// A no-op until platform code assigns PlatformRestart.
        /// </summary>
        public static void RestartApplication()
        {
            PlatformRestart?.Invoke();
        }

        public static void CreateShutdownReason(string _reason)
        {
            ShutdownReasonCreate?.Invoke(_reason);
        }

        public static void DestroyShutdownReason()
        {
            ShutdownReasonDestroy?.Invoke();
        }
    }
}
