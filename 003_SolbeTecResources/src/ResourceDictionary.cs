/*
 * Wraps an inner Dictionary and implements the generic, non-generic and read-only dictionary
 * interfaces, mostly by forwarding reads to it. Every mutation goes through the same steps: give
 * IChangeable keys and values this dictionary as Owner where Add or the indexer is used, store an
 * undo command with the Owner, change the inner dictionary, then raise a change event. Change
 * events go first to callbacks registered in watchedProperties and then up the Owner chain, unless
 * EventsSuppressed is set. The undo hooks and StoreUndoCommand only forward to the Owner. With no
 * Owner, nothing is recorded for undo and only local watchers hear changes. Serialization is
 * handed to the inner dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Inspector;

namespace SolbeTec.Resources;

/////////////////////////////////////////
[Serializable]
[DataContract]
[DebuggerDisplay("Count = {Count}")]
[DebuggerStepThrough]
[GMSCStepThrough]
public class ResourceDictionary<TKey, TValue>
	: IDictionary<TKey, TValue>
	, IDictionary
	, IReadOnlyDictionary<TKey, TValue>
	, ISerializable
	, IDeserializationCallback
	, IChangeable
{
	/// <summary>
	/// Action names passed to Throw_Change and its watchers, one per kind of mutation.
	/// </summary>
	public const string ADD = "add";
	public const string REMOVE = "remove";
	public const string CLEAR = "clear";
	public const string SET = "set";

	/// <summary>
	/// The backing store. It is public and a DataMember, so code that writes to it directly skips
	/// the undo commands and change events that the wrapper methods produce.
	/// </summary>
	[DataMember] public Dictionary<TKey, TValue> collection;

	/// <summary>
	/// Callback lists keyed by string. They are filled and read only through the Changeable helper
	/// calls in StartWatchingForChange, StopWatchingForChange and Throw_Change.
	/// </summary>
	readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties;

	public IEqualityComparer<TKey> Comparer       { get { return collection.Comparer; } }
	public int                     Count          { get { return collection.Count; } }
	public ICollection<TKey>       Keys           { get { return collection.Keys; } }
	/// <summary>
	/// The cast works because Dictionary's key and value collections also implement the non-generic
	/// ICollection.
	/// </summary>
	ICollection                    IDictionary.Keys      { get { return (ICollection)Keys; } }
	IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys { get { return Keys; } }
	public ICollection<TValue>     Values         { get { return collection.Values; } }
	ICollection                    IDictionary.Values    { get { return (ICollection)Values; } }
	IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values { get { return Values; } }
	/// <summary>
	/// The dictionary reports itself as growable, writable and unsynchronized. SyncRoot is borrowed
	/// from the inner dictionary.
	/// </summary>
	bool                            IDictionary.IsFixedSize    { get { return false; } }
	object                          ICollection.SyncRoot       { get { return ((ICollection)collection).SyncRoot; } }
	bool                            ICollection.IsSynchronized { get { return false; } }
    bool IDictionary.IsReadOnly                                { get { return false; } }
    bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly    { get { return false; } }

	public TValue this[TKey key]
	{
		// Reads go straight to the inner dictionary, so a missing key throws KeyNotFoundException.
		get { return collection[key]; }

		set {
            // Ownership is assigned before anything else, for both new and replaced entries.
            if (key is IChangeable _ichangekey) { _ichangekey.Owner = this; }
            if (value is IChangeable _ichangevalue) { _ichangevalue.Owner = this; }

            // An undo command is stored only when an existing value is replaced. A brand-new key
            // set through the indexer records no undo command but still raises SET.
            if (collection.ContainsKey(key))
            {
                // The command captures the old value from collection[key], so it must be built
                // before the write on the next line overwrites it.
                Owner?.StoreUndoCommand(new DictionarySetUndoCommand<TKey, TValue>(key, value, collection[key], this));
            }

            collection[key] = value;
			// Raised after the write, so watchers and the Owner see the new value.
			Throw_Change(SET, this);
		}
	}

	object IDictionary.this[object key]
	{
		// A key or value of the wrong type throws InvalidCastException from the cast before the
		// generic indexer runs.
		get { return this[(TKey)key]; }
		set { this[(TKey)key] = (TValue)value; }
	}

	/// <summary>
	/// Each shorter constructor chains to one of the two full ones, so watchedProperties is always
	/// created.
	/// </summary>
	public ResourceDictionary() : this(0, null) { }
	public ResourceDictionary(int capacity) : this(capacity, null) { }
	public ResourceDictionary(IEqualityComparer<TKey> comparer) : this(0, comparer) { }
	public ResourceDictionary(IDictionary<TKey, TValue> dictionary) : this(dictionary, null) { }

	public ResourceDictionary(int capacity, IEqualityComparer<TKey> comparer)
	{
		// A null comparer makes Dictionary use the default equality comparer for TKey.
		this.collection = new Dictionary<TKey, TValue>(capacity, comparer);
		this.watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
	}

	public ResourceDictionary(IDictionary<TKey, TValue> dictionary,	IEqualityComparer<TKey> comparer)
	{
		// Copies the given entries without setting Owner on any IChangeable keys or values and
		// without storing undo commands or raising events.
		this.collection = new Dictionary<TKey, TValue>(dictionary, comparer);
		this.watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
	}

	public void Add(TKey _key, TValue _value)
	{
		if (_key is IChangeable _ichangekey) { _ichangekey.Owner = this; }
		if (_value is IChangeable _ichangevalue) { _ichangevalue.Owner = this; }

		// The undo command is stored before the insert. A duplicate key then throws
		// ArgumentException from collection.Add, and no ADD event is raised.
		this.Owner?.StoreUndoCommand(new DictionaryAddUndoCommand<TKey, TValue>(_key, _value, this));
        collection.Add(_key, _value);
		Throw_Change(ADD, this);
	}

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
	{
		// Routes through Add, so pairs added through the collection interface are recorded for
		// undo and raise ADD too.
		this.Add(item.Key, item.Value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	void IDictionary.Add(object key, object value)
	{
		this.Add((TKey)key, (TValue)value);
	}

	public bool Remove(TKey key)
	{
		// A missing key returns false with no undo command and no event. The value is fetched
		// first so that the undo command can carry it.
		if(collection.TryGetValue(key, out var _tmp) == false) { return false; }
		Owner?.StoreUndoCommand(new DictionaryRemoveUndoCommand<TKey, TValue>(key, _tmp, this));
        collection.Remove(key);
		Throw_Change(REMOVE, this);

		return true;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
	{
		// Only the key is matched. A pair with the right key but a different value still removes
		// the entry.
		return this.Remove(item.Key);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	void IDictionary.Remove(object key)
	{
		// The bool result is discarded, so removing a missing key is silently ignored.
		this.Remove((TKey)key);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetValue(TKey _key, out TValue _value)
	{
		return collection.TryGetValue(_key, out _value);
	}

    public void Clear()
    {
	    // The command is built while the entries are still present. An empty dictionary still
	    // stores a command and raises CLEAR.
	    Owner?.StoreUndoCommand(new DictionaryClearUndoCommand<TKey, TValue>(collection, this));
        collection.Clear();
		Throw_Change(CLEAR, this);
    }

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ContainsKey(TKey key)
	{
		return collection.ContainsKey(key);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ContainsValue(TValue value)
	{
		return collection.ContainsValue(value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	bool IDictionary.Contains(object key)
	{
		// Uses Dictionary's non-generic Contains, which returns false for a key that is not a TKey
		// instead of throwing.
		return ((IDictionary)collection).Contains(key);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
	{
		// Unlike the pair-based Remove, this matches both key and value.
		return ((ICollection<KeyValuePair<TKey, TValue>>)collection).Contains(item);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
	{
		((ICollection<KeyValuePair<TKey, TValue>>)collection).CopyTo(array, arrayIndex);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	void ICollection.CopyTo(System.Array array, int index)
	{
		((ICollection)collection).CopyTo(array, index);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		// Enumerates the inner dictionary directly. Any mutation through the wrapper during
		// enumeration invalidates the enumerator, just as with a plain Dictionary.
		return ((IEnumerable<KeyValuePair<TKey, TValue>>)collection).GetEnumerator();
	}

	IDictionaryEnumerator IDictionary.GetEnumerator()
	{
		return ((IDictionary)collection).GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

    /// <summary>
    /// The optional _action is passed through unchanged to the Changeable helper together with this
    /// dictionary's callback table.
    /// </summary>
    public void StartWatchingForChange(ChangedEventCallback _callback, string _action = null) { Changeable.StartWatchingForChangeIn(this.watchedProperties, _callback, _action); }

    public void StopWatchingForChange(ChangedEventCallback _callback, string _action = null) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _action); }

    public void Throw_Change(string _action, object _object, bool _setDirty = true)
	{
		// Suppression stops both the local callbacks and the propagation to the Owner.
		if(EventsSuppressed) { return; }
        Changeable.ThrowChangeIn(watchedProperties, _action, _object);
		// _setDirty reaches only the Owner. The local callbacks receive just the action and the
		// object.
		this.Owner?.Throw_Change(_action, _object, _setDirty);
	}

	#region Undo / Redo

	/// <summary>
	/// Excluded from the inspector, undo and the data contract. After deserialization it is null
	/// until reassigned, so no undo commands are stored until then.
	/// </summary>
	[InspectableIgnore][UndoDisable] [IgnoreDataMember] public IChangeable Owner { get; set; }
	public bool EventsSuppressed { get; set; }
	public void PreUndo()          { this.Owner?.PreUndo(); }
    /// <summary>
    /// Undo and Redo change nothing here and return the dictionary itself. The Pre and Post hooks
    /// only forward to the Owner.
    /// </summary>
    public object Undo()
    {
        return this;
    }
	public void PostUndo()         { this.Owner?.PostUndo(); }
	public void PreRedo()          { this.Owner?.PreRedo(); }
    public object Redo()
    {
        return this;
    }
    public void PostRedo()         { this.Owner?.PostRedo(); }
    /// <summary>
    /// Null commands are dropped. Others are passed to the Owner, or discarded when there is none.
    /// </summary>
    public void StoreUndoCommand(IUndoCommand _cmd) { if(_cmd == null) {return;} this.Owner?.StoreUndoCommand(_cmd); }

	#endregion

    #region Serialisation

    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        // Writes only the inner dictionary's contents. Owner, EventsSuppressed and the watchers
        // are not serialized.
        collection.GetObjectData(info, context);
    }

    /// <summary>
    /// Forwarded so that the inner Dictionary rebuilds its entries from the data stored by
    /// GetObjectData.
    /// </summary>
    public virtual void OnDeserialization(object sender) { collection.OnDeserialization(sender); }

    #endregion
}
