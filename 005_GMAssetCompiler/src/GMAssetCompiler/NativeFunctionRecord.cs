using System.Runtime.InteropServices;

namespace GMAssetCompiler
{
    /// <summary>
    /// A function the native script compiler lists: decorated and undecorated name indexes,
    /// code offset, argument, local and static counts, and flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeFunctionRecord
    {
        public int NameIndex;
        public int UndecoratedNameIndex;
        public long Offset;
        public int NumArguments;
        public int NumLocals;
        public int NumStatics;
        public int Flags;
    }
}
