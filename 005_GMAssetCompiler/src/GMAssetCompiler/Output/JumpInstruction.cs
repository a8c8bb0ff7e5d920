using FileTransfer;

namespace GMAssetCompiler.Output
{
    /// <summary>A branch VM2JS.CollectJumps found: its opcode, where it sits and where it goes.</summary>
    public sealed class JumpInstruction
    {
        public AssignOperator Opcode { get; private set; }
        public int InstructionOffset { get; private set; }
        public int TargetOffset { get; private set; }

        public JumpInstruction(AssignOperator opcode, int instructionOffset, int targetOffset)
        {
            Opcode = opcode;
            InstructionOffset = instructionOffset;
            TargetOffset = targetOffset;
        }
    }
}
