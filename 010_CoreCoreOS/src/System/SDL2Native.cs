using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SDL2;

namespace Core.CoreOS.System
{
    /// <summary>
    /// Points the SDL2 binding's "SDL2" import at the library this OS installs (Debian:
    /// libSDL2-2.0.so.0 from libsdl2-2.0-0), and adds the one SDL call the binding lacks.
    /// </summary>
    public static class SDL2Native
    {
        const string Lib = "SDL2";

        static readonly string[] LinuxNames = { "libSDL2-2.0.so.0", "libSDL2.so" };
        static readonly string[] MacNames = { "libSDL2-2.0.0.dylib", "libSDL2.dylib" };

        [ModuleInitializer]
        internal static void Register()
        {
            foreach (Assembly assembly in new[] { typeof(SDL).Assembly, typeof(SDL2Native).Assembly })
            {
                try
                {
                    NativeLibrary.SetDllImportResolver(assembly, Resolve);
                }
                catch (InvalidOperationException)
                {
                    // The host set its own resolver for this assembly first; that one stays.
                }
            }
        }

        static IntPtr Resolve(string _name, Assembly _assembly, DllImportSearchPath? _path)
        {
            if (_name != Lib)
                return IntPtr.Zero;
            string[] names = global::System.OperatingSystem.IsLinux() ? LinuxNames : global::System.OperatingSystem.IsMacOS() ? MacNames : new string[0];
            foreach (string name in names)
            {
                IntPtr handle;
                if (NativeLibrary.TryLoad(name, _assembly, _path, out handle))
                    return handle;
            }
            // Falls back to the runtime's own search for "SDL2" (SDL2.dll on Windows).
            return IntPtr.Zero;
        }

        [DllImport(Lib, EntryPoint = "SDL_ClearComposition")]
        internal static extern void ClearComposition();

        extension(SDL)
        {
            public static void SDL_ClearComposition()
            {
                ClearComposition();
            }
        }
    }
}
