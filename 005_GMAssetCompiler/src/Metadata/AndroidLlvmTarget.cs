/*
 * AndroidTarget subclass that changes only name, description and output kind, which becomes ASM.
 */
using App.Ini.Model;
using Bindings;

namespace Metadata;

internal sealed class AndroidLlvmTarget : AndroidTarget
{
    public override string Name => "Android LLVM";
    public override string Description => "Android - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
