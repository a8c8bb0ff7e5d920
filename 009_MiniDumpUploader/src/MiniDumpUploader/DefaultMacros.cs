/*
 * Holds the folder name used to build the default queue file path.
 */
namespace MiniDumpUploader
{
    public static class DefaultMacros
    {
        public const string ProgramDirName = @"GameMakerStudio2";
    }
}
