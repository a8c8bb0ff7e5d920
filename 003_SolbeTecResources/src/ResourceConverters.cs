/*
 * Converts single resource links and lists of them to and from JSON name/path pairs. Writing emits
 * ResourceLinkTarget entries built from each resource's name and its hosted file path passed
 * through FileIO.ResourceReferencePath. Reading resolves nothing itself. Each pair with a
 * non-blank name and path is queued with ProjectInfo.AddIdReferenceLink, along with a
 * ResourceLocator built from the serializer context and a slash-separated JSON location. The
 * converters return null or null placeholders to be filled in by that queued step.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Resources
{ 
    public sealed class ResourceLinkConverter : JsonConverter
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var resBase     = value as ResourceBase;
            // Written paths go through FileIO.ResourceReferencePath, as in the list converter below.
            var resLink     = new ResourceLinkTarget { name = resBase.name, path = FileIO.ResourceReferencePath(resBase.GetHostedFilePath())};
            serializer.Serialize(writer, resLink);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The path is taken before the value is read, so it names the property itself:
            // "frames[2].image" becomes "frames/2/image", which counts three segments.
            var path                        = reader.Path.Replace('[', '/').Replace("]", "").Replace('.', '/');
            // One segment means the link sits directly on the object being populated; the
            // locator's flag is set only then and only when that context is a ResourceBase.
            var objects                     = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
            var resLink                     = serializer.Deserialize<ResourceLinkTarget>(reader);
            if (null != resLink)
            {
                if ( !string.IsNullOrWhiteSpace(resLink.name) && !string.IsNullOrWhiteSpace(resLink.path) )
                {
                    var context             = serializer.Context.Context as IChangeable;
                    ProjectInfo.AddIdReferenceLink(
                        new ResourceLocator(context, path, 1 == objects && context is ResourceBase),
                        resLink.name,
                        resLink.path
                    );
                }
            }

            // item.IdReference is used. So we can return null
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            // Claims every ResourceBase-derived type, so such members are written as links rather
            // than as full objects.
            return typeof(ResourceBase).IsAssignableFrom(objectType);;
        }
    }

    public sealed class ResourceLinkListConverter<T> : JsonConverter where T : ResourceBase
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if ( value as IList is IList list )
            {
                var resLinks = list.OfType<ResourceBase>().Select(
                    res => new ResourceLinkTarget { name = res.name, path = FileIO.ResourceReferencePath(res.GetHostedFilePath())}
                ).ToList();
                serializer.Serialize(writer, resLinks);
            }
            else
            {
                // Any value that is not an IList is written as a JSON null.
                serializer.Serialize(writer, null);
            }
        }

        /// <summary>
        /// For each valid entry, one null is appended to the existing list and a locator indexed by
        /// a running counter is queued. For [A, null, B], the queued paths end in "/0" and "/1",
        /// and the list gains two nulls. Null or blank entries get neither a slot nor an index.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            List<ResourceLinkTarget> items  = serializer.Deserialize<List<ResourceLinkTarget>>(reader);
            var colItemRefs                 = existingValue as IList<T>;
            int idx                         = 0;
            foreach (var item in items ?? new List<ResourceLinkTarget>())
            {
                if (null != item)
                {
                    if ( !string.IsNullOrWhiteSpace(item.name) && !string.IsNullOrWhiteSpace(item.path) )
                    {
                        var path = reader.Path.Replace('[', '/').Replace("]", "").Replace('.', '/') + "/" + (idx++).ToString();
                        ProjectInfo.AddIdReferenceLink(
                            new ResourceLocator(serializer.Context.Context as ResourceBase, path, false),
                            item.name,
                            item.path
                        );
                        colItemRefs.Add(null);
                    }
                }
            }

            // Returns the same list instance that was passed in, now holding the placeholder
            // slots.
            return existingValue;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(IList).IsAssignableFrom(objectType);
        }
    }
}
