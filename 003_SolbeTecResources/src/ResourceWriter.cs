/*
 * A GMFormattedJsonTextWriter that also carries the resource being written, for subclasses to read
 * during serialisation.
 */
namespace SolbeTec.Resources;

using System.IO;
using Newtonsoft.Json;

public class ResourceWriter : GMFormattedJsonTextWriter
{
    public ResourceBase resource;

    public ResourceWriter(ResourceBase _resource, TextWriter _textWriter)
        : base(_textWriter)
    {
        resource = _resource;
    }
}
