using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SolbeTec.Resources.Collections
{
    // Debugger inspection wrapper- The 'items' is what we need to click and drill into. 
    [DebuggerDisplay("Count = {Count}")]
    [DebuggerTypeProxy(typeof(ConcurrentHashSetDebugView<>))]
    public class ConcurrentHashSet<T>
        {
            /// <summary>
            /// A dictionary used as a set; the byte values are never read.
            /// </summary>
            internal readonly ConcurrentDictionary<T, byte> _dict;

            public ConcurrentHashSet()
            {
                _dict = new ConcurrentDictionary<T, byte>();
            }

            // Adds the element to the hash set.
            // True if the new item was added, false if it was already in there.
            public bool TryAdd(T item)
            {
                return _dict.TryAdd(item, 0);
            }

            // Determines whether a set contains a specific value.
            public bool Contains(T item)
            {
                return _dict.ContainsKey(item);
            }

            // Attempts to remove the item from the collection.
            public bool TryRemove(T item)
            {
                return _dict.TryRemove(item, out var _);
            }

            // Gets the number of items in the hashset.
            public int Count { get { return _dict.Count; } }
        }


        // Debugger type proxy that shows the set's items.
        internal class ConcurrentHashSetDebugView<T>
        {
            private readonly ConcurrentHashSet<T> _set;

            public ConcurrentHashSetDebugView(ConcurrentHashSet<T> set)
            {
                _set = set;
            }

            // This specifies which item member to open/click/drill into in the debugger browser.
            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public T[] Items
            {
                get
                {
                    // Copies the keys into a snapshot array, so the debugger view does not hold on
                    // to the live collection.
                    List<T> result = new(_set.Count);
                    foreach (T value in _set._dict.Keys)
                    {
                        result.Add(value);
                    }
                    return result.ToArray();
                }
            }
        }
} // end of file
