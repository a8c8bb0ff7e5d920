/*
 * Wraps delegates so that an instance target is held only through a WeakReference and can be
 * collected while still subscribed. Each WeakDelegate gets a DynamicMethod taking (target,
 * object[] args) that unboxes each argument to its parameter type and boxes the result, compiled
 * once per type-and-method hash pair and kept in a static cache. A target whose type, or any
 * enclosing type, carries CompilerGeneratedAttribute is also held strongly, so a closure is not
 * lost while its event lives. WeakEvent keeps an ordered list of these and fires them through
 * Throw, which drops dead entries and defers removals made during firing until the outermost Throw
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using SolbeTec.Core;

namespace SolbeTec.Core.Utils
{
    [DebuggerStepThrough]
	public class WeakDelegate<T> : ICloneable where T : class
	{
		/// <summary>
		/// The key puts the target type's hash (or, for a static method, the declaring type's) in
		/// the high 32 bits and the method hash in the low 32. Being static in a generic class,
		/// there is one cache per T.
		/// </summary>
		private static readonly Dictionary<ulong, GenericDelegate> cache = new Dictionary<ulong, GenericDelegate>();
		
		/// <summary>
		/// A static method has no Reference, so it counts as alive for as long as it is subscribed.
		/// </summary>
		public bool IsAlive
		{
			get
			{
				return
					Reference == null ||
					Reference.IsAlive;
			}
		}

		public readonly WeakReference Reference;
		public readonly MethodInfo Method;
		/// <summary>
		/// Set only for compiler-generated targets; otherwise null, and the target stays weakly
		/// held.
		/// </summary>
		public readonly Object SolidObjectReference;

		private readonly GenericDelegate m_delegate;

		/// <summary>
		/// A clone shares the same WeakReference and compiled method, so both report the same
		/// IsAlive.
		/// </summary>
		private WeakDelegate(WeakDelegate<T> _toclone)
		{
			Reference = _toclone.Reference;
			Method = _toclone.Method;
			SolidObjectReference = _toclone.SolidObjectReference;
			m_delegate = _toclone.m_delegate;
		}

		public WeakDelegate(T _delegate)
		{
			var del = _delegate as Delegate;
			// Also thrown when T is not a delegate type, since the as cast then yields null.
			if (del == null) throw new ArgumentNullException("_delegate");

			ulong uniqueness;
			if (del.Target == null)
				uniqueness = ((ulong)(uint)del.Method.DeclaringType.GetHashCode() << 32) | (uint)del.Method.GetHashCode();
			else
				uniqueness = ((ulong)(uint)del.Target.GetType().GetHashCode() << 32) | (uint)del.Method.GetHashCode();

			// The lock covers lookup and compile together, so two threads cannot both reach
			// cache.Add with one key, which would throw on the duplicate.
			lock (cache)
			if (!cache.TryGetValue(uniqueness, out m_delegate))
			{
				// convert the delegate's method to a DynamicMethod with object signature
				var method = new DynamicMethod("WeakDelegate", typeof (object), new Type[] {typeof (object), typeof (object[])}, del.Method.DeclaringType);
				var il = method.GetILGenerator();
				// Only instance methods load argument 0 as the receiver; static ones start
				// directly with the parameters.
				if (del.Target != null)
					il.Emit(OpCodes.Ldarg_0);
				var parameters = del.GetMethodInfo().GetParameters();
				for (var i = 0; i < parameters.Length; ++i)
				{
					il.Emit(OpCodes.Ldarg_1);
					// For a (int, string) method called with { 5, "a" }, index 0 is unboxed to int
					// and index 1 cast to string; an args array shorter than the parameter list
					// throws here at call time.
					il.Emit(OpCodes.Ldc_I4, i);
					il.Emit(OpCodes.Ldelem_Ref);
					il.Emit(OpCodes.Unbox_Any, parameters[i].ParameterType);
				}
				il.EmitCall(OpCodes.Call, del.Method, null);
				// A void method pushes null, so every compiled method fits the object-returning
				// signature.
				if (del.Method.ReturnType == typeof(void))
					il.Emit(OpCodes.Ldnull);
				else
					il.Emit(OpCodes.Box, del.Method.ReturnType);
				il.Emit(OpCodes.Ret);
				m_delegate = (GenericDelegate)method.CreateDelegate(typeof(GenericDelegate));
				cache.Add(uniqueness, m_delegate);
			}

			if (del.Target != null)
			{
				if (AnonymousDelegateInfo.IsTypeAnonymous(del.Target.GetType()))
					SolidObjectReference = del.Target;

				Reference = new WeakReference(del.Target);
			}

			Method = del.Method;
		}


		/// <summary>
		/// Returns null both when the target has been collected and when the handler threw, after
		/// logging and passing the exception to WeakDelegateExceptionHandler.
		/// </summary>
		public object Invoke(params object[] _args)
		{
			try
			{
				if (Reference == null)
				{
					return m_delegate(null, _args);
				}

				var target = Reference.Target;
				if (target != null)
				{
					return m_delegate(target, _args);
				}
			}
			catch (Exception e) 
			{
				var objectType = Reference != null ? Reference.Target.GetType() + "" : "";
				var errorText = string.Format("Exception in {0},{1} :    {2}", objectType, Method, e);
				Log.WriteLine(eLog.Critical, errorText);
				
				WeakDelegateExceptionHandler.Throw(e);
			}

			return null;
		}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Object Clone()
		{
			return new WeakDelegate<T>(this);
		}
	}


	internal static class AnonymousDelegateInfo
	{
		private static readonly Type AnonAttribute = typeof (CompilerGeneratedAttribute);
		private static readonly Dictionary<Type, bool> AnonymousTypes = new Dictionary<Type, bool>();
		/// <summary>
		/// Walks from the type up its DeclaringType chain; a lambda's display class carries the
		/// attribute and gives true, while a plain user class gives false. Each answer is cached
		/// per type.
		/// </summary>
		internal static bool IsTypeAnonymous(Type _target)
		{
			bool isAnon;
			if(AnonymousTypes.TryGetValue(_target, out isAnon))
				return isAnon;

			isAnon = false;
			var type = _target;
			do
			{
				if (type.IsDefined(AnonAttribute))
				{
					isAnon = true;
					break;
				}
				type = type.DeclaringType;
			}
			while (type != null);

			AnonymousTypes[_target] = isAnon;

			return isAnon;
		}
	}

	public static class WeakDelegateExceptionHandler
	{
		private static WeakDelegateException OnExceptionCaught;
		
		/// <summary>
		/// The first handler registered wins; later calls are ignored. With none set, exceptions
		/// are only logged.
		/// </summary>
		public static  void InitialiseHandler(WeakDelegateException _handler)
		{
			if (OnExceptionCaught == null)
				OnExceptionCaught = _handler;
		}

		internal static void Throw(Exception _e)
		{
			if (OnExceptionCaught != null)
			{
				OnExceptionCaught(_e);
			}
		}
	}



	[DebuggerStepThrough]
    public sealed class WeakEvent<T> where T : class
	{
		/// <summary>
		/// Holds removals requested while Throw is running; applied once LockCount returns to zero.
		/// </summary>
		private List<WeakDelegate<T>> m_DeleteList;

		private List<WeakDelegate<T>> Delegates;
		private long LockCount;
		private bool RemoveCurrentCallback;


		public void Prepend(T _delegate)
		{
			lock (this)
			{
				if (Delegates == null)
					Delegates = new List<WeakDelegate<T>>(1);
				
				Delegates.Insert(0, new WeakDelegate<T>(_delegate));
			}
		}


		/// <summary>
		/// Returning the event lets a field left null by the last removal be recreated on the next
		/// +=.
		/// </summary>
		public static WeakEvent<T> operator+(WeakEvent<T> _me, T _delegate)
		{
			// if the lhs is null, this happens if the caller deletes all the references to the event (e.g. with a WeakEvent<T> Event = null)
			if (_me == null)
			{
				_me = new WeakEvent<T>();
			}

			lock (_me)
			{
				if (_me.Delegates == null)
					_me.Delegates = new List<WeakDelegate<T>>(1);
				
				_me.Delegates.Add(new WeakDelegate<T>(_delegate));
			}

			return _me;
		}

		public static WeakEvent<T> operator-(WeakEvent<T> _this, T _delegate)
		{
			if (_this?.Delegates == null) return _this;

			lock (_this)
			{
				var del = _delegate as Delegate;
				// An entry matches on the same method handle and either both static or targets
				// equal by Equals.
				var localDelegate = _this.Delegates.Find(w =>
				{
					if (!del.Method.MethodHandle.Equals(w.Method.MethodHandle)) return false;

					if (del.Target == null && w.Reference == null)
						return true;

					// if one is null, then the other can't be, to get here
					if ((del.Target == null) != (w.Reference == null))
						return false;
					
					return del.Target.Equals(w.Reference.Target);
				});
                
				if (localDelegate != null)
				{
					// A nonzero LockCount means Throw is on the stack, possibly re-entered from a
					// callback, since lock(this) is reentrant on one thread.
					if (_this.LockCount > 0)
					{
						if (_this.m_DeleteList == null)
							_this.m_DeleteList = new List<WeakDelegate<T>>(1);
						
						// defer this as we're mid callbacks
						_this.m_DeleteList.Add(localDelegate);
					}
					else
					{
						_this.Delegates.Remove(localDelegate);

						// Returning null after the last removal leaves the holding field null.
						if (_this.Delegates.Count == 0)
							return null;
					}
				}
			}

			return _this;
		}

		private static WeakDelegate<T> FindDelegateInfo(WeakEvent<T> _this, T _delegate)
		{
			lock (_this)
			{
				var del = _delegate as Delegate;
				// Unlike operator-, the target is compared by reference here.
				foreach (var w in _this.Delegates)
				{
					if (w.Reference == null)
					{
						if (del.Target != null)
							continue;
                        
						if (!del.Method.MethodHandle.Equals(w.Method.MethodHandle))
							continue;
					}
					else
					{
						if (del.Target != w.Reference.Target)
							continue;
                        
						if (!del.Method.MethodHandle.Equals(w.Method.MethodHandle))
							continue;
					}
                    
					return w;
				}
			}
			return null;
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Object Throw(params object[] _args)
		{
			return Throw(null, _args);
		}

		public Object Throw(InterruptEvent _interrupt, params object[] _args)
		{
			System.Object ret = null;
			
			lock (this)
			{
				if (Delegates == null)
					return null;

				// The count is taken before callbacks run, so entries added during firing wait for
				// the next Throw.
				int count = Delegates.Count;
				if (count == 0)
					return null;

				LockCount++;

				RemoveCurrentCallback = false;

				bool doingInterrupt = _interrupt != null;
				// Callbacks may add or remove entries, so this pass walks a copy of the list.
				var snapshot = Delegates.ToArray();

				for (int i = 0; i < count; ++i)
				{
					var wdel = snapshot[i];
					// Entries removed or queued for removal in an earlier callback are skipped, not invoked.
					if (wdel.IsAlive && Delegates.Contains(wdel) && (m_DeleteList == null || !m_DeleteList.Contains(wdel)))
					{
						ret = wdel.Invoke(_args);
					}
					else
					{
						RemoveCurrentCallback = true;
					}

					// A callback that calls RemoveThis is dropped right after it returns, not
					// deferred.
					if (RemoveCurrentCallback)
					{
						RemoveCurrentCallback = false;
						// Dead entries and entries removed with RemoveThis are dropped from the live list.
						Delegates.Remove(wdel);
					}
                    
					// The interrupt sees the last handler's result even after a skipped entry,
					// since ret keeps its earlier value.
					if (doingInterrupt && _interrupt(ret))
						break;
				}
				
				// Only the outermost Throw reaches zero and applies queued deletions.
				LockCount--;

				// clean up the delegates we're meant to be deleting
				if (LockCount == 0 && m_DeleteList != null && m_DeleteList.Count > 0)
				{
					foreach (var wdel in m_DeleteList)
					{
						Delegates.Remove(wdel);
					}

					m_DeleteList = null;

					if (Delegates.Count == 0)
						Delegates = null;
				}
			}

			return ret;
		}

		public void RemoveThis()
		{
			RemoveCurrentCallback = true;
		}

		public void RemoveTarget(object _target)
		{
			if (_target != null)
			{
				lock (this)
				{
					if (Delegates == null)
						return;

					// Walking backward keeps RemoveAt from shifting entries not yet visited;
					// removal is immediate even during Throw, whose loop then skips them through
					// the Contains check.
					for (int i = Delegates.Count - 1; i >= 0; --i)
					{
						if (Delegates[i].Reference != null && _target == Delegates[i].Reference.Target)
						{
							Delegates.RemoveAt(i);
						}
					}
				}
			}
		}
	}
}
