/*
 * Subclass of XboxSeriesTarget that changes only name, description and output kind, which becomes
 * ASM.
 */
using App.Ini.Model;
using Chunks;

namespace App.Tree;

internal sealed class ArchiveMachineType : XboxSeriesTarget {
    public override string Name => "Xbox Series XS LLVM";
    public override string Description => "Xbox Series XS - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
