namespace GMAssetCompiler
{
    /// <summary>An Apple framework an extension links: its name and whether the link is weak.</summary>
    public sealed class FrameworkInfo
    {
        public string Name { get; set; }
        public bool weak { get; set; }
    }
}
