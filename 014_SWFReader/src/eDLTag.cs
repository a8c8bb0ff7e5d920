/*
 * Display list entry kinds: place, show frame and start sound, numbered 0 to 2.
 */
namespace SWFReader
{
    public enum eDLTag
    {
        ePlace,
        eShowFrame,
        eStartSound
    };
}
