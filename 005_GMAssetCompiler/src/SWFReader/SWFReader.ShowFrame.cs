namespace SWFReader
{
    /// <summary>
    /// Instructs the Flash Player to display the contents of the display list, then pause before executing further tags
    /// </summary>
    public sealed class SWFShowFrameTag : SWFBaseTag
    {
        /// <summary>
        /// Carries no payload; parsing only consumes the tag header.
        /// </summary>
        public SWFShowFrameTag() { }

        public override bool Parse(BitwiseBinaryReader _br)
        {
            return base.Parse(_br);
        }
    }
}
