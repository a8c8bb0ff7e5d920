using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Placeholder for resources of unknown type; it keeps the original tag and file path so the
    /// data can still be carried through.
    /// </summary>
    public class DummyResource : ResourceBase
    {
        private string originalPath;
        public string originalType;
        public override string GetPath(string _name = null)
        {
            return string.Empty;
        }
        public override bool HasOwnDirectory()
        {
            return false;
        }
        public override string GetHostedFilePath()
        {
            return originalPath;
        }

        public override void Load(string _path, OnLoadSaveSuccess _onSuccess, OnLoadSaveUpdate _onUpdate, OnLoadSaveFailed _onFailed)
        {
            originalPath                    = _path;

            // Don't know why we need this. GetTypeMetaData will return the currently loaded resource (after _existing is set to dummy) if we don't
            loadedVersion                   = version;

            base.Load(_path, _onSuccess, _onUpdate, _onFailed);
        }
    }
}
