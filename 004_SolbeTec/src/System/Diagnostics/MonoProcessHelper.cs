/*
 * Adds an extension method that kills a process and catches every exception Process.Kill throws,
 * logging them instead of passing them to the caller.
 */
using System;
using System.ComponentModel;
using SolbeTec.Core.Utils;

namespace System.Diagnostics
{
    public static class MonoProcessHelper
    {
        public static void MonoSafeKill(this Process _p)
        {
            try
            {
                _p.Kill();
            }
            catch (ObjectDisposedException disposedException)
            {
                // Thrown when the Process object has already been disposed.
                Log.WriteLine(eLog.Default, "Mono safe kill: " + disposedException.Message, new object[0]);
            }
            catch (InvalidOperationException invalidOperationException)
            {
                // Process.Kill throws this when the process has already exited or no process is
                // associated.
                Log.WriteLine(eLog.Critical, "Error attempting to terminate build process - already terminated?", new object[0]);
                Log.WriteLine(eLog.Critical, invalidOperationException.Message, new object[0]);
            }
            catch (Win32Exception win32Exception)
            {
                Log.WriteLine(eLog.Default, "Mono safe kill (win32): " + win32Exception.Message, new object[0]);
            }
            catch (Exception exception)
            {
                // Any other exception is handed to YYDebug.PrintException, so no exception leaves
                // this method.
                YYDebug.PrintException("Mono safe kill", exception, "MonoSafeKill", "c:\\hudson\\ZeusBase\\ZeusGreen\\SolbeTec\\IDE\\Core\\Utils\\CmdProcess.cs", 509);
            }
        }
    }
}
