using System.Collections.Generic;

namespace GMAssetCompiler
{
    /// <summary>
    /// Project-wide settings the passes read: the constants (#macro and instance names) with the
    /// file each came from, and the values of the active config.
    /// </summary>
    public sealed class GMOptions
    {
        public Dictionary<string, string> Constants { get; private set; }

        public Dictionary<string, string> ConstantsSourceFiles { get; private set; }

        public Dictionary<string, string> ConfigDictionary { get; private set; }

        public GMOptions()
        {
            Constants = new Dictionary<string, string>();
            ConstantsSourceFiles = new Dictionary<string, string>();
            ConfigDictionary = new Dictionary<string, string>();
        }
    }
}
