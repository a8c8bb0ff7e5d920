/*
 * WindowsTarget subclass with ASM output and its own name; shader choice and bitness check come
 * from the base.
 */
using App.Ini.Model;
using Metadata;

namespace Compiler.Core;

internal sealed class WindowsLlvmTarget : WindowsTarget {
    public override string Name => "Windows LLVM";
    public override string Description => "Windows OS platform, targeting Direct X - using LLVM";
    public override OutputKind OutputType => OutputKind.ASM;
}
