/*
 * Dictionary item with no data of its own; its constructor only sets the inherited type tag to
 * eSound.
 */
namespace SWFReader
{
    public class Sound : DictionaryItem
    {
        #region Classes
        #endregion Classes

        #region Members
        #endregion Members

        #region Properties
        #endregion Properties

        #region Constructor
        public Sound()
        {
            type = eDictionaryItemType.eSound;
        }
        #endregion Constructor

        #region Methods
        #endregion Methods
    }
}
