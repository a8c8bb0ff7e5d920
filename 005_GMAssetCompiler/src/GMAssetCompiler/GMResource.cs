using System;
using System.IO;
using SolbeTec.Resources;

namespace GMAssetCompiler
{
    /// <summary>
    /// Base of the compiler's asset classes: the id and name a resource is found by, and the
    /// record header every asset writes first.
    /// </summary>
    public class GMResource
    {
        public Guid GUID { get; set; }

        public string Name { get; set; }

        /// <summary>The project resource (003) this asset was built from.</summary>
        public IdReference IdRef { get; set; }

        /// <summary>Writes the shared header of the asset's record: its name.</summary>
        public virtual void WriteToStream(GMAssets _a, Stream _s, IFF _iff)
        {
            _iff.WriteString(_s, Name);
        }

        public virtual void ToJSON(GMAssets _a, TextWriter _s)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
