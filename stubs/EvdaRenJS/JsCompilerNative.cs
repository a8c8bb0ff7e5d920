// Stand-in for the native JavaScript script compiler (the EvdaRenJS library, not to be had):
// every parse and compile answers with one error saying that JavaScript scripts are not
// supported, in the result layout the compiler reads. Built into 005_GMAssetCompiler.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GMAssetCompiler
{
    internal static class JsCompilerNative
    {
        private const string Message = "JavaScript scripts need the native JavaScript compiler, which is not available";

        /// <summary>A result block holding ErrorCode 1 and the one message (kept for the process).</summary>
        private static IntPtr ErrorResult(string scriptName)
        {
            byte[] text = Encoding.UTF8.GetBytes(string.Format("{0} : {1}", scriptName, Message) + "\0");
            IntPtr textPtr = Marshal.AllocHGlobal(text.Length);
            Marshal.Copy(text, 0, textPtr, text.Length);
            IntPtr list = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(list, textPtr);
            NativeCompileResult result = new NativeCompileResult { ErrorCode = 1, ErrorCount = 1, Errors = list };
            IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf<NativeCompileResult>());
            Marshal.StructureToPtr(result, block, false);
            return block;
        }

        public static IntPtr EvdaRenJS_Parse(string code, string scriptName, string name)
        {
            return ErrorResult(scriptName);
        }

        public static void EvdaRenJS_Compile(IntPtr parsed, bool isScript)
        {
        }
    }
}
