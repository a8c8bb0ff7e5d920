/*
 * Declares two attributes: a marker with no data, and one that stores a Type given to its
 * constructor and exposes it through a read-only property.
 */
using System;

namespace FileTransfer
{
	internal sealed class MarkerAttribute : Attribute
	{
		public MarkerAttribute()
		{
		}
	}
}

namespace GMArrayOwnership
{
	internal sealed class ArrayTypeAttribute : Attribute
	{
		private Type arrayType;
		public Type ArrayType
		{
			get
			{
				return arrayType;
			}
			private set
			{
				arrayType = value;
			}
		}

		public ArrayTypeAttribute(Type type)
		{
			ArrayType = type;
		}
	}
}
