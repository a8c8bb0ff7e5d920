using System;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Entries kept sorted by ascending priority; the head (item, priority) is the last, highest
    /// entry. An entry added at a priority already present goes after it, so it becomes the head
    /// among equals.
    /// </summary>
    public class PriorityQueue<TPriority, TItem> where TPriority : IComparable<TPriority>
    {
        private readonly List<KeyValuePair<TPriority, TItem>> m_entries = new List<KeyValuePair<TPriority, TItem>>();

        public int Count { get { return m_entries.Count; } }

        public KeyValuePair<TPriority, TItem> this[int _index] { get { return m_entries[_index]; } }

        public TItem item { get { return (m_entries.Count == 0) ? default(TItem) : m_entries[m_entries.Count - 1].Value; } }

        public TPriority priority { get { return (m_entries.Count == 0) ? default(TPriority) : m_entries[m_entries.Count - 1].Key; } }

        public TPriority priority_last { get { return priority; } }

        public TPriority peek_priority(int _index)
        {
            return m_entries[_index].Key;
        }

        public void add(TPriority _priority, TItem _item)
        {
            int i = m_entries.Count;
            while (i > 0 && m_entries[i - 1].Key.CompareTo(_priority) > 0)
                i--;
            m_entries.Insert(i, new KeyValuePair<TPriority, TItem>(_priority, _item));
        }

        public TItem dequeue_last()
        {
            TItem last = item;
            if (m_entries.Count > 0)
                m_entries.RemoveAt(m_entries.Count - 1);
            return last;
        }

        public void clear()
        {
            m_entries.Clear();
        }
    }
}
