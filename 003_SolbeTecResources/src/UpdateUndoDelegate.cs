using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Records one list insertion so it can be replayed per resource; the list is reached through
    /// the locator's property, not held directly.
    /// </summary>
    [DataContract]
    public class ListAddUndoCommand<T> : IUndoRedoCommand
    {
        [DataMember] private T Datum; // the Datum that is added/removed
        [DataMember] private ResourceLocator Locator;
        [DataMember] private int Index; // the index we added the Datum at; used for undoing

        public ResourceBase Context { get => Locator.GetResource(); }

        public ListAddUndoCommand() // default constructor used when serialising
        { }

        /// <summary>
        /// An index of -1 makes Redo append, and any other value makes it insert at that position,
        /// so the index must be valid for the list as it stands at redo time.
        /// </summary>
        public ListAddUndoCommand(T _datum, IChangeable _instance, int _index = -1) // -1 index means "Add", anything else used "Insert"
        {
            Datum = _datum;
            Locator = new ResourceLocator(_instance, "", true);
            Index = _index;
        }

        public object Undo() // keep this the same as PropertyDelegates, no reason to change this
        {
            IChangeable obj = Locator.GetObject() as IChangeable;
            obj.PreUndo();

            Tuple<object, PropertyInfo> property = Locator.GetProperty();
            if (property != null)
            {
                // Undo removes at the recorded index; an appended item is the last equal item.
                if (property.Item2.GetValue(property.Item1) is IList<T> iList)
                {
                    if (-1 != Index)
                        iList.RemoveAt(Index);
                    else
                        for (int i = iList.Count - 1; i >= 0; i--)
                            if (EqualityComparer<T>.Default.Equals(iList[i], Datum)) { iList.RemoveAt(i); break; }
                }
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, true);
            }

            obj.PostUndo();

            return obj;
        }

        public object Redo() // keep this the same as PropertyDelegates, no reason to change this
        {
            IChangeable obj = Locator.GetObject() as IChangeable;
            obj.PreRedo();

            Tuple<object, PropertyInfo> property = Locator.GetProperty();
            if (property != null)
            {
                IList<T> iList = property.Item2.GetValue(property.Item1) as IList<T>;
                // Redo does nothing to the list when the property is not an IList<T>, but it still
                // raises the change notification.
                if (-1 == Index)
                    iList?.Add(Datum);
                else
                    iList?.Insert(Index, Datum);

                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, true);
            }

            obj.PostRedo();

            return obj;
        }

        public string Description => "Added item at index " + Index + " to " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();

        public ResourceLocator PropertyLocator => Locator;

        [DataMember]
        public string resourceType { get => GetType().Name; set { } }
    }

    /// <summary>
    /// Records a replacement of one list element, keeping both values so either can be written back
    /// at the same index.
    /// </summary>
    [DataContract]
    public class ListSetUndoCommand<T> : IUndoRedoCommand
    {
        [DataMember] private T From;
        [DataMember] private T To;
        [DataMember] private int Index;
        [DataMember] private ResourceLocator Locator;

        public ResourceBase Context { get => Locator.GetResource(); }

        public ListSetUndoCommand() // default constructor used when serialising
        { }

        public ListSetUndoCommand(T _from, T _to, int _index, IChangeable _instance)
        {
            From = _from;
            To = _to;
            Index = _index;
            Locator = new ResourceLocator(_instance, "", true);
        }

        public object Undo() // keep this the same as PropertyDelegates, no reason to change this
        {
            IChangeable obj = Locator.GetObject() as IChangeable;
            obj.PreUndo();

            Tuple<object, PropertyInfo> property = Locator.GetProperty();
            if (property != null)
            {
                // Writing by index throws if the list has shrunk below Index since the command was
                // recorded.
                if (property.Item2.GetValue(property.Item1) is IList<T> iList)
                    iList[Index] = From;
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, true);
            }

            obj.PostUndo();

            return obj;
        }

        public object Redo() // keep this the same as PropertyDelegates, no reason to change this
        {
            IChangeable obj = Locator.GetObject() as IChangeable;
            obj.PreRedo();

            Tuple<object, PropertyInfo> property = Locator.GetProperty();
            if (property != null)
            {
                if (property.Item2.GetValue(property.Item1) is IList<T> iList)
                    iList[Index] = To;
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, true);
            }

            obj.PostRedo();

            return obj;
        }

        public string Description => "Modified item at index " + Index + " on " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();

        public ResourceLocator PropertyLocator => Locator;

        [DataMember]
        public string resourceType { get => GetType().Name; set { } }
    }
    /// <summary>
    /// Records a list clear; Undo puts the saved list back through the property setter instead of
    /// refilling the current list.
    /// </summary>
    [DataContract]
    public class ListClearUndoCommand<T> : IUndoRedoCommand
    {
        [DataMember] private IList<T> Datum; // we can't just use "Clear" since Clear appears to clear the actual value. We need to re-create the list
        [DataMember] private ResourceLocator Locator;

        public ResourceBase Context { get => Locator.GetResource(); }

        public ListClearUndoCommand() // default constructor used when serialising
        { }

        public ListClearUndoCommand(IList<T> _datum, IChangeable _instance)
        {
            Datum = _datum;
            Locator = new ResourceLocator(_instance, "", true);
        }

        public object Undo() // keep this the same as PropertyDelegates, no reason to change this
        {
            IChangeable obj = Locator.GetObject() as IChangeable;
            obj.PreUndo();

            Tuple<object, PropertyInfo> property = Locator.GetProperty();
            if (property != null)
            {
                // This needs a settable property, and it assigns the saved list instance itself,
                // so later edits to that instance show up in the property.
                property.Item2.SetValue(property.Item1, Datum);
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, true);
            }

            obj.PostUndo();

            return obj;
        }

        public object Redo() // keep this the same as PropertyDelegates, no reason to change this
        {
            IChangeable obj = Locator.GetObject() as IChangeable;
            obj.PreRedo();

            Tuple<object, PropertyInfo> property = Locator.GetProperty();
            if (property != null)
            {
                // Redo clears whatever list the property holds now; after an undo that is the
                // saved Datum instance, so the saved contents are copied first.
                if (property.Item2.GetValue(property.Item1) is IList<T> iList)
                {
                    if (ReferenceEquals(iList, Datum))
                        Datum = new List<T>(iList);
                    iList.Clear();
                }
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, true);
            }

            obj.PostRedo();

            return obj;
        }

        public string Description => "Cleared " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();

        public ResourceLocator PropertyLocator => Locator;

        [DataMember]
        public string resourceType { get => GetType().Name; set { } }
    }
}
