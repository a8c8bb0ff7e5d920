/*
 * Binds the Objective-C runtime, CoreFoundation and dlopen/dlsym, plus managed helpers that send
 * argument-free messages and turn NSString results into managed strings. Libraries load from fixed
 * absolute framework paths. The Foundation handle is opened on first use and cached, and
 * Initialize loads AppKit once and makes the shared NSApplication. Class and Selector wrap class
 * lookup, building classes at run time, and selector registration, which the messaging helpers
 * need for every call.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.System.MacOS
{
    /// <summary>
    /// The Objective-C runtime and CoreFoundation calls the macOS code paths use. Each import
    /// loads only when called, and only macOS branches call them.
    /// </summary>
    public static class Cocoa
    {
        const string LibObjC = "/usr/lib/libobjc.dylib";
        const string LibCoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        const string LibFoundation = "/System/Library/Frameworks/Foundation.framework/Foundation";
        const string LibAppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
        /// <summary>
        /// With RTLD_NOW, dlopen resolves all of a library's symbols when it is opened rather than
        /// on first use.
        /// </summary>
        const string LibDl = "libdl.dylib";
        const int RTLD_NOW = 2;

        /// <summary>
        /// Zero means the library has not been opened yet, or the last attempt to open it failed.
        /// </summary>
        static IntPtr foundationLibrary;
        static IntPtr appKitLibrary;

        /// <summary>
        /// dlopen handle of Foundation, for GetStringConstant.
        /// </summary>
        public static IntPtr FoundationLibrary
        {
            get
            {
                // When dlopen fails the field stays zero, so the next read tries to open the
                // library again.
                if (foundationLibrary == IntPtr.Zero)
                    foundationLibrary = dlopen(LibFoundation, RTLD_NOW);
                return foundationLibrary;
            }
        }

        /// <summary>
        /// Loads AppKit and makes the shared NSApplication, which SDL's Cocoa backend expects.
        /// </summary>
        public static void Initialize()
        {
            // Repeat calls do nothing once AppKit is loaded; if dlopen returned zero, the next
            // call tries again.
            if (appKitLibrary != IntPtr.Zero)
                return;
            appKitLibrary = dlopen(LibAppKit, RTLD_NOW);
            // sharedApplication makes the NSApplication on its first call. The returned instance
            // is not kept.
            SendIntPtr(Class.Get("NSApplication"), Selector.Get("sharedApplication"));
        }

        /// <summary>
        /// First entry of [NSLocale preferredLanguages], e.g. "en-GB"; "" when there is none.
        /// </summary>
        public static string GetUserLanguage()
        {
            // An NSArray is toll-free bridged to CFArray, so the CFArray calls below can read it
            // directly.
            IntPtr languages = SendIntPtr(Class.Get("NSLocale"), Selector.Get("preferredLanguages"));
            if (languages == IntPtr.Zero || CFArrayGetCount(languages) == 0)
                return "";
            return FromNSString(CFArrayGetValueAtIndex(languages, 0));
        }

        /// <summary>
        /// Reads the NSString* (or CFStringRef) a library exports under _name.
        /// </summary>
        public static IntPtr GetStringConstant(IntPtr _library, string _name)
        {
            IntPtr symbol = dlsym(_library, _name);
            // dlsym gives the address of the exported variable, so one more read is needed to get
            // the string object stored there.
            return (symbol == IntPtr.Zero) ? IntPtr.Zero : Marshal.ReadIntPtr(symbol);
        }

        public static string FromNSString(IntPtr _handle)
        {
            if (_handle == IntPtr.Zero)
                return null;
            // UTF8String returns memory owned by the NSString. It is copied into a managed string
            // at once. A zero handle gives null, not "".
            return Marshal.PtrToStringUTF8(SendIntPtr(_handle, Selector.Get("UTF8String")));
        }

        public static string CFStringToString(IntPtr _cfString)
        {
            // CFStringRef and NSString are toll-free bridged, so both take the same path.
            return FromNSString(_cfString);
        }

        /// <summary>
        /// Bound with a single signature: receiver and selector in, pointer out. It only fits
        /// messages that take no arguments and return a pointer or object.
        /// </summary>
        [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
        public static extern IntPtr SendIntPtr(IntPtr receiver, IntPtr selector);

        [DllImport(LibCoreFoundation)]
        public static extern void CFRelease(IntPtr cf);

        [DllImport(LibCoreFoundation)]
        public static extern int CFArrayGetCount(IntPtr array);

        [DllImport(LibCoreFoundation)]
        public static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, int index);

        /// <summary>
        /// A CoreFoundation Boolean is one byte wide, hence I1.
        /// </summary>
        [DllImport(LibCoreFoundation)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CFBooleanGetValue(IntPtr boolean);

        [DllImport(LibCoreFoundation)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CFNumberGetValue(IntPtr number, int theType, ref int valuePtr);

        [DllImport(LibCoreFoundation)]
        public static extern IntPtr CFURLCopyFileSystemPath(IntPtr url, int pathStyle);

        [DllImport(LibDl)]
        static extern IntPtr dlopen(string path, int mode);

        [DllImport(LibDl)]
        static extern IntPtr dlsym(IntPtr handle, string symbol);
    }

    /// <summary>
    /// Objective-C class handles: lookup, and building a class at run time.
    /// </summary>
    public static class Class
    {
        const string LibObjC = "/usr/lib/libobjc.dylib";

        public static IntPtr Get(string _name)
        {
            return objc_getClass(_name);
        }

        public static IntPtr AllocateClass(string _className, string _baseClass)
        {
            // The class is not usable until RegisterClass is called. The runtime returns zero if a
            // class of that name already exists.
            return objc_allocateClassPair(objc_getClass(_baseClass), _className, IntPtr.Zero);
        }

        /// <summary>
        /// The caller keeps _method alive as long as the class can be called.
        /// </summary>
        public static void RegisterMethod(IntPtr _class, Delegate _method, string _selector, string _typeString)
        {
            // _typeString is an Objective-C type encoding, for example "v@:" for a void method
            // taking only self and _cmd.
            class_addMethod(_class, Selector.Get(_selector), Marshal.GetFunctionPointerForDelegate(_method), _typeString);
        }

        public static void RegisterClass(IntPtr _class)
        {
            objc_registerClassPair(_class);
        }

        public static void DisposeClass(IntPtr _class)
        {
            objc_disposeClassPair(_class);
        }

        [DllImport(LibObjC)]
        static extern IntPtr objc_getClass(string name);

        [DllImport(LibObjC)]
        static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

        [DllImport(LibObjC)]
        static extern void objc_registerClassPair(IntPtr cls);

        [DllImport(LibObjC)]
        static extern void objc_disposeClassPair(IntPtr cls);

        [DllImport(LibObjC)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool class_addMethod(IntPtr cls, IntPtr name, IntPtr imp, string types);
    }

    /// <summary>
    /// Objective-C selectors by name.
    /// </summary>
    public static class Selector
    {
        /// <summary>
        /// Each read registers the name again. The runtime hands back the same selector for the
        /// same name, so nothing accumulates.
        /// </summary>
        public static IntPtr Alloc { get { return Get("alloc"); } }

        public static IntPtr Get(string _name)
        {
            return sel_registerName(_name);
        }

        [DllImport("/usr/lib/libobjc.dylib")]
        static extern IntPtr sel_registerName(string name);
    }
}
