/*
 * Creates an object of a given type through its public parameterless constructor. The constructor
 * call is compiled into a delegate once per type full name and cached in a concurrent dictionary
 * for reuse.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace SolbeTec.Core.Utils
{
	public class EvdaRenActivator          // tmp for testing time and memory usage in TreeListColumn
	{
		public static object CreateInstance(Type _type)
		{
			Delegate ctor = mStore.GetOrAdd(_type.FullName, key =>
			{
				var newExp = Expression.New(_type.GetConstructor(mTypes));
				var lambda = Expression.Lambda(newExp);
				var compiled = lambda.Compile();
				return compiled;
			});
			return ctor.DynamicInvoke();
		}

		/// <summary>
		/// An empty type list makes GetConstructor select the public parameterless constructor.
		/// </summary>
		private static readonly Type[] mTypes = new Type[0];
		private static readonly ConcurrentDictionary<string, Delegate> mStore = new ConcurrentDictionary<string, Delegate>();
	}

}
