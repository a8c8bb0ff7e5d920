/*
 * Changes the format versions of tagged records in a parsed JSON tree and gathers the file-system
 * changes that the version steps ask for. ConvertFileImageWithVersioningHelper parses the image,
 * runs Convert over the tree with one shared change builder, and writes a new image only if some
 * record changed. Convert works depth-first, so fields and elements are converted before the
 * record holding them. It then steps a record one version at a time until it matches the version
 * list, and sets the "$Type" tag. ConvertedJsonFileInfo keeps a file's result so its file-system
 * changes can be made later.
 */
using System.Collections.Immutable;
using GMSCJsonTree;

namespace GMSCJsonLibrary.Versioning.Converting;

/// <summary>A file whose version was changed: its new image and the file-system changes still to make.</summary>
public class ConvertedJsonFileInfo
{
	public readonly string FilePath;
	public readonly byte[] FileImage;
	public readonly string WorkingFolder;
	public readonly ImmutableList<VersionChangeFileSystemUpdate> FileSystemChanges;

	public ConvertedJsonFileInfo(string filePath, byte[] fileImage, string workingFolder,
		ImmutableList<VersionChangeFileSystemUpdate> fileSystemChanges)
	{
		FilePath = filePath;
		FileImage = fileImage;
		WorkingFolder = workingFolder;
		FileSystemChanges = fileSystemChanges;
	}

	/// <summary>Makes the file-system changes; in InMemoryOnly mode the disk is left alone.</summary>
	public void ApplyFileSystemChanges(VersionChangeApplyMode applyMode)
	{
		// Only ToFile mode touches the disk, so the context built below always carries ToFile.
		if (applyMode != VersionChangeApplyMode.ToFile) return;
		var context = new VersionChangeFileSystemContext(WorkingFolder, applyMode);
		// Changes run in the order the steps ran: children before parents, and each record's steps
		// in version order.
		foreach (var change in FileSystemChanges) change.Apply(context);
	}
}

public class ConvertedResourceFiles
{
	public readonly int TotalFilesScanned;
	public readonly IReadOnlyList<ConvertedJsonFileInfo> ConvertedFiles;

	public ConvertedResourceFiles(int totalFilesScanned, IReadOnlyList<ConvertedJsonFileInfo> convertedFiles)
	{
		TotalFilesScanned = totalFilesScanned;
		ConvertedFiles = convertedFiles;
	}
}

public class DynamicConversionResult
{
	public readonly GMNode ResultTree;
	public readonly ImmutableList<VersionChangeFileSystemUpdate> FileSystemChanges;

	public DynamicConversionResult(GMNode resultTree, ImmutableList<VersionChangeFileSystemUpdate> fileSystemChanges)
	{
		ResultTree = resultTree;
		FileSystemChanges = fileSystemChanges;
	}
}

/// <summary>
/// Brings every "$Type":"vN" record of a JSON tree to the version the list gives, one step
/// function at a time, children before their parents.
/// </summary>
public static class DynamicFileConversion
{
	/// <returns>The result, whether anything changed (all records now at the target version), and the new image.</returns>
	public static (DynamicConversionResult conversionResult, bool isResultUpToDate, byte[] convertedFileImageBytes)
		ConvertFileImageWithVersioningHelper(byte[] fileImage, string pathForMessages, TypeVersionList versionList,
			IVersionStepFunctionLocator functions, string rootTypeName, VersionChangeApplyMode applyMode)
	{
		if (versionList == null)
			throw new InvalidOperationException("No type version list is registered (VersioningManager.RegisterAllResourceVersions).");
		var tree = GMSCJsonReader.ParseToDynamicTree(fileImage, pathForMessages);
		var changes = ImmutableList.CreateBuilder<VersionChangeFileSystemUpdate>();
		bool changed = false;
		var result = Convert(tree, versionList, functions, rootTypeName, pathForMessages, changes, ref changed);
		// When nothing changed, the original bytes are returned as they were; otherwise the whole
		// tree is rewritten in the writer's layout.
		return (new DynamicConversionResult(result, changes.ToImmutable()), changed,
			changed ? result.ToUtf8JsonFileImage() : fileImage);
	}

	public static GMNode Convert(GMNode node, TypeVersionList versionList, IVersionStepFunctionLocator functions,
		string typeNameIfUntagged, string pathForMessages,
		ImmutableList<VersionChangeFileSystemUpdate>.Builder changes, ref bool changed)
	{
		// Nested values get a null type name, so an untagged record below the root is left as it
		// is.
		if (node is GMArray array)
		{
			for (int i = 0; i < array.Count; i++)
				array.ReplaceAt(i, Convert(array[i], versionList, functions, null, pathForMessages, changes, ref changed));
			return array;
		}
		if (node is not GMRecord record) return node;

		// Iterates over a snapshot because Replace writes to the field list, which would break a
		// live enumeration.
		foreach (var field in record.ToArray())
		{
			var converted = Convert(field.Node, versionList, functions, null, pathForMessages, changes, ref changed);
			if (!ReferenceEquals(converted, field.Node)) record.Replace(field.Name, converted);
		}

		string typeName;
		int version;
		// The tag must be the first field and hold a string. For example {"$Mesh":"v2",...} gives
		// type Mesh at version 2, and an empty tag value gives version 0.
		bool tagged = record.IsClassAndVersionTagPresent(out string classString, out string versionString);
		if (tagged)
		{
			typeName = classString.Substring(1);
			version = TypeAndVersion.ParseVersionString(versionString);
		}
		else if (typeNameIfUntagged != null)
		{
			typeName = typeNameIfUntagged.TrimStart('$');
			version = 0;
		}
		else return record;

		int? target = versionList.VersionOf(typeName);
		// A type missing from the list, or already at its target, is returned untouched and does
		// not set changed.
		if (target == null || target == version) return record;

		// For example, v1 to a target of v3 runs the Upgrade steps from 1 and from 2, while v3
		// down to v1 runs the Downgrade steps from 3 and from 2.
		var direction = target > version ? VersionChangeStepDirection.Upgrade : VersionChangeStepDirection.Downgrade;
		while (version != target)
		{
			var step = functions.Find(typeName, version, direction)
				?? throw new InvalidOperationException($"{pathForMessages}: no {direction.ToString().ToLowerInvariant()} step for {typeName} from v{version}.");
			var stepResult = step(record);
			// Each step works on the record the previous step returned.
			record = stepResult.UpdatedFile;
			changes.AddRange(stepResult.FileSystemChanges);
			version += direction == VersionChangeStepDirection.Upgrade ? 1 : -1;
		}

		// The tag follows the new version (some step functions set it themselves).
		string tag = "$" + typeName;
		// An existing tag keeps its place; otherwise a new record is built with the tag first,
		// because IsClassAndVersionTagPresent only looks at the first field.
		if (record.ContainsFieldName(tag)) record.Replace(tag, GMString.Of(TypeAndVersion.VersionString(version)));
		else
		{
			var tagged2 = GMRecord.Of.Add(tag, GMString.Of(TypeAndVersion.VersionString(version)));
			foreach (var f in record) tagged2.Add(f.Name, f.Node);
			tagged2.ContainedInFile = record.ContainedInFile;
			record = tagged2;
		}
		changed = true;
		return record;
	}
}
