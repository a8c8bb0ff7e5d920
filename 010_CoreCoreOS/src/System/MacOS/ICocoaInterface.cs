/*
 * Wraps the Objective-C runtime for macOS code. Callers look up a class or selector by name, then
 * send messages to a receiver through Send overloads grouped by return type. The compiler picks an
 * overload by its argument types, so a message whose native signature matches no overload needs a
 * new one. Helpers convert strings, file URLs and arrays to and from Cocoa objects. The remaining
 * members cover clipboard images, DPI, gesture values and the absolute mouse position.
 */
using System;
using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.System.MacOS
{
    #region Public Interfaces

    public interface ICocoaInterface
    {
        #region Public Methods
        /// <summary>
        /// Name lookups: GetSelector's handle is what every Send call takes as its selector
        /// argument, and GetClass gives a class handle to use as a receiver.
        /// </summary>
        IntPtr GetSelector(String name);
        IntPtr GetClass(String name);

        /// <summary>
        /// Message sends whose result is an object pointer; the argument types of the chosen
        /// overload decide how arguments are passed to the native call.
        /// </summary>
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, UInt64 ulong1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, NSSize size);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, Int32 int1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2, IntPtr intPtr3, IntPtr intPtr4, IntPtr intPtr5);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr p1, NSPoint p2);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, bool p1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, NSPoint p1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, NSRect rectangle1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, NSRect rectangle1, Int32 int1, Int32 int2, bool bool1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, UInt32 uint1, IntPtr intPtr1, IntPtr intPtr2, bool bool1);
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, NSRect rectangle1, Int32 int1, IntPtr intPtr1, IntPtr intPtr2);
        /// <summary>
        /// The longest form, which takes an NSBitmapFormat flags value in the ninth position along
        /// with pointer and integer arguments.
        /// </summary>
        IntPtr SendIntPtr(IntPtr receiver, IntPtr selector, IntPtr p1, Int32 p2, Int32 p3, Int32 p4, Int32 p5, Int32 p6, Int32 p7, IntPtr p8, NSBitmapFormat p9, Int32 p10, Int32 p11);

        /// <summary>
        /// Sends whose native result is read back as a bool.
        /// </summary>
        bool SendBool(IntPtr receiver, IntPtr selector);
        bool SendBool(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
        bool SendBool(IntPtr receiver, IntPtr selector, Int32 int1);

        /// <summary>
        /// Sends that return nothing, for messages called only for their effect.
        /// </summary>
        void SendVoid(IntPtr receiver, IntPtr selector);
        void SendVoid(IntPtr receiver, IntPtr selector, UInt32 uint1);
        void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1);
        void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, Int32 int1);
        void SendVoid(IntPtr receiver, IntPtr selector, IntPtr intPtr1, IntPtr intPtr2);
        void SendVoid(IntPtr receiver, IntPtr selector, Int32 int1);
        void SendVoid(IntPtr receiver, IntPtr selector, bool bool1);
        void SendVoid(IntPtr receiver, IntPtr selector, NSPoint point1);
        void SendVoid(IntPtr receiver, IntPtr selector, NSRect rect1);
        void SendVoid(IntPtr receiver, IntPtr selector, NSRect rect1, bool bool1);
        void SendVoid(IntPtr receiver, IntPtr selector, NSRect rect1, IntPtr intPtr1);

        /// <summary>
        /// Sends whose result is read as a 32-bit integer, an unsigned integer, an unsigned short
        /// or a float.
        /// </summary>
        Int32 SendInt(IntPtr receiver, IntPtr selector);
        Int32 SendInt(IntPtr receiver, IntPtr selector, IntPtr intPtr1);

        UInt32 SendUint(IntPtr receiver, IntPtr selector);
        UInt16 SendUshort(IntPtr receiver, IntPtr selector);

        Single SendFloat(IntPtr receiver, IntPtr selector);

        NSPoint SendPoint(IntPtr receiver, IntPtr selector);

        /// <summary>
        /// NSRect results come either through an out parameter or as a return value; both forms
        /// exist for the same message shape.
        /// </summary>
        void SendRect(out NSRect retval, IntPtr receiver, IntPtr selector, NSRect rect1);
        NSRect SendRect(IntPtr receiver, IntPtr selector);
        NSRect SendRect(IntPtr receiver, IntPtr selector, NSRect rect1);

        /// <summary>
        /// Unlike the Send overloads, this takes no selector, only a receiver and a scale factor.
        /// </summary>
        NSPoint SendMouseScrollDelta(IntPtr receiver, float scaleFactor);

        /// <summary>
        /// String conversion pair: ToNSString produces an NSString handle, and FromNSString reads
        /// the text back from one.
        /// </summary>
        IntPtr ToNSString(String str);
        String FromNSString(IntPtr handle);

        /// <summary>
        /// Converts a file path to and from an NSURL handle.
        /// </summary>
        String FilePathFromNSURL(IntPtr _handle);
        IntPtr FilePathToNSURL(String _filepath);

        /// <summary>
        /// Wraps an array of object handles into a single NSArray handle.
        /// </summary>
        IntPtr ToNSArray(IntPtr[] _array);

        // Clipboard related interface
        SystemClipboardBitmapInfo GetImageFromClipboard();
        /// <summary>
        /// Takes a native NSImage handle, unlike GetImageFromClipboard, which returns managed
        /// bitmap info.
        /// </summary>
        void SetClipboardImage(IntPtr nsImage);

        // HighDPI
        Int32 GetDPI();

        // Multitouch
        double GetGestureEventPinch(eGestureType type, IntPtr receiver);

        // Absolute Mouse Location
        NSPoint GetAbsoluteMouseLocation(IntPtr ptr);
        #endregion
    }
    #endregion
}
