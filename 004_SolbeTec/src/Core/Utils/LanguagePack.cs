using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// The strings of one language, gathered from one or more CSV files. A pack found by
    /// Language.DiscoverLanguages starts empty with only its files listed, and counts as loaded
    /// once strings have been added.
    /// </summary>
    public class LanguagePack
    {
        public string LanguageName { get; private set; }
        public string NativeLanguageName { get; private set; }
        public Dictionary<string, string> Lookups { get; private set; }
        public List<string> Files { get; private set; }
        public bool IsLoaded { get { return Lookups.Count > 0; } }

        public LanguagePack(string _languageName, string _nativeLanguageName, Dictionary<string, string> _strings)
        {
            LanguageName = _languageName;
            NativeLanguageName = _nativeLanguageName;
            Lookups = _strings ?? new Dictionary<string, string>();
            Files = new List<string>();
        }
    }

    /// <summary>
    /// A language file lacks one of its required header tags.
    /// </summary>
    public class LanguageException : Exception
    {
        public LanguageException(string _message) : base(_message)
        {
        }
    }
}
