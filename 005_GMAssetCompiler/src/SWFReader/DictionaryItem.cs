/*
 * Base record for dictionary entries, holding a type tag and an integer Id. Write emits the tag
 * then the Id as integers, so subclasses that call it first append their own fields after these
 * two.
 */
using System.IO;

namespace SWFReader
{
    public class DictionaryItem
    {
        private eDictionaryItemType bi;
        private int bj;

        public eDictionaryItemType ItemType
        {
            get
            {
                return bi;
            }
            set
            {
                bi = value;
            }
        }
        public eDictionaryItemType type { get { return ItemType; } set { ItemType = value; } } // 014_SWFReader's name for ItemType

        public int Id
        {
            get
            {
                return bj;
            }
            set
            {
                bj = value;
            }
        }

        /// <summary>
        /// Items start as eInvalid until a subclass constructor assigns a real type.
        /// </summary>
        public DictionaryItem()
        {
            ItemType = eDictionaryItemType.eInvalid;
        }

        public DictionaryItem(DictionaryItem _src)
        {
            ItemType = _src.ItemType;
            Id = _src.Id;
        }

        public virtual void Write(Stream _s)
        {
            StreamHelper.WriteInteger(_s, (int)ItemType);
            StreamHelper.WriteInteger(_s, Id);
        }

        /// <summary>
        /// Virtual so subclasses can supply their own bounds; this default ignores _mat and sets
        /// every edge to 0.
        /// </summary>
        public virtual void CalculateBounds(Matrix33 _mat, out int _minX, out int _maxX, out int _minY, out int _maxY)
        {
            _minX = 0;
            _maxX = 0;
            _minY = 0;
            _maxY = 0;
        }
    }
}
