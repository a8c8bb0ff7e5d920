/*
 * Derives from WindowsTarget, so the PE bitness check applies; only names and ASM output change.
 */
using App.Ini.Model;
using Metadata;

namespace App.Compiler.Rewriting;

internal sealed class TizenLlvmTarget : WindowsTarget {
    public override string Name => "Tizen LLVM";
    public override string Description => "Tizen - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
