using GMSCLibrary;
using System;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources.Prefabs;

/// <summary>
/// Lookup helpers over prefab remapping tables.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Returns the prefab project that the instance's own project is remapped to, or null when that project has no remapping.
    /// </summary>
    public static GMProject FindNewTargetProjectForInstance(this PrefabInstanceVersionUp.PermittedPrefabProjectRemapping[] remappings, ResourceBase instance)
    {
        // Projects are compared by reference, so only the exact instance named in a remapping
        // matches.
        GMProject instanceParentProject = instance.project;
        
        if (instanceParentProject == null)
        {
            throw new Exception("Instance has no project?");
        }

        // The first matching entry wins when the same original prefab appears more than once.
        for (int ix = 0; ix < remappings.Length; ++ix)
        {
            if (instanceParentProject == remappings[ix].OriginalPrefab)
            {
                GMProject foundWeight = remappings[ix].RemapToPrefab;
				return foundWeight;
            }
        }

        return null;
    }
}
