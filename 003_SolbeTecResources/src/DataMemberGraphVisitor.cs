/*
 * Walks an object graph depth first through reflection, reporting each reachable data-contract
 * object and each list, dictionary or array whose element type is worth visiting. The visit and
 * post-order callbacks control how far the walk goes. A reusable stack lists the ancestors of the
 * current node. Per-type reflection results are cached in a process-wide immutable dictionary.
 * Each walk works on a private snapshot of that cache and publishes its additions at the end only
 * if no other walk has replaced the cache in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace SolbeTec.Resources
{
	/// <summary>A simple depth first visitor to discover all DataMembers of an object tree that are reachable via data members (fields/properties).<br/>
	///  - Only data contract types and supported containers (lists, dictionaries, arrays) of worthwhile element types are visited.<br/>
	///- Each data member type instance is visited only once as determined by ReferenceEquals() with any reference type instances.
	///    Value types (e.g. int, bool, etc.) are visited multiple times if they're reachable multiple ways in the visited object graph.
	/// </summary>
	public static class DataMemberGraphVisitor
	{
		/// <summary>Client visitor function implementation signature.<br/>
		/// Provides the grunt work of visiting all supported data members.<br/>
		/// Your function is called on each member.<br/>
		///  - firstTimeSeen is TRUE only on the first visit to a reference type object instance.<br/>
		///  - firstTimeSeen will *always* be TRUE with value type objects like ints bools
		///    because object equality (Object.ReferenceEquals returns true) doesn't tell us if the value
		///    type is logically the same, just that we're visiting the same heap location.</summary>
		public delegate bool ForEachDataMemberVisitFunc(Object visited, bool firstTimeSeen);
		/// <summary>
		/// Like ForEachDataMemberVisitFunc, but also receives the stack of ancestors: Top(0) is the
		/// direct parent of the visited object, and the stack is empty for the root. Returning
		/// false skips the object's children and its post-order callback.
		/// </summary>
		public delegate bool ForEachDataMemberVisitFuncEx(Object visited, VisitationStack returnStack, bool firstTimeSeen);

		/// <summary>Optional trace callback</summary>
		public delegate void TraceFunc(int nestingLevel, Object objectVisited, bool firstTimeSeen);

		/// <summary>Optional post order 'visited' callback</summary>
		public delegate void ForEachDataMemberPostOrderVisitFunc(Object visited, bool firstTimeSeen);

		/// <summary>
		/// Decides, per class type, whether instances are tracked in the seen set; instances of
		/// untracked types are visited again each time they are reached and always report
		/// firstTimeSeen as true.
		/// </summary>
		public delegate bool ConsiderForCyclesFunc(Type t);

		/// <summary>
		/// Adapts a visitor that ignores the ancestor stack to the full overload below; all
		/// parameters are forwarded unchanged.
		/// </summary>
		public static void ForEachDataMember (
			Object root,
			ForEachDataMemberVisitFunc visitNode,
			ForEachDataMemberPostOrderVisitFunc postOrderVisitNode,
			bool includeMultiReferencePoints,
			ConsiderForCyclesFunc considerForCyclesFunc,
			TraceFunc trace
		)
		{
			ForEachDataMember(root, (Object o, VisitationStack stack, bool firstTimeSeen) => {
				return visitNode(o, firstTimeSeen);
			}, postOrderVisitNode, includeMultiReferencePoints, considerForCyclesFunc, trace);
		}

		/// <summary>See documentation on DataMemberGraphVisitor class</summary>
		public static void ForEachDataMember (
			Object root,
			ForEachDataMemberVisitFuncEx visitNode,
			ForEachDataMemberPostOrderVisitFunc postOrderVisitNode,
			bool includeMultiReferencePoints,
			ConsiderForCyclesFunc considerForCyclesFunc,
			TraceFunc trace
		)
		{
			// Keyed by the objects' own equality and hashing; it lives for one call only, so
			// separate calls never share seen state.
			HashSet<Object> visitedNodes = new HashSet<Object>(); // handles our reference graph cycles

			ImmutableDictionary<Type, JitDataContractInfoForType> oldJitStore = Volatile.Read(ref JitStore);

			JitStoreBuilder jitStoreBuilder = new JitStoreBuilder(oldJitStore, considerForCyclesFunc);

			VisitationStack returnStack = new VisitationStack();

			int visitObjectTotalCount = 0;
			int addedToFirstTimeSeenContainer = 0;

			// Recursive local function, so nesting depth equals graph depth and a very deep graph
			// consumes the call stack. The early returns skip null values, unvisitable types and
			// repeats, and none of them fires any callback.
			void visitObject (Object? o, int depth)
			{
				visitObjectTotalCount++;

				if (o == null)
				{
					return;
				}

				var t = o.GetType();

				JitDataContractInfoForType jitDataContract = jitStoreBuilder.JitTypeInfoFor(t);

				if (!jitDataContract.IsVisitableType)
				{
					return;
				}

				bool firstTimeSeen = true;

				// Repeat detection applies only to class instances whose type the caller opts in
				// for; value types are boxed fresh on each read and could never match.
				if (t.IsClass && considerForCyclesFunc(t))
				{
					if (visitedNodes.Contains(o))
					{
						if (!includeMultiReferencePoints)
						{
							return;
						}

						firstTimeSeen = false;
					}
					else
					{
						visitedNodes.Add(o);
						addedToFirstTimeSeenContainer++;
					}
				}

				trace?.Invoke(depth, o, firstTimeSeen);

				// A false result prunes this subtree and also suppresses the post-order callback
				// for this object.
				if (!visitNode(o, returnStack, firstTimeSeen))
				{
					return;
				}

				if (firstTimeSeen)
				{
					// Pushed only after visitNode, so the visitor sees ancestors excluding itself,
					// while the children's visitors see this object on top.
					returnStack.Push(o);

					int stackDepth = returnStack.Count;

					try
					{
						// Record types expose their members through cached accessor getters;
						// containers are enumerated directly, and only their elements are visited,
						// never the container's own members.
						if (jitDataContract.IsRecordType)
						{
							int accessorCount = jitDataContract.AccessorCount;

							for (int i = 0; i < accessorCount; ++i)
							{
								visitObject(jitDataContract.Accessors[i].Getter(o), depth + 1);
							}
						}
						else if (o is IList oList)
						{
							int n1 = depth + 1;

							int limit = oList.Count;

							for (int i = 0; i < limit; ++i)
							{
								visitObject(oList[i], n1);
							}
						}
						else if (o is IDictionary oIDict)
						{
							int n1 = depth + 1;

							// Visits only dictionary values, looked up by key; keys themselves are
							// never visited.
							foreach (var k in oIDict.Keys)
							{
								visitObject(oIDict[k], n1);
							}
						}
						else if (o is Array oArray)
						{
							if (oArray.Rank != 1)
							{
								throw new Exception($"Multidimensional arrays not supported");
							}

							int n1 = depth + 1;

							int limit = oArray.Length;
							for (int i = 0; i < limit; ++i)
							{
								visitObject(oArray.GetValue(i), n1);
							}
						}
					}
					finally
					{
						// Each child call pushes and pops in balance, so a count different from
						// the one taken after the push means a callback altered the shared stack.
						if (returnStack.Count != stackDepth)
						{
							throw new Exception($"Return stack depth mismatch in DataMemberGraphVisitor");
						}

						returnStack.Pop();
					}
				}

				// Runs after all children, and also for repeated objects that the visitor
				// accepted.
				postOrderVisitNode?.Invoke(o, firstTimeSeen);
			}

			visitObject(root, 0);

			// Reference comparison: the builder replaces its Store on every addition, so an
			// unchanged reference means nothing new was learned.
			if (oldJitStore != jitStoreBuilder.Store)
			{
				// Publishes only if the cache still holds the snapshot; if another walk has
				// already published, this walk's additions are dropped and recomputed later.
				Interlocked.CompareExchange(ref JitStore, jitStoreBuilder.Store, oldJitStore);
			}
		}

		// JIT cache

		static ImmutableDictionary<Type, JitDataContractInfoForType> JitStore = ImmutableDictionary<Type, JitDataContractInfoForType>.Empty;

		// Helpers

		const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

		/// <summary>
		/// Looks only at the attributes listed on the type's own CustomAttributes, comparing
		/// attribute types exactly.
		/// </summary>
		public static bool IsDataContractType (Type t)
		{
			var result = t.CustomAttributes.Any((x) => x.AttributeType == typeof(DataContractAttribute));

			return result;
		}

		public static bool HasDataMember (IEnumerable<CustomAttributeData> customAttributes)
		{
			var result = customAttributes.Any((x) => x.AttributeType == typeof(DataMemberAttribute));

			return result;
		}
	}

	/// <summary>
	/// Holds one walk's private copy of the type cache; every miss adds one entry, producing a new
	/// immutable dictionary and leaving the shared one untouched.
	/// </summary>
	internal class JitStoreBuilder
	{
		public ImmutableDictionary<Type, JitDataContractInfoForType> Store { get; private set; }

		public readonly DataMemberGraphVisitor.ConsiderForCyclesFunc ConsiderForCyclesFunc;

		public JitStoreBuilder (
			ImmutableDictionary<Type, JitDataContractInfoForType> initialStoreState,
			DataMemberGraphVisitor.ConsiderForCyclesFunc considerForCyclesFunc
		)
		{
			ConsiderForCyclesFunc = considerForCyclesFunc;

			Store = initialStoreState;
		}

		/// <summary>
		/// Building the new info can recurse into this method for element types, so container types
		/// are analysed inner types first.
		/// </summary>
		public JitDataContractInfoForType JitTypeInfoFor (Type t)
		{
			if (Store.TryGetValue(t, out JitDataContractInfoForType result))
			{
				return result;
			}

			JitDataContractInfoForType newInfo = new JitDataContractInfoForType(t, this);

			Store = Store.Add(t, newInfo);

			return newInfo;
		}
	}

	// Represents all info we need about a given C# runtime type
	//  so that we can crawl OOP data graphs with object introspection at runtime
	//  using reflection (discovered via JIT and cached).
	//
	// JIT is triggered by the traversal - any types wishing to be displayed
	//  must have data contract attributes.
	internal class JitDataContractInfoForType
	{
		public readonly Type Type;

		public readonly bool IsVisitableType;

		public readonly bool IsRecordType;

		public readonly bool VisitInstancesOfTypeOnceOnly;

		public readonly ImmutableArray<PropAndFieldAccessorFunctions> Accessors;

		public readonly int AccessorCount;

		/// <summary>
		/// Non-visitable types keep IsRecordType true with zero accessors;
		/// ElementTypeIsWorthwhileVisiting relies on that to reject them as elements.
		/// </summary>
		public JitDataContractInfoForType (Type t, JitStoreBuilder jitStoreBuilder)
		{
			Type = t;

			AccessorCount = 0;

			VisitInstancesOfTypeOnceOnly = t.IsClass && jitStoreBuilder.ConsiderForCyclesFunc(t);

			IsRecordType = true;

			if (IsTypeWeCanVisit(t, jitStoreBuilder))
			{
				IsVisitableType = true;

				if (IsSupportedContainerType(t))
				{
					IsRecordType = false;

					Accessors = ImmutableArray<PropAndFieldAccessorFunctions>.Empty;
				}
				else
				{
					Accessors = MakeAccessors();

					AccessorCount = Accessors.Length;
				}
			}
			else
			{
				IsVisitableType = false;
			}
		}

		bool IsSupportedContainerType (Type t)
		{
			bool result = t.IsAssignableTo(typeof (IList)) || t.IsAssignableTo(typeof (IDictionary)) || t.IsArray;

			return result;
		}

		/// <summary>
		/// Containers are judged by their element or value type rather than by attributes, while
		/// any other type needs [DataContract]. Arrays that don't expose IList&lt;T&gt; reach the
		/// IsArray branch.
		/// </summary>
		static bool IsTypeWeCanVisit (Type t, JitStoreBuilder jitStoreBuilder)
		{
			if (IsIListTAndGetElementType(t, out Type? elementType))
			{
				return ElementTypeIsWorthwhileVisiting(elementType, jitStoreBuilder);
			}

			if (IsIDictionaryAndGetValueType(t, out Type? valueType))
			{
				return ElementTypeIsWorthwhileVisiting(valueType, jitStoreBuilder);
			}

			if (t.IsArray)
			{
				return ElementTypeIsWorthwhileVisiting(t.GetElementType(), jitStoreBuilder);
			}

			if (DataMemberGraphVisitor.IsDataContractType(t))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Example: for List&lt;int&gt;, the info for int is a record with no accessors, so the
		/// list is not visitable. For List&lt;Foo&gt;, where Foo is a data contract with one
		/// accessor, the list is visitable. Nested containers count as worthwhile if they are
		/// visitable themselves.
		/// </summary>
		static bool ElementTypeIsWorthwhileVisiting (Type elementType, JitStoreBuilder jitStoreBuilder)
		{
			var et = jitStoreBuilder.JitTypeInfoFor(elementType);

			bool result = ((et.IsRecordType && et.AccessorCount > 0) || !et.IsRecordType) && IsTypeWeCanVisit(elementType, jitStoreBuilder);

			return result;
		}

		/// <summary>
		/// The type is matched first as IList&lt;T&gt; itself, then through the first
		/// IList&lt;T&gt; among its interfaces; the out value is null when neither matches.
		/// </summary>
		public static bool IsIListTAndGetElementType (Type type, out Type elementType)
		{
			elementType = null;

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>))
			{
				elementType = type.GetGenericArguments()[0];

				return true;
			}

			var interfaceType = type.GetInterfaces().FirstOrDefault(i =>
				i.IsGenericType &&
				i.GetGenericTypeDefinition() == typeof(IList<>)
			);

			if (interfaceType != null)
			{
				elementType = interfaceType.GetGenericArguments()[0];

				return true;
			}

			return false;
		}

		/// <summary>
		/// Same search as above for IDictionary&lt;K,V&gt;; the value type (the second argument) is
		/// returned, because only values are visited.
		/// </summary>
		public static bool IsIDictionaryAndGetValueType (Type type, out Type valueType)
		{
			valueType = null;

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
			{
				valueType = type.GetGenericArguments()[1];

				return true;
			}

			var interfaceType = type.GetInterfaces().FirstOrDefault(i =>
				i.IsGenericType &&
				i.GetGenericTypeDefinition() == typeof(IDictionary<,>)
			);

			if (interfaceType != null)
			{
				valueType = interfaceType.GetGenericArguments()[1];

				return true;
			}

			return false;
		}

		/// <summary>
		/// Shared empty argument array for parameterless getter invocations.
		/// </summary>
		public static object[] EmptyParamsList = Array.Empty<object>();

		// Assumes obj 'o' is of contract type t
		[System.Diagnostics.DebuggerDisplay("{DebugBrowserSummary,nq}")]
		public struct PropAndFieldAccessorFunctions
		{
			public readonly string Name;

			public readonly Func<object, object> Getter;

			public readonly Action<object, object>? Setter;

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			internal string DebugBrowserSummary => $"Field/property: {Name} {(Getter == null ? "" : "(getter)")} {(Setter == null ? "" : "(setter)")}";

			public PropAndFieldAccessorFunctions (string name, Func<object, object> getter, Action<object, object>? setter)
			{
				Name = name;
				Getter = getter;
				Setter = setter;
			}
		}

		/// <summary>
		/// Collects properties first, then fields, each in reflection order, and that order is the
		/// order in which children are visited.
		/// </summary>
		private ImmutableArray<PropAndFieldAccessorFunctions> MakeAccessors ()
		{
			var otype = Type;

			bool hostIsValueType = otype.IsValueType;

			// For struct hosts, every setter is replaced by one that throws
			// DataMemberGraphVisitorException, so callers always get an accessor but cannot write
			// into a struct.
			Action<object, object>? guardSetter (Action<object, object> proposal)
			{
				if (hostIsValueType)
				{
					return (_, _) => { throw new DataMemberGraphVisitorException($"Cannot set the field or property within host type '{otype.Name}' because the host type is a C# struct, which are not supported for setting yet."); };
				}
				else
				{
					return proposal;
				}
			}

			var contractTypeProps = otype.GetRuntimeProperties();

			var propsResult = new List<PropAndFieldAccessorFunctions>();

			foreach (var pi in contractTypeProps)
			{
				// GetRuntimeProperties also returns non-public and inherited properties; only
				// those with [DataMember] and a public getter are kept.
				if (DataMemberGraphVisitor.HasDataMember(pi.CustomAttributes))
				{
					Func<object, object>? getter = null;
					Action<object, object>? setter = null;

					var getMethod = pi.GetMethod;

					if (getMethod != null && getMethod.IsPublic)
					{
						var returnType = getMethod.ReturnType;

						// Only properties returning a non-array class type get a getter, so
						// value-type, interface-typed and array properties are dropped entirely,
						// even when a setter exists.
						if (returnType.IsClass && !returnType.IsArray)
						{
							var emptyParams = EmptyParamsList;

							getter = (object o) => getMethod.Invoke(o, emptyParams);
						}
					}

					var setMethod = pi.SetMethod;

					if (setMethod != null && setMethod.IsPublic)
					{
						setter = guardSetter((object o, object v) => setMethod.Invoke(o, new object [] { v }));
					}

					if (getter != null)
					{
						propsResult.Add(new PropAndFieldAccessorFunctions(pi.Name, getter, setter));
					}
				}
			}

			// Public [DataMember] fields are kept if their type is a class or a value type, which
			// excludes interface-typed fields; array fields are skipped, mirroring the array rule
			// for properties.
			var dmFields = otype.GetRuntimeFields();

			foreach (var fieldInfo in dmFields)
			{
				if (DataMemberGraphVisitor.HasDataMember(fieldInfo.CustomAttributes))
				{
					if (fieldInfo.IsPublic)
					{
						var fieldType = fieldInfo.FieldType;

						if (fieldType.IsArray)
						{
							continue; // skip array types
						}
						else if (fieldType.IsClass || fieldType.IsValueType)
						{
							Func<object, object> getter = (object o) => fieldInfo.GetValue(o);

							var setter = guardSetter((object o, object v) => fieldInfo.SetValue(o, v));

							propsResult.Add(new PropAndFieldAccessorFunctions(fieldInfo.Name, getter, setter));
						}
					}
				}
			}

			return propsResult.ToImmutableArray();
		}
	}

	/// <summary>
	/// Thrown by the guarded setters built for struct host types.
	/// </summary>
	public class DataMemberGraphVisitorException : Exception
	{
		public DataMemberGraphVisitorException (string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Ancestor chain of the current node, oldest first in the list; the walk pushes and pops it
	/// around each object's children.
	/// </summary>
	public class VisitationStack
	{
		private List<object> m_stack = new List<object>();

		public void Push (object o)
		{
			m_stack.Add(o);
		}

		/// <summary>
		/// Linear search using each element's Equals.
		/// </summary>
		public bool Contains (object o)
		{
			return m_stack.Contains(o);
		}

		public void Pop ()
		{
			if (m_stack.Count == 0)
			{
				throw new Exception("Cannot pop. Stack empty");
			}

			m_stack.RemoveAt(m_stack.Count - 1);
		}

		/// <summary>
		/// Index counts from the most recent push: 0 is the top. An index at or above Count throws,
		/// and a negative index gives an out-of-range list position.
		/// </summary>
		public object Top (int index)
		{
			if (index < m_stack.Count)
			{
				return m_stack[m_stack.Count - 1 - index];
			}
			else
			{
				throw new Exception("Invalid stack index");
			}
		}

		public int Count
		{
			get
			{
				return m_stack.Count;
			}
		}
	}
}
