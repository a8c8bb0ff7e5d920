/*
 * Lists SWF features as sequential values from 0 to 12, not bit flags, so members cannot be
 * combined with bitwise OR.
 */
namespace SWFReader
{
    public enum eSWFUsageFlags : int
    {
        ActionScript,
        Video,
        Audio,
        MorphShapes,
        Filters,
        BlendModes,
        Buttons,
        NineSliceScaling,
        FocalRadialGradients,
        DeviceText,
        AssetImport,
        VersionTooHigh,
        CantPreview,
        /// <summary>
        /// Equals 13, the number of members before it.
        /// </summary>
        MAX,
    }
}
