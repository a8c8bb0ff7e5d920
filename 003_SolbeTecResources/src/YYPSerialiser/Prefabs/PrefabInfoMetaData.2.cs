/*
 * Reads a project file and returns its package id and version only when its MetaData marks it as a
 * prefab package.
 */
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Resources.Prefabs;
using System;
using GMSCLibrary;
using GMSCJsonTree;
using GMSCJsonLibrary;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;


namespace SolbeTec.Resources.YYPSerialiser.Prefabs
{
    [SuppressMessage("ReSharper", "BadControlBracesIndent")]
    public static class PrefabInfoMetaData
    {
        /// <summary>
        /// Returns null unless MetaData holds PackageType, PackageID and PackageVersion and
        /// PackageType is the string Prefab. Every failure, including a missing file, is rethrown
        /// as YYPSerialiserException with only the original message; for example, a missing a.yyp
        /// gives "a.yyp: Error: Failed to load project file 'a.yyp'.".
        /// </summary>
        public static PackageIdAndVersion? LoadFrom(string pathToYYP)
        {
            try
            {
                var projectFileBuffer = FileIO.ReadDataFile(pathToYYP);
                if (projectFileBuffer == null)
                    throw new ExceptionTypes.YYPSerialiserException($"Failed to load project file '{pathToYYP}'.");
                // Load as tree

                var projectTree = GMSCJsonReader.ParseToDynamicTree(projectFileBuffer, pathToYYP).Record;
                if (projectTree.TryFindValueOf("MetaData", out var metaDataNode))
                {
                    var metaDataRecord = metaDataNode.Record;
                    if (metaDataRecord.TryFindValueOf("PackageType", out var packageType))
                        if (metaDataRecord.TryFindValueOf("PackageID", out var packageID))
                            if (metaDataRecord.TryFindValueOf("PackageVersion", out var packageVersion))
                                if (packageType.StringIs("Prefab"))
                                {
                                    return new PackageIdAndVersion(
                                        (string) packageID.String, 
                                        (string) packageVersion.String);
                                }
                }

                return null;
            }
            catch (Exception ex)
            {
                throw new YYPSerialiserException($"{pathToYYP}: Error: {ex.Message}");
            }
        }
    }
}
