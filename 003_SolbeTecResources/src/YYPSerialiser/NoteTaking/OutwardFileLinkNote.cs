namespace SolbeTec.Resources.YYPSerialiser.NoteTaking;

/// <summary>
/// Note of an out-link from a loaded YY file to another resource.
/// </summary>
public record OutwardFileLinkNote(FastSerialisation.ResourceSymbolicLink resourceSymbolicLink)
{
}
