/*
 * Record noting a created item, whether to set its parent, and the parent value to use.
 */
namespace SolbeTec.Resources.YYPSerialiser.NoteTaking
{
    public record ResourceBaseItemCreatedNote(ResourceBase createdItem, bool setParent, ResourceBase valueForParent);
}
