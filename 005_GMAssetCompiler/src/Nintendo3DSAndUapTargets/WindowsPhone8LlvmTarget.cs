/*
 * WindowsTarget subclass that sets ASM output and its own name, inheriting the executable bitness
 * compatibility check.
 */
using App.Ini.Model;
using Metadata;

namespace Nintendo3DSAndUapTargets;

internal sealed class WindowsPhone8LlvmTarget : WindowsTarget {
    public override string Name => "Windows Phone 8 LLVM";
    public override string Description => "Windows Phone 8 platform - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
