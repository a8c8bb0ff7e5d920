/*
 * Names one library path moving between versions, printed as "Library | from -> to | path".
 */
namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle;

public record OverrideMergeNeededRecord(string Library, string fromVersion, string toVersion, string RelativePath)
{
    public string TestFrameworkSerialisation => $"{Library} | {fromVersion} -> {toVersion} | {RelativePath}";
}
