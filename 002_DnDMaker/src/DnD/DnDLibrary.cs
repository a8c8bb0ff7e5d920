using SolbeTec.Core.Utils;
using SolbeTec.DnD.Definitions;
using SolbeTec.FileAPI;
using System.Collections.Generic;
using System.IO;

namespace DnDMaker.DnD
{
    /// <summary>
    /// Represents a Drag and Drop library.
    /// </summary>
    internal class DnDLibrary : ISectionOwner
    {
        /// <summary>
        /// Raised by AddSection, including for each section added by the definition constructor.
        /// </summary>
        public delegate void SectionAdded(DnDSection _section);

        /// <summary>
        /// Called when a new section is added.
        /// </summary>
        public WeakEvent<SectionAdded> OnSectionAdded { get; set; }

        #region Fields
        /// <summary>
        /// The name of this library.
        /// </summary>
        public string LibraryName { get; set; }

        /// <summary>
        /// The language->csv table for translations.
        /// </summary>
        public IDictionary<string, CSVFile> TranslationFiles = new Dictionary<string, CSVFile>();

        /// <summary>
        /// All the sections that belong to this library.
        /// </summary>
        private IList<DnDSection> m_sections = new List<DnDSection>();
        #endregion

        #region Constructors
        /// <summary>
        /// Creates an empty library with no sections or translations.
        /// </summary>
        public DnDLibrary(string _name)
        {
            LibraryName = _name;
        }
        /// <summary>
        /// Constructs a library from an existing definition.
        /// </summary>
        /// <param name="_def">The definition to construct from.</param>
        public DnDLibrary(DnDActionLibrary _def)
        {
            LibraryName = _def.Name;

            // Sections are added before the translations load, so SortLikeLibrary sees the full
            // section list.
            foreach (var sectionPair in _def.Sections)
            {
                var section = new DnDSection(sectionPair.Value);
                AddSection(section);
            }

            // Reads every *.csv in the current library folder's Languages/Source. The file name
            // without extension is the language key, and a later file with the same name replaces
            // the earlier one. A library saved with no language has no such folder.
            var translationsPath = FileSystem.PlatformSafePath(MacroExpansion.Expand(MacroPath.Combine("${dndmaker_current_library_folder}", "Languages", "Source")));
            string[] translationFiles = Directory.Exists(translationsPath) ? Directory.GetFiles(translationsPath, "*.csv") : new string[0];
            foreach (var transFile in translationFiles)
            {
                var name = MacroPath.GetFileNameWithoutExtension(transFile);
                CSVFile langFile = new CSVFile();
                TranslationFiles[name] = langFile;
                langFile.Load(transFile);
                langFile.SortLikeLibrary(this);
            }
        }
        #endregion

        /// <summary>
        /// Listeners are notified after the section has been added to the list.
        /// </summary>
        public void AddSection(DnDSection _section)
        {
            m_sections.Add(_section);

            if (OnSectionAdded != null)
                OnSectionAdded.Throw(_section);
        }

        /// <summary>
        /// Gets the sections for this library.
        /// </summary>
        public IList<DnDSection> GetSections()
        {
            // Returns the live list, so changes made by callers skip OnSectionAdded.
            return m_sections;
        }
    }
}
