/*
 * Wraps a List<T> so that each edit feeds the change-notification and undo machinery. Most
 * mutating members first hand Owner an undo command for the edit (old value, index, or a batch of
 * them), then change the inner list, then raise a change event named by one of the action
 * constants; Reverse and Sort only raise the event. Throw_Change notifies this list's own watchers
 * through Changeable.ThrowChangeIn and then forwards the same event to Owner, so both events and
 * undo commands climb the ownership chain. IChangeable items that enter through the indexer, Add,
 * AddRange, Insert or InsertRange get the list as their Owner. Read-only members delegate straight
 * to the inner list, and the extension class converts sequences and tests ordering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Linq;
using GMSCLibrary;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [Serializable]
    [DebuggerStepThrough]
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    [GMSCStepThrough]
    [DataContract]
    public class ResourceList<T> : IList<T>, IList, IReadOnlyList<T>, IChangeable
    {
        #region Properties

        /// <summary>
        /// The backing list, and the only member marked for serialization; every read and write
        /// below goes through it.
        /// </summary>
        [DataMember]
        public List<T> collection;

        /// <summary>
        /// Parent that receives forwarded change events, undo commands and undo/redo hooks; when
        /// null, events stay local and undo commands are dropped.
        /// </summary>
        [IgnoreDataMember]
        [InspectableIgnore]
        [UndoDisable]
        public IChangeable Owner { get; set; }

        /// <summary>
        /// When true, Throw_Change returns at once, so neither local watchers nor the owner hear
        /// about edits, although the edits and their undo commands still happen.
        /// </summary>
        public bool EventsSuppressed { get; set; }

        /// <summary>
        /// Dictionary containing events for some properties
        /// </summary>
        [NonSerialized]
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

        /// <summary>
        /// Action names passed as the property argument of Throw_Change, so a watcher subscribes to
        /// one of these strings or to the wildcard to hear every kind of edit.
        /// </summary>
        public const string ADD = "add";
        public const string INSERT = "insert";
        public const string REMOVE = "remove";
        public const string CLEAR = "clear";
        public const string SET = "set";
        public const string SORT = "sort";
        #endregion

        #region Methods

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        internal string DebugBrowserSummary
        {
            get
            {
                // Shows only each item's runtime type name, which is what the DebuggerDisplay
                // attribute above displays.
                return DebugBrowser.Summary.CollectionSummary(collection.Select(item => item.GetType().Name));
            }
        }

        public ResourceList()
        {
            collection = new List<T>();
        }

        public ResourceList(int capacity)
        {
            collection = new List<T>(capacity);
        }

        /// <summary>
        /// Copies the sequence into a new list; the copied items do not get this list set as their
        /// Owner.
        /// </summary>
        public ResourceList(IEnumerable<T> collection)
        {
            this.collection = new List<T>(collection);
        }

        /// <summary>
        /// Changeable.ThrowChangeIn runs the callbacks for the exact action first and then the
        /// wildcard ones; the owner is notified after local watchers, with the same action and
        /// object.
        /// </summary>
        public void Throw_Change(string _action = null, object _object = null, bool _setDirty = true)
        {
            // Suppression stops propagation here as well, so a suppressed list also hides its
            // edits from every ancestor.
            if (EventsSuppressed)
            {
                return;
            }

            // Call our event
            Changeable.ThrowChangeIn(watchedProperties, _action, _object);

            // Throw up the hierarchy so the owner can handle its own type of events
            Owner?.Throw_Change(_action, _object, _setDirty);
        }

        /// <summary>
        /// These are required because the visualizers can't use Action callbacks built into .NET, as they don't know how to show their inner parameters.
        /// Additionally, having our own delegate type then gives us more flexibility in the way we implement these methods.
        /// </summary>
        public void StartWatchingForChange(ChangedEventCallback _callback, string _action = null)
        {
            // A null or whitespace action subscribes to the wildcard, and the helper skips a
            // callback that is already registered except while a project is loading.
            Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _action);
        }

        public void StopWatchingForChange(ChangedEventCallback _callback, string _action = null)
        {
            Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _action);
        }

        // Undo / redo related
        public void PreUndo()
        {
            // The list keeps no undo state of its own; all the undo/redo hooks defer to the owner
            // chain.
            Owner?.PreUndo();
        }

        public Object Undo()
        {
            // Returns the list itself; the commands stored through Owner are what carry the actual
            // before and after data.
            return this;
        }

        public void PostUndo()
        {
            Owner?.PostUndo();
        }

        public void PreRedo()
        {
            Owner?.PreRedo();
        }

        public Object Redo()
        {
            return this;
        }

        public void PostRedo()
        {
            Owner?.PostRedo();
        }

        public void StoreUndoCommand(IUndoCommand _command)
        {
            // A null command is discarded before it reaches the owner.
            if (_command == null)
            {
                return;
            }

            Owner?.StoreUndoCommand(_command);
        }

        #endregion

        public IEnumerator<T> GetEnumerator()
        {
            return collection.GetEnumerator();
        }

        #region IList

        public T this[int index]
        {
            get
            {
                return collection[index];
            }
            set
            {
                // The new value becomes owned by this list before the undo command is built.
                if (value is IChangeable change)
                {
                    change.Owner = this;
                }

                // The command must be created before the assignment below, since collection[index]
                // still holds the old value here; an out-of-range index throws here before
                // anything changes.
                Owner?.StoreUndoCommand(new ListSetUndoCommand<T>(collection[index], value, index, this));
                collection[index] = value;

                Throw_Change(SET, this);
            }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                // The cast throws InvalidCastException when the object is not a T, before any
                // ownership, undo or event work.
                this[index] = (T)value;
            }
        }

        public int Count
        {
            get
            {
                return collection.Count;
            }
        }

        object ICollection.SyncRoot =>
            ((ICollection)collection).SyncRoot;

        bool ICollection.IsSynchronized =>
            ((ICollection)collection).IsSynchronized;

        bool ICollection<T>.IsReadOnly =>
            false;

        bool IList.IsReadOnly =>
            false;

        bool IList.IsFixedSize =>
            false;

        public void Add(T item)
        {
            if (item is IChangeable change)
            {
                change.Owner = this;
            }

            // Passes -1 instead of a position, whereas Insert passes the real target index.
            Owner?.StoreUndoCommand(new ListAddUndoCommand<T>(item, this, -1));
            collection.Add(item);

            Throw_Change(ADD, this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IList.Add(object value)
        {
            Add((T)value);
            // The appended item always lands at the end, so its index is the new Count minus one.
            return Count - 1;
        }

        /// <summary>
        /// Stores one combined undo command and raises a single ADD event after all items are
        /// appended; an empty sequence still stores an empty batch and raises ADD.
        /// </summary>
        public void AddRange(IEnumerable<T> values) // not part of any interface
        {
            // Force each operation apart, in case we have a derived list than is ordered etc...
            List<IUndoRedoCommand> commands = new List<IUndoRedoCommand>();

            foreach (T value in values)
            {
                if (value is IChangeable change)
                {
                    change.Owner = this;
                }

                commands.Add(new ListAddUndoCommand<T>(value, this, -1));
                collection.Add(value);
            }

            Owner?.StoreUndoCommand(new MultiUndoRedoCommand(commands, "AddRange"));

            Throw_Change(ADD, this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Contains(object value) =>
            ((IList)collection).Contains(value);

        public void Clear()
        {
            // The command receives the list before it is cleared, so it can capture the removed
            // items.
            Owner?.StoreUndoCommand(new ListClearUndoCommand<T>(collection, this));
            collection.Clear();

            Throw_Change(CLEAR, this);
        }

        public void Insert(int index, T value)
        {
            if (value is IChangeable change)
            {
                change.Owner = this;
            }

            Owner?.StoreUndoCommand(new ListAddUndoCommand<T>(value, this, index));
            collection.Insert(index, value);

            Throw_Change(INSERT, this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IList.Insert(int index, object value) =>
            Insert(index, (T)value);

        public void InsertRange(int index, IEnumerable<T> values) // not part of any interface
        {
            // Materialising the sequence once makes the undo commands and the actual insertion see
            // the same items, even when the source is lazy.
            var valuesList = values.ToList();
            int scan = index;

            // Force each operation apart, in case we have a derived list than is ordered etc...
            List<IUndoRedoCommand> commands = new List<IUndoRedoCommand>();

            foreach (T value in valuesList)
            {
                if (value is IChangeable change)
                {
                    change.Owner = this;
                }

                // Each command gets the slot its item will occupy: inserting three items at index
                // 2 records positions 2, 3 and 4.
                commands.Add(new ListAddUndoCommand<T>(value, this, scan++));
            }

            // The undo batch is stored only after the insertion succeeds, so a bad index throws
            // before any command reaches the owner.
            collection.InsertRange(index, valuesList);
            Owner?.StoreUndoCommand(new MultiUndoRedoCommand(commands, "InsertRange"));

            Throw_Change(INSERT, this);
        }

        public bool Remove(T value)
        {
            // Only the first equal item is removed; when none matches, nothing is recorded and no
            // event is raised.
            int index = collection.IndexOf(value);
            if (index == -1)
            {
                return false;
            }

            Owner?.StoreUndoCommand(new ListRemoveUndoCommand<T>(value, index, this));
            collection.RemoveAt(index);

            Throw_Change(REMOVE, this);
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IList.Remove(object value) =>
            Remove((T)value);

        /// <summary>
        /// Unlike the range methods, this raises a separate REMOVE event for each removed item,
        /// while the undo commands are still stored as one batch after the loop.
        /// </summary>
        public int RemoveAll(Predicate<T> match)
        {
            List<IUndoRedoCommand> commands = new List<IUndoRedoCommand>();
            int count = 0;

            // Count is re-read on every pass because the list shrinks during the loop.
            for (int i = 0; i < Count; ++i)
            {
                T val = this[i];
                if (match(val))
                {
                    // Each command records the index at the moment of removal. For [a,b,b,c]
                    // removing b, both commands record index 1, since the second b slides into
                    // that slot.
                    commands.Add(new ListRemoveUndoCommand<T>(val, i, this));
                    collection.RemoveAt(i);
                    Throw_Change(REMOVE, this);
                    ++count;
                    // Stepping back keeps i on the slot that just received the next item, so
                    // adjacent matches are not skipped.
                    --i; // move back one, since the index is set to remove now
                }
            }

            Owner?.StoreUndoCommand(new MultiUndoRedoCommand(commands, "RemoveAll"));
            return count;
        }

        public void RemoveRange(int index, int count) // not part of any interface
        {
            // Force each operation apart, in case we have a derived list than is ordered etc...
            List<IUndoRedoCommand> commands = new List<IUndoRedoCommand>();

            // Removing count items at a fixed index: for [a,b,c,d,e] with index 1 and count 3, b,
            // c and d are each taken from slot 1, leaving [a,e].
            for (int i = 0; i < count; ++i)
            {
                // Always remove from the same index, at it is the list that will be getting smaller, not the amount of indexes to check
                commands.Add(new ListRemoveUndoCommand<T>(this[index], index, this));
                // If index plus count passes the end, the indexer above throws partway through,
                // after earlier removals and before the batch below is stored.
                collection.RemoveAt(index);
                Throw_Change(REMOVE, this);
            }

            Owner?.StoreUndoCommand(new MultiUndoRedoCommand(commands, "RemoveRange"));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int IndexOf(T item) =>
            collection.IndexOf(item);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int IndexOf(T item, int index) =>
            collection.IndexOf(item, index);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int IList.IndexOf(object value) =>
            ((IList)collection).IndexOf(value);

        public void RemoveAt(int index)
        {
            // For an index at or past Count no command is stored, and the RemoveAt call below then
            // throws.
            if (index < collection.Count)
                Owner?.StoreUndoCommand(new ListRemoveUndoCommand<T>(collection[index], index, this));

            collection.RemoveAt(index);
            Throw_Change(REMOVE, this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Contains(T item) =>
            collection.Contains(item);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void CopyTo(T[] array) =>
            collection.CopyTo(array);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void CopyTo(int index, T[] array, int arrayIndex, int count) =>
            collection.CopyTo(index, array, arrayIndex, count);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void CopyTo(T[] array, int arrayIndex) =>
            collection.CopyTo(array, arrayIndex);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void ICollection.CopyTo(Array array, int arrayIndex) =>
            ((ICollection)collection).CopyTo(array, arrayIndex);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Find(Predicate<T> match) =>
            collection.Find(match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public List<T> FindAll(Predicate<T> match) =>
            collection.FindAll(match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int FindIndex(Predicate<T> match) =>
            collection.FindIndex(match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int FindIndex(int startIndex, Predicate<T> match) =>
            collection.FindIndex(startIndex, match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int FindIndex(int startIndex, int count, Predicate<T> match) =>
            collection.FindIndex(startIndex, count, match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T FindLast(Predicate<T> match) =>
            collection.FindLast(match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int FindLastIndex(Predicate<T> match) =>
            collection.FindLastIndex(match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int FindLastIndex(int startIndex, Predicate<T> match) =>
            collection.FindLastIndex(startIndex, match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int FindLastIndex(int startIndex, int count, Predicate<T> match) =>
            collection.FindLastIndex(startIndex, count, match);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int BinarySearch(int index, int count, T item, IComparer<T> comparer) =>
            collection.BinarySearch(index, count, item, comparer);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int BinarySearch(T item) =>
            collection.BinarySearch(item);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int BinarySearch(T item, IComparer<T> comparer) =>
            collection.BinarySearch(item, comparer);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ResourceList<TOutput> ConvertAll<TOutput>(Converter<T, TOutput> converter)
        {
            // Builds a fresh, ownerless list from the converted values; no events are raised and
            // no undo command is stored on either list.
            TOutput[] values = new TOutput[Count];
            for (int i = 0; i < Count; ++i)
            {
                values[i] = converter(this[i]);
            }

            return new ResourceList<TOutput>(values);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public System.Collections.ObjectModel.ReadOnlyCollection<T> AsReadOnly() =>
            collection.AsReadOnly();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T[] ToArray() =>
            collection.ToArray();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void TrimExcess() =>
            collection.TrimExcess();

        /// <summary>
        /// Returns a plain List copy of the range, which has no owner, watchers or undo tracking.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public List<T> GetRange(int index, int count) =>
            collection.GetRange(index, count);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ForEach(Action<T> action) =>
            collection.ForEach(action);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Reverse()
        {
            // Reordering raises SORT but passes no undo command to the owner.
            collection.Reverse();
            Throw_Change(SORT, this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Reverse(int index, int count)
        {
            collection.Reverse(index, count);
            Throw_Change(SORT, this);
        }

        /// <summary>
        /// The comparer-less Sort and BinarySearch use T's default comparer, which throws if T has
        /// no ordering.
        /// </summary>
        public void Sort()
        {
            collection.Sort();
            Throw_Change(SORT, this);
        }

        public void Sort(IComparer<T> comparer)
        {
            collection.Sort(comparer);
            Throw_Change(SORT, this);
        }

        public void Sort(int index, int count, IComparer<T> comparer)
        {
            collection.Sort(index, count, comparer);
            Throw_Change(SORT, this);
        }

        public void Sort(Comparison<T> comparison)
        {
            collection.Sort(comparison);
            Throw_Change(SORT, this);
        }

        public bool TrueForAll(Predicate<T> match) =>
            collection.TrueForAll(match);

        #endregion

        #region IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    public static class ResourceListExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ResourceList<T> ToResourceList<T>(this IEnumerable<T> collection)
        {
            // A null source yields null rather than throwing, so callers must still check the
            // result.
            if (collection is null)
            {
                return null;
            }
            return new ResourceList<T>(collection);
        }

        /// <summary>
        /// Checks for non-descending order: equal neighbours pass, so [1,2,2,3] is ordered and
        /// [2,1] is not; lists with fewer than two items are always ordered.
        /// </summary>
        public static bool IsOrdered<T>(this IList<T> list, IComparer<T> comparer)
        {
            if (list.Count >= 2)
            {
                for (int i = 1; i < list.Count; ++i)
                {
                    if (comparer.Compare(list[i - 1], list[i]) > 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Same check as the overload above, using a Comparison delegate instead of an IComparer.
        /// </summary>
        public static bool IsOrdered<T>(this IList<T> list, Comparison<T> comparer)
        {
            if (list.Count >= 2)
            {
                for (int i = 1; i < list.Count; ++i)
                {
                    if (comparer(list[i - 1], list[i]) > 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Mutable name and path pair held in public fields, with no behaviour of its own.
    /// </summary>
    public sealed class ResourceLinkTarget
    {
        public string name;
        public string path;
    }
}
