/*
 * Rewrites resource file images from their stored versions to target versions using registered
 * step functions. The single-file upgrade converts one image in memory against the
 * VersioningManager registries and is used on the loader's retry path. The project-wide conversion
 * walks every file through HarvestObjectsAndReferences, converts each one as it is harvested, and
 * returns the images and file-system changes to apply without writing them.
 * FindResourceUpgradeFunctions builds the dictionary that VersioningManager stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GMSCLibrary;
using GMSCLibrary.Common.FileIO;
using GMSCJsonTree;
using GMSCJsonLibrary;
using GMSCJsonLibrary.Writing;
using GMSCJsonLibrary.Versioning;
using GMSCJsonLibrary.Versioning.Converting;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;
using System.Collections.Immutable;
using SolbeTec.Resources.YYPSerialiser.Dynamic;
using static SolbeTec.Resources.YYPSerialiser.Dynamic.HarvestObjectsAndReferences;

namespace SolbeTec.Resources.YYPSerialiser.Versioning;

public static class DynamicVersionConverter
{
    /// <summary>
    /// Needs RegisterAllResourceVersions and RegisterAllVersionChangeFunctions to have run, because
    /// it reads both registries. The root record name is the CLR type name with $ in front, so a
    /// type Foo is looked up as $Foo.
    /// </summary>
    public static byte[] UpgradeSingleFileImageToThisCoreResourcesVersion(byte[] fileImage, string pathToReportIfError, Type rootRecordType)
    {
        var typeVersionList = VersioningManager.ResourceTypeVersions;
        var stepFunctions = VersioningManager.UpgradeFunctions;
        var rootRecordTypeName = "$" + rootRecordType.Name;
        var (convertResult, changesApplied, upgradedFileImage) =
            DynamicFileConversion.ConvertFileImageWithVersioningHelper(
                fileImage, pathToReportIfError, typeVersionList, stepFunctions, rootRecordTypeName);
        
        // Throws instead of returning the same bytes, and also throws when the conversion produced
        // file-system change functions, because only an image can be returned here.
        if (!changesApplied)
            throw new YYPSerialiserException(
                $"{pathToReportIfError}: No version changes seen in file?");
        
        if (convertResult.FileSystemChangeFunctions.Any())
            throw new YYPSerialiserException(
                $"{pathToReportIfError}: File system changes are not supported when version-changing this file.");

        return upgradedFileImage;
    }


    public static ConvertedResourceFiles ConvertProjectFilesAndPrefabLibrariesToVersionGiven(
        string yypPath,
        SerialiserFilePathProvider pathProvider,
        int workerConcurrency,
        TypeVersionList versionList,
        IVersionStepFunctionLocator fileConversionFunctions)
    {
        var harvestResult = HarvestObjectsAndReferences.HarvestFiles<ConversionCandidateFile>(
            yypPath,
            pathProvider,
            ConvertDynamic,
            workerConcurrency,
            versionList,
            false);

        List<ConvertedJsonFileInfo> convertedProjectFiles = new();

        // Only files whose image changed or that carry file-system functions are collected; each
        // one's folder is taken from its path.
        foreach (var allFilesList in harvestResult.AllFiles)
        foreach (var fileNode in allFilesList.Item2)
        {
            if (fileNode.UserDefinedFileResult.NeedsChangesApplying)
            {
                var path = fileNode.UserDefinedFileResult.Path;
                convertedProjectFiles.Add(new ConvertedJsonFileInfo(
                    path,
                    fileNode.UserDefinedFileResult.UpdatedYYFileImage,
                    FileIO.FolderName(path),
                    fileNode.UserDefinedFileResult.FileSystemChangeFunctions));
            }

        }

        (ConversionCandidateFile, GMNode)[] ConvertDynamic(SerialiserFileId fileId)
        {
            // Each call builds its own list and returns exactly one pair: the candidate and the
            // converted tree.
            List<(ConversionCandidateFile, GMNode)> result = new();
            var filePath = pathProvider.GetFileSystemPathFor(fileId);
            LocalConvert(filePath);
            return result.ToArray();

            void LocalConvert(string path)
            {
                var fileImage = FileIO.ReadDataFile(path);
                if (fileImage == null)
                    throw new FileNotFoundException($"Cannot convert version of missing file '{path}'.");

                string? typeNameForRecord = null;
                // Only prefab.json gets an explicit root type name; every other file passes null.
                if (fileId.ResourceRelPath == "prefab.json")
                    typeNameForRecord = "$PrefabMetadata";
                
                var (convertResult, changesApplied, upgradedFileImage) =
                    DynamicFileConversion.ConvertFileImageWithVersioningHelper(
                        fileImage,
                        path,
                        versionList,
                        fileConversionFunctions,
                        typeNameForRecord);

                // The updated image is null when no changes were applied, and NeedsChangesApplying
                // reads that as unchanged unless file-system functions exist.
                var candidateFile = new ConversionCandidateFile(
                    path,
                    updatedFileImage: changesApplied ? upgradedFileImage : null,
                    convertResult.FileSystemChangeFunctions);

                result.Add((candidateFile, convertResult.ResultTree));
                return;
            }
        }


        return new ConvertedResourceFiles(harvestResult.TotalFilesScanned, convertedProjectFiles);
    }

    class ConversionCandidateFile
    {
        public readonly string Path;
        public readonly byte[]? UpdatedYYFileImage;
        public readonly ImmutableList<VersionChangeFileSystemUpdaterFunction> FileSystemChangeFunctions;

        public ConversionCandidateFile(string path, byte[]? updatedFileImage, ImmutableList<VersionChangeFileSystemUpdaterFunction> fileSystemChangeFunctions)
        {
            Path = path;
            UpdatedYYFileImage = updatedFileImage;
            FileSystemChangeFunctions = fileSystemChangeFunctions;
        }

        /// <summary>
        /// For example, an unchanged image with one file-system function still counts as needing
        /// changes.
        /// </summary>
        public bool NeedsChangesApplying => UpdatedYYFileImage != null || FileSystemChangeFunctions.Any();
    }

    public static FileConversionFunctionDictionary FindResourceUpgradeFunctions()
    {
        // Takes every type registered in SerialiseInfo.Infos and adds the two prefab metadata
        // types separately.
        var types = SerialiseInfo.Infos.Values.Select(metadata => metadata.type).ToArray();
        var coreResourcesFuncs = FileConversionFunctionDictionary.FromTypes(types);
        coreResourcesFuncs.AddFunctionsFromType(typeof(PrefabMetadata));
        coreResourcesFuncs.AddFunctionsFromType(typeof(PrefabExportMetadata));
        return coreResourcesFuncs;
    }
}
