/*
 * OpenGL profile values for a Cocoa pixel format: legacy or 3.2 core.
 */
namespace Core.CoreOS.System.MacOS
{
    #region Public Enums

    public enum NSOpenGLProfile
    {
        VersionLegacy = 0x1000,
        Version3_2Core = 0x3200,
    }

    #endregion
}
