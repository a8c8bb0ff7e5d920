namespace FendaRen.Text
{
    /// <summary>
    /// Represents a <see cref="ITextSnapshotLine"/>'s FoldInfo object,
    /// which store information associated with a text snapshot line which
    /// identifies it as belonging to a particular fold region and if that
    /// line is one involved in beginning or ending the fold state.
    /// </summary>
    public class FoldInfo
    {
        // FoldRegion Id
        public int Id;

        // Whether this line defines the start or end of a fold region.
        public bool RegionStart;

        public FoldInfo(int _id, bool _regionStart)
        {
            Id = _id;
            RegionStart = _regionStart;
        }
    }
}
