/*
 * Declares internal sealed attributes that hold either nothing or one value set in the
 * constructor. The markers carry no data and differ only in the targets that AttributeUsage allows
 * for them. Three of the attributes each store one Type that is passed to the constructor and can
 * only be read afterwards. One attribute holds descriptive metadata about a property.
 */
using System;

namespace Attributes.Core
{
	/// <summary>
	/// It has no AttributeUsage, so the language defaults apply: it may go on any target, only once
	/// per target, and derived types inherit it.
	/// </summary>
	internal sealed class MarkerAttribute : Attribute
	{
	}
}
namespace Attributes.Core
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
	internal sealed class ClassMethodMarkerAttribute : Attribute
	{
	}
}
namespace Attributes.Targets
{
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method)]
	internal sealed class AssemblyMarkerAttribute : Attribute
	{
	}
}
namespace Attributes.Typed
{
	/// <summary>
	/// The private setter means the Type given to the constructor cannot be changed later.
	/// ArrayOfTypeAttribute and ArrayItemTypeAttribute follow the same pattern.
	/// </summary>
	internal sealed class ArrayTypeAttribute : Attribute
	{
		private Type arrayType;
		public Type ArrayType
		{
			get
			{
				return this.arrayType;
			}
			private set
			{
				this.arrayType = value;
			}
		}
		public ArrayTypeAttribute(Type type)
		{
			this.ArrayType = type;
		}
	}
}
namespace Attributes.Typed
{
	/// <summary>
	/// This one allows the widest set of targets here, including fields, properties, events,
	/// parameters and delegates.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate)]
	internal sealed class MemberMarkerAttribute : Attribute
	{
	}
}
namespace Attributes.Element
{
	internal sealed class ArrayOfTypeAttribute : Attribute
	{
		private Type arrayType;
		public Type ArrayType
		{
			get
			{
				return this.arrayType;
			}
			private set
			{
				this.arrayType = value;
			}
		}
		public ArrayOfTypeAttribute(Type type)
		{
			this.ArrayType = type;
		}
	}
}
namespace Attributes.Targets
{
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Interface | AttributeTargets.Delegate)]
	internal sealed class TypeMarkerAttribute : Attribute
	{
	}
}
namespace Attributes.Items
{
	internal sealed class ArrayItemTypeAttribute : Attribute
	{
		private Type arrayType;
		public Type ArrayType
		{
			get
			{
				return this.arrayType;
			}
			private set
			{
				this.arrayType = value;
			}
		}
		public ArrayItemTypeAttribute(Type type)
		{
			this.ArrayType = type;
		}
	}
}
namespace Attributes.Properties
{
	/// <summary>
	/// Only Description has a constructor parameter. Name, Category, Default and Disabled stay null
	/// or false unless they are set as named arguments where the attribute is applied.
	/// </summary>
	internal sealed class PropertyMetadataAttribute : Attribute
	{
		private string name;
		private string description;
		private string category;
		private object defaultValue;
		private bool disabled;
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}
		public string Category
		{
			get
			{
				return this.category;
			}
			set
			{
				this.category = value;
			}
		}
		/// <summary>
		/// Because Default is typed object, it can hold any constant, typeof expression or
		/// one-dimensional array that is legal as an attribute argument.
		/// </summary>
		public object Default
		{
			get
			{
				return this.defaultValue;
			}
			set
			{
				this.defaultValue = value;
			}
		}
		public bool Disabled
		{
			get
			{
				return this.disabled;
			}
			set
			{
				this.disabled = value;
			}
		}
		public PropertyMetadataAttribute(string text)
		{
			this.Description = text;
		}
	}
}
