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
        public int int_0;
        public int int_1;
        public long long_0;
        public int int_2;
        public int int_3;
        public int int_4;
        public int int_5;

        /// <summary>The decorated name's index (int_0).</summary>
        public int NameIndex => int_0;
    }
}
