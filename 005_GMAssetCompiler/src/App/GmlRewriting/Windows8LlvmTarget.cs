/*
 * WindowsTarget subclass with its own name and description and ASM output; shader type and
 * compatibility check are inherited.
 */
using App.Ini.Model;
using Metadata;

namespace App.GmlRewriting;

internal sealed class Windows8LlvmTarget : WindowsTarget {
    public override string Name => "Windows 8 LLVM";
    public override string Description => "Windows OS platform, targeting Direct X 11 and Windows Start - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
