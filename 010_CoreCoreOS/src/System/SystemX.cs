/*
 * Imports three functions from the X11 client library: one sets a window's class hint, one rings
 * the bell and one frees memory allocated by X.
 */
using System;

namespace Core.CoreOS.System
{
    #region Public Structs

    public static class SystemXLib
    {
        #region Private Members

        const string Lib = "libX11.so.6";

        #endregion

        #region Public Methods
        /// <summary>
        /// cls points to an XClassHint held in native memory.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport(Lib)]
        public static extern void XSetClassHint(IntPtr display, IntPtr window, IntPtr cls);

        /// <summary>
        /// percent is the bell volume relative to the base volume, from -100 to 100.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport(Lib)]
        public static extern void XkbBell(IntPtr display, IntPtr window, Int32 percent, IntPtr name);

        [global::System.Runtime.InteropServices.DllImport(Lib)]
        public static extern void XFree(IntPtr data);

        #endregion
    }

    /// <summary>
    /// Matches the C XClassHint layout: two pointers to native strings, in this order.
    /// </summary>
    public struct XClassHint
    {
        public IntPtr res_name;   /* resource name      */
        public IntPtr res_class;  /* resource class     */
    }

    #endregion
}
