/*
 * Compiles a rewritten GML token tree into word-based bytecode in VMB, keeping a compile-time
 * TypeStack that mirrors what each emitted sequence leaves on the VM operand stack so Convert
 * instructions can be inserted where an operator or store needs another type. Names resolved later
 * (strings, variables, functions, objects) are interned into static tables shared by every
 * instance, and each use records its buffer offset in VarPatches, FuncPatches, StringPatches or
 * ObjectPatches. Initialize rewrites the script's tree and enters CompileProgram, which descends
 * through CompileStatement and CompileExpression; forward jumps go through JumpLabel patch lists.
 * Cleanup instead runs a native JavaScript compiler and copies its code, strings, debug info and
 * patch records into the same tables, and DisassembleInstruction turns emitted words back into
 * text for verbose output.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Compiler.Core;
using CurveHandles;
using App.Ini;
using MemberDefinitions;
using Nintendo3DSAndUapTargets;
using FileTransfer;
using App.Ini.Model;
using App.Json;
using Lookup;
using App.ProjectFiles;

namespace GMAssetCompiler
{
	internal sealed class GML2VM : GmlTokenRewriter
	{
		public long OutputBase { get; set; }

		public Stack<bool> VariableExpressionStack { get; set; }

		/// <summary>
		/// Scope attached to each variable patch; GetInstanceType derives it from a compile-time
		/// instance id, and Cleanup derives it from a native patch kind.
		/// </summary>
		public enum EVariableType
		{
			EGLOBAL,
			EINSTANCE,
			ELOCAL,
			EARGUMENT,
			ESTATIC,
			EUNKNOWN
		};

		/// <summary>
		/// Compile-time mirror of the VM operand stack: expression compilers push the type their
		/// code leaves, and consumers pop it to decide whether a Convert is needed, so a push
		/// without a matching pop here desynchronises every later conversion decision.
		/// </summary>
		public Stack<eVM_Type> TypeStack { get; set; }
		/// <summary>
		/// Continue targets, innermost on top: a loop's repeat point, a with statement's PopEnv
		/// label, or a switch's ContinueEnd label when the switch sits inside a loop.
		/// </summary>
		public Stack<JumpLabel> LoopEnv { get; set; }
		/// <summary>
		/// Break targets, innermost on top; CompileBreak bumps BreakCount on the label so
		/// CompileWith knows whether it needs its environment clean-up path.
		/// </summary>
		public Stack<JumpLabel> LoopEndEnv { get; set; }
		/// <summary>
		/// Flat list of (bytecode offset, source index) pairs built by AddDebugInfo; LastDebugInfo
		/// holds the list index of the newest pair's offset, or -1 when there is none yet.
		/// </summary>
		public List<int> DebugInfo { get; set; }
		public int LastDebugInfo { get; set; }

		/// <summary>
		/// Runtime function that exit and return must call before leaving; CompileTryProtect sets
		/// it around try and catch bodies and restores the previous value, so nested try blocks see
		/// the innermost one.
		/// </summary>
		public string FuncCallBeforeReturn { get; set; }
		/// <summary>
		/// True while compiling a static block or a function declared with the static id;
		/// CompileFunction binds method() to the immediate -16 instead of -1 when it is set.
		/// </summary>
		public bool IsStatic { get; set; }

		/// <summary>
		/// Process-wide interning table: Strings holds each distinct name once and StringsDict maps
		/// it back to its index, so the same index is emitted wherever a name recurs, in any script
		/// compiled by any instance.
		/// </summary>
		public static Dictionary<string, int> StringsDict { get; set; }
		public static List<string> Strings { get; set; }
		/// <summary>
		/// Offsets of string-constant operands, each taken after the opcode word and before its
		/// 4-byte index is written.
		/// </summary>
		public static List<long> StringPatches { get; set; }

		/// <summary>
		/// One use of a variable name: the buffer offset of its operand and the scope it resolves
		/// in. An offset of -1, as written by the constructor, registers a name with no code site.
		/// </summary>
		public struct VariablePatch
		{
			public long Offset;
			public EVariableType VariableType;
			public VariablePatch(long offset, EVariableType variableType) { Offset = offset; VariableType = variableType; }
		};

		/// <summary>
		/// Variable uses keyed by the name's index in Strings, so every occurrence of one name
		/// collects in one list.
		/// </summary>
		public Dictionary<int, List<VariablePatch>> VarPatches { get; set; }
		/// <summary>
		/// Function-name uses keyed by string index; each entry is the offset of the operand that
		/// holds that index.
		/// </summary>
		public Dictionary<int, List<long>> FuncPatches { get; set; }

		public struct VariableSlotKey
		{
			public int Index;
			public EVariableType VariableType;
			public int Depth;

			public VariableSlotKey(int index, EVariableType variableType, int depth)
			{
				Index = index;
				VariableType = variableType;
				Depth = depth;
			}
		}

		public Dictionary<VariableSlotKey, int> VariableSlots;
		/// <summary>
		/// Names declared with var in the function body being compiled; CompileFunction swaps it
		/// for the nested function's table and back, and CompileArrayReference uses it to turn a -6
		/// id into a local one.
		/// </summary>
		public Dictionary<string, string> LocalNames { get; set; }
		/// <summary>
		/// Distinct string indices of object names in first-use order; AddObjectPatch returns a
		/// position in this list, not a string index.
		/// </summary>
		public static List<int> ObjectStringEntry { get; set; }
		public static List<long> ObjectPatches { get; set; }

		/// <summary>
		/// Runs once per process, so the string and object tables keep growing across every script
		/// compiled.
		/// </summary>
		static GML2VM()
		{
			Strings = new List<string>();
			StringsDict = new Dictionary<string, int>();
			StringPatches = new List<long>();
			ObjectStringEntry = new List<int>();
			ObjectPatches = new List<long>();
		}

		/// <summary>
		/// Per-script state starts empty for each instance, while the string table it adds to is
		/// shared.
		/// </summary>
		public GML2VM()
		{
			TypeStack    = new Stack<eVM_Type>();
			LoopEnv      = new Stack<JumpLabel>();
			LoopEndEnv   = new Stack<JumpLabel>();
			VariableExpressionStack = new Stack<bool>();
			VarPatches   = new Dictionary<int, List<VariablePatch>>();
			FuncPatches  = new Dictionary<int, List<long>>();
			ArgumentNames = new Dictionary<string, string>();
			DebugInfo    = new List<int>();
			LocalNames  = new Dictionary<string, string>();

			LastDebugInfo = -1;
			FuncCallBeforeReturn = null;

			// The three names registered here get a VariablePatch with offset -1, so they are
			// present in VarPatches with the listed scope even if the script never references
			// them.
			int str = AddString("prototype");
			if (!VarPatches.TryGetValue(str, out List<VariablePatch> listV))
			{
				listV = new List<VariablePatch>();
				VarPatches.Add(str, listV);
			}
			VariablePatch member = new VariablePatch(-1, EVariableType.EINSTANCE);
			listV.Add(member);

			str = AddString("@@array@@");
			if (!VarPatches.TryGetValue(str, out listV))
			{
				listV = new List<VariablePatch>();
				VarPatches.Add(str, listV);
			}
			member = new VariablePatch(-1, EVariableType.EINSTANCE);
			listV.Add(member);

			str = AddString("arguments");
			if (!VarPatches.TryGetValue(str, out listV))
			{
				listV = new List<VariablePatch>();
				VarPatches.Add(str, listV);
			}
			member = new VariablePatch(-1, EVariableType.ELOCAL);
			listV.Add(member);
		}
		/// <summary>
		/// Returns the existing index for a known string, else appends it: on an empty table "x"
		/// gives 0, "y" gives 1, and "x" again gives 0.
		/// </summary>
		private int AddString(string str)
		{
			if (!StringsDict.TryGetValue(str, out int num))
			{
				num = Strings.Count;
				Strings.Add(str);
				StringsDict.Add(str, num);
			}
			return num;
		}
		/// <summary>
		/// Must be called after the opcode word and before the operand, because it records the
		/// current position as the operand's offset.
		/// </summary>
		private int AddStringPatch(string str)
		{
			int num = AddString(str);
			StringPatches.Add(VMB.Buffer.Position);
			return num;
		}
		/// <summary>
		/// Like AddStringPatch, the recorded position is the operand's offset, so callers write the
		/// opcode word first and the combined index and flags right after.
		/// </summary>
		private int AddVarPatch(string str, EVariableType variableType)
		{
			int num = AddString(str);
			if (!VarPatches.TryGetValue(num, out List<VariablePatch> list))
			{
				list = new List<VariablePatch>();
				VarPatches.Add(num, list);
			}
			VariablePatch member = new VariablePatch(VMB.Buffer.Position, variableType);
			list.Add(member);
			return num;
		}
		/// <summary>
		/// Records Position + offset. Callers that have not yet written the 4-byte instruction word
		/// use the default 4 so the entry lands on the operand that follows it, as in
		/// EmitInstruction_Function and the function-reference pushes.
		/// </summary>
		private int AddFuncPatch(string str, int offset = 4)
		{
			int num = AddString(str);
			if (!FuncPatches.TryGetValue(num, out List<long> list))
			{
				list = new List<long>();
				FuncPatches.Add(num, list);
			}
			list.Add(VMB.Buffer.Position + offset);
			return num;
		}
		/// <summary>
		/// Interns the name, adds its string index to ObjectStringEntry once, and records the
		/// current position; the return value is the entry's position in ObjectStringEntry.
		/// </summary>
		private int AddObjectPatch(string str)
		{
			int num = AddString(str);
			int num2 = ObjectStringEntry.IndexOf(num);
			if (num2 == -1)
			{
				num2 = ObjectStringEntry.Count;
				ObjectStringEntry.Add(num);
			}
			ObjectPatches.Add(VMB.Buffer.Position);
			return num2;
		}
		/// <summary>
		/// Break-family words carry a sub-code in the low 16 bits; BytecodeName shows the mnemonic
		/// for each sub-code used here, e.g. 65534 prints as pushaf and 65532 as pushac.
		/// </summary>
		private void EmitInstruction_Break(ushort breakInfo)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(255, 15) | breakInfo });
		}
		/// <summary>
		/// One word with the operator in the high byte and a single type in the next byte, no
		/// operand.
		/// </summary>
		private void EmitInstruction(AssignOperator op, eVM_Type type)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, (int)type) });
		}
		/// <summary>
		/// The low bits hold count - 1, so the default count of 1 writes 0 and EmitDup(Int, 5)
		/// writes 4.
		/// </summary>
		private void EmitDup(eVM_Type type, int count = 1)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(134, (int)type) | count - 1 });
		}
		/// <summary>
		/// Bit 15 marks the swap form; offset takes 4 bits starting at bit 11 and size the low 11
		/// bits. E.g. size 4, offset 5 gives 32768 | 10240 | 4 = 43012; larger values are cut by
		/// the masks, which is why CompileFunctionCall reports counts over 2047.
		/// </summary>
		private void EmitDupSwap(eVM_Type type, int size, int offset)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(134, (int)type) | 32768 | (offset & 15) << 11 | size & 2047 });
		}
		/// <summary>
		/// Both types share one byte as two nibbles; binary operators also use this form with the
		/// right operand's type first and the left's second.
		/// </summary>
		private void EmitInstruction_Convert(AssignOperator op, eVM_Type fromType, eVM_Type toType)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, ByteBuffer.PackNibblePair((int)fromType, (int)toType)) });
		}
		/// <summary>
		/// Same as the two-type form with the CompareKind in the third byte, used by every
		/// comparison emitted here.
		/// </summary>
		private void EmitInstruction_Convert(AssignOperator op, eVM_Type fromType, eVM_Type toType, CompareKind compareKind)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackThreeBytes((int)op, ByteBuffer.PackNibblePair((int)fromType, (int)toType), (int)compareKind) });
		}
		/// <summary>
		/// The second byte of these immediate-operand words is the literal tag these helpers pair
		/// with their operand: 0 double, 1 float, 2 int, 3 long, 4 bool, 5 variable, 6 string. The
		/// operand bytes follow the word directly.
		/// </summary>
		private void EmitInstruction_Double(AssignOperator op, double doub)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 0) });
			BinaryIO.WriteDouble(VMB.Buffer, doub);
		}
		private void EmitInstruction_Float(AssignOperator op, float flt)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 1) });
			BinaryIO.WriteSingle(VMB.Buffer, flt);
		}
		private void EmitInstruction_Int64(AssignOperator op, long val)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 3) });
			BinaryIO.WriteInt64(VMB.Buffer, val);
		}
		private void EmitInstruction_Int32(AssignOperator op, int val)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 2) });
			BinaryIO.WriteInt32(VMB.Buffer, val);
		}
		private void EmitInstruction_Bool(AssignOperator op, bool b)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 4) });
			BinaryIO.WriteBoolean(VMB.Buffer, b);
		}
		/// <summary>
		/// The operand is the string's table index, and its offset goes into StringPatches.
		/// </summary>
		private void EmitInstruction_String(AssignOperator op, string str)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 6) });
			int index = AddStringPatch(str);
			BinaryIO.WriteInt32(VMB.Buffer, index);
		}
		private void EmitInstruction_Variable(AssignOperator op, int val)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, 5) });
			BinaryIO.WriteInt32(VMB.Buffer, val);
		}
		private void EmitInstruction_VariableMask(AssignOperator op, int val, eVM_Type valueType)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, ByteBuffer.PackNibblePair(5, (int)valueType)) });
			BinaryIO.WriteInt32(VMB.Buffer, val);
		}
		private void EmitInstruction_VariableMask(AssignOperator op, int val, eVM_Type valueType, eVM_Type targetType)
		{
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes((int)op, ByteBuffer.PackNibblePair((int)targetType, (int)valueType)) });
			BinaryIO.WriteInt32(VMB.Buffer, val);
		}
		/// <summary>
		/// The argument count sits in the low 16 bits of a word with opcode 217 and tag 2; the
		/// operand is the function name's string index, which DisassembleInstruction prints between
		/// dollar signs.
		/// </summary>
		private void EmitInstruction_Function(string str, int argCount)
		{
			int num = AddFuncPatch(str, 4);
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(217, 2) | argCount & 65535 });
			BinaryIO.WriteInt32(VMB.Buffer, num);
		}
		/// <summary>
		/// An unmarked label gets a zero-offset branch and the word's position is added to its
		/// patch list for later fix-up; a marked label's offset is relative to this word's start,
		/// e.g. a label at 0x40 reached from 0x100 encodes -0xC0.
		/// </summary>
		private void Emit_InstrWithLabel(AssignOperator op, JumpLabel goto_label)
		{
			if (!goto_label.Marked)
			{
				goto_label.Patches.Add((int)VMB.Buffer.Position);
				VMB.WriteBytes(new int[] { ByteBuffer.EncodeBranchWord((int)op, 0) });
				return;
			}
			long position = goto_label.Address - VMB.Buffer.Position;
			VMB.WriteBytes(new int[] { ByteBuffer.EncodeBranchWord((int)op, (int)position) });
		}
		/// <summary>
		/// When the newest pair already sits at the current offset its source index is overwritten,
		/// so several tokens starting at one offset keep only the last index; otherwise a new pair
		/// is appended.
		/// </summary>
		private void AddDebugInfo(int lineInfo)
		{
			int position = (int)VMB.Buffer.Position;
			if (LastDebugInfo >= 0 && DebugInfo[LastDebugInfo] == position)
			{
				DebugInfo[LastDebugInfo + 1] = lineInfo;
			}
			else if (LastDebugInfo < 0 || DebugInfo[LastDebugInfo] != position || DebugInfo[LastDebugInfo + 1] != lineInfo)
			{
				LastDebugInfo = DebugInfo.Count;
				DebugInfo.Add(position);
				DebugInfo.Add(lineInfo);
			}
		}
		//
		// Emit instructions 
		//
		private void CompileConstant(GMLToken token)
		{
			// Whole numbers use the smallest form: within 16 bits an immediate word (opcode 132,
			// value in the low 16 bits), within 32 bits an Int32 operand, otherwise Int64;
			// fractional values use a double. E.g. 5 gives an immediate Int, 70000 an Int32, 5e9
			// an Int64 and 2.5 a Double.
			switch (token.Value.Kind)
			{
				case eKind.eNone:
					ReportError("None constant token", token);
					TypeStack.Push(eVM_Type.eVMT_Error);
					break;

				case eKind.eNumber:
					double num = (double)((long)token.Value.ValueI);
					// Booleans, flagged or spelled true or false, are emitted as the same
					// immediate word but tracked as Bool, so later operators convert them as Bool.
					if (!token.Value.IsBool && !(token.Text == "true") && !(token.Text == "false"))
					{
						if (num == token.Value.ValueI)
						{
							long l = (long)num;
							if (l <= 2147483647L && l >= -2147483648L)
							{
								if (l <= 32767L && l >= -32768L)
								{
									VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | (int)(l & 65535L) });
									TypeStack.Push(eVM_Type.eVMT_Int);
									break;
								}
								EmitInstruction_Int32(AssignOperator.Push, (int)l);
								TypeStack.Push(eVM_Type.eVMT_Int);
								break;
							}
							EmitInstruction_Int64(AssignOperator.Push, l);
							TypeStack.Push(eVM_Type.eVMT_Long);
							break;
						}
						EmitInstruction_Double(AssignOperator.Push, token.Value.ValueI);
						TypeStack.Push(eVM_Type.eVMT_Double);
						break;
					}
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | (int)((long)num & 65535L) });
					TypeStack.Push(eVM_Type.eVMT_Bool);
					break;
				case eKind.eString:
					EmitInstruction_String(AssignOperator.Push, token.Value.ValueS);
					TypeStack.Push(eVM_Type.eVMT_String);
					break;
				case eKind.eConstant:
					ReportError("invalid constant", token);
					TypeStack.Push(eVM_Type.eVMT_Error);
					break;
				case eKind.eInt64:
					{
						long val2 = token.Value.ValueL;
						EmitInstruction_Int64(AssignOperator.Push, val2);
						TypeStack.Push(eVM_Type.eVMT_Long);
						break;
					}
				case eKind.eScript:
					{
						// A script constant becomes an Int32 push whose operand is the script
						// name's string index; AddFuncPatch runs before the 4-byte word is
						// written, so its default offset lands on that operand.
						int num2 = AddFuncPatch(token.Value.ValueS, 4);
						EmitInstruction_Int32(AssignOperator.Push, num2);
						TypeStack.Push(eVM_Type.eVMT_Int);
						break;
					}
			}
		}

		/// <summary>
		/// Coerces the left operand, already compiled and still on top, for the operator at
		/// Children[index] before the right operand is compiled: / makes it Double unless it is
		/// Double or Variable, arithmetic turns Bool into Int, logical operators force Bool,
		/// bitwise ones keep Int, widen Variable, Double and Long to Long and turn others into Int,
		/// and shifts always use Long.
		/// </summary>
		private void CompileExpressionPart2(GMLToken token, int index)
		{
			eVM_Type top = TypeStack.Peek();
			switch (token.Children[index].Token)
			{
				case eToken.eDivide:
					if (top == eVM_Type.eVMT_Double || top == eVM_Type.eVMT_Variable)
						break;
					TypeStack.Pop();
					EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Double);
					TypeStack.Push(eVM_Type.eVMT_Double);
					break;
				case eToken.ePlus:
				case eToken.eMinus:
				case eToken.eTime:
				case eToken.eDiv:
				case eToken.eMod:
					if (top != eVM_Type.eVMT_Bool)
						break;
					TypeStack.Pop();
					EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Int);
					TypeStack.Push(eVM_Type.eVMT_Int);
					break;
				case eToken.eAnd:
				case eToken.eOr:
				case eToken.eXor:
					if (top == eVM_Type.eVMT_Bool)
						break;
					TypeStack.Pop();
					EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Bool);
					TypeStack.Push(eVM_Type.eVMT_Bool);
					break;
				case eToken.eBitOr:
				case eToken.eBitAnd:
				case eToken.eBitXor:
					if (top == eVM_Type.eVMT_Int)
						break;
					TypeStack.Pop();
					if (top != eVM_Type.eVMT_Variable && top != eVM_Type.eVMT_Double && top != eVM_Type.eVMT_Long)
					{
						EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Int);
						TypeStack.Push(eVM_Type.eVMT_Int);
						break;
					}
					if (top != eVM_Type.eVMT_Long)
						EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Long);
					TypeStack.Push(eVM_Type.eVMT_Long);
					break;
				case eToken.eBitShiftLeft:
				case eToken.eBitShiftRight:
					TypeStack.Pop();
					if (top != eVM_Type.eVMT_Long)
						EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Long);
					TypeStack.Push(eVM_Type.eVMT_Long);
					break;
			}
		}
		/// <summary>
		/// Ranks operand types for choosing a binary result: 8 for Double and Long, 12 for
		/// Variable, 4 for Float, Int, Bool and String, 0 for anything else such as Error.
		/// </summary>
		private int TypeStackGet(eVM_Type type)
		{
			int result = 0;
			switch (type)
			{
				case eVM_Type.eVMT_Double:
					result = 8;
					break;
				case eVM_Type.eVMT_Float:
					result = 4;
					break;
				case eVM_Type.eVMT_Int:
					result = 4;
					break;
				case eVM_Type.eVMT_Long:
					result = 8;
					break;
				case eVM_Type.eVMT_Bool:
					result = 4;
					break;
				case eVM_Type.eVMT_Variable:
					result = 12;
					break;
				case eVM_Type.eVMT_String:
					result = 4;
					break;
			}
			return result;
		}
		/// <summary>
		/// Children alternate operand, operator, operand, so operators sit at odd indices and each
		/// right operand at the index after its operator.
		/// </summary>
		private void CompileBinary(GMLToken token)
		{
			CompileExpression(token.Children[0]);
			CompileExpressionPart2(token, 1);
			// Short-circuit code is used only when the ShortCircuit option is on and every
			// operator is && or ||; the first other operator clears the flag and ends the scan,
			// and the two flags record which of the two kinds occur.
			bool short_Circuit = Program.ShortCircuit;
			bool xored_And = false;
			bool xored_Or = false;
			for (int j = 1; short_Circuit && j < token.Children.Count; j += 2)
			{
				eToken op = token.Children[j].Token;
				short_Circuit = op == eToken.eAnd || op == eToken.eOr;
				xored_And |= op == eToken.eAnd;
				xored_Or |= op == eToken.eOr;
			}
			if (short_Circuit)
			{
				JumpLabel label = new JumpLabel("End", VMB);
				JumpLabel label2 = new JumpLabel("False", VMB);
				JumpLabel label3 = new JumpLabel("True", VMB);

				// Each operand is made Bool before its test: && jumps to False when it is false,
				// || jumps to True when it is true. The last operand's Bool is the result when no
				// jump is taken.
				for (int iX = 1; iX < token.Children.Count; iX += 2)
				{
					eVM_Type operandType = TypeStack.Pop();
					if (operandType != eVM_Type.eVMT_Bool)
						EmitInstruction_Convert(AssignOperator.Convert, operandType, eVM_Type.eVMT_Bool);

					if (token.Children[iX].Token == eToken.eAnd)
						Emit_InstrWithLabel(AssignOperator.BranchFalse, label2);
					else
						Emit_InstrWithLabel(AssignOperator.BranchTrue, label3);

					CompileExpression(token.Children[iX + 1]);
				}
				eVM_Type lastType = TypeStack.Pop();
				if (lastType != eVM_Type.eVMT_Bool)
					EmitInstruction_Convert(AssignOperator.Convert, lastType, eVM_Type.eVMT_Bool);

				TypeStack.Push(eVM_Type.eVMT_Bool);
				// The fall-through path jumps over the constant blocks; the False block supplies
				// the constant 0 and the True block the constant 1, and both run on into End. Only
				// blocks whose operator kind appeared are emitted.
				if (xored_And)
				{
					Emit_InstrWithLabel(AssignOperator.Branch, label);
					label2.Mark(VMB.Buffer.Position);
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 15) | 0 });
				}
				if (xored_Or)
				{
					Emit_InstrWithLabel(AssignOperator.Branch, label);
					label3.Mark(VMB.Buffer.Position);
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 15) | 1 });
				}
				label.Mark(VMB.Buffer.Position);
				return;
			}
			// Each right operand is compiled and coerced, then both types are popped; the result
			// takes the type ranked higher by TypeStackGet, and on a tie the lower eVM_Type value.
			// E.g. Int (4) with Double (8) gives Double.
			for (int num = 1; num < token.Children.Count; num += 2)
			{
				CompileExpression(token.Children[num + 1]);
				CompileExpressionPart2(token, num);
				eVM_Type right = TypeStack.Pop();
				eVM_Type left = TypeStack.Pop();
				int right_Num = TypeStackGet(right);
				int left_Num = TypeStackGet(left);
				eVM_Type resultType = (right_Num > left_Num) ? right : left;
				if (right_Num == left_Num)
					resultType = (eVM_Type)Math.Min((int)right, (int)left);

				// Comparisons always leave Bool, whatever the operand types, and name the right
				// type before the left in the instruction.
				switch (token.Children[num].Token)
				{
					case eToken.eLess:
						EmitInstruction_Convert(AssignOperator.Compare, right, left, CompareKind.Less);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						break;
					case eToken.eLessEqual:
						EmitInstruction_Convert(AssignOperator.Compare, right, left, CompareKind.LessEqual);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						break;
					case eToken.eNotEqual:
						EmitInstruction_Convert(AssignOperator.Compare, right, left, CompareKind.NotEqual);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						break;
					case eToken.eGreaterEqual:
						EmitInstruction_Convert(AssignOperator.Compare, right, left, CompareKind.GreaterEqual);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						break;
					case eToken.eGreater:
						EmitInstruction_Convert(AssignOperator.Compare, right, left, CompareKind.Greater);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						break;
					case eToken.ePlus:
						EmitInstruction_Convert(AssignOperator.Add, right, left);
						TypeStack.Push(resultType);
						break;
					case eToken.eMinus:
						// For these operators a String operand forces a Double result, while +
						// keeps the ranked type, so String + String stays String.
						EmitInstruction_Convert(AssignOperator.Subtract, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eTime:
						EmitInstruction_Convert(AssignOperator.Multiply, right, left);
						TypeStack.Push(resultType);
						break;
					case eToken.eDivide:
						EmitInstruction_Convert(AssignOperator.Divide, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eDiv:
						EmitInstruction_Convert(AssignOperator.Remainder, right, left);
						if ((right == eVM_Type.eVMT_String && left != eVM_Type.eVMT_Variable) ||
							(left == eVM_Type.eVMT_String && left != eVM_Type.eVMT_Variable))
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eMod:
						EmitInstruction_Convert(AssignOperator.Modulo, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					// && and || only reach this switch when the short-circuit path was not taken,
					// and then share the bitwise instructions.
					case eToken.eOr:
					case eToken.eBitOr:
						EmitInstruction_Convert(AssignOperator.Or, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eAnd:
					case eToken.eBitAnd:
						EmitInstruction_Convert(AssignOperator.And, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eXor:
					case eToken.eBitXor:
						EmitInstruction_Convert(AssignOperator.Xor, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eBitShiftLeft:
						EmitInstruction_Convert(AssignOperator.ShiftLeft, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					case eToken.eBitShiftRight:
						EmitInstruction_Convert(AssignOperator.ShiftRight, right, left);
						if (right == eVM_Type.eVMT_String || left == eVM_Type.eVMT_String)
							resultType = eVM_Type.eVMT_Double;
						TypeStack.Push(resultType);
						break;
					// An = inside an expression is compiled as an equality test.
					case eToken.eAssign:
					case eToken.eEqual:
						EmitInstruction_Convert(AssignOperator.Compare, right, left, CompareKind.Equal);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						break;
					default:
						ReportError(string.Format("unknown operator {0}", token.Children[num].Text), token.Children[num]);
						TypeStack.Push(resultType);
						break;
				}
				// Stores the type of the result so far on the first operand token.
				token.Children[0].Type = TypeStack.Peek();
			}
		}
		/// <summary>
		/// ! turns any non-Bool into Bool and then emits Not; ~ widens Double, Float and Variable
		/// to Long and reuses the Not instruction on that type; unary minus turns Bool into Int
		/// before Negate. String or Error operands draw a warning for ! and an error for ~ and
		/// minus.
		/// </summary>
		private void CompileUnary(GMLToken token)
		{
			CompileExpression(token.Children[0]);
			eVM_Type top = TypeStack.Peek();
			switch ((eToken)token.Id)
			{
				case eToken.eNot:
					if (top == eVM_Type.eVMT_String || top == eVM_Type.eVMT_Error)
						ReportWarning("Unable to Not a string", token);
					if (top != eVM_Type.eVMT_Bool)
					{
						TypeStack.Pop();
						EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Bool);
						TypeStack.Push(eVM_Type.eVMT_Bool);
						top = eVM_Type.eVMT_Bool;
					}
					EmitInstruction(AssignOperator.Not, top);
					return;
				case eToken.eBitNegate:
					if (top == eVM_Type.eVMT_Double || top == eVM_Type.eVMT_Float || top == eVM_Type.eVMT_Variable)
					{
						TypeStack.Pop();
						EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Long);
						TypeStack.Push(eVM_Type.eVMT_Long);
						top = eVM_Type.eVMT_Long;
					}
					else if (top == eVM_Type.eVMT_String || top == eVM_Type.eVMT_Error)
					{
						ReportError("Unable to Negate a string", token);
					}
					EmitInstruction(AssignOperator.Not, top);
					return;
				case eToken.eMinus:
					if (top == eVM_Type.eVMT_Bool)
					{
						TypeStack.Pop();
						EmitInstruction_Convert(AssignOperator.Convert, top, eVM_Type.eVMT_Int);
						TypeStack.Push(eVM_Type.eVMT_Int);
						top = eVM_Type.eVMT_Int;
					}
					else if (top == eVM_Type.eVMT_String || top == eVM_Type.eVMT_Error)
					{
						ReportError("Unable to Negate a string", token);
					}
					EmitInstruction(AssignOperator.Negate, top);
					return;
			}
		}
		private void CompileTryProtect(GMLToken token)
		{
			JumpLabel label_V = new JumpLabel("VeryEnd", VMB);
			JumpLabel label = new JumpLabel("End", VMB);
			JumpLabel label_C = new JumpLabel("Catch", VMB);
			JumpLabel label_F = new JumpLabel("FinishCatch", VMB);
			JumpLabel label_Finally = new JumpLabel("Finally", VMB);
			JumpLabel label_FF = new JumpLabel("FinishFinally", VMB);

			long positionTryHook = VMB.Buffer.Position;
			EmitInstruction_Int32(AssignOperator.Push, -1);
			EmitInstruction_Convert(AssignOperator.Convert, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
			long positionTryFinally = VMB.Buffer.Position;
			EmitInstruction_Int32(AssignOperator.Push, -1);
			EmitInstruction_Convert(AssignOperator.Convert, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
			EmitInstruction_Function("@@try_hook@@", 2);
			EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
			// While the try body compiles, any exit or return calls @@try_unhook@@ first; the
			// previous value is put back afterwards.
			string before = FuncCallBeforeReturn;
			FuncCallBeforeReturn = "@@try_unhook@@";

			CompileStatement(token.Children[0]);
			FuncCallBeforeReturn = before;
			// With a catch, the end of the try body jumps to Finally. The catch entry expects the
			// caught value on the stack, stores it into the catch variable through CompileLValue,
			// unhooks, and runs the catch body with @@finish_catch@@ as the pre-return call.
			if (token.Children[1].Token == eToken.eCatch)
			{
				Emit_InstrWithLabel(AssignOperator.Branch, label_Finally);
				label_C.Mark(VMB.Buffer.Position);
				// Written through the placeholder push's operand, 4 bytes past its start; without
				// a catch this second placeholder stays -1.
				VMB.WriteInt32((int)positionTryFinally + 4, (int)label_C.Address);
				CompileLValue(token.Children[1].Children[0], eVM_Type.eVMT_Variable);
				EmitInstruction_Function("@@try_unhook@@", 0);
				EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
				before = FuncCallBeforeReturn;
				FuncCallBeforeReturn = "@@finish_catch@@";

				CompileStatement(token.Children[1].Children[1]);
				FuncCallBeforeReturn = before;
				label_F.Mark(VMB.Buffer.Position);
				EmitInstruction_Function("@@finish_catch@@", 0);
				EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
				Emit_InstrWithLabel(AssignOperator.Branch, label);
			}
			// Normal completion reaches Finally and unhooks; the catch path jumps past this to
			// End, having already unhooked.
			label_Finally.Mark(VMB.Buffer.Position);
			EmitInstruction_Function("@@try_unhook@@", 0);
			EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
			label.Mark(VMB.Buffer.Position);
			// The finally body runs after both paths and ends with a call to @@finish_finally@@.
			if (token.Children[2].Token == eToken.eFinally)
			{
				CompileStatement(token.Children[2].Children[0]);
				label_FF.Mark(VMB.Buffer.Position);
				EmitInstruction_Function("@@finish_finally@@", 0);
				EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
				Emit_InstrWithLabel(AssignOperator.Branch, label_V);
			}
			label_V.Mark(VMB.Buffer.Position);
			// The hook address can only be written once the Finally label has been marked, so this
			// runs last.
			VMB.WriteInt32((int)positionTryHook + 4, (int)label_Finally.Address);
		}
		private void CompileThrow(GMLToken token)
		{
			CompileExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			if (type != eVM_Type.eVMT_Variable)
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Variable);

			EmitInstruction_Function("@@throw@@", 1);
		}
		private void CompileNew(GMLToken token)
		{
			// The parser puts the call under the eNew node: its arguments, then its name. Here the
			// name comes first, then the arguments.
			GMLToken call = token.Children[0];
			if (call.Token == eToken.eFunction)
			{
				token.Children = new List<GMLToken> { call.Children[call.Children.Count - 1] };
				token.Children.AddRange(call.Children);
			}
			GMLToken gmltoken = token.Children[0];
			int id = (gmltoken.Token == eToken.eVariableSimple) ? (int)gmltoken.Value.ValueI : gmltoken.Id;
			string s = gmltoken.Text;
			// A local or argument id (-7 or -15) whose name is a declared parameter is switched to
			// its argumentN name and marked -15, the id GetInstanceType maps to argument.
			if ((id == -7 || id == -15) && ArgumentNames.ContainsKey(s))
			{
				gmltoken.Id = -15;
				s = ArgumentNames[s];
			}
			SubFunctionInfo subFunctionInfo = this.FindSubFunction<GML2VM>(s);
			int num = token.Children.Count - 2;
			if (subFunctionInfo != null)
			{
				s = subFunctionInfo.Decorated;
				if (!subFunctionInfo.VarArgs && subFunctionInfo.NumArguments >= 0 && subFunctionInfo.NumArguments != num)
				{
					ReportError(string.Format("constructor \"{0}\" expects {1} arguments, {2} provided", s, subFunctionInfo.NumArguments, num), gmltoken);
				}
			}
			// The name is pushed as a patched function reference when it is a known sub-function
			// or the token has a positive id and is not a parenthesised expression; otherwise the
			// name expression itself is compiled, unwrapping a parenthesised one to its last
			// child.
			for (int k = num; k >= 0; k--)
			{
				GMLToken gmltoken2 = token.Children[k];
				if (k == 0 && (subFunctionInfo != null || (token.Id > 0 && gmltoken.Text != "(")))
				{
					int val = AddFuncPatch(s, 4);
					EmitInstruction(AssignOperator.Push, eVM_Type.eVMT_Int);
					BinaryIO.WriteInt32(VMB.Buffer, val);
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				else if (k == 0)
				{
					GMLToken gmltoken3 = (gmltoken.Text == "(") ? gmltoken2.Children[gmltoken2.Children.Count - 1] : gmltoken;
					CompileExpression(gmltoken3);
				}
				else
				{
					CompileExpression(gmltoken2);
				}
				eVM_Type type = TypeStack.Pop();
				if (type != eVM_Type.eVMT_Variable)
				{
					EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Variable);
				}
			}
			// The constructor's result is tracked as a Variable.
			EmitInstruction_Function("@@NewGMLObject@@", num + 1);
			TypeStack.Push(eVM_Type.eVMT_Variable);
		}

		private void CompileDelete(GMLToken token)
		{
		}
		/// <summary>
		/// Compiles a static block: the check printed as isstaticok is followed by a BranchTrue to
		/// End, so the initialisers are skipped when it yields true, and the word printed as
		/// setstatic is emitted at End. IsStatic is held true while the initialisers compile.
		/// </summary>
		private void CompileFunctionDeclaration(GMLToken token)
		{
			bool saveStatic = IsStatic;
			IsStatic = true;
			JumpLabel lEnd = new JumpLabel("End", VMB);
			EmitInstruction_Break(65530);
			Emit_InstrWithLabel(AssignOperator.BranchTrue, lEnd);
			foreach (GMLToken child in token.Children)
			{
				// Each child is a declared name; one with an initialiser is compiled as a block or
				// assignment, and a bare name matching a global name only warns.
				if (child.Children.Count > 0)
				{
					if (child.Children[0].Token == eToken.eBlock)
					{
						CompileBlock(child.Children[0]);
					}
					else
					{
						CompileArrayEqual(child.Children[0]);
					}
				}
				else if (IsName(child.Text))
				{
					ReportWarning(string.Format("static variable {0} name clashes with a global variable of same name", child.Text), child);
				}
			}
			IsStatic = saveStatic;
			lEnd.Mark(VMB.Buffer.Position);
			EmitInstruction_Break(65529);
		}

		/// <summary>
		/// Only names in BuiltinNames.GlobalNames count, and only when compiling inside a parent
		/// script; at top level this is always false.
		/// </summary>
		private bool IsName(string str)
		{
			if (!string.IsNullOrEmpty(Code.ParentScriptName))
				return BuiltinNames.GlobalNames.ContainsKey(str);
			return false;
		}

		/// <summary>
		/// True when the subtree uses only constants and variables that are parameters (the map
		/// passed in), builtin or fixed variables, or numeric constants. The first child that fails
		/// stops the search, and a non-variable node with no children counts as true.
		/// </summary>
		private static bool RequiresManualVisit(GMLToken node, Dictionary<string, string> localNames)
		{
			bool result = false;
			eToken token = node.Token;
			if (token != eToken.eConstant)
			{
				if (token == eToken.eVariable || token == eToken.eVariableSimple)
				{
					result = (
						localNames.ContainsKey(node.Text) ||
						GMLCompile.BuiltinVariables.ContainsKey(node.Text) ||
						GMLCompile.FixedVariables.ContainsKey(node.Text) ||
						GMLCompile.NumericConstants.ContainsKey(node.Text));
				}
				else
				{
					result = true;
					foreach (GMLToken child in node.Children)
					{
						if (!(result = RequiresManualVisit(child, localNames)))
							break;
					}
				}
			}
			else
			{
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Compiles a function declaration in place: a Branch skips the body, the body is compiled
		/// under its own argument map, locals and stack-tracking state, and after the body a method
		/// value is built and, for a named function, stored into its name. Malformed declarations
		/// with fewer than three children push nothing.
		/// </summary>
		private void CompileFunction(GMLToken token)
		{
			if (token.Children.Count >= 3)
			{
				string text = "";
				string text2 = "";
				bool savedStaticStatement = IsStatic;
				// Anonymous functions are named anon_<parent>_<index>, or at top level anon_ plus
				// the tree's hash code in 8 hex digits and the index. The decorated name is
				// gml_Script_<name> at top level and gml_Script_<name>_<parent> when nested, e.g.
				// f inside parent s gives gml_Script_f_s.
				if (token.Children[0].Text != "undefined")
				{
					text2 = token.Children[0].Text;
					// The id -16 maps to static in GetInstanceType; an enclosing static context
					// keeps IsStatic set.
					IsStatic = (token.Children[0].Id == -16 || IsStatic);
					token.Children[0] = RewriteToken(token.Children[0]);
				}
				else if (Code.ParentScriptName != null)
				{
					text2 = string.Format("anon_{0}_{1}", Code.ParentScriptName, token.Index);
				}
				else
				{
					text2 = string.Format("anon_{0:X8}_{1}", token.Script.GetHashCode(), token.Index);
				}
				if (string.IsNullOrEmpty(Code.ParentScriptName))
				{
					text = string.Format("gml_Script_{0}", text2);
					if (GMLCompile.BuiltinVariables.ContainsKey(text2) || GMLCompile.FixedVariables.ContainsKey(text2))
						ReportError(string.Format("function cannot be the same name as a builtin variable {0}", text2), token);
				}
				else
				{
					text = string.Format("gml_Script_{0}_{1}", text2, Code.ParentScriptName);
				}
				Dictionary<string, string> subArgNames = new Dictionary<string, string>();
				List<string> args = new List<string>();
				int j = 0;
				// Parameters map to argumentN by position, so (a, b) gives a to argument0 and b to
				// argument1.
				foreach (GMLToken gmltoken2 in token.Children[1].Children)
				{
					subArgNames.Add(gmltoken2.Text, string.Format("argument{0}", j));
					args.Add(gmltoken2.Text);
					j++;
				}
				// argument is added as its own name unless a parameter already uses it; num counts
				// that extra entry so it is subtracted from the declared argument count below.
				int num = 0;
				if (!subArgNames.ContainsKey("argument"))
				{
					subArgNames.Add("argument", "argument");
					num = 1;
				}
				AddDebugInfo(token.Index);
				JumpLabel exit = new JumpLabel("End", VMB);
				Emit_InstrWithLabel(AssignOperator.Branch, exit);
				// The offset just after the skip branch is where the body starts; it is stored in
				// the SubFunctionInfo.
				long posFuncDeclEmit = VMB.Buffer.Position;
				// Everything the body changes is saved here and restored after it, so the
				// enclosing code's return and exit clean-up, which read typeStack and charStack,
				// never see the inner function's entries.
				Dictionary<string, string> savedArgNames = ArgumentNames;
				Dictionary<string, string> savedLocalNames = LocalNames;
				Dictionary<string, string> savedLocals = Code.LocalVars;
				Dictionary<string, string> constructorSavedVars = Code.StaticVars;
				Stack<eVM_Type> savedTypeStack = typeStack;
				Stack<char> savedCharStack = charStack;
				int savedNestingDepth = nestingDepth;
				int savedTempCounter = tempCounter;
				int savedPendingCount = pendingCount;
				typeStack = new Stack<eVM_Type>();
				charStack = new Stack<char>();
				nestingDepth = 0;
				tempCounter = 0;
				pendingCount = 0;
				bool StaticSituation = IsStatic;
				IsStatic = false;
				ArgumentNames = subArgNames;
				FunctionMetadata functionMetadata = token.Object as FunctionMetadata;
				GMLCompile.variablesByName[text] = functionMetadata;
				LocalNames = functionMetadata.LocalVars;
				string save_ParentScriptName = Code.ParentScriptName;
				Code.LocalVars = functionMetadata.LocalVars;
				Code.StaticVars = functionMetadata.StaticVars;
				// Children after the parameter list are an optional inheritance label, then an
				// optional defaults block, then the body; indexStart advances past each part
				// present.
				int indexStart = 2;
				// The defaults block for optional parameters is compiled first, at the start of
				// the body.
				if (functionMetadata.NumOptionalArgs > 0)
				{
					RewriteToken(token.Children[functionMetadata.OptionalIndex]);
					GMLToken gmltoken4 = GMLCompile.RewriteTree(token.Children[functionMetadata.OptionalIndex]);
					CompileBlock(gmltoken4);
				}
				// An inheritance call's arguments, all children but the last, must pass
				// RequiresManualVisit; the parent is called with them, then a reference to the
				// parent's decorated function, or gml_Script_<name> when it is not a known
				// sub-function, is passed to @@CopyStatic@@.
				if (token.Children[indexStart].Token == eToken.eLabel)
				{
					GMLToken gmltoken5 = token.Children[indexStart];
					for (int k = 0; k < gmltoken5.Children.Count - 1; k++)
					{
						if (!RequiresManualVisit(gmltoken5.Children[k], subArgNames))
						{
							ReportError(string.Format("argument {0} in inheritance call is not constant or use arguments passed to function", k), gmltoken5.Children[k]);
						}
					}
					RewriteToken(token.Children[indexStart]);
					GMLToken gmltoken6 = GMLCompile.RewriteTree(token.Children[indexStart]);
					CompileFunctionCall(gmltoken6, false);
					string text3 = token.Children[indexStart].Text;
					indexStart++;
					SubFunctionInfo subFunctionInfo = this.FindSubFunction<GML2VM>(text3);
					string name = (subFunctionInfo != null) ? subFunctionInfo.Decorated : string.Format("gml_Script_{0}", text3);
					int val = AddFuncPatch(name, 4);
					EmitInstruction(AssignOperator.Push, eVM_Type.eVMT_Int);
					BinaryIO.WriteInt32(VMB.Buffer, val);
					EmitInstruction_Convert(AssignOperator.Convert, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
					EmitInstruction_Function("@@CopyStatic@@", 1);
				}
				if (functionMetadata.NumOptionalArgs > 0)
				{
					indexStart++;
				}
				// Functions declared inside this body get names qualified by this one, e.g. g
				// inside f inside script s sees parent f_s.
				Code.ParentScriptName = string.Format("{0}_{1}", text2, ((save_ParentScriptName != null) ? save_ParentScriptName : token.ScriptName));
				RewriteToken(token.Children[indexStart]);
				GMLToken prerewrite = GMLCompile.RewriteTree(token.Children[indexStart]);
				if (Program.CompileVerbose)
				{
					Console.WriteLine("-----\nPre-FunctionDecl Compile RewriteTree\n-----");
					Console.WriteLine("{0}", prerewrite.ToString());
				}
				CompileBlock(prerewrite);

				// Counts and local names are captured before the tables are swapped back on the
				// next lines.
				int save_LocalVarCount = LocalNames.Count;
				int save_ClassVarCount = Code.StaticVars.Count;
				List<string> list_LocalName = LocalNames.Keys.ToList<string>();

				ArgumentNames = savedArgNames;
				LocalNames = savedLocalNames;
				Code.LocalVars = savedLocals;
				Code.StaticVars = constructorSavedVars;
				Code.ParentScriptName = save_ParentScriptName;
				IsStatic = StaticSituation;
				// Called while the function's own typeStack and charStack are still installed, so
				// the implicit exit at the end of the body unwinds only the function's own
				// entries.
				HandleStackForFunctions();
				// The skip branch lands after the implicit exit.
				long tempExitOffset = VMB.Buffer.Position;
				exit.Mark(tempExitOffset);
				typeStack = savedTypeStack;
				charStack = savedCharStack;
				nestingDepth = savedNestingDepth;
				tempCounter = savedTempCounter;
				pendingCount = savedPendingCount;
				//
				// Track script meta data for code-gen
				//
				SubFunctionInfo item = new SubFunctionInfo(text, text2, posFuncDeclEmit, subArgNames.Count - num, save_LocalVarCount);
				// The metadata, the sub-function list and a new Function-kind script entry all
				// describe this body; the script carries no code of its own, only an index.
				functionMetadata.MyFunctionInfo = item;
				item.VarArgs = functionMetadata.VarArgs;
				item.Args = args;
				item.LocalNames = list_LocalName;
				item.NumStatics = save_ClassVarCount;
				item.EndOffset = tempExitOffset;
				Code.SubFunctions.Add(new KeyValuePair<string, SubFunctionInfo>(text, item));
				GMScript newScriptObj = new GMScript(text);
				// The index counts the sub-function just added, e.g. CodeIndex 10 with this as the
				// first sub-function gives 11.
				newScriptObj.CompiledIndex = Code.CodeIndex + Code.SubFunctions.Count;
				newScriptObj.Kind = eScriptKind.Function;
				newScriptObj.Code = null;
				Assets.Scripts.Add(new KeyValuePair<string, GMScript>(text, newScriptObj));
				item.CompiledIndex = newScriptObj.CompiledIndex;
				AddDebugInfo(token.Index);
				// A patched reference to the function and a bound self, both as Variables, are
				// passed to method with 2 arguments.
				int num4 = AddFuncPatch(text, 4);
				EmitInstruction_Int32(AssignOperator.Push, num4);
				EmitInstruction_Convert(AssignOperator.Convert, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
				// Constructors bind to the result of @@NullObject@@; other functions bind to the
				// immediate -16 in a static context and -1 otherwise.
				if (functionMetadata.Constructor)
				{
					EmitInstruction_Function("@@NullObject@@", 0);
				}
				else
				{
					int self = IsStatic ? -16 : -1;
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | self & 65535 });
					EmitInstruction_Convert(AssignOperator.Convert, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
				}
				int num6 = AddFuncPatch("method", 4);
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(217, 2) | 2 });
				BinaryIO.WriteInt32(VMB.Buffer, num6);
				// A named function's method value is duplicated and one copy stored into the name,
				// leaving the other as the expression's value.
				if (token.Children[0].Text != "undefined")
				{
					EmitInstruction(AssignOperator.Dup, eVM_Type.eVMT_Variable);
					CompileLValue(token.Children[0], eVM_Type.eVMT_Variable);
				}
				IsStatic = savedStaticStatement;
				TypeStack.Push(eVM_Type.eVMT_Variable);
				return;
			}
			ReportError("Malformed function declaration", token);
		}

		/// <summary>
		/// True for a variable with no children, for a dot whose constant owner has the same text
		/// as its member, and for every other token kind; false only for a variable with children
		/// or a dot that fails that test.
		/// </summary>
		private bool IsIdentityOrEmpty(GMLToken token)
		{
			bool result = true;
			switch (token.Token)
			{
				case eToken.eVariable:
					result = (token.Children.Count == 0);
					break;
				case eToken.eDot:
					result = (token.Children[0].Token == eToken.eConstant && token.Children[1].Token == eToken.eVariable && token.Children[0].Text == token.Children[1].Text);
					break;
			}
			return result;
		}

		/// <summary>
		/// Marks the owner of a member call for duplication by wrapping part of the tree in an eDup
		/// node, so the owner stays on the stack beneath the callee. A member with no children is
		/// wrapped alone; otherwise the whole expression is wrapped, and a nested call's own dot
		/// owner is handled recursively.
		/// </summary>
		private GMLToken PushSubTokenHead(GMLToken token)
		{
			switch (token.Token)
			{
				case eToken.eVariable:
					if (token.Children.Count > 0)
					{
						if (token.Children[token.Children.Count - 1].Children.Count <= 0)
						{
							GMLToken gmltoken2 = new GMLToken(eToken.eDup, 0, "");
							gmltoken2.Children.Add(token.Children[token.Children.Count - 1]);
							token.Children[token.Children.Count - 1] = gmltoken2;
						}
						else
						{
							token = new GMLToken(eToken.eDup, 0, "")
							{
								Children =
								{
									token
								}
							};
						}
					}
					break;
				case eToken.eDot:
					if (token.Children[1].Children.Count <= 0)
					{
						GMLToken gmltoken = new GMLToken(eToken.eDup, 0, "");
						gmltoken.Children.Add(token.Children[1]);
						token.Children[1] = gmltoken;
					}
					else
					{
						GMLToken gmltoken3 = new GMLToken(eToken.eDup, 0, "");
						gmltoken3.Children.Add(token);
						GMLToken gmltoken4 = token.Children[1];
						if (gmltoken4.Children[0].Token == eToken.eFunction)
						{
							GMLToken gmltoken5 = gmltoken4.Children[0];
							if (gmltoken5.Children[gmltoken4.Children.Count - 1].Token == eToken.eDot)
							{
								gmltoken5.Children[gmltoken4.Children.Count - 1] = PushSubTokenHead(gmltoken5.Children[gmltoken4.Children.Count - 1]);
							}
						}
						token = gmltoken3;
					}
					break;
			}
			return token;
		}

		/// <summary>
		/// The last child is the callee and the others are arguments, so num is the argument count.
		/// Known builtins and sub-functions are called directly by patched name; anything else
		/// places a self value and the callee on the stack and uses opcode 153 with the count.
		/// Either way one Variable result is tracked.
		/// </summary>
		private void CompileFunctionCall(GMLToken token, bool instanceCall = false)
		{
			eVM_Type type;
			// This pseudo-call takes one value as Int and emits the word printed as setowner
			// instead of a call; nothing is left on TypeStack.
			if (token.Text == "@@array_set_owner@@")
			{
				CompileExpression(token.Children[0]);
				type = TypeStack.Pop();
				if (type != eVM_Type.eVMT_Int)
				{
					EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Int);
				}
				EmitInstruction_Break(65531);
				return;
			}
			bool flag = false;
			BuiltinFunction builtinFunction = null;
			string text2 = token.Text;
			// With no children the token itself stands in as the callee.
			int num = token.Children.Count - 1;
			GMLToken gmltoken2 = (num >= 0) ? token.Children[num] : token;
			if (!instanceCall && IsIdentityOrEmpty(gmltoken2))
			{
				// A callee that names a parameter is rewritten to its argumentN name with the
				// argument id -15.
				if (ArgumentNames.ContainsKey(text2))
				{
					GMLToken gmltoken3 = token.Children[token.Children.Count - 1];
					if (gmltoken3.Token == eToken.eVariableSimple)
					{
						text2 = ArgumentNames[text2];
						gmltoken3.Text = text2;
						gmltoken3.Value.ValueI = -15.0;
						gmltoken3.Id = -15;
					}
				}
				// Ids from 0 up to 99999 are looked up as builtins first, then as sub-functions; a
				// sub-function's argument count is checked unless it takes varargs or its count is
				// negative.
				if (token.Id >= 0 && token.Id < 100000)
				{
					if (!GMLCompile.BuiltinFunctions.TryGetValue(text2, out builtinFunction))
					{
						SubFunctionInfo subFunctionInfo = this.FindSubFunction<GML2VM>(text2);
						if (subFunctionInfo != null)
						{
							flag = true;
							text2 = subFunctionInfo.Decorated;
							if (!subFunctionInfo.VarArgs && subFunctionInfo.NumArguments >= 0 && subFunctionInfo.NumArguments != num)
							{
								ReportError(string.Format("function \"{0}\" expects {1} arguments, {2} provided", token.Text, subFunctionInfo.NumArguments, num), token);
							}
						}
					}
				}
				else if (token.Id >= 0 || token.Id == gmltoken2.Id)
				{
					SubFunctionInfo subFunctionInfo2 = this.FindSubFunction<GML2VM>(text2);
					if (subFunctionInfo2 != null)
					{
						flag = true;
						text2 = subFunctionInfo2.Decorated;
						if (!subFunctionInfo2.VarArgs && subFunctionInfo2.NumArguments >= 0 && subFunctionInfo2.NumArguments != num)
						{
							ReportError(string.Format("function \"{0}\" expects {1} arguments, {2} provided", token.Text, subFunctionInfo2.NumArguments, num), token);
						}
					}
				}
			}
			// Arguments are compiled last to first, each converted to Variable, so the first
			// argument ends up nearest the top.
			for (int i = num - 1; i >= 0; i--)
			{
				GMLToken gmltoken4 = token.Children[i];
				CompileExpression(gmltoken4);
				eVM_Type argType = TypeStack.Pop();
				if (argType != eVM_Type.eVMT_Variable)
				{
					EmitInstruction_Convert(AssignOperator.Convert, argType, eVM_Type.eVMT_Variable);
				}
			}
			// The indirect path is taken when the callee is neither a builtin nor a sub-function
			// and its id is not positive or its text is a parenthesis.
			if (builtinFunction == null && !flag && (token.Id <= 0 || text2 == "("))
			{
				// For a member call the owner was pushed before the arguments; a dup-swap over the
				// num argument slots and a dup bring it forward, and the member named by text2 is
				// pushed as an instance variable. The swap's size field has 11 bits, hence the
				// count check.
				if (instanceCall)
				{
					int num2 = num;
					if (num2 > 2047)
					{
						ReportError("number of arguments cannot be over 2048", token);
					}
					EmitDupSwap(eVM_Type.eVMT_Variable, num2, 1);
					EmitDup(eVM_Type.eVMT_Variable, 1);
					int num3 = AddVarPatch(text2, EVariableType.EINSTANCE);
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | 65527 });
					BinaryIO.WriteInt32(VMB.Buffer, num3 | -1610612736);
				}
				else if (IsIdentityOrEmpty(gmltoken2))
				{
					// The self value is chosen by the callee's id: -2 gives @@Other@@, -5 gives
					// @@Global@@, -6 gives @@Global@@ only for known global names, and other ids
					// give @@This@@.
					string s = "@@This@@";
					switch (gmltoken2.Id)
					{
						case -6:
							if (BuiltinNames.GlobalNames.ContainsKey(gmltoken2.Text))
								s = "@@Global@@";
							else
								s = "@@This@@";
							break;
						case -5:
							s = "@@Global@@";
							break;
						case -2:
							s = "@@Other@@";
							break;
						case -1:
							s = "@@This@@";
							break;
					}

					if (!string.IsNullOrEmpty(s))
					{
						EmitInstruction_Function(s, 0);
					}
					CompileExpression(gmltoken2);
					TypeStack.Pop();
				}
				else
				{
					// Other callee expressions are wrapped by PushSubTokenHead so their owner is
					// duplicated before the callee is read.
					gmltoken2 = PushSubTokenHead(gmltoken2);
					CompileExpression(gmltoken2);
					TypeStack.Pop();
				}
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(153, 5) | num & 65535 });
			}
			else
			{
				// The direct call word keeps the count in 16 bits, so counts over 65535 are
				// reported.
				int s2 = AddFuncPatch(text2, 4);
				if (num > 65535)
				{
					ReportError("number of arguments cannot be over 65535", token);
				}
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(217, 2) | num & 65535 });
				BinaryIO.WriteInt32(VMB.Buffer, s2);
			}
			TypeStack.Push(eVM_Type.eVMT_Variable);
		}

		/// <summary>
		/// The first child is skipped because the caller compiled the first index. Each further
		/// index is made Int and followed by the word printed as pushac, or pushaf for the last,
		/// e.g. a[i][j][k] emits j with pushac and k with pushaf.
		/// </summary>
		private void PushArrayIndices(GMLToken token)
		{
			int index = 0;
			foreach (GMLToken gmltoken in token.Children)
			{
				if (index != 0)
				{
					ArrayNoNegative(gmltoken);
					CompileExpression(gmltoken);
					if (TypeStack.Peek() != eVM_Type.eVMT_Int)
					{
						EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
						TypeStack.Push(eVM_Type.eVMT_Int);
					}
					if (index == token.Children.Count - 1)
						EmitInstruction_Break(65534);
					else
						EmitInstruction_Break(65532);
					TypeStack.Pop();
				}
				index++;
			}
		}

		private void CompileArrayReference(GMLToken token)
		{
			// Reads a value. Non-simple references are an owner and a member; simple ones are a
			// single name resolved to a function reference or a variable.
			bool isSimple = token.Token == eToken.eVariableSimple ||
				(token.Token == eToken.eVariable && token.Children.Count == 0);
			if (!isSimple)
			{
				if (token.Token != eToken.eVariable && token.Token != eToken.eDot)
				{
					ReportError("Unsure where these come from", token);
					return;
				}
				if (token.Children.Count < 2)
				{
					ReportError("Malformed variable reference", token);
					return;
				}
				// Flags are ORed into the member's string index in the operand.
				int flags = 0;
				// An owner that is the local id -7 naming a parameter is rewritten to argumentN
				// with id -15; indexing BuiltinVariables throws if that argumentN name is not
				// registered there.
				if (token.Children[0].Value.Kind == eKind.eNumber &&
					token.Children[0].Value.ValueI == -7.0 &&
					ArgumentNames.ContainsKey(token.Children[0].Text))
				{
					string value = ArgumentNames[token.Children[0].Text];
					_ = GMLCompile.BuiltinVariables[value];
					token.Children[0].Text = value;
					token.Children[0].Value.ValueI = -15.0;
				}
				else if (token.Children[0].Token == eToken.eConstant &&
							token.Children[0].Text == token.Children[1].Text &&
							ArgumentNames.ContainsKey(token.Children[0].Text))
				{
					// An owner constant with the same text as a parameter member renames the
					// member instead and marks the owner -15.
					string value2 = ArgumentNames[token.Children[0].Text];
					_ = GMLCompile.BuiltinVariables[value2];
					token.Children[1].Text = value2;
					token.Children[0].Value.ValueI = -15.0;
				}
				// Member calls and dup members are handled before the owner is normalised to Int.
				CompileExpression(token.Children[0]);
				GMLToken member = token.Children[1];
				if (member.Token == eToken.eFunction)
				{
					eVM_Type ownerType = TypeStack.Pop();
					if (ownerType != eVM_Type.eVMT_Variable)
					{
						EmitInstruction_Convert(AssignOperator.Convert, ownerType, eVM_Type.eVMT_Variable);
						EmitInstruction_Function("@@GetInstance@@", 1);
					}
					CompileFunctionCall(member, true);
					// A call on a member goes through the instance-call path in
					// CompileFunctionCall (instanceCall true). Non-Variable owners are first turned into
					// an instance by @@GetInstance@@.
					return;
				}
				// The owner is turned into a Variable and duplicated, keeping a copy beneath for a
				// following call.
				if (member.Token == eToken.eDup)
				{
					eVM_Type dupType = TypeStack.Pop();
					if (dupType != eVM_Type.eVMT_Variable)
						EmitInstruction_Convert(AssignOperator.Convert, dupType, eVM_Type.eVMT_Variable);
					EmitDup(eVM_Type.eVMT_Variable, 1);
					TypeStack.Push(eVM_Type.eVMT_Variable);
					member = member.Children[0];
				}
				// A Variable owner is not converted: an immediate word with low bits 65527 is
				// emitted and the owner slot is tracked as Int; other non-Int owners get a real
				// Convert.
				if (TypeStack.Peek() == eVM_Type.eVMT_Variable)
				{
					TypeStack.Pop();
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | 65527 });
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				else if (TypeStack.Peek() != eVM_Type.eVMT_Int)
				{
					EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				// With an index, the first one is compiled as Int and more than one index adds bit
				// 28 to the flags; with no index, bit 31 is set instead.
				if (member.Children.Count > 0)
				{
					flags |= member.Children.Count > 1 ? 268435456 : 0;
					GMLToken indexToken = member.Children[0];
					CompileExpression(indexToken);
					if (TypeStack.Peek() != eVM_Type.eVMT_Int)
					{
						EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
						TypeStack.Push(eVM_Type.eVMT_Int);
					}
					TypeStack.Pop();
				}
				else
				{
					flags |= int.MinValue;
				}
				// Drops the owner's Int entry; the pushed member is tracked as a single Variable.
				TypeStack.Pop();
				int memberIndex = AddVarPatch(member.Text, GetInstanceType((int)member.Value.ValueI, member, true));
				EmitInstruction_Variable(AssignOperator.Push, memberIndex | flags);
				TypeStack.Push(eVM_Type.eVMT_Variable);
				// Indices after the first are pushed by PushArrayIndices.
				if (member.Children.Count > 1)
				{
					PushArrayIndices(member);
				}
				return;
			}
			// A parameter name is rewritten to argumentN and marked -15 before lookup.
			int original_id = token.Id;
			string original_name = token.Text;
			if ((original_id == -7 || original_id == -15) && ArgumentNames.ContainsKey(original_name))
			{
				original_id = -15;
				original_name = ArgumentNames[original_name];
			}
			// Default function name when the variable turns out to be a script.
			string text = string.Format("gml_Script_{0}", original_name);
			bool FunctionFlag = false;
			// The global id -5 with a value inside the builtin-function range is a builtin
			// function referenced by its plain name.
			if (original_id == -5 && token.Value.Kind == eKind.eNumber &&
				token.Value.ValueI >= 0.0 && token.Value.ValueI < GMLCompile.BuiltinFunctions.Count)
			{
				text = original_name;
				FunctionFlag = true;
			}
			else if (original_id == -1 && token.Value.Kind == eKind.eNumber &&
				(token.Value.ValueI >= 100000.0 || token.Value.ValueI == -6.0))
			{
				// For id -1 with a value of at least 100000 or -6, a sub-function name wins, then
				// a global script or builtin function name.
				SubFunctionInfo subFunctionInfo = this.FindSubFunction<GML2VM>(original_name);
				if (subFunctionInfo != null)
				{
					FunctionFlag = true;
					text = subFunctionInfo.Decorated;
				}
				if (!FunctionFlag &&
					(WADSaver<GML2VM>.ScriptInfos.TryGetValue(string.Format("gml_GlobalScript_{0}", original_name), out _)
					|| GMLCompile.BuiltinFunctions.ContainsKey(original_name)))
				{
					text = original_name;
					FunctionFlag = true;
				}
			}
			else if (original_id == -6)
			{
				// A local name becomes -7, but a global name overrides that with -5; only names in
				// neither table go on to the function lookups.
				if (LocalNames.ContainsKey(original_name))
					original_id = -7;

				if (BuiltinNames.GlobalNames.ContainsKey(original_name))
				{
					original_id = -5;
				}
				else
				{
					SubFunctionInfo subFunctionInfo2 = this.FindSubFunction<GML2VM>(original_name);
					if (subFunctionInfo2 != null)
					{
						FunctionFlag = true;
						text = subFunctionInfo2.Decorated;
					}
					if (!FunctionFlag &&
						(WADSaver<GML2VM>.ScriptInfos.TryGetValue(string.Format("gml_GlobalScript_{0}", original_name), out _)
						|| GMLCompile.BuiltinFunctions.ContainsKey(original_name)))
					{
						text = original_name;
						FunctionFlag = true;
					}
				}
			}
			// A function reference is pushed as a patched Int32, not as a variable read.
			if (FunctionFlag)
			{
				int val2 = AddFuncPatch(text, 4);
				EmitInstruction_Int32(AssignOperator.Push, val2);
				TypeStack.Push(eVM_Type.eVMT_Int);
				return;
			}
			// Ids of 100000 or more are reduced by 100000 and add bit 30 to the flags, e.g. 100003
			// becomes 3.
			int num = -1610612736;
			if (original_id >= 100000)
			{
				original_id -= 100000;
				num |= 1073741824;
			}
			int var_push = AddVarPatch(original_name, GetInstanceType(original_id, token, false));
			// The opcode depends on the id: 193 for local -7, 194 for global -5, 195 for a -6 name
			// that is a builtin or fixed variable, 192 for everything else. The id's low 16 bits
			// go into the word.
			if (original_id == -7)
			{
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(193, 5) | original_id & 65535 });
			}
			else if (original_id == -5)
			{
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(194, 5) | original_id & 65535 });
			}
			else if (original_id == -6)
			{
				if (!GMLCompile.BuiltinVariables.TryGetValue(original_name, out BuiltinVariable builtinVariable) &&
					!GMLCompile.FixedVariables.TryGetValue(original_name, out builtinVariable))
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | original_id & 65535 });
				else
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(195, 5) | original_id & 65535 });
			}
			else
			{
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | original_id & 65535 });
			}
			BinaryIO.WriteInt32(VMB.Buffer, var_push | num);
			TypeStack.Push(eVM_Type.eVMT_Variable);
		}
		/// <summary>
		/// Both branches are converted to Variable so the join point has a single type whichever
		/// branch ran.
		/// </summary>
		private void CompileInlineIf(GMLToken token)
		{
			if (token.Children.Count != 3)
			{
				ReportError("Malformed Conditional operator", token);
			}
			JumpLabel exit = new JumpLabel("End", VMB);
			JumpLabel label_Else = new JumpLabel("Else", VMB);
			CompileExpression(token.Children[0]);
			eVM_Type conditionType = TypeStack.Pop();
			if (conditionType != eVM_Type.eVMT_Bool)
			{
				EmitInstruction_Convert(AssignOperator.Convert, conditionType, eVM_Type.eVMT_Bool);
			}
			Emit_InstrWithLabel(AssignOperator.BranchFalse, label_Else);
			CompileExpression(token.Children[1]);
			eVM_Type trueType = TypeStack.Pop();
			if (trueType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, trueType, eVM_Type.eVMT_Variable);
			}
			Emit_InstrWithLabel(AssignOperator.Branch, exit);
			label_Else.Mark(VMB.Buffer.Position);
			CompileExpression(token.Children[2]);
			eVM_Type falseType = TypeStack.Pop();
			if (falseType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, falseType, eVM_Type.eVMT_Variable);
			}
			exit.Mark(VMB.Buffer.Position);
			TypeStack.Push(eVM_Type.eVMT_Variable);
		}
		/// <summary>
		/// The left value is tested by break sub-code 65526. When the test yields true the left
		/// value is dropped and the right value is stored into the left target; otherwise the left
		/// value is just dropped. Nothing is left on the stack or TypeStack.
		/// </summary>
		private void CompileNullCoalesceAssign(GMLToken token)
		{
			if (token.Children.Count != 3)
			{
				ReportError("Malformed Nullish assign", token);
			}
			JumpLabel exit = new JumpLabel("End", VMB);
			JumpLabel notEnd = new JumpLabel("NotEnd", VMB);
			CompileExpression(token.Children[0]);
			eVM_Type leftType = TypeStack.Pop();
			if (leftType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, leftType, eVM_Type.eVMT_Variable);
			}
			EmitInstruction_Break(65526);
			Emit_InstrWithLabel(AssignOperator.BranchFalse, notEnd);
			EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
			CompileExpression(token.Children[2]);
			eVM_Type rightType = TypeStack.Pop();
			if (rightType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, rightType, eVM_Type.eVMT_Variable);
			}
			CompileLValue(token.Children[0], eVM_Type.eVMT_Variable);
			Emit_InstrWithLabel(AssignOperator.Branch, exit);
			notEnd.Mark(VMB.Buffer.Position);
			EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
			exit.Mark(VMB.Buffer.Position);
		}
		/// <summary>
		/// When the 65526 test yields false the left value is kept as the result; when true it is
		/// dropped and the right value takes its place, so both paths leave one Variable.
		/// </summary>
		private void CompileNullCoalesce(GMLToken token)
		{
			if (token.Children.Count != 2)
			{
				ReportError("Malformed Nullish operator", token);
			}
			JumpLabel exit = new JumpLabel("End", VMB);
			CompileExpression(token.Children[0]);
			eVM_Type leftType = TypeStack.Pop();
			if (leftType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, leftType, eVM_Type.eVMT_Variable);
			}
			EmitInstruction_Break(65526);
			Emit_InstrWithLabel(AssignOperator.BranchFalse, exit);
			EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Variable);
			CompileExpression(token.Children[1]);
			eVM_Type rightType = TypeStack.Pop();
			if (rightType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, rightType, eVM_Type.eVMT_Variable);
			}
			exit.Mark(VMB.Buffer.Position);
			TypeStack.Push(eVM_Type.eVMT_Variable);
		}
		private void CompileExpressions(GMLToken token, bool asStatement = false)
		{
			for (int i = 0; i < token.Children.Count; i++)
			{
				// A result is discarded only if the child pushed one, since some expressions push
				// nothing.
				int num = TypeStack.Count;
				CompileExpression(token.Children[i]);
				// As a statement every result is discarded; as an expression the last one is kept
				// as the comma expression's value.
				if (asStatement || i != token.Children.Count - 1)
				{
					if (TypeStack.Count > num)
					{
						eVM_Type type = TypeStack.Pop();
						EmitInstruction(AssignOperator.PopDiscard, type);
					}
				}
			}
		}
		private void CompileExpression(GMLToken token)
		{
			// Records the token's source index at the current offset before any code for it is
			// written.
			AddDebugInfo(token.Index);
			switch (token.Token)
			{
				case eToken.eVariable:
				case eToken.eVariableSimple:
				case eToken.eDot:
					CompileArrayReference(token);
					return;
				case eToken.eNew:
					CompileNew(token);
					return;
				case eToken.eConstant:
					CompileConstant(token);
					return;
				case eToken.eFunction:
					CompileFunctionCall(token, false);
					return;
				case eToken.eDelete:
					CompileDelete(token);
					return;
				case eToken.eFunctionDecl:
					CompileFunction(token);
					return;
				case eToken.eConditional:
					CompileInlineIf(token);
					return;
				case eToken.eCommaOperator:
					CompileExpressions(token, false);
					return;
				// Compiles the inner expression as a Variable and leaves two copies, both tracked
				// as one Variable entry.
				case eToken.eDup:
					CompileExpression(token.Children[0]);
					eVM_Type type = TypeStack.Pop();
					if (type != eVM_Type.eVMT_Variable)
						EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Variable);

					EmitDup(eVM_Type.eVMT_Variable, 1);
					TypeStack.Push(eVM_Type.eVMT_Variable);
					return;
				case eToken.eNullCoalesce:
					CompileNullCoalesce(token);
					return;
				case eToken.eUnary:
					CompileUnary(token);
					return;
				case eToken.eBinary:
					CompileBinary(token);
					return;
				case eToken.ePre:
					CompilePre(token, true);
					return;
				case eToken.ePost:
					CompilePost(token, true);
					return;
			}
			ReportError(string.Format("Unknown token {0:G} in CompileExpression", token.Token), token);
		}

		/// <summary>
		/// Two children give if-then, three give if-then-else.
		/// </summary>
		private void CompileIf(GMLToken token)
		{
			if (token.Children.Count != 3 && token.Children.Count != 2)
			{
				ReportError("malformed if statement", token);
				return;
			}
			JumpLabel label = new JumpLabel("End", VMB);
			JumpLabel label_Else = new JumpLabel("Else", VMB);
			CompileExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			if (type != eVM_Type.eVMT_Bool)
			{
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Bool);
			}
			Emit_InstrWithLabel(AssignOperator.BranchFalse, label_Else);
			CompileStatement(token.Children[1]);
			// Only an else branch needs the jump over it at the end of the then branch.
			if (token.Children.Count > 2)
			{
				Emit_InstrWithLabel(AssignOperator.Branch, label);
			}
			label_Else.Mark(VMB.Buffer.Position);
			if (token.Children.Count > 2)
			{
				CompileStatement(token.Children[2]);
			}
			label.Mark(VMB.Buffer.Position);
		}
		private void CompileGlobalVars(GMLToken token)
		{
		}
		private void CompileBlock(GMLToken token)
		{
			foreach (GMLToken child in token.Children)
			{
				CompileStatement(child);
			}
		}
		/// <summary>
		/// The memberAccess flag marks member access. In that case a -7 id is not treated as local, and
		/// any other unmatched id falls through to instance.
		/// </summary>
		private EVariableType GetInstanceType(int id, GMLToken token, bool memberAccess = false)
		{
			// Order matters: -5 and -16 win even for member access, and -15 is reached only
			// without member access, since memberAccess returns instance first. E.g. (-15, true)
			// gives EINSTANCE, and (-3, false) reports an error and gives EUNKNOWN.
			if (id == -5)
				return EVariableType.EGLOBAL;

			if (id == -16)
				return EVariableType.ESTATIC;

			if (!memberAccess && id == -7)
				return EVariableType.ELOCAL;

			if (id == -6 || id == -1 || id == -2 || id >= 0 || memberAccess)
				return EVariableType.EINSTANCE;

			if (id == -15)
				return EVariableType.EARGUMENT;

			ReportError(string.Format("invalid object id ({0}) used", id), token);
			return EVariableType.EUNKNOWN;
		}
		/// <summary>
		/// Used on assignment targets: the first index was compiled by the caller, so it is
		/// skipped; each later index is made Int and followed by pushac, or popaf for the last,
		/// which stores the value. E.g. a[i][j][k] emits j with pushac and k with popaf.
		/// </summary>
		private void ArrayIndices(GMLToken token)
		{
			int num = token.Children.Count - 1;
			int num2 = num;
			foreach (GMLToken gmltoken in token.Children)
			{
				if (num != num2)
				{
					ArrayNoNegative(gmltoken);
					CompileExpression(gmltoken);
					if (TypeStack.Peek() != eVM_Type.eVMT_Int)
					{
						EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
						TypeStack.Push(eVM_Type.eVMT_Int);
					}
					if (num != 0)
						EmitInstruction_Break(65532);
					else
						EmitInstruction_Break(65533);

					TypeStack.Pop();
				}
				num--;
			}
		}
		/// <summary>
		/// Pops the value on the stack, of type valueType, into a variable or member. Simple
		/// variables record valueType in the store word, so no conversion is needed.
		/// </summary>
		private void CompileLValue(GMLToken gmltoken_Var, eVM_Type valueType)
		{
			switch (gmltoken_Var.Token)
			{
				case eToken.eVariableSimple:
					{
						int id = gmltoken_Var.Id;
						string name = gmltoken_Var.Text;
						// A local id naming a parameter is stored through its argumentN name with
						// id -15.
						if (id == -7 && ArgumentNames.ContainsKey(name))
						{
							id = -15;
							name = ArgumentNames[name];
						}
						// Warns when a name that is neither global nor -6 matches a global name
						// inside a parent script.
						if (id != -5 && id != -6 && IsName(name))
						{
							ReportWarning(string.Format("variable {0} name clashes with a global variable of same name", gmltoken_Var.Text), gmltoken_Var);
						}
						// Same flag base and 100000 id offset as CompileArrayReference, so reads
						// and writes of one variable encode alike.
						int flags = -1610612736;
						if (id >= 100000)
						{
							id -= 100000;
							flags |= 1073741824;
						}
						int varIndex = AddVarPatch(name, GetInstanceType(id, gmltoken_Var, false));
						// Opcode 69 with tag 5 and the value's type, id in the low 16 bits, then
						// the flagged operand.
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(69, ByteBuffer.PackNibblePair(5, (int)valueType)) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						return;
					}
				case eToken.eVariable:
				case eToken.eDot:
					break;
				default:
					ReportError(string.Format("Cannot set a constant (\"{0}\") to a value", gmltoken_Var.Text), gmltoken_Var);
					return;
			}
			if (gmltoken_Var.Children.Count < 2)
			{
				ReportError("Malformed variable reference", gmltoken_Var);
				return;
			}
			// Indexed stores take only Variable values, so the value is converted before the owner
			// is pushed above it.
			if (gmltoken_Var.Children[1].Children.Count > 0 && valueType != eVM_Type.eVMT_Variable)
			{
				EmitInstruction_Convert(AssignOperator.Convert, valueType, eVM_Type.eVMT_Variable);
				valueType = eVM_Type.eVMT_Variable;
			}
			// Same parameter renaming as in CompileArrayReference.
			if (gmltoken_Var.Children[0].Value.Kind == eKind.eNumber &&
				gmltoken_Var.Children[0].Value.ValueI == -7.0 &&
				ArgumentNames.ContainsKey(gmltoken_Var.Children[0].Text))
			{
				string value = ArgumentNames[gmltoken_Var.Children[0].Text];
				_ = GMLCompile.BuiltinVariables[value];
				gmltoken_Var.Children[0].Text = value;
				gmltoken_Var.Children[0].Value.ValueI = -15.0;
			}
			else if (gmltoken_Var.Children[0].Token == eToken.eConstant &&
						gmltoken_Var.Children[0].Text == gmltoken_Var.Children[1].Text &&
						ArgumentNames.ContainsKey(gmltoken_Var.Children[0].Text))
			{
				string value2 = ArgumentNames[gmltoken_Var.Children[0].Text];
				_ = GMLCompile.BuiltinVariables[value2];
				gmltoken_Var.Children[1].Text = value2;
				gmltoken_Var.Children[0].Value.ValueI = -15.0;
			}
			int num = 0;
			CompileExpression(gmltoken_Var.Children[0]);
			// Same owner normalisation as in CompileArrayReference, with the 65527 immediate for
			// Variable owners.
			if (TypeStack.Peek() == eVM_Type.eVMT_Variable)
			{
				TypeStack.Pop();
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | 65527 });
				TypeStack.Push(eVM_Type.eVMT_Int);
			}
			else if (TypeStack.Peek() != eVM_Type.eVMT_Int)
			{
				EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
				TypeStack.Push(eVM_Type.eVMT_Int);
			}
			// Multiple indices use flag -1879048192 here, unlike the read path's 268435456; no
			// index sets bit 31.
			if (gmltoken_Var.Children[1].Children.Count > 0)
			{
				num |= gmltoken_Var.Children[1].Children.Count > 1 ? -1879048192 : 0;
				GMLToken gmltoken = gmltoken_Var.Children[1].Children[0];
				ArrayNoNegative(gmltoken);
				CompileExpression(gmltoken);
				if (TypeStack.Peek() != eVM_Type.eVMT_Int)
				{
					EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				TypeStack.Pop();
			}
			else
			{
				num |= int.MinValue;
			}
			TypeStack.Pop();
			int num2 = AddVarPatch(gmltoken_Var.Children[1].Text, GetInstanceType((int)gmltoken_Var.Children[1].Value.ValueI, gmltoken_Var, true));
			// With several indices the array reference is pushed and ArrayIndices walks the rest,
			// ending in popaf; otherwise a Pop stores the value with Variable and Int types.
			if (gmltoken_Var.Children[1].Children.Count > 1)
			{
				EmitInstruction_Variable(AssignOperator.Push, num2 | num);
				ArrayIndices(gmltoken_Var.Children[1]);
				return;
			}
			EmitInstruction_VariableMask(AssignOperator.Pop, num2 | num, valueType);
		}
		/// <summary>
		/// Only literal constants are checked, so a computed negative index is not reported.
		/// </summary>
		private void ArrayNoNegative(GMLToken token)
		{
			if (token.Token == eToken.eConstant &&
				(token.Value.Kind == eKind.eNumber && token.Value.ValueI < 0.0 ||
				token.Value.Kind == eKind.eInt64 && token.Value.ValueL < 0L))
			{
				ReportError("array index should not be negative", token);
			}
		}
		/// <summary>
		/// Compiles target op= value: the current value is read, the value converted (bitwise ops
		/// to Long, Bool to Int otherwise), the operator applied with the value's type and
		/// Variable, and the result stored back. E.g. x += true converts true to Int before Add.
		/// </summary>
		private void CompileArrayPart2(GMLToken token, AssignOperator op, bool bitwise)
		{
			GMLToken target = token.Children[0];
			eVM_Type type;
			switch (target.Token)
			{
				case eToken.eVariableSimple:
					{
						int id = target.Id;
						string name = target.Text;
						// Parameter renaming mirrors CompileLValue, but here an argument id -15 is
						// also renamed.
						if ((id == -7 || id == -15) && ArgumentNames.ContainsKey(name))
						{
							id = -15;
							name = ArgumentNames[name];
						}
						int flags = -1610612736;
						if (id >= 100000)
						{
							id -= 100000;
							flags |= 1073741824;
						}
						int varIndex = AddVarPatch(name, GetInstanceType(id, target, false));
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						// The right side is compiled after the read, so it sits above the current
						// value.
						CompileExpression(token.Children[2]);
						type = TypeStack.Pop();
						if (bitwise)
						{
							if (type != eVM_Type.eVMT_Long)
							{
								EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Long);
								type = eVM_Type.eVMT_Long;
							}
						}
						else if (type == eVM_Type.eVMT_Bool)
						{
							EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Int);
							type = eVM_Type.eVMT_Int;
						}
						EmitInstruction_Convert(op, type, eVM_Type.eVMT_Variable);
						// The patch is added again because the store is a second use of the name
						// at a new offset.
						varIndex = AddVarPatch(name, GetInstanceType(id, target, false));
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(69, ByteBuffer.PackNibblePair(5, 5)) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						return;
					}
				case eToken.eVariable:
				case eToken.eDot:
					break;
				default:
					ReportError(string.Format("Cannot assign to \"{0}\" - it's a constant", target.Text), target);
					return;
			}
			if (target.Children.Count < 2)
			{
				ReportError("Malformed variable reference", target);
				return;
			}
			// Member targets need owner and index twice, once to read and once to store, so they
			// are duplicated before the read.
			int num = 0;
			if (target.Children[0].Value.Kind == eKind.eNumber &&
				target.Children[0].Value.ValueI == -7.0 &&
				ArgumentNames.ContainsKey(target.Children[0].Text))
			{
				string text = ArgumentNames[target.Children[0].Text];
				_ = GMLCompile.BuiltinVariables[text];
				target.Children[0].Text = text;
				target.Children[0].Value.ValueI = -15.0;
			}
			else if (target.Children[0].Token == eToken.eConstant &&
				target.Children[0].Text == target.Children[1].Text &&
				ArgumentNames.ContainsKey(target.Children[0].Text))
			{
				string text2 = ArgumentNames[target.Children[0].Text];
				_ = GMLCompile.BuiltinVariables[text2];
				target.Children[1].Text = text2;
				target.Children[0].Value.ValueI = -15.0;
			}
			CompileExpression(target.Children[0]);
			bool item = false;
			// item records that the owner was a Variable replaced by the 65527 immediate, which
			// adds extra slots to every later dup count.
			if (TypeStack.Peek() == eVM_Type.eVMT_Variable)
			{
				TypeStack.Pop();
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | 65527 });
				TypeStack.Push(eVM_Type.eVMT_Int);
				item = true;
			}
			else if (TypeStack.Peek() != eVM_Type.eVMT_Int)
			{
				EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
				TypeStack.Push(eVM_Type.eVMT_Int);
			}
			if (target.Children[1].Children.Count > 0)
			{
				num |= target.Children[1].Children.Count > 1 ? -1879048192 : 0;
				GMLToken gmltoken = target.Children[1].Children[0];
				ArrayNoNegative(gmltoken);
				CompileExpression(gmltoken);
				if (TypeStack.Peek() != eVM_Type.eVMT_Int)
				{
					EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				TypeStack.Pop();
				// A single index duplicates owner and index: 2 slots, or 6 when item is set.
				if (target.Children[1].Children.Count == 1)
				{
					EmitDup(eVM_Type.eVMT_Int, item ? 6 : 2);
				}
			}
			else
			{
				// With no index only the owner is duplicated: 1 slot, or 5 when item is set.
				num |= int.MinValue;
				EmitDup(eVM_Type.eVMT_Int, item ? 5 : 1);
			}
			TypeStack.Pop();
			int iX = AddVarPatch(target.Children[1].Text,
				GetInstanceType((int)target.Children[1].Value.ValueI, target, false));
			EmitInstruction_Variable(AssignOperator.Push, iX | num);
			// For several indices the remaining ones are pushed; the last also gets a 5-slot dup,
			// savearef and pushaf so the reference can be reused for the store.
			if (target.Children[1].Children.Count > 1)
			{
				int num2 = target.Children[1].Children.Count - 1;
				int num3 = num2;
				foreach (GMLToken gmltoken2 in target.Children[1].Children)
				{
					if (num2 != num3)
					{
						ArrayNoNegative(gmltoken2);
						CompileExpression(gmltoken2);
						if (TypeStack.Peek() != eVM_Type.eVMT_Int)
						{
							EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
							TypeStack.Push(eVM_Type.eVMT_Int);
						}
						if (num2 == 0)
						{
							EmitDup(eVM_Type.eVMT_Int, 5);
						}

						if (num2 == 0)
						{
							EmitInstruction_Break(65528);
							EmitInstruction_Break(65534);
						}
						else
						{
							EmitInstruction_Break(65532);
						}
						TypeStack.Pop();
					}
					num2--;
				}
			}
			// The right side is compiled only after the read, so the operator sees current value
			// then right value.
			CompileExpression(token.Children[2]);
			type = TypeStack.Pop();
			if (bitwise)
			{
				if (type != eVM_Type.eVMT_Long)
				{
					EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Long);
					type = eVM_Type.eVMT_Long;
				}
			}
			else if (type == eVM_Type.eVMT_Bool)
			{
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Int);
				type = eVM_Type.eVMT_Int;
			}
			EmitInstruction_Convert(op, type, eVM_Type.eVMT_Variable);

			// Multi-index stores restore the saved reference (restorearef), move the result with a
			// dup-swap of size 4 and offset 5, and finish with popaf.
			if (target.Children[1].Children.Count > 1)
			{
				EmitInstruction_Break(65527);
				EmitDupSwap(eVM_Type.eVMT_Int, 4, 5);
				EmitInstruction_Break(65533);
				return;
			}
			int val = AddVarPatch(target.Children[1].Text,
				GetInstanceType((int)target.Children[1].Value.ValueI, target, false));
			EmitInstruction_VariableMask(AssignOperator.Pop, val | num, eVM_Type.eVMT_Variable, eVM_Type.eVMT_Int);
		}
		/// <summary>
		/// Children are target, operator, value. Plain = compiles the value first so CompileLValue
		/// receives its real type; |=, &amp;= and ^= are compiled as bitwise and work on Long.
		/// </summary>
		private void CompileArrayEqual(GMLToken token)
		{
			if (token.Children.Count != 3)
			{
				ReportError("malformed assignment statement", token);
				return;
			}
			switch (token.Children[1].Token)
			{
				case eToken.eNullCoalesceAssign:
					CompileNullCoalesceAssign(token);
					break;
				case eToken.eAssign:
					CompileExpression(token.Children[2]);
					CompileLValue(token.Children[0], TypeStack.Pop());
					break;
				case eToken.eAssignPlus:
					CompileArrayPart2(token, AssignOperator.Add, false);
					break;
				case eToken.eAssignMinus:
					CompileArrayPart2(token, AssignOperator.Subtract, false);
					break;
				case eToken.eAssignTimes:
					CompileArrayPart2(token, AssignOperator.Multiply, false);
					break;
				case eToken.eAssignDivide:
					CompileArrayPart2(token, AssignOperator.Divide, false);
					break;
				case eToken.eAssignOr:
					CompileArrayPart2(token, AssignOperator.Or, true);
					break;
				case eToken.eAssignAnd:
					CompileArrayPart2(token, AssignOperator.And, true);
					break;
				case eToken.eAssignXor:
					CompileArrayPart2(token, AssignOperator.Xor, true);
					break;
				case eToken.eAssignMod:
					CompileArrayPart2(token, AssignOperator.Modulo, false);
					break;
			}
		}
		/// <summary>
		/// The count stays on the stack as the loop counter: it is made Int, the loop is skipped
		/// when it is 0 or less, and after each pass it is decremented and tested for non-zero.
		/// E.g. repeat(3) runs with 3, 2, 1 and leaves at 0, then End pops the counter.
		/// </summary>
		private void CompileRepeat(GMLToken token)
		{
			if (token.Children.Count != 2)
			{
				ReportError("malformed repeat statement", token);
				return;
			}
			JumpLabel end = new JumpLabel("End", VMB);
			JumpLabel label_Repeat = new JumpLabel("Repeat", VMB);
			JumpLabel start = new JumpLabel("Start", VMB);
			CompileExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			if (type != eVM_Type.eVMT_Int)
			{
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Int);
			}
			EmitInstruction(AssignOperator.Dup, eVM_Type.eVMT_Int);
			EmitInstruction_Int32(AssignOperator.Push, 0);
			EmitInstruction_Convert(AssignOperator.Compare, eVM_Type.eVMT_Int, eVM_Type.eVMT_Int, CompareKind.LessEqual);
			Emit_InstrWithLabel(AssignOperator.BranchTrue, end);
			// continue goes to the decrement and break to End, which still pops the counter.
			LoopEnv.Push(label_Repeat);
			LoopEndEnv.Push(end);
			// tempCounter and the R on charStack let return and exit inside the body pop the
			// counter before leaving.
			tempCounter++;
			charStack.Push('R');
			start.Mark(VMB.Buffer.Position);
			CompileStatement(token.Children[1]);
			label_Repeat.Mark(VMB.Buffer.Position);
			EmitInstruction_Int32(AssignOperator.Push, 1);
			EmitInstruction_Convert(AssignOperator.Subtract, eVM_Type.eVMT_Int, eVM_Type.eVMT_Int);
			EmitInstruction(AssignOperator.Dup, eVM_Type.eVMT_Int);
			EmitInstruction_Convert(AssignOperator.Convert, eVM_Type.eVMT_Int, eVM_Type.eVMT_Bool);
			Emit_InstrWithLabel(AssignOperator.BranchTrue, start);
			tempCounter--;
			charStack.Pop();
			end.Mark(VMB.Buffer.Position);
			EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Int);
			LoopEnv.Pop();
			LoopEndEnv.Pop();
		}
		/// <summary>
		/// The condition is tested at the top; continue jumps back to it.
		/// </summary>
		private void CompileWhile(GMLToken token)
		{
			if (token.Children.Count != 2)
			{
				ReportError("malformed while statement", token);
				return;
			}
			JumpLabel end = new JumpLabel("End", VMB);
			JumpLabel label_Repeat = new JumpLabel("Repeat", VMB);
			LoopEnv.Push(label_Repeat);
			LoopEndEnv.Push(end);
			// The repeat point is marked before the condition so continue re-evaluates it.
			label_Repeat.Mark(VMB.Buffer.Position);
			CompileExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			if (type != eVM_Type.eVMT_Bool)
			{
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Bool);
			}
			Emit_InstrWithLabel(AssignOperator.BranchFalse, end);
			CompileStatement(token.Children[1]);
			Emit_InstrWithLabel(AssignOperator.Branch, label_Repeat);
			end.Mark(VMB.Buffer.Position);
			LoopEnv.Pop();
			LoopEndEnv.Pop();
		}
		/// <summary>
		/// The body runs first; the loop jumps back while the condition is false and ends once it
		/// is true. continue goes to the condition.
		/// </summary>
		private void CompileDo(GMLToken token)
		{
			if (token.Children.Count != 2)
			{
				ReportError("malformed do statement", token);
				return;
			}
			JumpLabel end = new JumpLabel("End", VMB);
			JumpLabel label_Repeat = new JumpLabel("Repeat", VMB);
			JumpLabel start = new JumpLabel("Start", VMB);
			LoopEnv.Push(label_Repeat);
			LoopEndEnv.Push(end);
			start.Mark(VMB.Buffer.Position);
			CompileStatement(token.Children[0]);
			label_Repeat.Mark(VMB.Buffer.Position);
			CompileExpression(token.Children[1]);
			eVM_Type type = TypeStack.Pop();
			if (type != eVM_Type.eVMT_Bool)
			{
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Bool);
			}
			Emit_InstrWithLabel(AssignOperator.BranchFalse, start);
			end.Mark(VMB.Buffer.Position);
			LoopEnv.Pop();
			LoopEndEnv.Pop();
		}
		/// <summary>
		/// Children are init, condition, step, body; the body (index 3) is compiled before the step
		/// (index 2) so continue can target the step.
		/// </summary>
		private void CompileFor(GMLToken token)
		{
			if (token.Children.Count != 4)
			{
				ReportError("malformed for statement", token);
				return;
			}
			JumpLabel end = new JumpLabel("End", VMB);
			JumpLabel label_Repeat = new JumpLabel("Repeat", VMB);
			JumpLabel start = new JumpLabel("Start", VMB);
			CompileStatement(token.Children[0]);
			LoopEnv.Push(label_Repeat);
			LoopEndEnv.Push(end);
			start.Mark(VMB.Buffer.Position);
			CompileExpression(token.Children[1]);
			eVM_Type type = TypeStack.Pop();
			if (type != eVM_Type.eVMT_Bool)
			{
				EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Bool);
			}
			Emit_InstrWithLabel(AssignOperator.BranchFalse, end);
			CompileStatement(token.Children[3]);
			label_Repeat.Mark(VMB.Buffer.Position);
			// continue is not allowed inside the step statement; the flag is restored afterwards
			// for enclosing code.
			bool saveContinueIllegal = ContinueIllegal;
			ContinueIllegal = true;
			CompileStatement(token.Children[2]);
			ContinueIllegal = saveContinueIllegal;
			Emit_InstrWithLabel(AssignOperator.Branch, start);
			end.Mark(VMB.Buffer.Position);
			LoopEnv.Pop();
			LoopEndEnv.Pop();
		}
		/// <summary>
		/// Pushes an environment for the target, runs the body, and loops through PopEnv back to
		/// the body's start.
		/// </summary>
		private void CompileWith(GMLToken token)
		{
			if (token.Children.Count != 2)
			{
				ReportError("malformed with statement", token);
				return;
			}
			JumpLabel end = new JumpLabel("End", VMB);
			JumpLabel label_PopEnv = new JumpLabel("PopEnv", VMB);
			JumpLabel start = new JumpLabel("Start", VMB);
			CompileExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			// A Variable target gets the 65527 immediate as in member access; other non-Int
			// targets are converted to Int.
			if (type != eVM_Type.eVMT_Int)
			{
				if (type == eVM_Type.eVMT_Variable)
				{
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | 65527 });
				}
				else
				{
					EmitInstruction_Convert(AssignOperator.Convert, type, eVM_Type.eVMT_Int);
				}
			}
			// continue inside the body goes to PopEnv, moving to the next iteration.
			LoopEnv.Push(label_PopEnv);
			LoopEndEnv.Push(end);
			// nestingDepth and the W on charStack let return and exit pop the environment before
			// leaving.
			nestingDepth++;
			charStack.Push('W');
			Emit_InstrWithLabel(AssignOperator.PushEnv, label_PopEnv);
			start.Mark(VMB.Buffer.Position);
			CompileStatement(token.Children[1]);
			label_PopEnv.Mark(VMB.Buffer.Position);
			Emit_InstrWithLabel(AssignOperator.PopEnv, start);
			// A break jumps to End while an environment is still pushed, so End gets its own
			// PopEnv that normal completion jumps over; with no break End is simply the next word.
			if (end.BreakCount > 0)
			{
				JumpLabel label = new JumpLabel("CleanUpEnd", VMB);
				Emit_InstrWithLabel(AssignOperator.Branch, label);
				end.Mark(VMB.Buffer.Position);
				EmitInstruction_Convert(AssignOperator.PopEnv, eVM_Type.eVMT_Double, eVM_Type.eVMT_Error);
				label.Mark(VMB.Buffer.Position);
			}
			else
			{
				end.Mark(VMB.Buffer.Position);
			}
			charStack.Pop();
			nestingDepth--;
			LoopEnv.Pop();
			LoopEndEnv.Pop();
		}
		/// <summary>
		/// Structural comparison used to find duplicate switch cases: kinds and child counts must
		/// match recursively. Constants compare kind and value, eVariable compares only Id,
		/// eVariableSimple compares Id, value and text, and other tokens match once their children
		/// match. E.g. case 1 and case 1.0 are equal.
		/// </summary>
		public static bool AreTreesEqual(GMLToken left, GMLToken right)
		{
			if (left.Token != right.Token)
			{
				return false;
			}
			if (left.Children.Count != right.Children.Count)
			{
				return false;
			}
			for (int i = 0; i < left.Children.Count; i++)
			{
				if (!AreTreesEqual(left.Children[i], right.Children[i]))
				{
					return false;
				}
			}
			switch (left.Token)
			{
				case eToken.eConstant:
					if (left.Value.Kind == right.Value.Kind)
					{
						switch (left.Value.Kind)
						{
							case eKind.eNone:
								return true;
							case eKind.eNumber:
								return left.Value.ValueI == right.Value.ValueI;
							case eKind.eString:
								return left.Value.ValueS == right.Value.ValueS;
							case eKind.eInt64:
								return left.Value.ValueL == right.Value.ValueL;
						}
					}
					return false;
				case eToken.eVariable:
					return left.Id == right.Id;
				case eToken.eVariableSimple:
					return left.Id == right.Id && left.Value.ValueI == right.Value.ValueI && left.Text == right.Text;
			}
			return true;
		}
		/// <summary>
		/// The switch value stays on the stack for the whole switch and is popped at End. Case
		/// tests come first, each jumping to its clause label; then duplicate cases are reported,
		/// and finally statements are emitted, marking each clause label before the first statement
		/// after it.
		/// </summary>
		private void CompileSwitch(GMLToken token)
		{
			if (token.Children.Count <= 1)
			{
				ReportError("malformed switch statement", token);
				return;
			}
			// Compared with pendingCount at the end to see whether any continue was compiled
			// inside the switch.
			int num = pendingCount;
			JumpLabel end = new JumpLabel("End", VMB);
			JumpLabel label_ContinueEnd = new JumpLabel("ContinueEnd", VMB);
			// The enclosing loop's continue target is captured before ContinueEnd is pushed over
			// it.
			JumpLabel label_Repeat = (LoopEnv.Count > 0) ? LoopEnv.Peek() : null;
			CompileExpression(token.Children[0]);
			eVM_Type type = TypeStack.Pop();
			// The value's type on typeStack plus S on charStack let return and exit pop it.
			typeStack.Push(type);
			charStack.Push('S');
			LoopEndEnv.Push(end);
			bool flag2 = false;
			if (LoopEnv.Count > 0)
			{
				LoopEnv.Push(label_ContinueEnd);
				flag2 = true;
			}
			// One label per case or default in source order; num2 indexes them and num3 records
			// the default's position, -1 for none.
			List<JumpLabel> list_labels = new List<JumpLabel>(token.Children.Count - 1);
			int num2 = 0;
			int num3 = -1;
			List<GMLToken> byteCodeOrder = new List<GMLToken>();
			GMLToken gmltoken = null;
			for (int j = 1; j < token.Children.Count; j++)
			{
				eVM_Type caseType;
				switch (token.Children[j].Token)
				{
					case eToken.eCase:
						AddDebugInfo(token.Children[j].Index);
						byteCodeOrder.Add(token.Children[j]);
						// Case values must be constants or variable references; anything else is
						// reported but still compiled.
						if (token.Children[j].Children.Count > 0 &&
							token.Children[j].Children[0].Token != eToken.eConstant &&
							token.Children[j].Children[0].Token != eToken.eVariable &&
							token.Children[j].Children[0].Token != eToken.eDot &&
							token.Children[j].Children[0].Token != eToken.eVariableSimple)
						{
							ReportError("Case argument should be a constant", token.Children[j]);
						}
						// Each test duplicates the switch value so the original survives the
						// compare.
						EmitInstruction(AssignOperator.Dup, type);
						CompileExpression(token.Children[j].Children[0]);
						caseType = TypeStack.Pop();
						EmitInstruction_Convert(AssignOperator.Compare, caseType, type, CompareKind.Equal);
						list_labels.Add(new JumpLabel("Switch clause", VMB));
						Emit_InstrWithLabel(AssignOperator.BranchTrue, list_labels[num2]);
						num2++;
						break;
					case eToken.eDefault:
						gmltoken = token.Children[j];
						list_labels.Add(new JumpLabel("Switch default", VMB));
						num3 = num2;
						num2++;
						break;
					case eToken.eCaseConstant:
						AddDebugInfo(token.Children[j].Index);
						EmitInstruction(AssignOperator.Dup, type);
						CompileConstant(token.Children[j].Children[0]);
						caseType = TypeStack.Pop();
						EmitInstruction_Convert(AssignOperator.Compare, caseType, type, CompareKind.Equal);
						list_labels.Add(new JumpLabel("Switch clause", VMB));
						Emit_InstrWithLabel(AssignOperator.BranchTrue, list_labels[num2]);
						num2++;
						break;
				}
			}
			// After the tests, no match jumps to default when present, otherwise to End.
			if (num3 != -1)
			{
				AddDebugInfo(gmltoken.Index);
				Emit_InstrWithLabel(AssignOperator.Branch, list_labels[num3]);
			}
			// Pairs of structurally equal cases are collected by index; sorted by source index,
			// the first is reported as the original and the rest as duplicates.
			List<int> list = new List<int>();
			for (int k = byteCodeOrder.Count - 1; k >= 0; k--)
			{
				for (int l = byteCodeOrder.Count - 1; l >= 0; l--)
				{
					if (k != l && !list.Contains(k) && !list.Contains(l) && AreTreesEqual(byteCodeOrder[k], byteCodeOrder[l]))
					{
						if (!list.Contains(k))
						{
							list.Add(k);
						}
						if (!list.Contains(l))
						{
							list.Add(l);
						}
					}
				}
			}
			if (list.Count > 0)
			{
				list.Sort((index1, index2) => byteCodeOrder[index1].Index - byteCodeOrder[index2].Index);
				for (int k = list.Count - 1; k >= 0; k--)
				{
					if (k > 0)
					{
						ReportError("duplicate case statement found", byteCodeOrder[list[k]]);
					}
					else
					{
						ReportError("original here", byteCodeOrder[list[k]]);
					}
				}
			}
			Emit_InstrWithLabel(AssignOperator.Branch, end);
			// num4 counts labels passed so far and num5 is the first label not yet placed.
			int num4 = 0;
			int num5 = 0;
			bool flag3 = false;
			for (int j = 1; j < token.Children.Count; j++)
			{
				switch (token.Children[j].Token)
				{
					case eToken.eCase:
					case eToken.eDefault:
						num4++;
						flag3 = true;
						break;
					case eToken.eCaseConstant:
						num4++;
						break;
					// Labels passed since the last statement that are still unmarked (address 0)
					// are marked here, so consecutive cases share the next statement.
					default:
						if (!flag3)
						{
							ReportError("statement in a switch MUST appear after case or default", token.Children[j]);
						}
						else
						{
							for (int m = num5; m < num4; m++)
							{
								if (list_labels[m].Address == 0L)
								{
									list_labels[m].Mark(VMB.Buffer.Position);
								}
							}
							num5 = num4;
							CompileStatement(token.Children[j]);
						}
						break;
				}
			}
			// Labels with no statement after them are marked at the end, leading into End's
			// clean-up.
			for (int n = 0; n < list_labels.Count; n++)
			{
				if (list_labels[n].Address == 0L)
				{
					list_labels[n].Mark(VMB.Buffer.Position);
				}
			}
			// A continue inside the switch targets ContinueEnd, which pops the switch value and
			// then jumps to the loop's continue target; normal flow jumps past it.
			if (LoopEnv.Count > 0 && num != pendingCount)
			{
				Emit_InstrWithLabel(AssignOperator.Branch, end);
				label_ContinueEnd.Mark(VMB.Buffer.Position);
				EmitInstruction(AssignOperator.PopDiscard, type);
				Emit_InstrWithLabel(AssignOperator.Branch, label_Repeat);
			}
			end.Mark(VMB.Buffer.Position);
			EmitInstruction(AssignOperator.PopDiscard, type);
			charStack.Pop();
			typeStack.Pop();
			LoopEndEnv.Pop();
			if (flag2)
			{
				LoopEnv.Pop();
			}
		}
		/// <summary>
		/// Jumps to the innermost break target, which may be a loop, a with or a switch, and counts
		/// the use on that label.
		/// </summary>
		private void CompileBreak(GMLToken token)
		{
			if (token.Children.Count != 0)
			{
				ReportError("malformed break statement", token);
				return;
			}

			if (LoopEndEnv.Count > 0)
			{
				LoopEndEnv.Peek().BreakCount++;
				Emit_InstrWithLabel(AssignOperator.Branch, LoopEndEnv.Peek());
				return;
			}

			ReportError("Break used without context", token);
		}
		/// <summary>
		/// An illegal continue is reported but still compiled.
		/// </summary>
		private void CompileContinue(GMLToken token)
		{
			if (ContinueIllegal)
			{
				ReportError("continue statement is not allowed at this point", token);
			}
			if (token.Children.Count != 0)
			{
				ReportError("malformed continue statement", token);
				return;
			}
			if (LoopEnv.Count > 0)
			{
				Emit_InstrWithLabel(AssignOperator.Branch, LoopEnv.Peek());
				// CompileSwitch reads this counter to decide whether to emit its ContinueEnd path.
				pendingCount++;
				return;
			}
			ReportError("Continue used without context", token);
		}
		/// <summary>
		/// Unwinds values that enclosing constructs keep on the VM stack, innermost first, then
		/// emits Exit: W pops a with environment, S pops a switch value of its recorded type, R
		/// pops a repeat counter.
		/// </summary>
		private void HandleStackForFunctions()
		{
			// The copy keeps typeStack's order, top first, so popping it matches charStack's
			// innermost-first enumeration.
			Stack<eVM_Type> stack = new Stack<eVM_Type>(typeStack.Reverse());
			foreach (char item in charStack)
			{
				switch (item)
				{
					case 'W':
						EmitInstruction_Convert(AssignOperator.PopEnv, eVM_Type.eVMT_Double, eVM_Type.eVMT_Error);
						break;
					case 'S':
						{
							eVM_Type type = stack.Pop();
							EmitInstruction(AssignOperator.PopDiscard, type);
							break;
						}
					case 'R':
						EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Int);
						break;
				}
			}
			EmitInstruction(AssignOperator.Exit, eVM_Type.eVMT_Int);
		}
		/// <summary>
		/// An exit inside try or catch calls the pending unhook or finish function before
		/// unwinding.
		/// </summary>
		private void CompileExit(GMLToken token)
		{
			if (token.Children.Count != 0)
			{
				ReportError("malformed exit statement", token);
				return;
			}
			if (!string.IsNullOrEmpty(FuncCallBeforeReturn))
				EmitInstruction_Function(FuncCallBeforeReturn, 0);
			HandleStackForFunctions();
		}
		/// <summary>
		/// A return value is made Variable; without a value this is compiled as exit.
		/// </summary>
		private void CompileReturn(GMLToken token)
		{
			if (token.Children.Count == 1)
			{
				CompileExpression(token.Children[0]);
				eVM_Type left = TypeStack.Pop();
				if (left != eVM_Type.eVMT_Variable)
				{
					EmitInstruction_Convert(AssignOperator.Convert, left, eVM_Type.eVMT_Variable);
				}
				int num = -7;
				string name = "$$$$temp$$$$";
				bool flag = false;
				// If anything must be unwound or a pre-return call made, the value is first stored
				// in the local $$$$temp$$$$, created on first use, so the pops cannot lose it, and
				// reloaded just before Return.
				if (typeStack.Count > 0 || nestingDepth > 0 || tempCounter > 0 || !string.IsNullOrEmpty(FuncCallBeforeReturn))
				{
					if (!Code.LocalVars.ContainsKey(name))
					{
						Code.LocalVars[name] = name;
						GMLCompile.GetOrCreateVariableId(name, out bool created);
					}
					int varIndex = AddVarPatch(name, GetInstanceType(num, token, false));
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(69, ByteBuffer.PackNibblePair(5, 5)) | num & 65535 });
					BinaryIO.WriteInt32(VMB.Buffer, varIndex | -1610612736);
					flag = true;
				}
				//
				// Handle things like PushEnv or "with"
				//
				Stack<eVM_Type> stack = new Stack<eVM_Type>(typeStack.Reverse());
				// Same unwinding as HandleStackForFunctions, without its Exit.
				foreach (char item in charStack)
				{
					switch (item)
					{
						case 'W':
							EmitInstruction_Convert(AssignOperator.PopEnv, eVM_Type.eVMT_Double, eVM_Type.eVMT_Error);
							break;
						case 'S':
							{
								eVM_Type type = stack.Pop();
								EmitInstruction(AssignOperator.PopDiscard, type);
								break;
							}
						case 'R':
							EmitInstruction(AssignOperator.PopDiscard, eVM_Type.eVMT_Int);
							break;
					}
				}
				if (flag)
				{
					if (!string.IsNullOrEmpty(FuncCallBeforeReturn))
						EmitInstruction_Function(FuncCallBeforeReturn, 0);

					int num2 = AddVarPatch(name, GetInstanceType(num, token, false));
					VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | num & 65535 });
					BinaryIO.WriteInt32(VMB.Buffer, num2 | -1610612736);
				}
				EmitInstruction(AssignOperator.Return, eVM_Type.eVMT_Variable);
				return;
			}
			CompileExit(token);
		}

		/// <summary>
		/// Prefix ++ and --: token ids 224 and 223 select Subtract and Add with the constant 1. As
		/// an expression the new value is duplicated before the store, so the expression yields the
		/// updated value.
		/// </summary>
		private void CompilePre(GMLToken token, bool asExpression)
		{
			if (token.Children.Count != 1)
			{
				ReportError("malformed pre inc or dec statement", token);
				return;
			}
			GMLToken gmltoken = token.Children[0];
			switch (gmltoken.Token)
			{
				case eToken.eVariableSimple:
					{
						int id = gmltoken.Id;
						string name = gmltoken.Text;
						// Parameter renaming as in the other store paths.
						if ((id == -7 || id == -15) && ArgumentNames.ContainsKey(name))
						{
							id = -15;
							name = ArgumentNames[name];
						}
						if (id != -5 && id != -6 && IsName(gmltoken.Text))
						{
							ReportWarning(string.Format("variable {0} name clashes with a global variable of same name", name), gmltoken);
						}
						// Same flag base and 100000 id offset as the reads and writes.
						int flags = -1610612736;
						if (id >= 100000)
						{
							id -= 100000;
							flags |= 1073741824;
						}
						int varIndex = AddVarPatch(name, GetInstanceType(id, gmltoken, false));
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 15) | 1 });
						switch (token.Id)
						{
							case 224:
								EmitInstruction_Convert(AssignOperator.Subtract, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
								break;
							case 223:
								EmitInstruction_Convert(AssignOperator.Add, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
								break;
						}
						if (asExpression)
						{
							EmitInstruction(AssignOperator.Dup, eVM_Type.eVMT_Variable);
							TypeStack.Push(eVM_Type.eVMT_Variable);
						}
						varIndex = AddVarPatch(name, GetInstanceType(id, gmltoken, false));
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(69, ByteBuffer.PackNibblePair(5, 5)) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						return;
					}
				case eToken.eVariable:
				case eToken.eDot:
					break;
				default:
					ReportError("malformed assignment", gmltoken);
					return;
			}
			if (gmltoken.Children.Count < 2)
			{
				ReportError("Malformed variable reference", gmltoken);
				return;
			}
			// Member targets keep owner and index twice, for the read and the store, as in
			// CompileArrayPart2.
			int num = 0;
			CompileExpression(gmltoken.Children[0]);
			bool item = false;
			if (TypeStack.Peek() == eVM_Type.eVMT_Variable)
			{
				TypeStack.Pop();
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | 65527 });
				TypeStack.Push(eVM_Type.eVMT_Int);
				item = true;
			}
			else if (TypeStack.Peek() != eVM_Type.eVMT_Int)
			{
				EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
				TypeStack.Push(eVM_Type.eVMT_Int);
			}
			if (gmltoken.Children[1].Id != -5 && gmltoken.Children[1].Id != -6 && IsName(gmltoken.Children[1].Text))
			{
				ReportWarning(string.Format("variable {0} name clashes with a global variable of same name", gmltoken.Children[1].Text), gmltoken);
			}
			// One index dups 2 slots, 6 with the 65527 owner; no index dups 1 slot, 5 with it.
			if (gmltoken.Children[1].Children.Count > 0)
			{
				num |= gmltoken.Children[1].Children.Count > 1 ? -1879048192 : 0;
				GMLToken gmltoken2 = gmltoken.Children[1].Children[0];
				ArrayNoNegative(gmltoken2);
				CompileExpression(gmltoken2);
				if (TypeStack.Peek() != eVM_Type.eVMT_Int)
				{
					EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				TypeStack.Pop();
				if (gmltoken.Children[1].Children.Count == 1)
				{
					EmitDup(eVM_Type.eVMT_Int, item ? 6 : 2);
				}
			}
			else
			{
				num |= int.MinValue;
				EmitDup(eVM_Type.eVMT_Int, item ? 5 : 1);
			}
			TypeStack.Pop();
			int val = AddVarPatch(gmltoken.Children[1].Text, GetInstanceType((int)gmltoken.Children[1].Value.ValueI, gmltoken, false));
			EmitInstruction_Variable(AssignOperator.Push, val | num);
			// Further indices are pushed, the last with an extra 5-slot dup and pushaf.
			if (gmltoken.Children[1].Children.Count > 1)
			{
				int num2 = gmltoken.Children[1].Children.Count - 1;
				int num3 = num2;
				foreach (GMLToken gmltoken3 in gmltoken.Children[1].Children)
				{
					if (num2 != num3)
					{
						ArrayNoNegative(gmltoken3);
						CompileExpression(gmltoken3);
						if (TypeStack.Peek() != eVM_Type.eVMT_Int)
						{
							EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
							TypeStack.Push(eVM_Type.eVMT_Int);
						}
						if (num2 == 0)
						{
							EmitDup(eVM_Type.eVMT_Int, 5);
						}

						if (num2 == 0)
						{
							EmitInstruction_Break(65534);
						}
						else
						{
							EmitInstruction_Break(65532);
						}
						TypeStack.Pop();
					}
					num2--;
				}
			}
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 15) | 1 });
			switch (token.Id)
			{
				case 224:
					EmitInstruction_Convert(AssignOperator.Subtract, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
					break;
				case 223:
					EmitInstruction_Convert(AssignOperator.Add, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
					break;
			}
			// The updated value is duplicated and moved below the held reference slots by a
			// dup-swap whose offset grows with those slots: 5 with the owner only, 6 with one
			// index, 9 or 10 when the owner was a Variable or several indices are held.
			if (asExpression)
			{
				EmitDup(eVM_Type.eVMT_Variable, 1);
				if (gmltoken.Children[1].Children.Count > 1)
					EmitDupSwap(eVM_Type.eVMT_Int, 4, 9);
				else if (gmltoken.Children[1].Children.Count == 1)
					EmitDupSwap(eVM_Type.eVMT_Int, 4, item ? 10 : 6);
				else
					EmitDupSwap(eVM_Type.eVMT_Int, 4, item ? 9 : 5);

				TypeStack.Push(eVM_Type.eVMT_Variable);
			}
			// Multi-index targets store through a dup-swap and popaf instead of a Pop.
			if (gmltoken.Children[1].Children.Count > 1)
			{
				EmitDupSwap(eVM_Type.eVMT_Int, 4, 5);
				EmitInstruction_Break(65533);
				return;
			}
			int val2 = AddVarPatch(gmltoken.Children[1].Text, GetInstanceType((int)gmltoken.Children[0].Value.ValueI, gmltoken, false));
			EmitInstruction_VariableMask(AssignOperator.Pop, val2 | num, eVM_Type.eVMT_Variable, eVM_Type.eVMT_Int);
		}

		/// <summary>
		/// Postfix ++ and --: differs from CompilePre only in duplicating the value before adding
		/// or subtracting, so the expression yields the old value.
		/// </summary>
		private void CompilePost(GMLToken token, bool asExpression)
		{
			if (token.Children.Count != 1)
			{
				ReportError("malformed post inc or dec statement", token);
				return;
			}
			GMLToken gmltoken = token.Children[0];
			switch (gmltoken.Token)
			{
				case eToken.eVariableSimple:
					{
						int id = gmltoken.Id;
						string name = gmltoken.Text;
						if ((id == -7 || id == -15) && ArgumentNames.ContainsKey(name))
						{
							id = -15;
							name = ArgumentNames[name];
						}
						if (id != -5 && id != -6 && IsName(name))
						{
							ReportWarning(string.Format("variable {0} name clashes with a global variable of same name", name), gmltoken);
						}
						int flags = -1610612736;
						if (id >= 100000)
						{
							id -= 100000;
							flags |= 1073741824;
						}
						int varIndex = AddVarPatch(name, GetInstanceType(id, gmltoken, false));
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 5) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						if (asExpression)
						{
							EmitInstruction(AssignOperator.Dup, eVM_Type.eVMT_Variable);
							TypeStack.Push(eVM_Type.eVMT_Variable);
						}
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 15) | 1 });
						switch (token.Id)
						{
							case 224:
								EmitInstruction_Convert(AssignOperator.Subtract, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
								break;
							case 223:
								EmitInstruction_Convert(AssignOperator.Add, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
								break;
						}
						varIndex = AddVarPatch(name, GetInstanceType(id, gmltoken, false));
						VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(69, ByteBuffer.PackNibblePair(5, 5)) | id & 65535 });
						BinaryIO.WriteInt32(VMB.Buffer, varIndex | flags);
						return;
					}
				case eToken.eVariable:
				case eToken.eDot:
					break;
				default:
					ReportError("malformed assignment", gmltoken);
					return;
			}
			if (gmltoken.Children.Count < 2)
			{
				ReportError("Malformed variable reference", gmltoken);
				return;
			}
			int num = 0;
			CompileExpression(gmltoken.Children[0]);
			bool item = false;
			if (TypeStack.Peek() == eVM_Type.eVMT_Variable)
			{
				TypeStack.Pop();
				VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(132, 15) | 65527 });
				TypeStack.Push(eVM_Type.eVMT_Int);
				item = true;
			}
			else if (TypeStack.Peek() != eVM_Type.eVMT_Int)
			{
				EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
				TypeStack.Push(eVM_Type.eVMT_Int);
			}
			if (gmltoken.Children[1].Id != -5 && gmltoken.Children[1].Id != -6 && IsName(gmltoken.Children[1].Text))
			{
				ReportWarning(string.Format("variable {0} name clashes with a global variable of same name", gmltoken.Children[1].Text), gmltoken);
			}
			if (gmltoken.Children[1].Children.Count > 0)
			{
				num |= gmltoken.Children[1].Children.Count > 1 ? -1879048192 : 0;
				GMLToken gmltoken2 = gmltoken.Children[1].Children[0];
				ArrayNoNegative(gmltoken2);
				CompileExpression(gmltoken2);
				if (TypeStack.Peek() != eVM_Type.eVMT_Int)
				{
					EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
					TypeStack.Push(eVM_Type.eVMT_Int);
				}
				TypeStack.Pop();
				if (gmltoken.Children[1].Children.Count == 1)
				{
					EmitDup(eVM_Type.eVMT_Int, item ? 6 : 2);
				}
			}
			else
			{
				num |= int.MinValue;
				EmitDup(eVM_Type.eVMT_Int, item ? 5 : 1);
			}
			TypeStack.Pop();
			int val = AddVarPatch(gmltoken.Children[1].Text, GetInstanceType((int)gmltoken.Children[1].Value.ValueI, gmltoken, false));
			EmitInstruction_Variable(AssignOperator.Push, val | num);
			if (gmltoken.Children[1].Children.Count > 1)
			{
				int num2 = gmltoken.Children[1].Children.Count - 1;
				int num3 = num2;
				foreach (GMLToken gmltoken3 in gmltoken.Children[1].Children)
				{
					if (num2 != num3)
					{
						ArrayNoNegative(gmltoken3);
						CompileExpression(gmltoken3);
						if (TypeStack.Peek() != eVM_Type.eVMT_Int)
						{
							EmitInstruction_Convert(AssignOperator.Convert, TypeStack.Pop(), eVM_Type.eVMT_Int);
							TypeStack.Push(eVM_Type.eVMT_Int);
						}
						if (num2 == 0)
						{
							EmitDup(eVM_Type.eVMT_Int, 5);
						}

						if (num2 == 0)
						{
							EmitInstruction_Break(65534);
						}
						else
						{
							EmitInstruction_Break(65532);
						}
						TypeStack.Pop();
					}
					num2--;
				}
			}
			if (asExpression)
			{
				EmitDup(eVM_Type.eVMT_Variable, 1);
				if (gmltoken.Children[1].Children.Count > 1)
					EmitDupSwap(eVM_Type.eVMT_Int, 4, 9);
				else if (gmltoken.Children[1].Children.Count == 1)
					EmitDupSwap(eVM_Type.eVMT_Int, 4, item ? 10 : 6);
				else
					EmitDupSwap(eVM_Type.eVMT_Int, 4, item ? 9 : 5);

				TypeStack.Push(eVM_Type.eVMT_Variable);
			}
			VMB.WriteBytes(new int[] { ByteBuffer.PackHighBytes(192, 15) | 1 });
			switch (token.Id)
			{
				case 224:
					EmitInstruction_Convert(AssignOperator.Subtract, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
					break;
				case 223:
					EmitInstruction_Convert(AssignOperator.Add, eVM_Type.eVMT_Int, eVM_Type.eVMT_Variable);
					break;
			}
			if (gmltoken.Children[1].Children.Count > 1)
			{
				EmitDupSwap(eVM_Type.eVMT_Int, 4, 5);
				EmitInstruction_Break(65533);
				return;
			}
			int val2 = AddVarPatch(gmltoken.Children[1].Text, GetInstanceType((int)gmltoken.Children[0].Value.ValueI, gmltoken, false));
			EmitInstruction_VariableMask(AssignOperator.Pop, val2 | num, eVM_Type.eVMT_Variable, eVM_Type.eVMT_Int);
		}
		/// <summary>
		/// Each declared name is added to LocalNames before its initialiser compiles, so the
		/// initialiser already sees it as local.
		/// </summary>
		private void GetLocalVars(GMLToken token)
		{
			foreach (GMLToken gmltoken in token.Children)
			{
				LocalNames[gmltoken.Text] = gmltoken.Text;
				if (gmltoken.Children.Count > 0)
				{
					if (gmltoken.Children[0].Token == eToken.eBlock)
					{
						CompileBlock(gmltoken.Children[0]);
					}
					else
					{
						CompileArrayEqual(gmltoken.Children[0]);
					}
				}
				else if (IsName(gmltoken.Text))
				{
					ReportWarning(string.Format("local variable {0} name clashes with a global variable of same name", gmltoken.Text), gmltoken);
				}
			}
		}
		/// <summary>
		/// Statements pop any result they leave, so the VM stack and TypeStack stay balanced
		/// between statements.
		/// </summary>
		private void CompileStatement(GMLToken token)
		{
			// Block markers get no entry of their own; eBegin adds one after its block, using the
			// source index held in its value.
			if (token.Token != eToken.eBegin && token.Token != eToken.eBlock
				&& token.Token != eToken.eEnd)
				AddDebugInfo(token.Index);

			switch (token.Token)
			{
				// A member access used as a statement, such as a method call, is compiled as an
				// expression and its result discarded.
				case eToken.eDot:
				{
					int num0 = TypeStack.Count;
					CompileArrayReference(token);
					if (TypeStack.Count > num0)
					{
						eVM_Type type = TypeStack.Pop();
						EmitInstruction(AssignOperator.PopDiscard, type);
					}
					return;
				}
				case eToken.eAssign:
					CompileArrayEqual(token);
					return;
				case eToken.eConstant:
					ReportWarning("Constant token has no effect, ignoring.", token);
					return;
				case eToken.eFunction:
				{
					int num = TypeStack.Count;
					CompileFunctionCall(token, false);
					if (TypeStack.Count > num)
					{
						eVM_Type type = TypeStack.Pop();
						EmitInstruction(AssignOperator.PopDiscard, type);
					}
					return;
				}
				case eToken.eBegin:
					CompileBlock(token);
					AddDebugInfo((int)token.Value.ValueI);
					return;
				case eToken.eIf:
					CompileIf(token);
					return;
				case eToken.eWhile:
					CompileWhile(token);
					return;
				case eToken.eDo:
					CompileDo(token);
					return;
				case eToken.eFor:
					CompileFor(token);
					return;
				case eToken.eRepeat:
					CompileRepeat(token);
					return;
				case eToken.eExit:
					CompileExit(token);
					return;
				case eToken.eBreak:
					CompileBreak(token);
					return;
				case eToken.eContinue:
					CompileContinue(token);
					return;
				case eToken.eWith:
					CompileWith(token);
					return;
				case eToken.eReturn:
					CompileReturn(token);
					return;
				case eToken.eSwitch:
					CompileSwitch(token);
					return;
				case eToken.eVar:
					GetLocalVars(token);
					return;
				case eToken.eGlobalVar:
					CompileGlobalVars(token);
					return;
				case eToken.eTry:
					CompileTryProtect(token);
					return;
				case eToken.eThrow:
					CompileThrow(token);
					return;
				case eToken.eStatic:
					CompileFunctionDeclaration(token);
					return;
				case eToken.eBlock:
					CompileBlock(token);
					return;
				case eToken.eFunctionDecl:
				{
					int num2 = TypeStack.Count;
					CompileFunction(token);
					if (TypeStack.Count > num2)
					{
						eVM_Type type = TypeStack.Pop();
						EmitInstruction(AssignOperator.PopDiscard, type);
					}
					return;
				}
				// As statements, prefix and postfix forms emit the same code, so both go through
				// CompilePre with asExpression false.
				case eToken.ePre:
				case eToken.ePost:
					CompilePre(token, false);
					return;
				case eToken.eCommaOperator:
					CompileExpressions(token, true);
					return;
			}
			ReportError("malformed statement", token);
		}
		/// <summary>
		/// An empty program compiles to nothing; any root other than a block is an error.
		/// </summary>
		private void CompileProgram(GMLToken token)
		{
			switch (token.Token)
			{
				case eToken.eEOF:
					return;
				case eToken.eBlock:
					CompileBlock(token);
					return;
			}
			ReportError("No program to compile", token);
		}

		/// <summary>
		/// Operand byte sizes for disassembly, from the tag in the low nibble: 8 for Double and
		/// Long, 4 for Float, Int, Bool, Variable and String, 0 otherwise.
		/// </summary>
		private static int TypeStackGet(int types)
		{
			int result = 0;
			switch ((eVM_Type)(types & 15))
			{
				case eVM_Type.eVMT_Double:
					result = 8;
					break;
				case eVM_Type.eVMT_Long:
					result = 8;
					break;
				case eVM_Type.eVMT_Float:
				case eVM_Type.eVMT_Int:
				case eVM_Type.eVMT_Bool:
				case eVM_Type.eVMT_Variable:
				case eVM_Type.eVMT_String:
					result = 4;
					break;
			}
			return result;
		}
		/// <summary>
		/// Maps the high byte to a mnemonic; break words are further split by their low 16 bits.
		/// Unknown opcodes print pardon and unknown break sub-codes print break.
		/// </summary>
		private static string BytecodeName(int opcode, int instruction)
		{
			string result = "unknown";
			switch ((AssignOperator)opcode)
			{
				case AssignOperator.Pop:
					result = "pop";
					break;
				case AssignOperator.PopVariable:
					result = "popv";
					break;
				case AssignOperator.Convert:
					result = "conv";
					break;
				case AssignOperator.Multiply:
					result = "mul";
					break;
				case AssignOperator.Divide:
					result = "div";
					break;
				case AssignOperator.Remainder:
					result = "rem";
					break;
				case AssignOperator.Modulo:
					result = "mod";
					break;
				case AssignOperator.Add:
					result = "add";
					break;
				case AssignOperator.Subtract:
					result = "sub";
					break;
				case AssignOperator.And:
					result = "and";
					break;
				case AssignOperator.Or:
					result = "or";
					break;
				case AssignOperator.Xor:
					result = "xor";
					break;
				case AssignOperator.Negate:
					result = "neg";
					break;
				case AssignOperator.Not:
					result = "not";
					break;
				case AssignOperator.ShiftLeft:
					result = "shl";
					break;
				case AssignOperator.ShiftRight:
					result = "shr";
					break;
				case AssignOperator.Compare:
					result = "set";
					break;
				case AssignOperator.PushImmediate:
					result = "pushi";
					break;
				case AssignOperator.PushVariable:
					result = "pushv";
					break;
				case AssignOperator.CallVariable:
					result = "call";
					break;
				case AssignOperator.Return:
					result = "ret";
					break;
				case AssignOperator.Exit:
					result = "exit";
					break;
				case AssignOperator.PopDiscard:
					result = "popz";
					break;
				case AssignOperator.Dup:
					result = "dup";
					break;
				case AssignOperator.Break:
					switch (instruction & 65535)
					{
						case 65527:
							result = "restorearef";
							break;
						case 65528:
							result = "savearef";
							break;
						case 65529:
							result = "setstatic";
							break;
						case 65530:
							result = "isstaticok";
							break;
						case 65531:
							result = "setowner";
							break;
						case 65532:
							result = "pushac";
							break;
						case 65533:
							result = "popaf";
							break;
						case 65534:
							result = "pushaf";
							break;
						case 65535:
							result = "chkindex";
							break;
						default:
							result = "break";
							break;
					}
					break;
				case AssignOperator.Call:
					result = "call";
					break;
				case AssignOperator.Branch:
					result = "b";
					break;
				case AssignOperator.BranchTrue:
					result = "bt";
					break;
				case AssignOperator.BranchFalse:
					result = "bf";
					break;
				case AssignOperator.PushEnv:
					result = "pushenv";
					break;
				case AssignOperator.PopEnv:
					result = "popenv";
					break;
				case AssignOperator.Push:
					result = "push";
					break;
				case AssignOperator.PushLocal:
					result = "pushl";
					break;
				case AssignOperator.PushGlobal:
					result = "pushg";
					break;
				case AssignOperator.PushBuiltin:
					result = "pushb";
					break;
				default:
					result = "pardon";
					break;
			}
			return result;
		}
		/// <summary>
		/// Suffix for a type tag, e.g. .i for Int and .v for Variable; unlisted tags give an empty
		/// string.
		/// </summary>
		private static string GetTypeName(int vartype)
		{
			string str = "";
			switch ((eVM_Type)(vartype & 15))
			{
				case eVM_Type.eVMT_Error:
					str = ".e";
					break;
				case eVM_Type.eVMT_Double:
					str = ".d";
					break;
				case eVM_Type.eVMT_Float:
					str = ".f";
					break;
				case eVM_Type.eVMT_Int:
					str = ".i";
					break;
				case eVM_Type.eVMT_Long:
					str = ".l";
					break;
				case eVM_Type.eVMT_Bool:
					str = ".b";
					break;
				case eVM_Type.eVMT_Variable:
					str = ".v";
					break;
				case eVM_Type.eVMT_String:
					str = ".s";
					break;
			}
			return str;
		}
		/// <summary>
		/// Decodes one instruction at Offset and returns the offset of the next. Bit 64 of the
		/// opcode byte marks a trailing operand sized by TypeStackGet, e.g. an Int32 push spans 8
		/// bytes. Each line shows offset, raw bytes padded to column 36, mnemonic with type
		/// suffixes padded to column 46, then the operand or branch target.
		/// </summary>
		public static int DisassembleInstruction(ByteBuffer BufferObject, int Offset, TextWriter writer)
		{
			int startOffset = Offset;
			int tempWord = BufferObject.ReadInt32(Offset);
			Offset += 4;
			int num2 = ByteBuffer.ExtractHighByte(tempWord);
			int num3 = ByteBuffer.ExtractByte2(tempWord);
			int num4 = Offset;
			if ((num2 & 64) != 0)
			{
				Offset += TypeStackGet(num3);
			}
			int num5 = 11;
			writer.Write("{0:x8} : ", startOffset);
			for (int j = startOffset; j < Offset; j++, num5 += 2)
			{
				writer.Write("{0:x2}", BufferObject.Buffer.GetBuffer()[j]);
			}
			for (; num5 < 36; num5++)
			{
				writer.Write(" ");
			}
			string bytecodeName = BytecodeName(num2, tempWord);
			writer.Write(bytecodeName);
			num5 += bytecodeName.Length;
			// Opcodes with 128 set and 32 clear print one type; those with neither print both
			// nibbles, as the Convert forms store them.
			if ((num2 & 160) == 128)
			{
				writer.Write(GetTypeName(num3));
				num5 += 2;
			}
			else if ((num2 & 160) == 0)
			{
				writer.Write(GetTypeName(num3 & 15));
				writer.Write(GetTypeName(num3 >> 4));
				num5 += 4;
			}
			for (; num5 < 46; num5++)
			{
				writer.Write(" ");
			}
			// The immediate form prints its low 16 bits sign-extended, so 65535 prints as -1.
			if (num2 == 132)
			{
				writer.Write("{0}", tempWord << 16 >> 16);
			}
			else if ((num2 & 64) != 0)
			{
				// Operands are read through the stream, so its position is saved and restored; it
				// is also where new code is written and where Disassemble stops.
				long position = BufferObject.Buffer.Position;
				BufferObject.Buffer.Position = num4;
				switch ((eVM_Type)(num3 & 15))
				{
					case eVM_Type.eVMT_Error:
						writer.Write("{0}", tempWord << 16 >> 16);
						break;
					case eVM_Type.eVMT_Double:
						writer.Write("{0}", BinaryIO.ReadDouble(BufferObject.Buffer));
						break;
					case eVM_Type.eVMT_Float:
						writer.Write("{0}", BinaryIO.ReadSingle(BufferObject.Buffer));
						break;
					case eVM_Type.eVMT_Int:
						// For the call opcode 217 the Int operand is a function name's string
						// index and is printed as that name.
						if (num2 != 217)
						{
							writer.Write("{0}", BinaryIO.ReadInt32(BufferObject.Buffer));
						}
						else
						{
							int index = BinaryIO.ReadInt32(BufferObject.Buffer);
							if (index >= 0 && index < Strings.Count)
							{
								writer.Write("${0}$", Strings[index]);
							}
							else
							{
								writer.Write("$unknown_function$");
							}
						}
						break;
					case eVM_Type.eVMT_Long:
						writer.Write("{0}", BinaryIO.ReadInt64(BufferObject.Buffer));
						break;
					case eVM_Type.eVMT_Bool:
						writer.Write("{0}", BinaryIO.ReadInt32(BufferObject.Buffer) != 0);
						break;
					case eVM_Type.eVMT_Variable:
						if (num2 != 217)
						{
							// The mask keeps the low 27 bits, removing the flag bits, so an
							// operand of -1610612736 | 7 prints Strings[7].
							int num6 = BinaryIO.ReadInt32(BufferObject.Buffer) & 134217727;
							if (num6 >= 0 && num6 < Strings.Count)
							{
								writer.Write("${0}$", Strings[num6]);
							}
							else
							{
								writer.Write("$null$");
							}
						}
						break;
					case eVM_Type.eVMT_String:
						{
							int index2 = BinaryIO.ReadInt32(BufferObject.Buffer);
							if (index2 >= 0 && index2 < Strings.Count)
							{
								writer.Write("\"{0}\"", Strings[index2]);
							}
							else
							{
								writer.Write("null");
							}
							break;
						}
				}
				BufferObject.Buffer.Position = position;
			}
			else if ((num2 & 32) != 0)
			{
				// Branch targets are absolute: the word's own start plus its decoded offset.
				int num7 = startOffset + ByteBuffer.DecodeBranchOffset(tempWord);
				writer.WriteLine("0x{0:x8}", num7);
			}
			writer.WriteLine("");
			return Offset;
		}

		/// <summary>
		/// Walks every instruction from 0 to the current write position.
		/// </summary>
		public void Disassemble(TextWriter writer)
		{
			for (int i = 0; i < VMB.Buffer.Position; i = DisassembleInstruction(VMB, i, writer))
			{
			}
		}

		/// <summary>
		/// Sets up one script: parameters argument0 to argument15 at most for top-level scripts,
		/// argument always, then rewrite and compile when VM output is enabled.
		/// </summary>
		public override void Initialize(GMAssets assets, CompiledScript script)
		{
			Code = script;
			Assets = assets;
			if (script.NumArguments > 0 && script.ParentScriptName == null)
			{
				for (int i = 0; i < script.NumArguments && i < 16; i++)
				{
					string argName = string.Format("argument{0}", i);
					ArgumentNames.Add(argName, argName);
				}
			}
			ArgumentNames.Add("argument", "argument");
			if (Program.CompileToVM)
			{
				try
				{
					RewriteToken(script.Token);
					if (Program.CompileVerbose)
					{
						Console.WriteLine("-----\nRewriteTree\n-----");
						Console.WriteLine(script.Token);
					}
					// The tree is replaced by the rewritten one before CompileProgram runs.
					script.Token = GMLCompile.RewriteTree(script.Token);
					if (Program.CompileVerbose)
					{
						Console.WriteLine("-----\nOptimizeTree\n-----");
						Console.WriteLine(script.Token);
					}
					CompileProgram(script.Token);
					if (Program.CompileVerbose)
						Disassemble(Console.Out);
				}
				catch (Exception ex)
				{
					// Any exception aborts the script's compile and is reported with its stack
					// trace rather than thrown to the caller.
					ReportError("Fatal Error while compiling - bailing details below", script.Token);
					Program.Out.WriteLine(ex.ToString());
				}
			}
		}

		/// <summary>
		/// Compiles the script's JavaScript natively and imports the result. The finally block
		/// reads the result block whether or not the call threw; a non-zero error code prints each
		/// error message and sets the exit code.
		/// </summary>
		public override void Cleanup(GMAssets assets, CompiledScript script)
		{
			try
			{
				JsCompilerNative.EvdaRenJS_Compile(script.pJavaScript, script.Type == CodeOwnerKind.Script);
			}
			catch (Exception ex)
			{
				Program.WriteErrorLine("Exception while compiling JS file {0}", new object[] { ex.ToString() });
				Program.ExitCode = 1;
			}
			finally
			{
				NativeCompileResult result = (NativeCompileResult)Marshal.PtrToStructure(script.pJavaScript, typeof(NativeCompileResult));
				if (result.ErrorCode != 0)
				{
					NativeCompileResult errors = (NativeCompileResult)Marshal.PtrToStructure(script.pJavaScript, typeof(NativeCompileResult));
					UTF8Marshaler errorMarshaler = new UTF8Marshaler();
					for (int i = 0; i < errors.ErrorCount; i++)
					{
						IntPtr message = Marshal.ReadIntPtr(new IntPtr(errors.Errors.ToInt64() + i * IntPtr.Size));
						Program.Error.WriteLine(errorMarshaler.MarshalNativeToManaged(message));
					}
					Program.ExitCode = result.ErrorCode;
				}
				else
				{
					// Native debug info is a byte count, read as one int every 4 bytes.
					for (int s = 0; s < result.DebugInfoSize; s += 4)
					{
						int info = Marshal.ReadInt32(new IntPtr(result.DebugInfo.ToInt64() + s));
						DebugInfo.Add(info);
					}
					UTF8Marshaler marshaler = new UTF8Marshaler();
					List<string> names = new List<string>();
					// names keeps one slot per native string, null for null pointers, so it stays
					// indexed by the native NameIndex; non-null names are also interned.
					for (int w = 0; w < result.StringCount; w++)
					{
						IntPtr namePtr = Marshal.ReadIntPtr(new IntPtr(result.Strings.ToInt64() + w * IntPtr.Size));
						if (namePtr != IntPtr.Zero)
						{
							string name = marshaler.MarshalNativeToManaged(namePtr) as string;
							names.Add(name);
							if (name != null)
								AddString(name);
						}
						else
						{
							names.Add(null);
						}
					}
					// Patches are keyed by the native NameIndex directly. Kind 2 becomes local and
					// adds the name to the script's locals; kinds 0, 1, 3 and 4 become instance,
					// and any other kind unknown.
					for (int z = 0; z < result.VariablePatchCount; z++)
					{
						NativePatchRecord patch = (NativePatchRecord)Marshal.PtrToStructure(Marshal.ReadIntPtr(new IntPtr(result.VariablePatches.ToInt64() + z * IntPtr.Size)), typeof(NativePatchRecord));
						if (!VarPatches.TryGetValue(patch.NameIndex, out List<VariablePatch> patches))
						{
							patches = new List<VariablePatch>();
							VarPatches.Add(patch.NameIndex, patches);
						}
						string varName = names[patch.NameIndex];
						EVariableType variableType = EVariableType.EUNKNOWN;
						switch (patch.Kind)
						{
							case 0:
								variableType = EVariableType.EINSTANCE;
								break;
							case 1:
								variableType = EVariableType.EINSTANCE;
								break;
							case 2:
								variableType = EVariableType.ELOCAL;
								if (!script.LocalVars.ContainsKey(varName))
									script.LocalVars.Add(varName, varName);
								break;
							case 3:
							case 4:
								variableType = EVariableType.EINSTANCE;
								break;
						}
						patches.Add(new VariablePatch(patch.Offset, variableType));
					}
					for (int f = 0; f < result.FunctionPatchCount; f++)
					{
						IntPtr patchPtr = Marshal.ReadIntPtr(new IntPtr(result.FunctionPatches.ToInt64() + f * IntPtr.Size));
						NativePatchRecord funcPatch = (NativePatchRecord)Marshal.PtrToStructure(patchPtr, typeof(NativePatchRecord));
						// Reports when a function name's first index in Strings differs from the
						// native NameIndex used as the key below.
						if (Strings.FindIndex(str => str.Equals(names[funcPatch.NameIndex])) != funcPatch.NameIndex)
							Program.Error.WriteLine("Function indicies misaligned - this is occurring occasionally but I haven't found why [JQX]");
						if (!FuncPatches.TryGetValue(funcPatch.NameIndex, out List<long> offsets))
						{
							offsets = new List<long>();
							FuncPatches.Add(funcPatch.NameIndex, offsets);
						}
						offsets.Add(funcPatch.Offset);
					}
					// The native code is appended at the current write position and, when verbose,
					// disassembled.
					if (result.Code != IntPtr.Zero)
					{
						byte[] bytes = new byte[result.CodeSize];
						Marshal.Copy(result.Code, bytes, 0, (int)result.CodeSize);
						VMB.Buffer.Write(bytes, 0, bytes.Length);
						if (Program.CompileVerbose)
						{
							for (int offset = 0; offset < VMB.Buffer.Position; offset = DisassembleInstruction(VMB, offset, Console.Out))
							{
							}
						}
					}
					// Each named native function gets a SubFunctionInfo and a JavaScript-kind
					// script entry with indices CodeIndex + 1, + 2 and so on; entries with a
					// negative or empty name are skipped without using an index.
					int nextIndex = 1;
					for (int k = 0; k < result.FunctionCount; k++)
					{
						NativeFunctionRecord function = (NativeFunctionRecord)Marshal.PtrToStructure(Marshal.ReadIntPtr(new IntPtr(result.Functions.ToInt64() + k * IntPtr.Size)), typeof(NativeFunctionRecord));
						if (function.NameIndex >= 0)
						{
							string functionName = names[function.NameIndex];
							if (!string.IsNullOrEmpty(functionName))
							{
								SubFunctionInfo info = new SubFunctionInfo(function, names);
								info.NumLocals = script.LocalVars.Count();
								script.SubFunctions.Add(new KeyValuePair<string, SubFunctionInfo>(functionName, info));
								GMScript jsScript = new GMScript("<javascript>");
								jsScript.CompiledIndex = script.CodeIndex + nextIndex;
								jsScript.Kind = eScriptKind.JavaScript;
								jsScript.Code = null;
								nextIndex++;
								assets.Scripts.Add(new KeyValuePair<string, GMScript>(functionName, jsScript));
							}
						}
					}
				}
			}
		}
	}
}
