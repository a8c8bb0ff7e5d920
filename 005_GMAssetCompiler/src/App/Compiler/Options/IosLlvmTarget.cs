/*
 * Subclass of IosTarget overriding only name, description and output kind, which becomes ASM.
 */
using App.Ini.Model;
using FileTransfer;

namespace App.Compiler.Options;

internal sealed class IosLlvmTarget : IosTarget {
    public override string Name => "iOS LLVM";
    public override string Description => "iOS - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
