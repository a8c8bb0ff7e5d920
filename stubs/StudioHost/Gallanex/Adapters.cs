// Stand-in for the studio host's resource adapters and document services used by the Gallanex
// plug-in (001) (the host program is not in the tree). The adapters are what the host attaches to
// 003's resources (ResourceInfo.FindAllResourceAdapters finds them through ResourceAdapterProvider
// below): they reach into the resource — track hierarchy, keyframe stores, a new track for a
// dropped resource, script and event code paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Resources
{
    /// <summary>What the host does with the tracks of a sequence.</summary>
    public class GMTrackAdapter : ResourceAdapter
    {
        public GMTrackAdapter(ResourceBase _resource) : base(_resource) { }

        public GMBaseTrack Track => (GMBaseTrack)Resource;
        public GMBaseTrack parentTrack => Track.parentTrack;

        /// <summary>The track's keyframe store (null for tracks without keys, such as groups).</summary>
        public IKeyframeStore getKeyframeStore()
        {
            return Track.GetType().GetProperty("keyframes")?.GetValue(Track) as IKeyframeStore;
        }

        /// <summary>The list the track is in (its parent track's, else its sequence's).</summary>
        public ResourceList<GMBaseTrack> ownerList()
        {
            if (Track.parentTrack != null)
                return Track.parentTrack.tracks;
            ResourceBase p = Track.parent;
            while (p != null && !(p is GMSequence))
                p = p.parent;
            return (p as GMSequence)?.tracks;
        }

        public int indexInParent() { return ownerList()?.IndexOf(Track) ?? -1; }

        /// <summary>Position in the whole hierarchy, parents before children (index in parent when unknown).</summary>
        public int indexInHierarchy()
        {
            int depthIndex = indexInParent();
            GMBaseTrack p = Track.parentTrack;
            while (p != null)
            {
                depthIndex += (p.adapter<GMTrackAdapter>()?.indexInParent() ?? 0) * 1000;
                p = p.parentTrack;
            }
            return depthIndex;
        }

        public bool isChildOf(GMBaseTrack _track)
        {
            for (GMBaseTrack p = Track.parentTrack; p != null; p = p.parentTrack)
                if (p == _track)
                    return true;
            return false;
        }

        public void setTrackColour(Colour _colour)
        {
            Track.trackColour = _colour.Value;
            Track.inheritsTrackColour = false;
        }

        public void removeFromParent(bool _delete)
        {
            ownerList()?.Remove(Track);
        }

        public void addTracks(IEnumerable<GMBaseTrack> _tracks)
        {
            if (Track.tracks == null)
                Track.tracks = new ResourceList<GMBaseTrack>();
            foreach (GMBaseTrack t in _tracks)
            {
                t.parent = Track;
                Track.tracks.Add(t);
            }
        }

        /// <summary>Sets a channel of a parameter track (a child track named _parameter) at the key.</summary>
        public void setParameter(string _parameter, float _key, int _channel, float _value, bool _createKey)
        {
            GMBaseTrack param = Track.tracks?.FirstOrDefault(t => t.name == _parameter);
            IKeyframeStore store = param?.adapter<GMTrackAdapter>()?.getKeyframeStore();
            if (store == null)
                return;
            if (store.GetThisOrNull(_key) == null && !_createKey && store.GetKeyframes().Count > 0)
                return;
            store.Set(_key, _channel, new RealKeyframe { RealValue = _value }, false, 1f);
        }

        /// <summary>A copy of the track: same type, name, colour, keys and child tracks.</summary>
        public static GMBaseTrack CopyTrack(GMBaseTrack _track)
        {
            GMBaseTrack copy = (GMBaseTrack)Activator.CreateInstance(_track.GetType());
            copy.name = _track.name;
            copy.trackColour = _track.trackColour;
            copy.inheritsTrackColour = _track.inheritsTrackColour;
            copy.builtinName = _track.builtinName;
            PropertyInfo keyframes = _track.GetType().GetProperty("keyframes");
            object store = keyframes?.GetValue(_track);
            if (store != null)
                keyframes.SetValue(copy, store.GetType().GetMethod("Copy").Invoke(store, null));
            if (_track.tracks != null)
            {
                copy.tracks = new ResourceList<GMBaseTrack>();
                foreach (GMBaseTrack child in _track.tracks)
                {
                    GMBaseTrack childCopy = CopyTrack(child);
                    childCopy.parent = copy;
                    copy.tracks.Add(childCopy);
                }
            }
            return copy;
        }
    }

    public class GMParameterTrackAdapter : GMTrackAdapter
    {
        public GMParameterTrackAdapter(ResourceBase _resource) : base(_resource) { }

        /// <summary>Keys that point at an animation curve get their own embedded copy of it.</summary>
        public void convertAnimCurveKeysToEmbedded()
        {
            foreach (IKeyframe key in getKeyframeStore()?.GetKeyframes() ?? new IKeyframe[0])
            {
                foreach (KeyValuePair<int, IKeyframeData> c in key.GetChannelCollection())
                {
                    if (c.Value is AnimCurveKeyframe curveKey && curveKey.AnimCurveId != null && curveKey.EmbeddedAnimCurve == null)
                    {
                        curveKey.EmbeddedAnimCurve = curveKey.AnimCurveId;
                        curveKey.AnimCurveId = null;
                    }
                }
            }
        }
    }

    /// <summary>What the host does with a sequence: which resources it takes and the track each becomes.</summary>
    public class GMSequenceAdapter : ResourceAdapter
    {
        public GMSequenceAdapter(ResourceBase _resource) : base(_resource) { }

        private static readonly Dictionary<Type, Type> ms_trackTypes = new Dictionary<Type, Type>
        {
            { typeof(GMSprite), typeof(GMGraphicTrack) },
            { typeof(GMSound), typeof(GMAudioTrack) },
            { typeof(GMObject), typeof(GMInstanceTrack) },
            { typeof(GMSequence), typeof(GMSequenceTrack) },
            { typeof(GMParticleSystem), typeof(GMParticleTrack) },
        };

        public bool canAddResource(IdReference _id)
        {
            ResourceBase resource = _id?.resource;
            return resource != null && resource != Resource && ms_trackTypes.ContainsKey(resource.GetType());
        }

        /// <summary>A track of the resource's kind with one key at the key position holding the resource.</summary>
        public GMBaseTrack createResourceTrack(IdReference _id, float _key)
        {
            GMBaseTrack track = (GMBaseTrack)Activator.CreateInstance(ms_trackTypes[_id.resource.GetType()]);
            IKeyframeStore store = track.adapter<GMTrackAdapter>().getKeyframeStore();
            AssetKeyframe data = (AssetKeyframe)Activator.CreateInstance(store.GetType().GetGenericArguments()[0]);
            data.Id = _id.resource;
            store.Add(_key, 0, data, false);
            return track;
        }

        public void onPostTrackCreate(Type _type, GMBaseTrack _track) { }
    }

    public class GMScriptAdapter : ResourceAdapter
    {
        public GMScriptAdapter(ResourceBase _resource) : base(_resource) { }

        /// <summary>Full path of the script's code file (empty when the project has no folder).</summary>
        public string GetScriptPath()
        {
            string folder = Resource.project?.pathToProjectFolder;
            if (string.IsNullOrEmpty(folder))
                return string.Empty;
            return Path.Combine(folder, Resource.GetDirectory(), Resource.name + ".gml");
        }
    }

    public class GMEventAdapter : ResourceAdapter
    {
        public GMEventAdapter(ResourceBase _resource) : base(_resource) { }

        public string GetCodePath()
        {
            ResourceBase owner = Resource.parent;
            string folder = owner?.project?.pathToProjectFolder ?? string.Empty;
            return Path.Combine(folder, owner?.GetDirectory() ?? string.Empty, Resource.name + ".gml");
        }
    }
}

