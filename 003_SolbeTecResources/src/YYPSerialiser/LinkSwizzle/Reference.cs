/*
 * Identifies a linked resource by library, relative path inside it, and name.
 */
namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public record Reference(string TargetLib, string RelativePath, string ResourceName);
