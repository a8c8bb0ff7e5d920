/*
 * Declares three memberless marker attributes. CanInherit applies to properties, while
 * UndoCollapse and UndoDisable apply to properties and fields. ResourceDictionary uses UndoDisable
 * on its Owner.
 */
using System;
using GMSCLibrary;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/////////////////////////////////////////
	[AttributeUsage(AttributeTargets.Property)]
	public class CanInheritAttribute : Attribute
    {
		public CanInheritAttribute()
        {

        }
    }

	/////////////////////////////////////////
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class UndoCollapseAttribute : Attribute
	{
		public UndoCollapseAttribute()
		{
		}
	}

	/////////////////////////////////////////
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class UndoDisableAttribute : Attribute
	{
		public UndoDisableAttribute()
		{
		}
	}
}
