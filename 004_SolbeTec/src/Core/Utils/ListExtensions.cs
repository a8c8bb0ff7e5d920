/*
 * Small collection helpers: an Add that skips null, and linear first-match searches over a
 * ReadOnlyCollection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace SolbeTec.Core.Utils
{
    public static class ListExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AddXNull<T>(this ICollection<T> c, T val)
        {
            // For a non-nullable value type T this test is always true, so only null references
            // and empty nullables are skipped.
            if (val != null)
            {
                c.Add(val);
            }
        }

        public static int FindIndex<T>(this ReadOnlyCollection<T> _list, Func<T, bool> _test)
        {
            for (int a = 0; a < _list.Count; a++) {
                if (_test(_list[a])) return a;
            }

            return -1;
        }

        public static T Find<T>(this ReadOnlyCollection<T> _list, Func<T, bool> _test)
        {
            foreach (var item in _list) 
            {
                if (_test(item)) return item;
            }

            // A matching item equal to default(T) cannot be told apart from no match.
            return default(T);
        }
    }

}
