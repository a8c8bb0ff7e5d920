using System;
using System.Runtime.InteropServices;

namespace GMAssetCompiler
{
    /// <summary>
    /// What the native JavaScript compiler hands back: an error code and messages, or the
    /// bytecode with its debug lines, strings, variable and function patches and functions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeCompileResult
    {
        public int ErrorCode;
        public int ErrorCount;
        public IntPtr Errors;
        public IntPtr Code;
        public int CodeSize;
        public IntPtr DebugInfo;
        public int DebugInfoSize;
        public IntPtr Strings;
        public int StringCount;
        public IntPtr VariablePatches;
        public int VariablePatchCount;
        public IntPtr FunctionPatches;
        public int FunctionPatchCount;
        public IntPtr Functions;
        public int FunctionCount;
    }

    /// <summary>A patch site in native bytecode: the name's index, its kind and the offset.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativePatchRecord
    {
        public int NameIndex;
        public int Kind;
        public long Offset;
    }

    /// <summary>Reads the UTF-8 strings the native compiler returns.</summary>
    public sealed class UTF8Marshaler
    {
        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return pNativeData == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(pNativeData);
        }
    }
}
