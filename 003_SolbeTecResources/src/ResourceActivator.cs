/*
 * Creates instances of a type through constructor delegates compiled once per type full name and
 * kept in a shared concurrent dictionary. For a non-abstract type, a parameterless constructor of
 * any visibility is tried first; otherwise a constructor taking one ResourceBase is used, and the
 * caller's arguments must match whichever one was chosen.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace SolbeTec.Resources
{
    public static class ResourceActivator
    {
		public static System.Object CreateInstance
			(
				Type _type,
				System.Object[] _args = null
			)
		{
			// The cache is keyed by FullName, so types sharing a full name share one delegate; a
			// type with neither constructor caches null, and later calls return null without
			// reflecting again.
			var adapterCreator = mStore.GetOrAdd
				(
					_type.FullName,
					key =>
					{
						ConstructorInfo ctor = (_type.Attributes & TypeAttributes.Abstract) == default(TypeAttributes)
							? _type.GetConstructor
								(
									BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
									null,
									mResourceTypes,
									null
								)
							: null;
						ConstructorInfo adapterCtor = _type.GetConstructor
							(
								BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
								null,
								mAdapterTypes,
								null
							);

						if ((null != ctor))
						{
							LambdaExpression newLambda = Expression.Lambda(Expression.New(ctor), new ParameterExpression[]{});

							return newLambda.Compile();
						}
						else if (null != adapterCtor)
						{
							// The same parameter expression object must appear both in the body
							// and in the lambda's parameter list, or Compile fails on an unbound
							// parameter.
							NewExpression newExpression = Expression.New(adapterCtor, mAdapterExpressions);
							LambdaExpression lambdaExpr = Expression.Lambda(newExpression, mAdapterExpressions);

							return lambdaExpr.Compile();
						}

						return null;
					}
			);

			// The parameterless path accepts null or empty _args, while the ResourceBase path
			// needs exactly one ResourceBase, e.g. new object[]{ res }.
			return adapterCreator?.DynamicInvoke(_args);
		}

		private static readonly System.Type[] mResourceTypes = new System.Type[] { };
        private static readonly System.Type[] mAdapterTypes = new[]
			{
				typeof(ResourceBase)
			};

        private static readonly ParameterExpression[] mAdapterExpressions = new[]
			{
				Expression.Parameter(typeof(ResourceBase))
			};

        private static readonly ConcurrentDictionary<string, Delegate> mStore = new ConcurrentDictionary<string, Delegate>();
    }
}
