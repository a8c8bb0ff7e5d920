namespace GMAssetCompiler.Output
{
    /// <summary>The scope ids below zero: self -1, other -2, all -3, noone -4, global -5, unspecified -6, local -7, stack top -9 (the instance is on the stack).</summary>
    public enum ReservedScope
    {
        Self = -1, Other = -2, All = -3, Noone = -4, Global = -5, Unspecified = -6, Local = -7, StackTop = -9,
    }
}
