/*
 * Declares a proxy object whose Target is set to the real object before reflection reads or writes
 * properties through it, with indexers keyed by type, method and integer arguments.
 */
using System;
using System.Reflection;
using GMSCLibrary;

namespace SolbeTec.Inspector
{
	/////////////////////////////////////////
	public interface IInspectorProxy
	{
		object Target { get; set; }

		object this[Type _, int __] { get; set; }

		bool this[Type _, MethodInfo __, int ___]
		{
			[GMSCMethodReplace]
			get;
		}

		object this[Type _, MethodInfo __, int ___, params object[] ____]
		{
			get;
			[GMSCMethodReplace]
			set;
		}
	}
}
