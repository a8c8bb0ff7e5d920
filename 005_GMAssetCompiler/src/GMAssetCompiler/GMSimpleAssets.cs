using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>A sound: the compiler keeps its name and file for the data file.</summary>
    public sealed class GMSound : GMResource
    {
        public string SoundFile { get; set; }

        public GMSound(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            Name = _id.resource.name;
            SolbeTec.Resources.GMSound sound = _id.resource as SolbeTec.Resources.GMSound;
            if (sound != null)
                SoundFile = sound.soundFile;
        }
    }

    /// <summary>A path: known to the compiler by name only.</summary>
    public sealed class GMPath : GMResource
    {
        public GMPath(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            Name = _id.resource.name;
        }
    }

    /// <summary>An audio group: known to the compiler by name only.</summary>
    public sealed class GMAudioGroup : GMResource
    {
        public GMAudioGroup(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            Name = _id.resource.name;
        }
    }

    /// <summary>A texture group: its name and the scale a gml_pragma can set.</summary>
    public sealed class GMTextureGroup : GMResource
    {
        public int Scale { get; set; } = 1;

        public GMTextureGroup(GMAssets _a, IdReference _id)
        {
            IdRef = _id;
            Name = _id.resource.name;
        }
    }
}
