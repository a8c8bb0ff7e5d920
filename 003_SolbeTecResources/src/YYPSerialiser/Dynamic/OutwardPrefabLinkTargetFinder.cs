using GMSCJsonLibrary;
using System.Diagnostics.CodeAnalysis;

namespace SolbeTec.Resources.YYPSerialiser.Dynamic
{
    /// <summary>
    /// Should only ever be used in a context where all the library mounting and path providing is done prior to usage
    /// </summary>
    [SuppressMessage("Code Quality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
    public record OutwardPrefabLinkTargetInfo(PrefabLinkRecord PrefabLinkRecord, string TargetClassName, int TargetVersion);


    /// <summary>
    /// Should only ever be used in a context where all the library mounting and path providing is done prior to usage
    /// </summary>
    [SuppressMessage("Code Quality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
    public class OutwardPrefabLinkTargetFinder
    {
        private readonly SerialiserFilePathProvider SerialiserFilePathProvider;

        public OutwardPrefabLinkTargetFinder(SerialiserFilePathProvider serialiserFilePathProvider)
        {
            SerialiserFilePathProvider = serialiserFilePathProvider;
        }

        /// <summary>
        /// Resolves a prefab link to its target's class name and version by reading the linked
        /// library's project file.
        /// </summary>
        public OutwardPrefabLinkTargetInfo? GetClassAndVersion(PrefabLinkRecord prefabLinkRecord)
        {
            PathToFolderAndYYP pathToFolderAndYYP = SerialiserFilePathProvider.GetPathToFolderAndYYPForLink(prefabLinkRecord.Library);

            // The project file is parsed on every call and nothing is cached, so repeated lookups
            // for the same link reread the file each time.
            var recordsFound = NamedResourceFinder.FindAllNamed(GMSCJsonReader.ParseToDynamicTree(FileIO.PathCombine(pathToFolderAndYYP.ProjectFolderPath, prefabLinkRecord.RelativePath)), prefabLinkRecord.ResourceName);
            // Only the first match is used when several resources share the name; an empty result
            // yields null instead of throwing.
            if (recordsFound.Count >= 1)
            {
                GMSCJsonLibrary.GMNodePatternMatching.GetTypeAndVersion(recordsFound[0], out string? name, out int version);
                // The name is passed on with a null-forgiving operator, so a null type name from
                // the pattern match reaches the record unchecked.
                return new OutwardPrefabLinkTargetInfo(prefabLinkRecord, name!, version);
            }
            else
            {
                return null;
            }
        }
    }
}
