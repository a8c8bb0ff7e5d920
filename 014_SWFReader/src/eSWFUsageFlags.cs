/*
 * Feature flags numbered from 0 in declaration order. MAX comes last, so it equals the number of
 * flags before it, here 13.
 */
namespace SWFReader
{
    public enum eSWFUsageFlags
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
        MAX
    };
}
