/*
 * Wraps path-taking delegates so their path arguments are first resolved case-insensitively
 * against the real file system before the original delegate runs. Each Decorate overload captures
 * the current delegate and replaces the ref variable with a lambda. That lambda rewrites the path
 * arguments through ToCaseInsensitive and forwards everything else unchanged. ToCaseInsensitive
 * relies on the shared CaseInsensitiveFileFinder, which is backed by the system IO adapter.
 */
using System;

namespace SolbeTec.Resources
{
    public static class CaseInsensitiveDecoration
    {
        /// <summary>
        /// This instance of CaseInsensitiveIO uses the system file API.
        /// </summary>
        public static readonly CaseInsensitiveIO CaseInsensitiveFileFinder = new CaseInsensitiveIO(new SystemIOAdapter());

        /// <summary>
        /// This decoration wraps a function taking a path so that the path is first resolved
        /// with the case insensitive lookup of CaseInsensitiveFileFinder.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, TResult> _innerFunc)
        {
            // The old delegate is copied to a local because a lambda cannot capture a ref
            // parameter, and the wrapper must call the previous delegate rather than itself.
            var oldFunc = _innerFunc;
            _innerFunc = (string _path) =>
            {
                return oldFunc(_path.ToCaseInsensitive());
            };
        }

        public static void Decorate<TResult, TData>(ref Func<string, TData, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (string _path, TData _data) =>
            {
                return oldFunc(_path.ToCaseInsensitive(), _data);
            };
        }

        /// <summary>
        /// Both strings are treated as paths, so a source and a destination are each resolved.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (string _from, string _to) =>
            {
                return oldFunc(_from.ToCaseInsensitive(), _to.ToCaseInsensitive());
            };
        }

        /// <summary>
        /// Only the first two strings are resolved; the third argument is passed through as-is.
        /// </summary>
        public static void Decorate<TResult>(ref Func<string, string, string, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (string _from, string _to, string arg) =>
            {
                return oldFunc(_from.ToCaseInsensitive(), _to.ToCaseInsensitive(), arg);
            };
        }

        /// <summary>
        /// Only the first argument is resolved; the three data arguments are forwarded untouched.
        /// </summary>
        public static void Decorate<TResult, TData1, TData2, TData3>(ref Func<string, TData1, TData2, TData3, TResult> _innerFunc)
        {
            var oldFunc = _innerFunc;
            _innerFunc = (string _path, TData1 _arg1, TData2 _arg2, TData3 _arg3) =>
            {
                return oldFunc(_path.ToCaseInsensitive(), _arg1, _arg2, _arg3);
            };
        }

        /// <summary>
        /// Backslashes become forward slashes and trailing slashes are stripped before matching, so
        /// the result uses '/' separators. An input of "/" trims to empty and yields null.
        /// </summary>
        public static string ToCaseInsensitive(this string _path)
        {
            return CaseInsensitiveFileFinder.FindEntryPlatformSafe(_path);
        }
    }
}
