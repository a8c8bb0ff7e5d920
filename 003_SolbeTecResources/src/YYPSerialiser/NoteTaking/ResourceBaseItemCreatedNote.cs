/*
 * Record of a created resource item and the parent it may be given.
 */
namespace SolbeTec.Resources.YYPSerialiser.NoteTaking;

public record ResourceBaseItemCreatedNote(ResourceBase createdItem, bool setParent, ResourceBase valueForParent)
{
}
