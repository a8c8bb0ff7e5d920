/*
 * Adds an extension method that scans a parse result's notes for created resources and returns the
 * last one with the requested name, or null when none matches.
 */
namespace YYPSerialiser
{
    using System.Linq;
    using GMSCLibrary;
    using SolbeTec.Resources;
    using SolbeTec.Resources.YYPSerialiser.NoteTaking;

    public static class ResourceFinder
    {
        public static ResourceBase FindByName(this GMSCFileParseResult<ResourceBase> fileParseResult, string resourceName)
        {
            return fileParseResult.UserNotes.OfType<ResourceBaseItemCreatedNote>().Select(
                note => note.createdItem
                ).LastOrDefault(resourceBase => resourceBase.name == resourceName);
        }
    }
}
