using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	// We need this to perform different actions on object properties:
	// -change a property value (which is what PropertyLocator is meant for so just use it)
	// -change an object reference (reference we have already, so it's just a plain jane IUndoCommand such as MethodCommand
	// -change an item in a list or dictionary (no property, need to keep track of the object somehow; object also used by MethodCommand)
	//
	//  I guess a better implementation could have tucked the From/To variables into individual classes which could have then implemented 4 different Undo/Redo methods based on the 3 types it might be.
	//  however i chose not to go this route.
	[DataContract]
	public class PropertyUndoCommand<T> : IPropertyUndoCommand
	{
		[DataMember]
		private T From;
		[DataMember]
		private T To;
		[DataMember]
		private ResourceLocator Locator;

		public ResourceBase Context { get => Locator.GetResource(); }

		private PropertyUndoCommand() // for serialising
		{ }

		/// <summary>
		/// Returns null instead of a command when the property cannot be found, is marked
		/// UndoDisable, or lacks a getter or setter, so callers must handle null.
		/// </summary>
		public static PropertyUndoCommand<T> Create(T _from, T _to, IChangeable _changeable, string _property)
		{
			ResourceLocator loc = new ResourceLocator(_changeable, _property, true);

			Tuple<object, PropertyInfo> prop = loc.GetProperty();
			if (prop != null && !prop.Item2.IsDefined(typeof(UndoDisableAttribute)) && null != prop.Item2.GetMethod && null != prop.Item2.SetMethod)
				return new PropertyUndoCommand<T>(_from, _to, loc);
			else
				return null;
		}

		private PropertyUndoCommand(T _from, T _to, ResourceLocator _locator)
		{
			From = _from;
			To = _to;
			Locator = _locator;
		}

		public object Undo()
		{
			IChangeable changeable = Locator.GetObject() as IChangeable;
			changeable.PreUndo();

			Tuple<object, PropertyInfo> propertyObject = Locator.GetProperty();

			// The value is written onto the located object, not onto the owner in the property
			// tuple, so the two are assumed to be the same object.
			propertyObject?.Item2.SetValue(changeable, From);
			
			changeable.PostUndo();

			return changeable;
		}

		public object Redo()
		{
			IChangeable changeable = Locator.GetObject() as IChangeable;
			changeable.PreRedo();

			Tuple<object, PropertyInfo> propertyObject = Locator.GetProperty();

			propertyObject?.Item2.SetValue(changeable, To);

			changeable.PostRedo();

			return changeable;
		}

		public string Description => "Modified " + Locator.GetPropertyName() + " on " + Locator.GetAnchorName();
		public ResourceLocator PropertyLocator => Locator;

		// features for cool people
		public object IFrom { get => From; set => From = (T)value; }
		public object ITo { get => To; set => To = (T)value; }

		[DataMember]
		public string resourceType { get => GetType().Name; set { } }
	}
}
