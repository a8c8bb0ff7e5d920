/*
 * Holds the OS numbers that Platform defines under the many names other code compares
 * Platform.OSType with. Every constant derives from GMS2_OS_TYPE, so a change in Platform reaches
 * all of them. iOS is the one value set here rather than taken from Platform.
 */
namespace Core.CoreOS.System
{
    /// <summary>
    /// The values Platform.OSType takes (Platform.Windows, macOS, Linux). The other classes in
    /// this file are the names other parts compare Platform.OSType with; iOS is never detected
    /// here.
    /// </summary>
    public static class GMS2_OS_TYPE
    {
        public const int Windows = Platform.Windows;
        public const int MacOSX = Platform.macOS;
        public const int Unix = Platform.Linux;
        public const int iOS = 3;
    }

    public static class OSType
    {
        public const int Windows = GMS2_OS_TYPE.Windows;
        public const int MacOSX = GMS2_OS_TYPE.MacOSX;
        /// <summary>
        /// OSX and MacOSX are the same value, so either name matches macOS.
        /// </summary>
        public const int OSX = GMS2_OS_TYPE.MacOSX;
        public const int Linux = GMS2_OS_TYPE.Unix;
    }

    public static class eOSType
    {
        public const int MSWin = GMS2_OS_TYPE.Windows;
        public const int Mac = GMS2_OS_TYPE.MacOSX;
        public const int iOS = GMS2_OS_TYPE.iOS;
    }

    public static class ePlatformOSTypes
    {
        public const int k_Windows = GMS2_OS_TYPE.Windows;
    }
}

namespace Core.CoreOS
{
    public static class ePlatformOSType
    {
        /// <summary>
        /// Inside namespace Core.CoreOS, System resolves to Core.CoreOS.System, not the .NET System
        /// namespace.
        /// </summary>
        public const int Windows = System.GMS2_OS_TYPE.Windows;
        public const int MacOS = System.GMS2_OS_TYPE.MacOSX;
        public const int Linux = System.GMS2_OS_TYPE.Unix;
    }

    public static class eOS
    {
        public const int Windows = System.GMS2_OS_TYPE.Windows;
    }

    public static class eOS_Type
    {
        public const int OS_WINDOWS = System.GMS2_OS_TYPE.Windows;
    }
}

namespace Core
{
    /// <summary>
    /// A different type from Core.CoreOS.System.eOSType despite the shared name, and it holds only
    /// Windows.
    /// </summary>
    public static class eOSType
    {
        public const int Windows = CoreOS.System.GMS2_OS_TYPE.Windows;
    }

    public static class OperatingSystem
    {
        public const int Windows = CoreOS.System.GMS2_OS_TYPE.Windows;
        public const int Mac = CoreOS.System.GMS2_OS_TYPE.MacOSX;
    }
}
