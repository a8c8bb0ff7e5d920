/*
 * Records the cursor and selection positions around an edit, along with its command and selection
 * types. Each enum property is stored in a single byte and cast back when read, and Appendable is
 * stored as 0 or 1.
 */
using FendaRen.Commands;

namespace FendaRen.Text
{
    public class TextEditInfo
    {
        private byte m_postOpSelectionType;
        private byte m_commandType;
        private byte m_selectionType;
        private byte m_appendable;

        public TextPos CursorStart;
        public TextPos CursorEnd;
        public TextPos SelectionAnchor;

        public eSelectionType SelectionType
        {
            get => (eSelectionType)m_selectionType;
            set => m_selectionType = (byte)value;
        }

        public eSelectionType PostOpSelectionType
        {
            get => (eSelectionType)m_postOpSelectionType;
            set => m_postOpSelectionType = (byte)value;
        }

        public eCommand CommandType
        {
            get => (eCommand)m_commandType;
            set => m_commandType = (byte)value;
        }

        public bool Appendable
        {
            get => m_appendable != 0;
            set => m_appendable = value ? (byte)1 : (byte)0;
        }
    }
}
