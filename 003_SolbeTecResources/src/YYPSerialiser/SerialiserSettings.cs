using SolbeTec.Resources.Prefabs;


namespace SolbeTec.Resources.YYPSerialiser;

public class SerialiserSettings
{
    /// <summary>
    /// Should we allow the loaded version to be upgraded to the current yyp version?
    /// </summary>
    public bool AllowAutomaticUpgrading;

    /// <summary>
    /// Should we allow the loaded version to be downgraded to the current yyp version?
    /// </summary>
    public bool AllowAutomaticDowngrading;

    // Function pointers to avoid a dependecy on YyResource
    public ChooseExceptionOverNullDelegate ChooseExceptionOverNull;

    /// <summary>A prefab collection that cannot be found is skipped (its links then go through ChooseExceptionOverNull).</summary>
    public bool TolerateMissingPrefabCollections;

    /// <summary>
    /// chooseExceptionOverNull defaults to null, so callers that omit it leave the delegate unset.
    /// </summary>
    public SerialiserSettings(bool allowAutomaticUpgrading, bool allowAutomaticDowngrading, ChooseExceptionOverNullDelegate chooseExceptionOverNull = null)
    {
            AllowAutomaticUpgrading = allowAutomaticUpgrading;
            AllowAutomaticDowngrading = allowAutomaticDowngrading;
            ChooseExceptionOverNull = chooseExceptionOverNull;
    }
}
