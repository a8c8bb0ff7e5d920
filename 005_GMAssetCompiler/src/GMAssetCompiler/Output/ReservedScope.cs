namespace GMAssetCompiler.Output
{
    /// <summary>The scope ids below zero: self -1, other -2, all -3, noone -4, global -5, unspecified -6, local -7, stack top -9 (the instance is on the stack).</summary>
    public enum ReservedScope
    {
        const_0 = -1, const_1 = -2, const_2 = -3, const_3 = -4, const_4 = -5, const_5 = -6, const_6 = -7, const_7 = -9,
    }
}
