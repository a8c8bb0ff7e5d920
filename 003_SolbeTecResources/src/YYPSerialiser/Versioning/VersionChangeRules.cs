/*
 * Carries two public flags, initialised from the constructor, that permit automatic version
 * upgrading or downgrading.
 */
namespace SolbeTec.Resources.YYPSerialiser.Versioning
{
    public class VersionChangeRules(bool allowAutomaticUpgrading, bool allowAutomaticDowngrading)
    {
        public bool AllowAutomaticUpgrading = allowAutomaticUpgrading;
        public bool AllowAutomaticDowngrading = allowAutomaticDowngrading;
    }
}
