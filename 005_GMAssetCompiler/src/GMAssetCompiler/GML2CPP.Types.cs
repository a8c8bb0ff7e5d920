/*
 * Gives the C++ type name that generated code uses for each VM value type, through a fixed lookup
 * with a generic fallback.
 */
namespace GMAssetCompiler
{
    internal sealed partial class GML2CPP
    {
        /// <summary>The C++ type the runner uses for a value of this VM type (eVMT_Error is void).</summary>
        public static string GetCppType(eVM_Type type)
        {
            switch (type)
            {
                case eVM_Type.eVMT_Double: return "double";
                case eVM_Type.eVMT_Float: return "float";
                case eVM_Type.eVMT_Int: return "int";
                case eVM_Type.eVMT_UnsignedInt: return "unsigned int";
                // Long maps to int64, which matches the (int64) casts that
                // GenerateVariableReference adds for eVMT_Long reads.
                case eVM_Type.eVMT_Long: return "int64";
                case eVM_Type.eVMT_Bool: return "bool";
                case eVM_Type.eVMT_String: return "const char*";
                case eVM_Type.eVMT_Instance: return "CInstance*";
                case eVM_Type.eVMT_Error: return "void";
                // eVMT_Variable and any other unlisted type land here, so untyped values are
                // declared as YYRValue.
                default: return "YYRValue";
            }
        }
    }
}
