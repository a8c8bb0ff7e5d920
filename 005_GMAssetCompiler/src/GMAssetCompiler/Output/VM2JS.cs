using System;
using System.Collections.Generic;
using System.Text;
using App.Compiler.Options;
using App.Json;
using App.ProjectFiles;
using Bindings;
using FileTransfer;
using MemberDefinitions;

namespace GMAssetCompiler.Output {
    public sealed class VM2JS {
        /// <summary>
        /// Symbolic evaluation stack: each entry is the JavaScript text of one value, with the last
        /// value pushed on top, so binary handlers pop their right operand first.
        /// </summary>
        private Stack<string> vmStack;
        /// <summary>
        /// Local variable names seen so far, each stored as both key and value; EmitPop checks
        /// membership to decide whether an assignment gets a var prefix, and EmitPush adds every
        /// local it reads.
        /// </summary>
        private Dictionary<string, string> locals;
        private string functionName;
        private VMCodeBlock codeBlock;
        private ByteBuffer vmb;
        private eVMCodeBlockType type;

        public Stack<string> VMStack {
            get => this.vmStack;
            set => this.vmStack = value;
        }

        private Dictionary<string, string> Locals {
            get => this.locals;
            set => this.locals = value;
        }

        private string FunctionName {
            get => this.functionName;
            set => this.functionName = value;
        }

        private VMCodeBlock CodeBlock {
            get => this.codeBlock;
            set => this.codeBlock = value;
        }

        private ByteBuffer VMB {
            get => this.vmb;
            set => this.vmb = value;
        }

        /// <summary>
        /// Block kind of the code being written; EmitCondition and EmitNegatedCondition read it to
        /// choose between an if, while or case header, and write no header for any other kind.
        /// </summary>
        public eVMCodeBlockType Type {
            get => this.type;
            set => this.type = value;
        }

        /// <summary>The block the innermost while loop being written exits to; a branch there is a break.</summary>
        public VMCodeBlock LoopEnd { get; set; }

        /// <summary>
        /// Starts with an empty stack and no known locals, so the first assignment to each local is
        /// written with var.
        /// </summary>
        public VM2JS() {
            this.VMStack = new Stack<string>();
            this.Locals = new Dictionary<string, string>();
        }

        /// <summary>
        /// Bytes of operand after the 4-byte instruction word, from the low four bits of the
        /// operand-type byte: 8 for double and long, 4 for float, int, bool, variable and string,
        /// and 0 for any other type. Callers add it only when opcode bit 6 is set.
        /// </summary>
        private int GetOperandSize(int operandType) {
            var size = 0;
            switch ((eVM_Type)(operandType & 15)) {
                case eVM_Type.eVMT_Double:
                case eVM_Type.eVMT_Long: {
                    size = 8;
                    break;
                }
                case eVM_Type.eVMT_Float:
                case eVM_Type.eVMT_Int:
                case eVM_Type.eVMT_Bool:
                case eVM_Type.eVMT_Variable:
                case eVM_Type.eVMT_String: {
                    size = 4;
                    break;
                }
            }
            return size;
        }

