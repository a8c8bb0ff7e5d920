/*
 * Application activation policies numbered 0 to 2: Regular, Accessory and Prohibited.
 */
namespace Core.CoreOS.System.MacOS
{
    #region Public Enums

    public enum NSApplicationActivationPolicy
    {
        Regular,
        Accessory,
        Prohibited
    }

    #endregion
}
