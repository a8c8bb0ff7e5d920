using System;

namespace Core.CoreOS.System
{
    /// <summary>
    /// Provides an OS-agnostic interface for the system clipboard
    /// </summary>
    public interface ISystemClipboard
    {
        /// <summary>
        /// Error text comes back through the ref argument; the caller supplies the string.
        /// </summary>
        String GetText(ref string _errorMsg);
        SystemClipboardBitmapInfo GetImage();

        void SetText(String _text, ref string _errorMsg);
        void SetImage(SystemClipboardBitmapInfo _bitmapInfo);
    }
}
