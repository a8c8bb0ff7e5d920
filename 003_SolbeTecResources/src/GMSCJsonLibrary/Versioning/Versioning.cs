using System.Collections.Immutable;
using System.Reflection;
using System.Text.RegularExpressions;
using GMSCJsonTree;
using GMSCLibrary;

namespace GMSCJsonLibrary.Versioning;

/// <summary>A type name (as in a "$Type" tag, without the dollar) and its format version.</summary>
public readonly record struct TypeAndVersion(string TypeName, int Version)
{
	/// <summary>The version a type is written in: its own GMSCVersion constant, else 0.</summary>
	public static int VersionOfType(Type type)
	{
		var field = type.GetField("GMSCVersion", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
		return field != null && field.IsLiteral ? Convert.ToInt32(field.GetRawConstantValue()) : 0;
	}

	public static TypeAndVersion FromType(Type type) => new TypeAndVersion(type.Name, VersionOfType(type));

	public static GMNode ToNode(TypeAndVersion tav) => GMRecord.Of
		.Add("Type", GMString.Of(tav.TypeName))
		.Add("Version", GMNumber.Of(tav.Version));

	public static TypeAndVersion FromNode(GMNode node) =>
		new TypeAndVersion(node.Record.ValueOf("Type").String, (int)node.Record.ValueOf("Version").Number);

	public static string VersionString(int version) => "v" + version;

	/// <summary>"v3" gives 3; "" (an untagged version) gives 0.</summary>
	public static int ParseVersionString(string text)
	{
		if (string.IsNullOrEmpty(text)) return 0;
		if (text[0] == 'v' && int.TryParse(text.AsSpan(1), out int v)) return v;
		throw new FormatException($"Bad version tag '{text}'.");
	}
}

/// <summary>The format version of each tagged type the code (or a tool) reads and writes.</summary>
public class TypeVersionList
{
	public readonly ImmutableList<TypeAndVersion> List;
	readonly Dictionary<string, int> mVersions;

	public TypeVersionList(ImmutableList<TypeAndVersion> list)
	{
		List = list;
		mVersions = list.ToDictionary(t => t.TypeName, t => t.Version);
	}

	/// <summary>The version of a type, by name with or without the leading dollar.</summary>
	public int? VersionOf(string typeName)
	{
		if (typeName == null) return null;
		return mVersions.TryGetValue(typeName.TrimStart('$'), out int v) ? v : null;
	}

	/// <summary>A type that names its own type in files: it has a [GMSCTypeTag] member (directly or through an interface).</summary>
	public static bool IsSerialisationTypeWithTag(Type type)
	{
		if (type.IsAbstract || type.IsInterface || type.IsGenericTypeDefinition) return false;
		const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		if (type.GetMembers(flags).Any(m => m.IsDefined(typeof(GMSCTypeTagAttribute), true))) return true;
		return type.GetInterfaces().Any(i => i.GetMembers().Any(m => m.IsDefined(typeof(GMSCTypeTagAttribute), true)));
	}

	protected static ImmutableList<TypeAndVersion> HarvestTypesFromAssembly(Assembly assembly, Func<Type, bool> filter) =>
		assembly.GetTypes().Where(filter).Select(TypeAndVersion.FromType)
			.GroupBy(t => t.TypeName).Select(g => g.First())
			.OrderBy(t => t.TypeName, StringComparer.Ordinal).ToImmutableList();

	public static TypeVersionList HarvestFromAssembly(Assembly assembly) =>
		new TypeVersionList(HarvestTypesFromAssembly(assembly, IsSerialisationTypeWithTag));

	public GMNode ToJsonTree() => GMRecord.Of
		.Add("$TypeVersionList", GMString.Of(""))
		.Add("List", GMArray.From(List.Select(TypeAndVersion.ToNode)));
}

public enum VersionChangeStepDirection
{
	Upgrade,
	Downgrade,
}

/// <summary>How the file-system side of a version change is carried out.</summary>
public enum VersionChangeApplyMode
{
	/// <summary>File-system changes (renames next to the file) are made on disk.</summary>
	ToFile,
	/// <summary>Only the tree changes; the disk is left alone.</summary>
	InMemoryOnly,
}

/// <summary>What a file-system change of a version step is told when it runs.</summary>
public class VersionChangeFileSystemContext
{
	public readonly string WorkingFolder;
	public readonly VersionChangeApplyMode ApplyMode;

	public VersionChangeFileSystemContext(string workingFolder, VersionChangeApplyMode applyMode)
	{
		WorkingFolder = workingFolder;
		ApplyMode = applyMode;
	}
}

public delegate void VersionChangeFileSystemUpdaterFunction(VersionChangeFileSystemContext context);

/// <summary>A file-system change a version step asks for, made after the new file image is saved.</summary>
public class VersionChangeFileSystemUpdate
{
	public readonly VersionChangeFileSystemUpdaterFunction Function;
	public VersionChangeFileSystemUpdate(VersionChangeFileSystemUpdaterFunction function) { Function = function; }
	public void Apply(VersionChangeFileSystemContext context) => Function(context);
}

/// <summary>The tree a version step gives back, with the file-system changes it needs.</summary>
public class VersionChangeResult
{
	public readonly GMRecord UpdatedFile;
	public readonly ImmutableList<VersionChangeFileSystemUpdate> FileSystemChanges;

	public VersionChangeResult(GMRecord updatedFile, ImmutableList<VersionChangeFileSystemUpdate> fileSystemChanges)
	{
		UpdatedFile = updatedFile;
		FileSystemChanges = fileSystemChanges;
	}

	public static implicit operator VersionChangeResult(GMRecord record) =>
		new VersionChangeResult(record, ImmutableList<VersionChangeFileSystemUpdate>.Empty);

	public static VersionChangeResult JsonTreeAndFileSystemUpdater(GMRecord record, VersionChangeFileSystemUpdaterFunction updater) =>
		new VersionChangeResult(record, ImmutableList.Create(new VersionChangeFileSystemUpdate(updater)));
}

/// <summary>One version step of one type: vN to vN+1 (up) or vN to vN-1 (down).</summary>
public delegate VersionChangeResult VersionChangeStepFunction(GMRecord record);

public readonly record struct VersionChangeFunctionRegistration(string TypeName, int VersionFrom, VersionChangeStepDirection Direction);

public interface IVersionStepFunctionLocator
{
	VersionChangeStepFunction Find(string typeName, int versionFrom, VersionChangeStepDirection direction);
	VersionChangeStepFunction Find(VersionChangeFunctionRegistration registration);
}

/// <summary>
/// The version step functions, found by name on the types: static
/// Serialisation_Upgrade_vN_to_vM / Serialisation_Downgrade_vN_to_vM taking a GMRecord.
/// </summary>
public class FileConversionFunctionDictionary : Dictionary<VersionChangeFunctionRegistration, VersionChangeStepFunction>, IVersionStepFunctionLocator
{
	static readonly Regex StepName = new Regex(@"^Serialisation_(Upgrade|Downgrade)_v(\d+)_to_v(\d+)$");

	public static FileConversionFunctionDictionary FromTypes(IEnumerable<Type> types)
	{
		var dict = new FileConversionFunctionDictionary();
		foreach (var type in types) dict.AddFunctionsFromType(type);
		return dict;
	}

	public void AddFunctionsFromType(Type type)
	{
		foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
		{
			var m = StepName.Match(method.Name);
			if (!m.Success) continue;
			var parameters = method.GetParameters();
			if (parameters.Length != 1 || parameters[0].ParameterType != typeof(GMRecord) || method.ReturnType != typeof(VersionChangeResult))
				continue;
			var direction = m.Groups[1].Value == "Upgrade" ? VersionChangeStepDirection.Upgrade : VersionChangeStepDirection.Downgrade;
			int from = int.Parse(m.Groups[2].Value), to = int.Parse(m.Groups[3].Value);
			if (to != (direction == VersionChangeStepDirection.Upgrade ? from + 1 : from - 1))
				throw new InvalidOperationException($"{type.Name}.{method.Name} is not a single version step.");
			var reg = new VersionChangeFunctionRegistration(type.Name, from, direction);
			if (ContainsKey(reg))
				throw new InvalidOperationException($"A version step is already registered for {type.Name} v{from} ({direction}).");
			this[reg] = method.CreateDelegate<VersionChangeStepFunction>();
		}
	}

	public VersionChangeStepFunction Find(VersionChangeFunctionRegistration registration) =>
		TryGetValue(registration with { TypeName = registration.TypeName.TrimStart('$') }, out var f) ? f : null;

	public VersionChangeStepFunction Find(string typeName, int versionFrom, VersionChangeStepDirection direction) =>
		Find(new VersionChangeFunctionRegistration(typeName, versionFrom, direction));
}
