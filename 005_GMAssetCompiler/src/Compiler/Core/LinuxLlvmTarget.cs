/*
 * LinuxTarget subclass overriding name, description and output kind (ASM); texture, shader and
 * filename settings are inherited.
 */
using App.Ini.Model;
using Platforms.Consoles;

namespace Compiler.Core;

internal sealed class LinuxLlvmTarget : LinuxTarget
{
    public override string Name => "Linux LLVM";
    public override string Description => "Linux - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
