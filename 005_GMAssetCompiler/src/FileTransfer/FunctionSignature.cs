/*
 * Models a callable function's signature: its name as given, that name with "@@" removed, the C++
 * function name, a return type and an ordered list of named, typed arguments. The string
 * constructor fills these by parsing a compact type spec such as "f|x,i|...", which separates
 * fields with '|' and names from type codes with ','. ParseType maps each single-letter code to an
 * eVM_Type. BuildCppSignature then renders a C++ declaration string from the stored fields, using
 * GML2CPP.GetCppType for each type.
 */
using GMAssetCompiler;
using System.Collections.Generic;
using System.Text;

namespace FileTransfer;

internal sealed class FunctionSignature 
{
    private string origGmlName;

    private string gmlName;

    private eVM_Type retType;

    /// <summary>
    /// Ordered name/type pairs; a "..." entry marks variadic input and carries eVMT_Error as its
    /// type.
    /// </summary>
    private List<KeyValuePair<string, eVM_Type>> args;

    private string cppName;

    /// <summary>
    /// Only the string constructor sets this to true, and only when it sees a "..." segment.
    /// </summary>
    private bool varArgs;

    public string OrigGMLName
    {
        get
        {
            return origGmlName;
        }
        set
        {
            origGmlName = value;
        }
    }

    public string GMLName
    {
        get
        {
            return gmlName;
        }
        set
        {
            gmlName = value;
        }
    }

    public eVM_Type RetType
    {
        get
        {
            return retType;
        }
        set
        {
            retType = value;
        }
    }

    public List<KeyValuePair<string, eVM_Type>> Args
    {
        get
        {
            return args;
        }
        set
        {
            args = value;
        }
    }

    public string CPPName
    {
        get
        {
            return cppName;
        }
        set
        {
            cppName = value;
        }
    }

    public bool VarArgs
    {
        get
        {
            return varArgs;
        }
        set
        {
            varArgs = value;
        }
    }

    public FunctionSignature(string name, string cppFunctionName, string typeSpec)
    {
        OrigGMLName = name;
        // The "@@" marker is stripped from every position, so "@@foo" becomes "foo", while
        // OrigGMLName keeps "@@foo".
        GMLName = name.Replace("@@", "");
        CPPName = cppFunctionName;
        RetType = eVM_Type.eVMT_Error;
        Args = [];
        // A null or empty spec leaves RetType as eVMT_Error and Args empty.
        if (!string.IsNullOrEmpty(typeSpec))
        {
            string[] array = typeSpec.Split('|');
            // The first segment is always the return type. For "f|x,i|...", RetType is Float, then
            // Args gets ("x", Int) and ("...", eVMT_Error), and VarArgs becomes true.
            RetType = ParseType(array[0]);
            for (int i = 1; i < array.Length; i++)
            {
                string[] array2 = array[i].Split(',');
                // A segment with no comma is kept only if it is exactly "..."; any other such
                // segment, and any segment with two or more commas, is dropped without error.
                if (array2.Length == 1)
                {
                    if (array2[0] == "...")
                    {
                        Args.Add(new KeyValuePair<string, eVM_Type>(array2[0], eVM_Type.eVMT_Error));
                        VarArgs = true;
                    }
                } else if (array2.Length == 2)
                {
                    eVM_Type value = ParseType(array2[1]);
                    Args.Add(new KeyValuePair<string, eVM_Type>(array2[0], value));
                }
            }
        }
    }

    /// <summary>
    /// The match is case-sensitive. Unknown codes fall through to eVMT_Error, the same result as
    /// "v". Both "O" and "S" yield eVMT_Instance.
    /// </summary>
    private eVM_Type ParseType(string code)
    {
        eVM_Type result = eVM_Type.eVMT_Error;
        switch (code)
        {
            case "f":
                {
                    result = eVM_Type.eVMT_Float;
                    break;
                }
            case "c":
                {
                    result = eVM_Type.eVMT_Color;
                    break;
                }
            case "s":
                {
                    result = eVM_Type.eVMT_String;
                    break;
                }
            case "l":
                {
                    result = eVM_Type.eVMT_Long;
                    break;
                }
            case "b":
                {
                    result = eVM_Type.eVMT_Bool;
                    break;
                }
            case "O":
                {
                    result = eVM_Type.eVMT_Instance;
                    break;
                }
            case "v":
                {
                    result = eVM_Type.eVMT_Error;
                    break;
                }
            case "u":
                {
                    result = eVM_Type.eVMT_UnsignedInt;
                    break;
                }
            case "d":
                {
                    result = eVM_Type.eVMT_Double;
                    break;
                }
            case "r":
                {
                    result = eVM_Type.eVMT_Variable;
                    break;
                }
            case "S":
                {
                    result = eVM_Type.eVMT_Instance;
                    break;
                }
            case "i":
                {
                    result = eVM_Type.eVMT_Int;
                    break;
                }
        }

        return result;
    }

    /// <summary>
    /// Takes the return type directly and parses nothing, so Args starts empty, VarArgs stays false
    /// and OrigGMLName is not assigned.
    /// </summary>
    public FunctionSignature(string name, string cppFunctionName, eVM_Type returnType)
    {
        GMLName = name;
        CPPName = cppFunctionName;
        RetType = returnType;
        Args = [];
    }

    /// <summary>
    /// Produces "&lt;ret&gt; &lt;CPPName&gt;( ... )", with "void" between the parentheses when
    /// there are no arguments.
    /// </summary>
    public string BuildCppSignature()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.AppendFormat("{0} {1}( ", GML2CPP.GetCppType(RetType), CPPName);
        if (Args.Count == 0)
        {
            stringBuilder.Append("void");
        } else
        {
            int num = 0;
            foreach (KeyValuePair<string, eVM_Type> arg in Args)
            {
                // Each argument after the first is preceded by ", ".
                if (num > 0)
                {
                    stringBuilder.Append(", ");
                }

                // The argument names "self" and "other" become fixed CInstance pointer parameters
                // whatever type is stored for them. "..." becomes a YYRValue pointer array. Any
                // other argument gets its mapped C++ type and an underscore-prefixed name, so
                // ("x", Int) renders as "<Int type> _x".
                switch (arg.Key)
                {
                    case "other":
                        {
                            stringBuilder.Append("CInstance* pOther");
                            break;
                        }
                    case "self":
                        {
                            stringBuilder.Append("CInstance* pSelf");
                            break;
                        }
                    case "...":
                        {
                            stringBuilder.Append(" YYRValue** _args ");
                            break;
                        }
                    default:
                        {
                            stringBuilder.AppendFormat("{0} _{1}", GML2CPP.GetCppType(arg.Value), arg.Key);
                            break;
                        }
                }

                num++;
            }
        }

        stringBuilder.Append(" )");
        return stringBuilder.ToString();
    }
}