        /// <summary>
        /// Pushes the JavaScript text of one value, chosen by the type nibble in bits 16 to 19.
        /// Constants are read at the buffer's current position, which DecodeInstruction has moved
        /// to the operand. An error-typed push carries its value in the instruction word, and a
        /// type this switch does not list pushes nothing, because empty text is skipped at the end.
        /// </summary>
        private void EmitPush(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            var stringBuilder = new StringBuilder();
            switch ((eVM_Type)(instruction >> 16 & 15)) {
                case eVM_Type.eVMT_Error: {
                    // Shifting left by 16 and then arithmetically right by 16 sign-extends the low
                    // half-word, so 0xFFFE gives -2 and 0x0005 gives 5.
                    stringBuilder.AppendFormat("{0}", (object)(instruction << 16 >> 16));
                    break;
                }
                case eVM_Type.eVMT_Double: {
                    stringBuilder.AppendFormat("{0}",
                        (object)buffer.ReadDouble((int)buffer.Buffer.Position));
                    break;
                }
                case eVM_Type.eVMT_Float: {
                    stringBuilder.AppendFormat("{0}",
                        (object)buffer.ReadSingle((int)buffer.Buffer.Position));
                    break;
                }
                case eVM_Type.eVMT_Int: {
                    stringBuilder.AppendFormat("{0}",
                        (object)buffer.ReadInt32((int)buffer.Buffer.Position));
                    break;
                }
                case eVM_Type.eVMT_Long: {
                    stringBuilder.AppendFormat("{0}",
                        (object)buffer.ReadInt64((int)buffer.Buffer.Position));
                    break;
                }
                case eVM_Type.eVMT_Bool: {
                    stringBuilder.AppendFormat("{0}",
                        buffer.ReadInt32((int)buffer.Buffer.Position) == 0 ? (object)"false" : (object)"true");
                    break;
                }
                case eVM_Type.eVMT_Variable: {
                    var index = string.Empty;
                    // The sign-extended low 16 bits are the scope id; GetScopeName turns reserved
                    // ids into fixed words and the local scope into an empty string.
                    var scope = this.GetScopeName(instruction << 16 >> 16);
                    var slot = 1;
                    int result;
                    // Bit 30 marks an operand word. If that word's bit 31 is clear (slot not
                    // negative), an array index is on the stack and is popped first. If its bit 29
                    // is clear, the scope is on the stack too, under the index; a numeric entry
                    // there is mapped like an instruction's scope id. With bit 30 clear, no word
                    // is read and slot keeps its starting value of 1.
                    if ((instruction & 1073741824) != 0) {
                        slot = buffer.ReadInt32((int)buffer.Buffer.Position);
                        if (slot >= 0) {
                            index = this.VMStack.Pop();
                        }

                        if ((slot & 536870912) == 0) {
                            scope = this.VMStack.Pop();
                            if (int.TryParse(scope, out result)) {
                                scope = this.GetScopeName(result);
                            }
                        }

                        // The low 27 bits are the name's index in GML2VM.Strings; the mask drops
                        // the flag bits tested above.
                        slot &= 134217727;
                    }

                    // The local scope (empty) writes nothing here and is handled after the switch.
                    // Self and stacktop give instance.gmlName, or instance.gmlName[index] with an
                    // index. Every other scope, global included, becomes a pop_scope_slot_index
                    // placeholder.
                    switch (scope) {
                        case "": {
                            break;
                        }
                        case "stacktop":
                        case "pSelf": {
                            // A stacktop scope takes the instance from the stack, under the index.
                            var instance = scope == "pSelf" ? "_inst" : this.VMStack.Pop();
                            if (index == string.Empty) {
                                stringBuilder.AppendFormat("{1}.gml{0}", (object)GML2VM.Strings[slot], (object)instance);
                            }
                            else {
                                stringBuilder.AppendFormat("{2}.gml{0}[{1}]", (object)GML2VM.Strings[slot],
                                    (object)index, (object)instance);
                            }
                        
                            break;
                        }
                        default: {
                            stringBuilder.AppendFormat("pop_{0}_{1}_{2}", (object)scope, (object)slot, (object)index);
                            break;
                        }
                    }

                    // Only the local scope goes on. Its name is added to Locals, so a later
                    // EmitPop to it writes no var, and it is pushed bare or with its index in
                    // brackets.
                    if (scope != string.Empty) {
	                    break;
                    }
                    
                    var localName = GML2VM.Strings[slot];
                    if (!this.Locals.ContainsKey(localName))
                        this.Locals.Add(localName, localName);
                    if (index == string.Empty) {
                        stringBuilder.AppendFormat("{0}", (object)localName);
                        break;
                    }

                    stringBuilder.AppendFormat("{0}[{1}]", (object)localName, (object)index);

                    break;
                }
                case eVM_Type.eVMT_String: {
                    // The operand is the string's index in GML2VM.Strings; the text is wrapped in
                    // double quotes as it stands.
                    var stringIndex = buffer.ReadInt32((int)buffer.Buffer.Position);
                    stringBuilder.AppendFormat("\"{0}\"", (object)GML2VM.Strings[stringIndex]);
                    break;
                }
            }

            if (stringBuilder.Length <= 0)
                return;
            this.VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// Handles the no-op opcode: nothing is read, pushed or written.
        /// </summary>
        private void IgnoreInstruction(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
        }

        /// <summary>
        /// Pushes the bare name at the operand's low 27 bits; unlike EmitPush it does not add the
        /// name to Locals, so a later assignment to it is still declared with var.
        /// </summary>
        private void EmitPushLocal(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            var stringBuilder = new StringBuilder();
            var slot = buffer.ReadInt32((int)buffer.Buffer.Position) & 134217727;
            stringBuilder.AppendFormat("{0}", (object)GML2VM.Strings[slot]);
            this.VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// The value lives in the instruction word itself as the sign-extended low 16 bits, so no
        /// operand is read; 0xFFFF pushes -1 and 0x0010 pushes 16.
        /// </summary>
        private void EmitPushImmediate(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("{0}",
                (object)(instruction << 16 >> 16));
            this.VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// Pushes global.gml plus the name, the same form EmitPop writes when it assigns to the
        /// global scope.
        /// </summary>
        private void EmitPushGlobal(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            var stringBuilder = new StringBuilder();
            var slot = buffer.ReadInt32((int)buffer.Buffer.Position) & 134217727;
            var globalName = GML2VM.Strings[slot];
            stringBuilder.AppendFormat("global.gml{0}", (object)globalName);
            this.VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// A name found in BuiltinVariables that has Get set and a getter function is read through
        /// a call, getter(). A found name without that is pushed bare. A name not found becomes an
        /// error_unknown_var_ marker, so an expression still stands in its place on the stack.
        /// </summary>
        private void EmitPushBuiltin(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            var stringBuilder = new StringBuilder();
            var operand = buffer.ReadInt32((int)buffer.Buffer.Position);

            var slot = operand & 134217727;

            var variableName = GML2VM.Strings[slot];
            BuiltinVariable builtinVariable;
            if (GMLCompile.BuiltinVariables.TryGetValue(variableName, out builtinVariable)) {
                if (builtinVariable.Get && builtinVariable.getFunction != null) {
                    stringBuilder.AppendFormat("{0}()", (object)builtinVariable.getFunction);
                }
                else {
                    stringBuilder.AppendFormat("{0}", (object)variableName);
                }
            }
            else {
                stringBuilder.AppendFormat("error_unknown_var_{0}", (object)variableName);
            }

            this.VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// Maps a scope id to the text EmitPush and EmitPop switch on. Reserved ids give fixed
        /// words and local gives the empty string. Any other id that is not negative gives its
        /// entry in GML2VM.Strings. Any other negative id also gives the empty string, so it is
        /// handled exactly like the local scope.
        /// </summary>
        private string GetScopeName(int scopeId) {
            string str;
            switch ((ReservedScope)scopeId) {
                case ReservedScope.Local: {
                    str = "";
                    break;
                }
                case ReservedScope.Unspecified: {
                    str = "not_specified";
                    break;
                }
                case ReservedScope.Global: {
                    str = "global";
                    break;
                }
                case ReservedScope.Noone: {
                    str = "noone";
                    break;
                }
                case ReservedScope.All: {
                    str = "all";
                    break;
                }
                case ReservedScope.Other: {
                    str = "pOther";
                    break;
                }
                case ReservedScope.Self: {
                    str = "pSelf";
                    break;
                }
                case ReservedScope.StackTop: {
                    str = "stacktop";
                    break;
                }
                default: {
                    str = scopeId >= 0 ? GML2VM.Strings[scopeId] : "";
                    break;
                }
            }

            return str;
        }

        /// <summary>
        /// Writes one assignment statement when the type nibble is int or variable; any other
        /// nibble consumes and writes nothing. Index, scope and instance leave the stack in the
        /// same order and under the same flag bits as in EmitPush, and the value is taken last,
        /// from under them.
        /// </summary>
        private void EmitPop(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            switch ((eVM_Type)(instruction >> 16 & 15)) {
                case eVM_Type.eVMT_Int:
                case eVM_Type.eVMT_Variable: {
                    var value = string.Empty;
                    var index = "";
                    var scope = this.GetScopeName(instruction << 16 >> 16);
                    var slot = 1;
                    int result;
                    if ((instruction & 1073741824) != 0) {
                        slot = buffer.ReadInt32((int)buffer.Buffer.Position);
                        if (slot >= 0) {
                            index = this.VMStack.Pop();
                        }

                        if ((slot & 536870912) == 0) {
                            scope = this.VMStack.Pop();
                            if (int.TryParse(scope, out result)) {
                                scope = this.GetScopeName(result);
                            }
                        }

                        slot &= 134217727;
                    }

                    // A stacktop scope's instance lies under the index and scope, over the value.
                    var instance = scope == "stacktop" ? this.VMStack.Pop() : "_inst";
                    // A value is taken only when the type nibble equals 5. Bits 20 to 23 then give
                    // the value's type, and undefined writes the word undefined without touching
                    // the stack. With any other nibble, value stays empty.
                    if ((instruction >> 16 & 15) == 5) {
                        switch ((eVM_Type)(instruction >> 20 & 15)) {
                            case eVM_Type.eVMT_Double:
                            case eVM_Type.eVMT_Float:
                            case eVM_Type.eVMT_Int:
                            case eVM_Type.eVMT_Long:
                            case eVM_Type.eVMT_Bool:
                            case eVM_Type.eVMT_Variable:
                            case eVM_Type.eVMT_String: {
                                // A catch's variable takes the exception the runner pushes, which
                                // is not on this stack; a missing value prints EMPTY_STACK, as in
                                // EmitCall.
                                value = this.VMStack.Count > 0 ? this.VMStack.Pop() : "EMPTY_STACK";
                                break;
                            }
                            case eVM_Type.eVMT_Undefined: {
                                value = "undefined";
                                break;
                            }
                        }
                    }

                    switch (scope) {
                        // The first assignment to a name not yet in Locals declares it with var,
                        // and every later one only assigns. For example, x = 1 and then x = 2 give
                        // var x = 1; followed by x = 2;.
                        case "": {
                            var localName = GML2VM.Strings[slot];
                            var isNewLocal = !this.Locals.ContainsKey(localName);
                            if (isNewLocal)
                                this.Locals.Add(localName, localName);
                            var declaration = isNewLocal ? "var " : "";

                            switch (index) {
                                case "": {
                                    output.AppendFormat("{2}{0} = {1};", (object)localName,
                                        (object)value, (object)declaration);
                                    break;
                                }
                                default: {
                                    output.AppendFormat("{3}{0}[{1}] = {2};",
                                        (object)localName, (object)index,
                                        (object)value, (object)declaration);
                                    break;
                                }
                            }

                            break;
                        }
                        case "global": {
                            var globalName = GML2VM.Strings[slot];

                            switch (index) {
                                case "": {
                                    output.AppendFormat("global.gml{0} = {1};", (object)globalName,
                                        (object)value);
                                    break;
                                }
                                default: {
                                    output.AppendFormat("global.gml{0}[{1}] = {2};",
                                        (object)globalName, (object)index,
                                        (object)value);
                                    break;
                                }
                            }

                            break;
                        }
                        case "stacktop":
                        case "pSelf": {
                            var memberName = GML2VM.Strings[slot];
                            BuiltinVariable builtinVariable;
                            // Only for the self scope, a name in AccessorPropertyTable or
                            // ImplicitVariables is written through its setter call when Set is
                            // true, or as a bare name assignment otherwise, instead of as an _inst
                            // field.
                            if (scope == "pSelf" && (GMLCompile.AccessorPropertyTable.TryGetValue(memberName, out builtinVariable) ||
                                GMLCompile.ImplicitVariables.TryGetValue(memberName, out builtinVariable))) {
                                if (builtinVariable.Set) {
                                    output.AppendFormat("{0}({1});", (object)builtinVariable.setFunction,
                                        (object)value);
                                }
                                else {
                                    output.AppendFormat("{0} = {1}", (object)memberName, (object)value);
                                }

                                break;
                            }

                            // Stacktop targets the instance popped from the stack, while self
                            // targets _inst, the parameter of the written function.
                            switch (index) {
                                case "": {
                                    output.AppendFormat("{2}.gml{0} = {1};",
                                        (object)memberName,
                                        (object)value, (object)instance);
                                    break;
                                }
                                default: {
                                    output.AppendFormat("{3}.gml{0}[{1}] = {2};",
                                        (object)memberName, (object)index,
                                        (object)value, (object)instance);
                                    break;
                                }
                            }

                            break;
                        }
                        // Scopes with no JavaScript form here, such as pOther, all, noone or a
                        // name from the string table, become a pop_scope_slot_index assignment.
                        default: {
                            output.AppendFormat("pop_{0}_{1}_{2} = {3};", (object)scope,
                                (object)slot, (object)index,
                                (object)value);
                            break;
                        }
                    }

                    // Each assignment ends its own line, including the placeholder forms.
                    output.AppendLine();
                    break;
                }
            }
        }

        /// <summary>
        /// PopVariable is dropped: nothing is read, popped or written.
        /// </summary>
        private void IgnoreStackOperation(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
        }

        private void EmitDuplicate(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            // The swap form (bit 15) moves the top (bits 0 to 10) entries under the (bits 11 to
            // 14) entries below them, as for a method call's arguments under its instance.
            if ((instruction & 32768) != 0) {
                // For example, with a top count of 1 and 2 below, a stack X, Y, Z from the top
                // gathers into moved as X, Y, Z. X is pushed back first, then Z and Y, leaving Y,
                // Z, X, with X now under the other two.
                var moved = new List<string>();
                for (var n = (instruction & 2047) + (instruction >> 11 & 15); n > 0; --n)
                    moved.Add(VMStack.Pop());
                for (var n = (instruction & 2047) - 1; n >= 0; --n)
                    VMStack.Push(moved[n]);
                for (var n = moved.Count - 1; n >= (instruction & 2047); --n)
                    VMStack.Push(moved[n]);
                return;
            }
            // The plain form copies the top entry exactly once, whatever the count bits hold, and
            // does nothing on an empty stack.
            if (VMStack.Count <= 0)
                return;
            var str = VMStack.Pop();
            VMStack.Push(str);
            VMStack.Push(str);
        }

        /// <summary>
        /// Binary handlers pop the right operand first, since it was pushed last. Wrapping every
        /// result in parentheses keeps the bytecode's evaluation order in nested text regardless of
        /// JavaScript precedence.
        /// </summary>
        private void EmitMultiply(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} * {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitDivide(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} / {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// Integer division: ~~ converts to a 32-bit integer and truncates toward zero, so 7 and 2
        /// give 3, and -7 and 2 give -3. DecodeInstruction sends the Remainder opcode here.
        /// </summary>
        private void EmitQuotient(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("(~~({0} / {1}))", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// JavaScript % keeps the sign of the left operand, so -7 % 3 gives -1.
        /// </summary>
        private void EmitModulo(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} % {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitAdd(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} + {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitSubtract(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} - {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// Conversions are dropped, and the expression on top stays as it is, since JavaScript
        /// values carry no static type.
        /// </summary>
        private void IgnoreConversion(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
        }

        /// <summary>
        /// Written with the bitwise operator, which converts both sides to 32-bit integers in
        /// JavaScript, so 6 &amp; 3 gives 2.
        /// </summary>
        private void EmitAnd(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} & {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitOr(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} | {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitXor(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} ^ {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// The operand is prefixed with a minus and not parenthesised again; binary results already
        /// carry their own parentheses, so -(a + b) keeps its meaning.
        /// </summary>
        private void EmitNegate(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var str = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("-{0}", (object)str);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// Written as the bitwise complement ~, which in JavaScript turns 0 into -1 and 5 into -6.
        /// </summary>
        private void EmitNot(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var str = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("~{0}", (object)str);
            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitShiftLeft(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} << {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// &gt;&gt; is JavaScript's sign-propagating right shift on 32-bit integers, so -8 &gt;&gt;
        /// 1 gives -4.
        /// </summary>
        private void EmitShiftRight(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("({0} >> {1})", (object)left, (object)right);
            VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// The comparison kind sits in bits 8 to 11 of the instruction. A kind not listed pushes an
        /// empty string, so the stack still shrinks by exactly one entry, as for every comparison.
        /// </summary>
        private void EmitCompare(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            var compareKind = instruction >> 8 & 15;
            var right = VMStack.Pop();
            var left = VMStack.Pop();
            var stringBuilder = new StringBuilder();
            switch ((CompareKind)compareKind) {
                case CompareKind.Less: {
                    stringBuilder.AppendFormat("({0} < {1})", (object)left, (object)right);
                    break;
                }
                case CompareKind.LessEqual: {
                    stringBuilder.AppendFormat("({0} <= {1})", (object)left, (object)right);
                    break;
                }
                case CompareKind.Equal: {
                    stringBuilder.AppendFormat("({0} == {1})", (object)left, (object)right);
                    break;
                }
                case CompareKind.NotEqual: {
                    stringBuilder.AppendFormat("({0} != {1})", (object)left, (object)right);
                    break;
                }
                case CompareKind.GreaterEqual: {
                    stringBuilder.AppendFormat("({0} >= {1})", (object)left, (object)right);
                    break;
                }
                case CompareKind.Greater: {
                    stringBuilder.AppendFormat("({0} > {1})", (object)left, (object)right);
                    break;
                }
            }

            VMStack.Push(stringBuilder.ToString());
        }

        private void EmitBranch(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
        }

        /// <summary>
        /// BranchTrue jumps when its condition holds, so the code that falls through runs under the
        /// negation: if(!c) or while(!c). A case block writes case c: without negation. The
        /// condition is popped for every Type, even one that writes nothing.
        /// </summary>
        private void EmitNegatedCondition(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            var str = VMStack.Pop();
            switch (Type) {
                case eVMCodeBlockType.eVMCBT_IfBlock: {
                    output.AppendFormat("if(!{0})", (object)str);
                    output.AppendLine();
                    break;
                }
                case eVMCodeBlockType.eVMCBT_WhileBlock: {
                    output.AppendFormat("while(!{0})", (object)str);
                    output.AppendLine();
                    break;
                }
                case eVMCodeBlockType.eVMCBT_CaseBlock: {
                    output.AppendFormat("case {0}:", (object)str);
                    output.AppendLine();
                    break;
                }
            }
        }

        /// <summary>
        /// BranchFalse jumps when its condition fails, so the code that falls through runs under
        /// the condition as it stands. A do-while block returns before popping, so the condition
        /// stays on the stack.
        /// </summary>
        private void EmitCondition(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            if (Type == eVMCodeBlockType.eVMCBT_DoWhileBlock)
                return;
            var str = VMStack.Pop();
            switch (Type) {
                case eVMCodeBlockType.eVMCBT_IfBlock: {
                    output.AppendFormat("if({0})", (object)str);
                    output.AppendLine();
                    break;
                }
                case eVMCodeBlockType.eVMCBT_WhileBlock: {
                    output.AppendFormat("while({0})", (object)str);
                    output.AppendLine();
                    break;
                }
                case eVMCodeBlockType.eVMCBT_CaseBlock: {
                    output.AppendFormat("case {0}:", (object)str);
                    output.AppendLine();
                    break;
                }
            }
        }

        /// <summary>
        /// Only a call whose type nibble is int is written. The operand is the called name's index
        /// in GML2VM.Strings, and the low 16 bits count the arguments. An index of 100000 or more
        /// returns without popping or pushing. The call text is pushed rather than written, so
        /// EmitDiscard or an assignment places it in a statement.
        /// </summary>
        private void EmitCall(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            if ((eVM_Type)(instruction >> 16 & 15) != eVM_Type.eVMT_Int)
                return;

            var functionIndex = buffer.ReadInt32((int)buffer.Buffer.Position);
            var argumentCount = instruction & (int)ushort.MaxValue;
            if (functionIndex >= 100000)
                return;
            var stringBuilder = new StringBuilder();
            // "@" in the compiler's own functions (@@try_hook@@...) becomes "_", as in GML2CPP.
            var calledName = GML2VM.Strings[functionIndex].Replace("@", "_");
            stringBuilder.AppendFormat("{0}(", (object)calledName);
            // Arguments are popped from the top, so the first argument is the value pushed last.
            // For example, with a on top and b under it, a count of 2 gives f(a, b).
            for (var argument = 0; argument < argumentCount; ++argument) {
                if (argument > 0) {
                    stringBuilder.Append(", ");
                }

                if (VMStack.Count > 0)
                    stringBuilder.Append(VMStack.Pop());
                else
                    stringBuilder.Append("EMPTY_STACK");
            }

            stringBuilder.AppendFormat(")");
            this.VMStack.Push(stringBuilder.ToString());
        }

        /// <summary>
        /// With an expression on the stack, it is returned; an empty stack gives a bare return.
        /// </summary>
        private void EmitReturn(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            output.AppendLine(VMStack.Count > 0 ? "return " + VMStack.Pop() + ";" : "return;");
        }

        private void EmitCallVariable(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            // The function value is on top, the instance it runs on under it, then the low 16
            // bits' count of arguments, first on top.
            var function = VMStack.Pop();
            // The instance is popped and dropped, so the written call has no receiver.
            VMStack.Pop();
            var arguments = new List<string>();
            for (var argument = instruction & (int)ushort.MaxValue; argument > 0; --argument)
                arguments.Add(VMStack.Pop());
            VMStack.Push(string.Format("{0}({1})", function, string.Join(", ", arguments)));
        }

        /// <summary>
        /// PushEnv and PopEnv write nothing and leave the stack as it is.
        /// </summary>
        private void IgnoreScopeInstruction(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
        }

        private void IgnoreScopeEndInstruction(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
        }

        /// <summary>
        /// A labelled break is valid JavaScript only inside a statement labelled with FunctionName.
        /// No line break follows it.
        /// </summary>
        private void EmitExit(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            output.AppendFormat("break {0};", (object)FunctionName);
        }

        /// <summary>
        /// Writes the top expression as a statement of its own, such as a call whose result is
        /// unused; an empty stack writes nothing.
        /// </summary>
        private void EmitDiscard(
            ByteBuffer buffer,
            int opcode,
            int operandType,
            StringBuilder output) {
            if (VMStack.Count <= 0)
                return;
            output.Append(VMStack.Pop());
            output.AppendLine(";");
        }

        /// <summary>
        /// The Break opcode's sub-code is the low 16 bits; every sub-code other than 65530 writes
        /// and pushes nothing.
        /// </summary>
        private void IgnoreTrailingInstruction(
            ByteBuffer buffer,
            int opcode,
            int instruction,
            int operandType,
            StringBuilder output) {
            // isstaticok (65530) pushes whether the statics are set up; the runner's
            // __isstaticok__() tells, as the compiler's other own functions do.
            if ((instruction & 65535) == 65530)
                VMStack.Push("__isstaticok__()");
        }

        /// <summary>
        /// Decodes the instruction at offset in VMB and returns the offset of the next one. That is
        /// 4 bytes for the word, plus the operand size when opcode bit 6 is set, so a push with a
        /// double operand at 16 returns 28. The high byte is the opcode and the next byte down is
        /// the operand type.
        /// </summary>
        public int DecodeInstruction(int offset, StringBuilder output) {
            var instruction = VMB.ReadInt32(offset);
            offset += 4;
            var opcode = ByteBuffer.ExtractHighByte(instruction);
            var operandType = ByteBuffer.ExtractByte2(instruction);
            var operandOffset = offset;
            if ((opcode & 64) != 0) {
                offset += this.GetOperandSize(operandType);
            }

            var position = VMB.Buffer.Position;
            VMB.Buffer.Position = (long)operandOffset;
            // Each opcode goes to one handler. An opcode not listed is skipped without output,
            // though its length still counts in the returned offset.
            switch ((AssignOperator)opcode) {
                case AssignOperator.None: {
                    IgnoreInstruction(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.Push: {
                    EmitPush(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.PushLocal: {
                    EmitPushLocal(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.PushGlobal: {
                    EmitPushGlobal(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.PushBuiltin: {
                    EmitPushBuiltin(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.PushImmediate: {
                    EmitPushImmediate(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.Pop: {
                    EmitPop(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.PopVariable: {
                    IgnoreStackOperation(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Dup: {
                    EmitDuplicate(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.Convert: {
                    IgnoreConversion(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Multiply: {
                    EmitMultiply(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Divide: {
                    EmitDivide(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Remainder: {
                    EmitQuotient(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Modulo: {
                    EmitModulo(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Add: {
                    EmitAdd(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Subtract: {
                    EmitSubtract(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.And: {
                    EmitAnd(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Or: {
                    EmitOr(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Xor: {
                    EmitXor(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Negate: {
                    EmitNegate(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Not: {
                    EmitNot(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.ShiftLeft: {
                    EmitShiftLeft(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.ShiftRight: {
                    EmitShiftRight(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Compare: {
                    EmitCompare(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.Branch: {
                    EmitBranch(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.BranchTrue: {
                    EmitNegatedCondition(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.BranchFalse: {
                    EmitCondition(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Call: {
                    EmitCall(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.Return: {
                    EmitReturn(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.CallVariable: {
                    EmitCallVariable(VMB, opcode, instruction, operandType, output);
                    break;
                }
                case AssignOperator.PushEnv: {
                    IgnoreScopeInstruction(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.PopEnv: {
                    IgnoreScopeEndInstruction(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Exit: {
                    EmitExit(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.PopDiscard: {
                    EmitDiscard(VMB, opcode, operandType, output);
                    break;
                }
                case AssignOperator.Break: {
                    IgnoreTrailingInstruction(VMB, opcode, instruction, operandType, output);
                    break;
                }
            }

            VMB.Buffer.Position = position;
            return offset;
        }

        /// <summary>
        /// Steps over one instruction the same way as DecodeInstruction but only records branches,
        /// each with an absolute target: the instruction's own offset plus the relative offset
        /// decoded from its word. For example, a branch at 40 decoding to -24 records a target of
        /// 16.
        /// </summary>
        public int CollectJumps(ByteBuffer buffer, int offset, List<JumpInstruction> jumps) {
            var instructionOffset = offset;
            var instruction = buffer.ReadInt32(offset);
            offset += 4;
            var opcode = ByteBuffer.ExtractHighByte(instruction);
            var operandType = ByteBuffer.ExtractByte2(instruction);
            var operandOffset = offset;
            if ((opcode & 64) != 0) {
                offset += this.GetOperandSize(operandType);
            }

            var position = buffer.Buffer.Position;
            buffer.Buffer.Position = (long)operandOffset;
            switch ((AssignOperator)opcode) {
                case AssignOperator.Branch:
                case AssignOperator.BranchTrue:
                case AssignOperator.BranchFalse: {
                    int targetOffset = instructionOffset + ByteBuffer.DecodeBranchOffset(instruction);
                    jumps.Add(new JumpInstruction((AssignOperator)opcode, instructionOffset, targetOffset));
                    break;
                }
            }

            buffer.Buffer.Position = position;
            return offset;
        }

        private bool IsUnconditionalBranch(ByteBuffer buffer, long offset) {
            var flag = false;
            var opcode = ByteBuffer.ExtractHighByte(buffer.ReadInt32((int)offset));

            switch ((AssignOperator)opcode) {
                case AssignOperator.Branch:
                    flag = true;
                    break;
            }

            return flag;
        }

        /// <summary>
        /// A plain Branch counts as unconditional, not conditional; only BranchTrue and BranchFalse
        /// count here.
        /// </summary>
        private bool IsConditionalBranch(ByteBuffer buffer, long offset) {
            var flag = false;
            var opcode = ByteBuffer.ExtractHighByte(buffer.ReadInt32((int)offset));

            switch ((AssignOperator)opcode) {
                case AssignOperator.Branch:
                    break;
                case AssignOperator.BranchTrue:
                case AssignOperator.BranchFalse:
                    flag = true;
                    break;
            }

            return flag;
        }

        /// <summary>
        /// Writes one JavaScript function for the code in buffer. The buffer's Position must mark
        /// the end of the code, since the first scan stops there, while its Length closes the last
        /// block. An empty buffer gives an empty function taking _inst, the instance name the
        /// handlers write.
        /// </summary>
        public void Decompile(
            string name,
            ByteBuffer buffer,
            StringBuilder output) {
            FunctionName = name;
            if (buffer.Buffer.Length == 0L) {
                output.AppendFormat("function {0}( _inst ) {{ }}", (object)FunctionName);
            }
            else {
                // The static VMCodeBlock.VMB and this instance's VMB are pointed at the same
                // buffer before any block is made.
                VMCodeBlock.VMB = buffer;
                VMB = buffer;
                var instructions = new List<JumpInstruction>();
                var instructionOffsets = new List<long>();
                // Records the start offset of every instruction in order and, through
                // CollectJumps, every branch; instructionOffsets lets the neighbours of a jump be
                // found by index.
                for (var offset = 0; offset < buffer.Buffer.Position; offset = CollectJumps(buffer, offset, instructions))
                    instructionOffsets.Add(offset);
                // Block boundaries always include offset 0. Each jump adds its own offset, the
                // instruction after it, the jump target and the instruction before the target, so
                // every branch ends a block and every target starts one. Starts and ends are kept
                // apart, so a block of one instruction has its offset in both.
                var offsetList = new List<long> { 0L };
                // endList is a set and offsetList is checked with Contains, so a boundary named by
                // several branches is kept once on each side.
                var endList = new HashSet<long>();
                foreach (var instruction in instructions) {
                    endList.Add(instruction.InstructionOffset);

                    // The instruction after a branch starts a block. A branch that is the last
                    // instruction adds no start.
                    var sourceIndex = instructionOffsets.IndexOf(instruction.InstructionOffset);
                    if (sourceIndex < instructionOffsets.Count - 1 && !offsetList.Contains(instructionOffsets[sourceIndex + 1])) {
                        offsetList.Add(instructionOffsets[sourceIndex + 1]);
                    }

                    // A target inside the buffer starts a block, and the instruction before it
                    // ends one. A target at offset 0 has index 0, so no end is added, and 0 is
                    // already a start.
                    if (instruction.TargetOffset < buffer.Buffer.Length) {
                        var targetIndex = instructionOffsets.IndexOf(instruction.TargetOffset);
                        if (targetIndex > 0) {
                            endList.Add(instructionOffsets[targetIndex - 1]);
                        }

                        if (!offsetList.Contains(instruction.TargetOffset))
                            offsetList.Add(instruction.TargetOffset);
                    }
                    else {
                        // A target at or past the buffer end is clamped to the last instruction
                        // start.
                        endList.Add(instructionOffsets[instructionOffsets.Count - 1]);
                    }
                }

                // The buffer length closes the last block; the ends are merged into the starts and
                // all are sorted ascending before pairing.
                endList.Add(buffer.Buffer.Length);
                offsetList.AddRange(endList);
                offsetList.Sort((left, right) => (int)(left - right));
                var childCodeBlockList = new List<VMCodeBlock>();
                VMCodeBlock childCodeBlock = null;
                var offsetIndex = 0;
                // Sorted boundaries are consumed in pairs, giving [start, end] blocks. For
                // example, boundaries 0, 12, 16, 40 give blocks 0..12 and 16..40. The last
                // leftover boundary becomes a zero-length block on its own.
                while (offsetIndex < offsetList.Count) {
                    if (offsetIndex < offsetList.Count - 1) {
                        childCodeBlock = new VMCodeBlock(offsetList[offsetIndex], offsetList[offsetIndex + 1]);
                        offsetIndex += 2;
                    }
                    else {
                        childCodeBlock = new VMCodeBlock(offsetList[offsetIndex], offsetList[offsetIndex]);
                        ++offsetIndex;
                    }

                    childCodeBlockList.Add(childCodeBlock);
                }

                // Links each block to where control goes from it. A block ending in a branch links
                // to the first block whose start or end equals the branch target. Any other block,
                // or a branch matching no block, links to the next block in list order, and the
                // last such block gets null. The list was built from sorted boundaries, so the
                // next block is the next in offset order.
                var blockIndex = 0;
                foreach (var vmCodeBlock in childCodeBlockList) {
                    VMCodeBlock targetCodeBlock = null;
                    foreach (var instruction in instructions) {
                        if (vmCodeBlock.OffsetEnd != instruction.InstructionOffset)
                            continue;

                        var candidateIndex = 0;
                        while (candidateIndex < childCodeBlockList.Count) {
                            if (instruction.TargetOffset == childCodeBlockList[candidateIndex].OffsetStart ||
                                instruction.TargetOffset == childCodeBlockList[candidateIndex].OffsetEnd) {
                                targetCodeBlock = childCodeBlockList[candidateIndex];
                                break;
                            }

                            ++candidateIndex;
                        }

                        break;
                    }

                    if (targetCodeBlock == null) {
                        targetCodeBlock = blockIndex + 1 < childCodeBlockList.Count
                            ? childCodeBlockList[blockIndex + 1]
                            : null;
                    }

                    vmCodeBlock.TargetCodeBlock = targetCodeBlock;
                    ++blockIndex;
                }

                // Types come from the branch ending each block. A conditional branch forward makes
                // an if block, one back to the block's own start a do-while, and one back
                // elsewhere a while. An unconditional branch forward makes a forward block, while
                // one backward marks its target as a while block. For example, a block 16..40
                // ending in a branch to 0 makes the block at 0 a while block.
                var typeIndex = 0;
                while (typeIndex < childCodeBlockList.Count) {
                    var block = childCodeBlockList[typeIndex];
                    if (IsConditionalBranch(buffer, block.OffsetEnd)) {
                        JumpInstruction jump = null;
                        foreach (var instruction in instructions) {
                            if (block.OffsetEnd == instruction.InstructionOffset) {
                                jump = instruction;
                                break;
                            }
                        }

                        if (jump.TargetOffset > jump.InstructionOffset) {
                            block.Type = eVMCodeBlockType.eVMCBT_IfBlock;
                        }
                        else if (jump.TargetOffset == block.OffsetStart) {
                            block.Type = eVMCodeBlockType.eVMCBT_DoWhileBlock;
                        }
                        else {
                            block.Type = eVMCodeBlockType.eVMCBT_WhileBlock;
                        }
                    }
                    else if (IsUnconditionalBranch(buffer, block.OffsetEnd)) {
                        if (block.TargetCodeBlock.OffsetStart > block.OffsetStart)
                            block.Type = eVMCodeBlockType.eVMCBT_ForwardBlock;
                        else
                            block.TargetCodeBlock.Type = eVMCodeBlockType.eVMCBT_WhileBlock;
                    }

                    ++typeIndex;
                }

                // Children are put in start order under a root block that spans from 0 to the
                // start of the last instruction.
                childCodeBlockList.Sort((left, right) =>
                    (int)(left.OffsetStart - right.OffsetStart));
                var rootBlock = new VMCodeBlock(0L, instructionOffsets[instructionOffsets.Count - 1]);
                rootBlock.Children.AddRange(childCodeBlockList);
                rootBlock.InhibitDisasm = true;
                // Structure recognition repeats until a whole pass reports no change. The block
                // tree is printed to the console between marker lines before and after each pass.
                bool changed;
                do {
                    Console.WriteLine(@"@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@");
                    Console.WriteLine(rootBlock.ToString());
                    changed = false;
                    rootBlock.RecognizeStructures(ref changed);
                    Console.WriteLine(@"################################################################################################################");
                    Console.WriteLine(rootBlock.ToString());
                } while (changed);

                // The root block writes the whole function into output, with this translator
                // passed along.
                rootBlock.EmitFunction(FunctionName, this, output);
            }
        }
    }
}
