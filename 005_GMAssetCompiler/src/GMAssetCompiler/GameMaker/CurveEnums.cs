namespace GMAssetCompiler.GameMaker
{
    /// <summary>How an animation curve is shown (written as its number).</summary>
    public enum CurveGraphType
    {
        Curve = 0,
    }

    /// <summary>How a curve channel joins its points (the project's curve type numbers).</summary>
    public enum CurveFunction
    {
        Linear = 0, CatmullRom = 1, Bezier = 2,
    }
}
