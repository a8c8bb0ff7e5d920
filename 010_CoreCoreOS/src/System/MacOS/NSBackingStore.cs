/*
 * Window backing store kinds numbered 0 to 2: retained, nonretained and buffered.
 */
namespace Core.CoreOS.System.MacOS
{
    #region Public Enums

    public enum NSBackingStore
    {
        Retained,
        Nonretained,
        Buffered
    }

    #endregion
}
