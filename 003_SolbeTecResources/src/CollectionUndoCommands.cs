/*
 * Reflection-based undo and redo commands for edits to a dictionary or list held in a property of
 * an IChangeable object. Each command captures the key, the values or the removed item, plus a
 * ResourceLocator built from the changed instance. At undo or redo time the locator yields the
 * owner object and an (instance, PropertyInfo) pair. The collection is read through that property
 * and changed; dictionaries are then written back with SetValue, while the list command raises a
 * change instead. Every Undo and Redo wraps its work in the owner's PreUndo/PostUndo or
 * PreRedo/PostRedo calls and returns the owner.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using EvdaRen.Server.Assets;

namespace SolbeTec.Resources;

/// <summary>
/// Records adding Key with Value. Undo removes the key, and Redo puts it back through the indexer,
/// so redo overwrites an existing entry instead of throwing as IDictionary.Add would.
/// </summary>
[DataContract]
public class DictionaryAddUndoCommand<T, U> : IUndoRedoCommand
{
	[DataMember]
	private T Key;
	
	[DataMember]
	private U Value;
	
	[DataMember]
	private ResourceLocator Locator;

	/// <summary>
	/// Resolved through the locator on every read, not cached.
	/// </summary>
	public ResourceBase Context
	{
		get => Locator.GetResource();
	}

	public DictionaryAddUndoCommand()
	{
	}

	public DictionaryAddUndoCommand(T _key, U _value, IChangeable _instance)
	{
		Key = _key;
		Value = _value;

		// The command keeps no field for the dictionary itself; Undo and Redo find both the owner
		// and the dictionary property again through this locator.
		Locator = new ResourceLocator(_instance, "", true);
	}

	public object Undo()
	{
		// GetObject supplies the object whose Pre and Post hooks wrap the change, and GetProperty
		// below supplies the instance and the property that hold the dictionary.
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreUndo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			// If the property value is not an IDictionary<T, U>, the as cast gives null and the
			// removal is skipped.
			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			dict?.Remove(Key);

			// Writes the dictionary back after the in-place removal, so the property's setter
			// runs.
			instanceInfo.SetValue(instance, dict);
		}

		owner.PostUndo();

		return owner;
	}

	public object Redo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreRedo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			if (dict != null)
			{
                dict[Key] = Value;
            }

			instanceInfo.SetValue(instance, dict);
		}

		owner.PostRedo();

		return owner;
	}

	public string Description
	{
		// A null Key or Value concatenates as empty text; for example, Key 5 with a null Value
		// reads "Added Key 5 with Value  to ...".
		get => "Added Key " + Key?.ToString() + " with Value " + Value?.ToString() + " to " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
	}

	public ResourceLocator PropertyLocator
	{
		get
		{
			return Locator;
		}
	}

	/// <summary>
	/// Serialized as the runtime class name; for these generic classes GetType().Name carries the
	/// arity suffix, e.g. DictionaryAddUndoCommand`2. The empty setter lets deserialization assign
	/// the member while discarding the value.
	/// </summary>
	[DataMember]
	public string resourceType
	{
		get { return GetType().Name; }
		set { }
	}
}

/// <summary>
/// Mirror of the add command: Undo restores Key with its old Value through the indexer, and Redo
/// removes the key again.
/// </summary>
[DataContract]
public class DictionaryRemoveUndoCommand<T, U> : IUndoRedoCommand
{
	[DataMember]
	private T Key;
	
	[DataMember]
	private U Value;
	
	[DataMember]
	private ResourceLocator Locator;

	public ResourceBase Context
	{
		get => Locator.GetResource();
	}

	public DictionaryRemoveUndoCommand()
	{
	}

	public DictionaryRemoveUndoCommand(T _key, U _value, IChangeable _instance)
	{
		Key = _key;
		Value = _value;

		Locator = new ResourceLocator(_instance, "", true);
	}

	public object Undo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreUndo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			if (dict != null)
			{
                dict[Key] = Value;
            }

            instanceInfo.SetValue(instance, dict);
		}

		owner.PostUndo();

		return owner;
	}

	public object Redo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreRedo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			dict?.Remove(Key);

			instanceInfo.SetValue(instance, dict);
		}

		owner.PostRedo();

		return owner;
	}

	public string Description
	{
		get => "Removed Key " + Key?.ToString() + " with Value " + Value?.ToString() + " from " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
	}

	public ResourceLocator PropertyLocator
	{
		get
		{
			return Locator;
		}
	}

	[DataMember]
	public string resourceType
	{
		get { return GetType().Name; }
		set { }
	}
}

/// <summary>
/// Holds the value before (From) and after (To) a change at Key; Undo writes From and Redo writes
/// To, each through the indexer, so a missing key is added rather than rejected.
/// </summary>
[DataContract]
public class DictionarySetUndoCommand<T, U> : IUndoRedoCommand
{
	[DataMember]
	private T Key;
	
	[DataMember]
	private U From;
	
	[DataMember]
	private U To;
	
	[DataMember]
	private ResourceLocator Locator;

	public ResourceBase Context
	{
		get => Locator.GetResource();
	}

	public DictionarySetUndoCommand()
	{
	}

	public DictionarySetUndoCommand(T _key, U _from, U _to, IChangeable _instance)
	{
		Key = _key;
		From = _from;
		To = _to;

		Locator = new ResourceLocator(_instance, "", true);
	}

	public object Undo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreUndo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			if (dict != null)
			{
                dict[Key] = From;
            }

            instanceInfo.SetValue(instance, dict);
		}

		owner.PostUndo();

		return owner;
	}

	public object Redo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreRedo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			if (dict != null)
			{
                dict[Key] = To;
            }

            instanceInfo.SetValue(instance, dict);
		}

		owner.PostRedo();

		return owner;
	}

	public string Description
	{
		// Only the new value To appears in the text; From is not shown.
		get => "Modified item at Key " + Key?.ToString() + " with Value " + To?.ToString() + " on " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
	}

	public ResourceLocator PropertyLocator
	{
		get
		{
			return Locator;
		}
	}

	[DataMember]
	public string resourceType
	{
		get { return GetType().Name; }
		set { }
	}
}

/// <summary>
/// Datum keeps the entries from before the clear; Redo clears the current dictionary in place, and
/// Undo puts the entries back.
/// </summary>
[DataContract]
public class DictionaryClearUndoCommand<T, U> : IUndoRedoCommand
{
	[DataMember]
	private IDictionary<T, U> Datum;
	
	[DataMember]
	private ResourceLocator Locator;

	public ResourceBase Context
	{
		get => Locator.GetResource();
	}

	public DictionaryClearUndoCommand()
	{
	}

	public DictionaryClearUndoCommand(IDictionary<T, U> _datum, IChangeable _instance)
	{
		Datum = _datum;
		Locator = new ResourceLocator(_instance, "", true);
	}

	public object Undo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreUndo();

		Tuple<object, PropertyInfo> data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			// Undo copies the stored entries into the current dictionary, so that a later redo
			// clearing it in place leaves Datum intact.
			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;
			if (dict != null && Datum != null && !ReferenceEquals(dict, Datum))
			{
				dict.Clear();
				foreach (KeyValuePair<T, U> pair in Datum)
				{
					dict[pair.Key] = pair.Value;
				}

				instanceInfo.SetValue(instance, dict);
			}
			else
			{
				// Reached when the property holds no IDictionary<T, U>, when Datum is null, or
				// when the property already holds Datum itself; the property is then set to Datum
				// directly.
				instanceInfo.SetValue(instance, Datum);
			}
		}

		owner.PostUndo();

		return owner;
	}

	public object Redo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreRedo();

		Tuple<object, PropertyInfo> data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IDictionary<T, U> dict = instanceInfo.GetValue(instance) as IDictionary<T, U>;

			dict?.Clear();

			instanceInfo.SetValue(instance, dict);
		}

		owner.PostRedo();

		return owner;
	}

	public string Description
	{
		get => "Cleared " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
	}

	public ResourceLocator PropertyLocator
	{
		get
		{
			return Locator;
		}
	}

	[DataMember]
	public string resourceType
	{
		get { return GetType().Name; }
		set { }
	}
}

/// <summary>
/// Records removing Datum from position Index of a list held in a property.
/// </summary>
[DataContract]
public class ListRemoveUndoCommand<T> : IUndoRedoCommand
{
	[DataMember]
	private T Datum;
	
	[DataMember]
	private ResourceLocator Locator;
	
	[DataMember]
	private int Index;

	public ResourceBase Context
	{
		get => Locator.GetResource();
	}

	public ListRemoveUndoCommand()
	{
	}

	public ListRemoveUndoCommand(T _datum, int _index, IChangeable _instance)
	{
		Datum = _datum;
		Locator = new ResourceLocator(_instance, "", true);
		Index = _index;
	}

	public object Undo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreUndo();

		Tuple<object, PropertyInfo> data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			// The list is changed in place and never written back with SetValue; instead, a change
			// naming the property is raised on the instance when that instance is IChangeable.
			IList<T> list = instanceInfo.GetValue(instance) as IList<T>;

			// Reinserts at the recorded Index; under the IList contract, Insert throws
			// ArgumentOutOfRangeException if Index exceeds the list's current Count.
			list?.Insert(Index, Datum);

			(instance as IChangeable)?.Throw_Change(Locator.GetPropertyName());
		}

		owner.PostUndo();

		return owner;
	}

	public object Redo()
	{
		IChangeable owner = Locator.GetObject() as IChangeable;
		owner.PreRedo();

		var data = Locator.GetProperty();
		if (data != null)
		{
			var instance = data.Item1;
			var instanceInfo = data.Item2;

			IList<T> list = instanceInfo.GetValue(instance) as IList<T>;

			// Redo removes by value: it takes out the first element the list finds equal to Datum,
			// not the element at Index.
			list?.Remove(Datum);

			(instance as IChangeable)?.Throw_Change(Locator.GetPropertyName());
		}

		owner.PostRedo();

		return owner;
	}

	public string Description
	{
		get => "Removed item at index " + Index.ToString() + " from " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
	}

	public ResourceLocator PropertyLocator
	{
		get
		{
			return Locator;
		}
	}

	[DataMember]
	public string resourceType
	{
		get { return GetType().Name; }
		set { }
	}
}
