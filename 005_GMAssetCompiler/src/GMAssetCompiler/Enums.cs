namespace GMAssetCompiler
{
    /// <summary>
    /// Token and parse-node kinds. The lexer builds some tokens from numeric ids (GMLCompile's
    /// constants: '{' 11, '}' 12, the assignment operators 101..105 and 114..117, '(' 106,
    /// ')' 107, ',' 109, '[' 110, ']' 111, '.' 112) and GML2VM tests ++ and -- as 223 and 224,
    /// so those members keep these values. Names from other passes are aliases.
    /// </summary>
    public enum eToken
    {
        eEOF = 0, eError, eName, eNumber, eString, eVar, eGlobalVar, eIf, eThen, eElse, eWhile,
        eBegin = 11, eEnd = 12,
        eDo = 13, eUntil, eFor, eRepeat, eSwitch, eCase, eDefault, eBreak, eContinue, eReturn, eExit,
        eWith, eFunctionDecl, eNew, eDelete, eTry, eCatch, eFinally, eThrow, eEnum, eStatic, eGlobal,
        eRegion, eEndRegion, eQuote, eDoubleQuote, eCaseConstant,
        eBlock = 50, eFunction, eConstant, eVariable, eVariableSimple, eField, eLabel, eConditional,
        eNullCoalesce, eNot, eAnd, eOr, eXor, eLess, eLessEqual, eEqual, eNotEqual, eGreaterEqual,
        eGreater, ePlus, eMinus, eTime, eDivide, eDiv, eMod, eBitAnd, eBitOr, eBitXor, eBitShiftLeft,
        eBitShiftRight, eBitNegate,
        eAssign = 101, eAssignPlus = 102, eAssignMinus = 103, eAssignTimes = 104, eAssignDivide = 105,
        eOpen = 106, eClose = 107, eSepStatement = 108, eSepArgument = 109, eArrayOpen = 110,
        eArrayClose = 111, eDot = 112, eAssignNullCoalesce = 113, eAssignAnd = 114, eAssignOr = 115,
        eAssignXor = 116, eAssignMod = 117,
        eNullCoalesceAssign = eAssignNullCoalesce,
        eBaseArrayOpen = 130, eBaseArrayOpen2, eListArrayOpen, eMapArrayOpen, eGridArrayOpen,
        eStructArrayOpen, eByteArrayOpen, eUnsignedByteArrayOpen, eWordArrayOpen,
        eUnsignedWordArrayOpen, eDwordArrayOpen, eUnsignedDwordArrayOpen, eFloatArrayOpen,
        eDoubleArrayOpen,
        eArrayRef = 200, eBinary, eUnary, ePre, ePost, eCommaOperator, eDup,
        eToken_LocalVar, eToken_StaticVar,
        ePreOp = ePre, ePostOp = ePost,
        ePlusPlus = 223, eMinusMinus = 224,
        eInc = ePlusPlus, eDec = eMinusMinus,
    }

    /// <summary>Kind of value a TokenValue holds.</summary>
    public enum eKind
    {
        eNone, eNumber, eString, eConstant, eInt64, eScript,
    }

    /// <summary>
    /// VM value types, as the type nibble of an instruction word (GML2VM writes Double 0,
    /// Float 1, Int 2, Long 3, Bool 4, Variable 5, String 6; 15 is the short immediate form).
    /// </summary>
    public enum eVM_Type
    {
        eVMT_Double = 0, eVMT_Float = 1, eVMT_Int = 2, eVMT_Long = 3, eVMT_Bool = 4, eVMT_Variable = 5,
        eVMT_String = 6, eVMT_Instance = 7, eVMT_Delete = 8, eVMT_Undefined = 9, eVMT_UnsignedInt = 10,
        eVMT_Color = 11, eVMT_Error = 15,
    }

    /// <summary>Comparison kind carried in bits 8..11 of a compare instruction.</summary>
    public enum CompareKind
    {
        None = 0, Less = 1, LessEqual = 2, Equal = 3, NotEqual = 4, GreaterEqual = 5, Greater = 6,
    }

    /// <summary>Source language of a piece of code.</summary>
    public enum eScriptKind
    {
        GML = 0, JavaScript = 1, Function = 2,
    }

    /// <summary>What a compiled code entry belongs to.</summary>
    public enum CodeOwnerKind
    {
        None = 0, Script, Function, ObjectEvent, RoomCreationCode, InstanceCreationCode, Macro,
        TriggerCheckCode,
    }

    /// <summary>How a GML2CPP load record refers to its value.</summary>
    public enum LoadKind
    {
        Variable, Constant, String,
    }

    /// <summary>Room layer kinds (the number written for each layer).</summary>
    public enum LayerKind
    {
        Basic = 0, Background = 1, Instance = 2, Asset = 3, Tile = 4, Effect = 6,
    }

    /// <summary>Block kinds VM2JS tracks while it turns bytecode into JavaScript.</summary>
    public enum eVMCodeBlockType
    {
        eVMCBT_Normal, eVMCBT_IfBlock, eVMCBT_ThenBlock, eVMCBT_ElseBlock, eVMCBT_WhileBlock,
        eVMCBT_DoWhileBlock, eVMCBT_RepeatBlock, eVMCBT_ForwardBlock, eVMCBT_SwitchBlock,
        eVMCBT_CaseBlock, eVMCBT_AndBlock,
    }

    /// <summary>
    /// Shader languages. The first five follow the numbering of the project's shader "type"
    /// field; the other names are the targets' spellings.
    /// </summary>
    public enum eShaderType
    {
        None = 0, GLSLES = 1, GLSL = 2, HLSL11 = 3, PSSL = 4, HLSL9 = 5, CG = 6, CG_PS3 = 7, GXM = 8,
        PVR = 9, DIRECT_X = 10,
        GLSL_ES = GLSLES, Cg = CG, HLSL = HLSL11,
    }

    /// <summary>How IFF lays out a chunk's body.</summary>
    [System.Flags]
    public enum IFFChunkType
    {
        None = 0, AlignedStart = 1, OffsetStart = 2, Linear = 4, Shared = 8, Trailing = 16,
    }
}

