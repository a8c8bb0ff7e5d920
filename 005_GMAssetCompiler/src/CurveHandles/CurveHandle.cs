namespace CurveHandles
{
    /// <summary>
    /// A control handle of a curve point.
    /// </summary>
    public sealed class CurveHandle
    {
        /// <summary>
        /// The two components of the handle.
        /// </summary>
        public float First;
        public float Second;
    }
}
