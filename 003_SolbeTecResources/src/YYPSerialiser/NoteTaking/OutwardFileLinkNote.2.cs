/*
 * Record that wraps a single ResourceSymbolicLink as a note on an outward file link.
 */
using GMSCLibrary;
using SolbeTec.Resources.FastSerialisation;
using GMSCJsonTree;

namespace SolbeTec.Resources.YYPSerialiser.NoteTaking
{
    public record OutwardFileLinkNote(ResourceSymbolicLink resourceSymbolicLink);
}