namespace FileTransfer
{
    /// <summary>
    /// VM opcodes (the high byte of an instruction word). Opcodes with bit 64 carry an operand
    /// word; GML2VM writes dup as 134, call as 217, break as 255 and pushi as 132.
    /// </summary>
    public enum AssignOperator
    {
        None = 0,
        Convert = 0x07, Multiply = 0x08, Divide = 0x09, Remainder = 0x0A, Modulo = 0x0B, Add = 0x0C,
        Subtract = 0x0D, And = 0x0E, Or = 0x0F, Xor = 0x10, Negate = 0x11, Not = 0x12, ShiftLeft = 0x13,
        ShiftRight = 0x14, Compare = 0x15, Pop = 0x45, PopVariable = 0x46, PushImmediate = 0x84,
        Dup = 0x86, CallVariable = 0x99, Return = 0x9C, Exit = 0x9D, PopDiscard = 0x9E, Branch = 0xB6,
        BranchTrue = 0xB7, BranchFalse = 0xB8, PushEnv = 0xBA, PopEnv = 0xBB, Push = 0xC0,
        PushLocal = 0xC1, PushGlobal = 0xC2, PushBuiltin = 0xC3, PushVariable = 0xC4, Call = 0xD9,
        Break = 0xFF,
    }
}

namespace GMAssetCompiler
{
    /// <summary>Object event types (the index into an object's event lists).</summary>
    public enum EventType
    {
        Create, Destroy, Alarm, Step, Collision, Keyboard, Mouse, Other, Draw, KeyPress, KeyRelease,
        Trigger, CleanUp, Gesture, PreCreate,
    }
}
