/*
 * Holds the string values collected for one command-line option. It exposes both the generic and
 * non-generic list interfaces by forwarding each call to an inner List<string>. The generic string
 * indexer's getter is the one member that does more: it checks the index against the option found
 * through the context before reading. Reading past the stored values can return null or throw,
 * depending on that option's value type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Attributes.Items
{
    public sealed class OptionValueList : Object, IList<string>, ICollection<string>, IEnumerable<string>, IList, ICollection, IEnumerable
    {
        /// <summary>
        /// Backing store that every collection member forwards to; ToList and ToArray hand out
        /// copies of it.
        /// </summary>
        private readonly List<string> items;
        /// <summary>
        /// Read only by ValidateIndex, which uses its Option, OptionSet and OptionName.
        /// </summary>
        private readonly Class2 optionContext;

        internal OptionValueList(Class2 context)
        {
            items = new List<string>();
            optionContext = context;
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        bool ICollection.IsSynchronized
        {
            get => ((ICollection)items).IsSynchronized;
        }

        object ICollection.SyncRoot
        {
            get => ((ICollection)items).SyncRoot;
        }

        public void Add(string item)
        {
            items.Add(item);
        }

        public void Clear()
        {
            items.Clear();
            return;
        }

        bool ICollection<string>.Contains(string item) => items.Contains(item);

        void ICollection<string>.CopyTo(string[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        bool ICollection<string>.Remove(string item) => items.Remove(item);

        public int Count => items.Count;

        public bool IsReadOnly => false;

        IEnumerator IEnumerable.GetEnumerator() => (IEnumerator)items.GetEnumerator();

        IEnumerator<string> IEnumerable<string>.GetEnumerator() => (IEnumerator<string>)items.GetEnumerator();

        /// <summary>
        /// List&lt;string&gt;'s non-generic Add throws ArgumentException for a value that is not a
        /// string or null.
        /// </summary>
        int IList.Add(object value) => ((IList)items).Add(value);

        bool IList.Contains(object value) => ((IList)items).Contains(value);

        int IList.IndexOf(object value) => ((IList)items).IndexOf(value);

        void IList.Insert(int index, object value)
        {
            ((IList)items).Insert(index, value);
        }

        void IList.Remove(object value)
        {
            ((IList)items).Remove(value);
        }

        void IList.RemoveAt(int index)
        {
            ((IList)items).RemoveAt(index);
        }

        bool IList.IsFixedSize
        {
            get => false;
        }

        object IList.this[int index]
        {
            get => ((IList)items)[index];
            set => ((IList)items)[index] = value;
        }

        int IList<string>.IndexOf(string item) => items.IndexOf(item);

        void IList<string>.Insert(int index, string item)
        {
            items.Insert(index, item);
        }

        void IList<string>.RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        /// <summary>
        /// The checks run in order: a null Option gives InvalidOperationException, an index at or
        /// past MaxValueCount gives ArgumentOutOfRangeException, and a Required option with no
        /// value stored at that index gives OptionException with the localized message. For
        /// example, with MaxValueCount 2, Required and one stored item, index 1 passes the second
        /// check but fails the third.
        /// </summary>
        private void ValidateIndex(int index)
        {
            if (optionContext.Option == null)
                throw new InvalidOperationException("OptionContext.Option is null.");
            if (index >= optionContext.Option.MaxValueCount)
                throw new ArgumentOutOfRangeException("index");
            if (optionContext.Option.OptionValueType == NDesk.Options.OptionValueType.Required &&
                index >= items.Count)
                throw new NDesk.Options.OptionException(string.Format(optionContext.OptionSet.MessageLocalizer("Missing required value for option '{0}'."), optionContext.OptionName), optionContext.OptionName);
        }

        string IList<string>.this[int index]
        {
            // With MaxValueCount 2, a non-Required value type and no stored items, index 1 passes
            // validation and returns null.
            get
            {
                ValidateIndex(index);

                if (index < items.Count)
                    return items[index];

                return null;
            }
            // The setter skips ValidateIndex, so only List<string>'s own range check applies and
            // it cannot append past Count.
            set => items[index] = value;
        }

        public List<string> ToList() => new List<string>(items);

        public string[] ToArray() => items.ToArray();

        /// <summary>
        /// Values are joined with ", ", so ["a", "b"] gives "a, b".
        /// </summary>
        public override string ToString() => string.Join(", ", items.ToArray());
    }
}