/// <summary>The host's adapters for 003's resources (found by ResourceInfo.FindAllResourceAdapters).</summary>
public class ResourceAdapterProvider : IProvideResourceAdapters
{
    public IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters()
    {
        foreach (Type type in typeof(GMBaseTrack).Assembly.GetTypes().Where(t => typeof(GMBaseTrack).IsAssignableFrom(t) && !t.IsAbstract))
            yield return Tuple.Create(type, typeof(GMParameterTrack).IsAssignableFrom(type) ? typeof(GMParameterTrackAdapter) : typeof(GMTrackAdapter));
        yield return Tuple.Create(typeof(GMSequence), typeof(GMSequenceAdapter));
        yield return Tuple.Create(typeof(GMScript), typeof(GMScriptAdapter));
        yield return Tuple.Create(typeof(GMEvent), typeof(GMEventAdapter));
    }
}

namespace SolbeTec.Utils
{
    /// <summary>An editor of resources the host can reopen (layouts, bookmarks).</summary>
    public interface IResourceEditor
    {
        IReadOnlyList<IdReference> GetResourceIds();
        string OpenCommand { get; }
    }
}

namespace SolbeTec.Inspector
{
    public interface IInspectorModule
    {
    }

    /// <summary>What a plug-in adds to the asset inspector for one resource type.</summary>
    public abstract class InspectorResourceExt
    {
        public abstract Type SupportedType { get; }
        public virtual bool HasPreviewGadget => false;
        public virtual GUI.Gadgets.Sequences.Canvas.IInspectorPreviewGadget GetPreviewGadget(object _item, IInspectorModule _module) { return null; }
    }
}

namespace Graphics
{
    /// <summary>An icon drawn from an icon font: the font and the glyph's name.</summary>
    public class IconTTF
    {
        public string Font { get; private set; }
        public string Glyph { get; private set; }
        public IconTTF(string _font, string _glyph) { Font = _font; Glyph = _glyph; }
    }
}
