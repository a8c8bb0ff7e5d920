/*
 * Hands out integer slots in a growable list and reuses freed ones. A stack holds the free
 * indices: alloc pops one and grows by resize_amount when none are left, and free resets the slot
 * and pushes its index back. Enumeration walks the list and skips slots that hold null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolbeTec.Core.Utils
{
	public class StackAllocEnumerator<T> : IEnumerator
	{
		private yyStackAlloc<T> list;
		/// <summary>
		/// Starts before the first slot, so the first MoveNext looks at index 0.
		/// </summary>
		private int position = -1;

		public StackAllocEnumerator(yyStackAlloc<T> _list)
		{
			list = _list;
		}

		public bool MoveNext()
		{
			position++;
			// advance through the list until we find an item that isn't null or 
			// until we're out of list items to hit
			while (position < list.Length && list[position] == null)
			{
				position++;
			}
			return (position < list.Length);
		}

		object IEnumerator.Current { get { return Current; } }

		public T Current
		{
			get
			{
				try
				{
					return list[position];
				}
				catch (IndexOutOfRangeException)
				{
					throw new InvalidOperationException();
				}
			}
		}

		public void Reset()
		{
			position = -1;
		}
	}

	public class yyStackAlloc<T> : IEnumerable
	{	
		/// <summary>
		/// If this is 0 or less, growth adds no slots and the following Pop throws on the empty
		/// stack.
		/// </summary>
		public int resize_amount = 10;

		private Stack<int> MyStack;
		private List<T> Items;

		public int Length { get { return Items.Count; } }
		/// <summary>
		/// Live items are the total slots minus the free indices; with the default 20 slots and one
		/// alloc this is 20 - 19 = 1.
		/// </summary>
		public int Count { get { return Items.Count - MyStack.Count; } }

		public yyStackAlloc(int _base_count = 20)
		{
			MyStack = new Stack<int>();
			Items = new List<T>();

			for(int i=0; i<_base_count; i++)
			{
				// Indices are pushed in ascending order, so the first alloc pops the highest: 19
				// for the default 20.
				MyStack.Push(i);
				Items.Add(default(T));
			}
		}

		public int alloc(T _item = default(T))
		{
			if(MyStack.Count == 0)
			{
				int _index = Items.Count;

				int _stack_count = resize_amount;
				while(_stack_count > 0)
				{
					// With 20 slots and the default resize_amount of 10, this pushes 20..29 and
					// the pop below returns 29.
					MyStack.Push(_index++);
					Items.Add(default(T));
					_stack_count--;
				}
			}

			int _new_index = MyStack.Pop();
			// A null item leaves the slot at its default, so the index is handed out but the slot
			// still reads as empty.
			if(_item != null)
				Items[_new_index] = _item;

			return _new_index;
		}

		public void free(int _index)
		{
			// Clearing the slot lets the enumerator skip it until the index is handed out again.
			Items[_index] = default(T);
			MyStack.Push(_index);
		}

		public T this[int _index]
		{
			get { return Items[_index]; }
			set { Items[_index] = value; }
		}

		public IEnumerator GetEnumerator()
		{
			return new StackAllocEnumerator<T>(this);
		}
	}
}
