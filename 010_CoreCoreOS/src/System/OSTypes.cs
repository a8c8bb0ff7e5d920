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
        public const int OSX = GMS2_OS_TYPE.MacOSX;
        public const int Linux = GMS2_OS_TYPE.Unix;
    }

    public static class eOSType
    {
        public const int MSWin = GMS2_OS_TYPE.Windows;
        public const int Mac = GMS2_OS_TYPE.MacOSX;
        public const int Linux = GMS2_OS_TYPE.Unix;
        public const int iOS = GMS2_OS_TYPE.iOS;
    }

    public static class ePlatformOSTypes
    {
        public const int k_Windows = GMS2_OS_TYPE.Windows;
        public const int k_MacOSX = GMS2_OS_TYPE.MacOSX;
        public const int k_Linux = GMS2_OS_TYPE.Unix;
    }
}

namespace Core.CoreOS
{
    public static class ePlatformOSType
    {
        public const int Windows = System.GMS2_OS_TYPE.Windows;
        public const int MacOS = System.GMS2_OS_TYPE.MacOSX;
        public const int Linux = System.GMS2_OS_TYPE.Unix;
    }

    public static class eOS
    {
        public const int Windows = System.GMS2_OS_TYPE.Windows;
        public const int MacOS = System.GMS2_OS_TYPE.MacOSX;
        public const int Linux = System.GMS2_OS_TYPE.Unix;
    }

    public static class eOS_Type
    {
        public const int OS_WINDOWS = System.GMS2_OS_TYPE.Windows;
        public const int OS_MACOSX = System.GMS2_OS_TYPE.MacOSX;
        public const int OS_LINUX = System.GMS2_OS_TYPE.Unix;
    }
}

namespace Core
{
    public static class eOSType
    {
        public const int Windows = CoreOS.System.GMS2_OS_TYPE.Windows;
        public const int MacOSX = CoreOS.System.GMS2_OS_TYPE.MacOSX;
        public const int Linux = CoreOS.System.GMS2_OS_TYPE.Unix;
    }

    public static class OperatingSystem
    {
        public const int Windows = CoreOS.System.GMS2_OS_TYPE.Windows;
        public const int Mac = CoreOS.System.GMS2_OS_TYPE.MacOSX;
        public const int Linux = CoreOS.System.GMS2_OS_TYPE.Unix;
    }
}
