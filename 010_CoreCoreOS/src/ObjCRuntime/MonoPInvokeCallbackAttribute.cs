/*
 * Declares an attribute for methods, applied at most once per method, whose constructor takes a
 * type and stores nothing.
 */
using System;

namespace ObjCRuntime
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Method, AllowMultiple = false)]
    class MonoPInvokeCallbackAttribute : global::System.Attribute
    {
        public MonoPInvokeCallbackAttribute(Type t)
        {
        }
    }
}
