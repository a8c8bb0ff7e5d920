/*
 * Record grouping a name, a project file string and an array of used-asset strings; record
 * equality compares that array by reference.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;

namespace SolbeTec.Resources.AssetsUsed
{
    [SuppressMessage("Code Quality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
    public record ProjectAndAssetsUsed(string name, string project_file, string[] used_assets);
}
