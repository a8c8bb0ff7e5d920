/*
 * Computes and applies JSON Patch style edits between two JSON texts using Json.NET tokens. Create
 * parses both texts, lets GeneratePatch walk them in step and serializes the resulting
 * op/path/value records as a JSON array. Apply parses a target and a patch array and runs each
 * entry through GetParent, which finds the container the path points into, and ProcessPatch, which
 * performs add, remove or replace on it. Test checks only the "test" entries of a patch against a
 * document. Empty or null input text is treated as "{}" throughout, and failed lookups are logged
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Json.NET honours the DataContract attributes, so a serialized record has exactly the members
    /// op, path and value; a remove carries a null value.
    /// </summary>
    [DataContract]
    class JsonPatch
    {
        [DataMember] public string op;
        [DataMember] public string path;
        [DataMember] public JToken value;

        [JsonConstructor]
        private JsonPatch( string _op, string _path, JToken _value )
        {
            op = _op;
            path = _path;
            value = _value;
        }

        /// <summary>
        /// Compares pairs by key alone, so Except in GeneratePatch yields keys present on one side
        /// only, whatever their values.
        /// </summary>
        class KeyCheck : IEqualityComparer<KeyValuePair<string, JToken>>
        {
            public bool Equals(
               KeyValuePair<string, JToken> x, KeyValuePair<string, JToken> y )
            {
                return x.Key.Equals( y.Key );
            }

            public int GetHashCode( KeyValuePair<string, JToken> obj )
            {
                return obj.Key.GetHashCode();
            }
        }

        private static KeyCheck CheckKey = new KeyCheck();

        /// <summary>
        /// A non-blank parent gets a leading slash and a separator before a child, but a child with
        /// no parent is returned bare: AddToPath("", "name") gives "name", AddToPath("name", "0")
        /// gives "/name/0", AddToPath("/a") gives "/a", and two blanks give "". Top-level keys
        /// therefore come out without a slash; GetParent still resolves them to the root.
        /// </summary>
        private static string AddToPath( string _parent, string _child = null )
        {
            string returnPath = "";
            if( string.IsNullOrWhiteSpace( _parent ) && string.IsNullOrWhiteSpace( _child ) )
            {
                return returnPath;
            }
            if( false == string.IsNullOrWhiteSpace( _parent ) )
            {
                if( true == _parent.StartsWith( "/" ) )
                {
                    returnPath = _parent;
                }
                else
                {
                    returnPath = "/" + _parent;
                }
                if( false == string.IsNullOrWhiteSpace( _child ) )
                {
                    returnPath += "/";
                }
            }
            if( false == string.IsNullOrWhiteSpace( _child ) )
            {
                returnPath += _child;
            }

            return returnPath;
        }

        /// <summary>
        /// Example: {"a":1,"b":2} against {"b":3,"c":4} yields a remove at "a", an add at "c" with
        /// 4, then a replace at "/b" with 3, following the order GeneratePatch yields them in.
        /// </summary>
        public static string Create( string _lhs, string _rhs )
        {
            if( string.IsNullOrEmpty( _lhs ) ) _lhs = "{}";
            if( string.IsNullOrEmpty( _rhs ) ) _rhs = "{}";
            JToken lhj = JToken.Parse( _lhs );
            JToken rhj = JToken.Parse( _rhs );
            string patch = JsonConvert.SerializeObject( GeneratePatch( lhj, rhj ) );
            return patch;
        }

        /// <summary>
        /// Lazily yields edits turning _lhs into _rhs, with _path the location of both tokens.
        /// Differing token types, such as an object against an array or an integer against a float,
        /// replace the whole subtree at that location without looking inside.
        /// </summary>
        private static IEnumerable<JsonPatch> GeneratePatch( JToken _lhs, JToken _rhs, string _path = "" )
        {
            if( _lhs.Type != _rhs.Type )
            {
                yield return new JsonPatch( "replace", AddToPath( _path ), _rhs );
                yield break;
            }

            switch( _lhs.Type )
            {
                case JTokenType.Object:
                    {
                        // Keys are sorted so removes, adds and recursion into shared keys each
                        // come out in key order; all removes are yielded before any add, and both
                        // before nested changes.
                        var left = ( (IDictionary<string, JToken>)_lhs ).OrderBy( p => p.Key );
                        var right = ( (IDictionary<string, JToken>)_rhs ).OrderBy( p => p.Key );

                        // Get all keys on the left hand side but not on the right hand side
                        var missingFromRight = left.Except( right, CheckKey );
                        foreach( var item in missingFromRight )
                        {
                            yield return new JsonPatch( "remove", AddToPath( _path, item.Key ), null );
                        }

                        var missingFromLeft = right.Except( left, CheckKey );
                        foreach( var item in missingFromLeft )
                        {
                            yield return new JsonPatch( "add", AddToPath( _path, item.Key ), item.Value );
                        }

                        // Shared keys recurse with the child's path, so nested differences become
                        // fine-grained edits rather than one replace of the object.
                        var intersect =
                            from key in left.Select( x => x.Key )
                            .Intersect( right.Select( y => y.Key ) )
                            select new { Key = key, left = _lhs[key], right = _rhs[key] };

                        foreach( var item in intersect )
                        {
                            foreach( var patch in GeneratePatch( item.left, item.right, AddToPath( _path, item.Key ) ) )
                            {
                                yield return patch;
                            }
                        }

                        yield break;
                    }
                case JTokenType.Array:
                    {
                        var left = _lhs.Children().ToArray();
                        var right = _rhs.Children().ToArray();

                        var lCount = left.Length;
                        var rCount = right.Length;

                        // Arrays are compared by position, not by content: an element inserted at
                        // the front shows up as changes at every later index plus an add at the
                        // end.
                        for( int i = 0; i < lCount; i++ )
                        {
                            var lValue = left[ i ];
                            if( i >= rCount )
                            {
                                // Every surplus element is removed at index rCount rather than i,
                                // since applying each removal shifts the next surplus element into
                                // that slot: left length 5 and right length 3 give two removes at
                                // ".../3".
                                yield return new JsonPatch( "remove", AddToPath( _path, rCount.ToString() ), null );
                            }
                            else
                            {
                                var rValue = right[ i ];
                                foreach( var patch in GeneratePatch( lValue, rValue, AddToPath( _path, i.ToString() ) ) )
                                {
                                    yield return patch;
                                }
                            }
                        }

                        // Extra right-hand elements are added at their own indices in ascending
                        // order, each landing at the current end of the array.
                        for( int i = 0; i < rCount; i++ )
                        {
                            var rValue = right[ i ];
                            if( i >= lCount )
                            {
                                yield return new JsonPatch( "add", AddToPath( _path, i.ToString() ), rValue );
                            }
                        }

                        yield break;
                    }
                default:
                    {
                        // Scalars, including null, compare by their text form; equal text yields
                        // nothing.
                        if( _lhs.ToString() == _rhs.ToString() )
                        {
                            yield break;
                        }
                        yield return new JsonPatch( "replace", AddToPath( _path ), _rhs );
                        yield break;
                    }
            }
        }

        /// <summary>
        /// Entries run in order against one parsed tree, so each sees the effect of earlier ones;
        /// each entry must be an object carrying op and path. Empty patch text becomes "{}", which
        /// has no children, so the target comes back re-serialized and unchanged.
        /// </summary>
        public static string Apply( string _json, string _patchData )
        {
            if( string.IsNullOrEmpty( _json ) ) _json = "{}";
            if( string.IsNullOrEmpty( _patchData ) ) _patchData = "{}";
            JToken target = JToken.Parse( _json );
            JToken[] patch = JToken.Parse( _patchData ).Children().ToArray();
            for( int i = 0, z = patch.Length; i < z; i++ )
            {
                Apply( target, patch[ i ] );
            }
            return JsonConvert.SerializeObject( target );
        }

        /// <summary>
        /// Applies one record, as produced by GeneratePatch, to a freshly parsed copy of _json and
        /// returns the result as text.
        /// </summary>
        public static string Apply( string _json, JsonPatch _patch )
        {
            if( string.IsNullOrEmpty( _json ) ) _json = "{}";
            JToken target = JToken.Parse( _json );

            Apply( target, _patch );
            return JsonConvert.SerializeObject( target );
        }

        // Handles compound parent values eg {"stuff" : {"op": "test", "path":"/thing", "value":1}} 
        private static void Apply( JToken _target, JToken _patch )
        {
            // The value read below is null when the entry has no value member.
            string op = _patch[ "op" ].ToString();
            string path = _patch[ "path" ].ToString();
            JToken parent = GetParent( _target, path );
            // The last path segment names the child inside the parent: "/a/b/c" gives "c",
            // "/list/-" gives "-", and a path without any slash is used whole.
            string lastParentKey = path.Remove( 0, path.LastIndexOf( '/' ) + 1 );
            JToken patchValue = _patch[ "value" ];

            ProcessPatch( _target, parent, op, lastParentKey, patchValue );
        }

        // Has no compound parent values, SHOULD NOT HAVE OP TEST IN PATCH, TEST SHOULD ONLY APPLY ON A TREE.
        private static void Apply( JToken _target, JsonPatch _patch )
        {
            string path = _patch.path;
            JToken parent = GetParent( _target, path );
            string lastParentKey = path.Remove( 0, path.LastIndexOf( '/' ) + 1 );

            ProcessPatch( _target, parent, _patch.op, lastParentKey, _patch.value );
        }

        /// <summary>
        /// Edits _parent, the container GetParent found, at _childKey; array indices are parsed
        /// from _childKey. Unknown op names, including "test", fall to default and change nothing.
        /// </summary>
        private static void ProcessPatch( JToken _target, JToken _parent, string _op, string _childKey, JToken _value )
        {
            switch( _op )
            {
                case "add":
                    {
                        switch( _parent.Type )
                        {
                            case JTokenType.Object:
                                {
                                    JToken child = _parent[ _childKey ];
                                    if( null == child)
                                    {
                                        ( _parent as JObject ).Add( _childKey, _value );
                                    }
                                    else
                                    {
                                        // An add on an existing key replaces its value in place,
                                        // so the key keeps its position.
                                        child.Replace( _value );
                                    }
                                    break;
                                }
                            case JTokenType.Array:
                                {
                                    // Array add inserts before the element at index, so [a,b,c]
                                    // with x added at index 1 becomes [a,x,b,c]; "-" or any index
                                    // at or past the end appends.
                                    int index = 0;
                                    JToken[] array = _parent.Children().ToArray();
                                    if( false == int.TryParse( _childKey, out index ) )
                                    {
                                        if( "-" == _childKey )
                                        {
                                            index = array.Length;
                                        }
                                        else
                                        {
                                            // An unusable key breaks into an attached debugger,
                                            // logs to the console and leaves the target unchanged.
                                            // Every failed lookup below behaves the same way.
                                            if( System.Diagnostics.Debugger.IsAttached )
                                                System.Diagnostics.Debugger.Break();
                                            System.Console.WriteLine( "add array index invalid in patch data: " + _childKey );
                                            break;
                                        }
                                    }

                                    if( index >= array.Length )
                                    {
                                        ( _parent as JContainer ).Add( _value );
                                        break;
                                    }

                                    array[ index ].AddBeforeSelf( _value );
                                    break;
                                }
                        }
                        break;
                    }
                case "remove":
                    {
                        switch( _parent.Type )
                        {
                            case JTokenType.Object:
                                {
                                    JToken child = _parent[ _childKey ];
                                    if( null == child )
                                    {
                                        if( System.Diagnostics.Debugger.IsAttached )
                                            System.Diagnostics.Debugger.Break();
                                        System.Console.WriteLine( "remove key not on parent: " + _childKey );
                                        break;
                                    }
                                    // child is the value, so its Parent is the JProperty; removing
                                    // that takes key and value out of the object together.
                                    child.Parent.Remove();
                                    break;
                                }
                            case JTokenType.Array:
                                {
                                    int index = 0;
                                    JToken[] array = _parent.Children().ToArray();
                                    if( false == int.TryParse( _childKey, out index ) )
                                    {
                                        if( System.Diagnostics.Debugger.IsAttached )
                                            System.Diagnostics.Debugger.Break();
                                        System.Console.WriteLine( "remove array index invalid in patch data: " + _childKey );
                                        break;
                                    }

                                    // Indices at or past the end are rejected here, unlike add,
                                    // which appends in that case.
                                    if( index >= array.Length )
                                    {
                                        if( System.Diagnostics.Debugger.IsAttached )
                                            System.Diagnostics.Debugger.Break();
                                        System.Console.WriteLine( "remove index greater than child count: " + _childKey );
                                        break;
                                    }

                                    array[index].Remove();
                                    break;
                                }
                        }

                        break;
                    }
                case "replace":
                    {
                        switch( _parent.Type )
                        {
                            case JTokenType.Object:
                                {
                                    JToken child = _parent[ _childKey ];
                                    if( null == child )
                                    {
                                        if( System.Diagnostics.Debugger.IsAttached )
                                            System.Diagnostics.Debugger.Break();
                                        System.Console.WriteLine( "replace key not on parent: " + _childKey );
                                        break;
                                    }
                                    child.Replace( _value );
                                    break;
                                }
                            case JTokenType.Array:
                                {
                                    int index = 0;
                                    JToken[] array = _parent.Children().ToArray();
                                    if( false == int.TryParse( _childKey, out index ) )
                                    {
                                        if( System.Diagnostics.Debugger.IsAttached )
                                            System.Diagnostics.Debugger.Break();
                                        System.Console.WriteLine( "replace array index invalid in patch data: " + _childKey );
                                        break;
                                    }

                                    if( index >= array.Length )
                                    {
                                        if( System.Diagnostics.Debugger.IsAttached )
                                            System.Diagnostics.Debugger.Break();
                                        System.Console.WriteLine( "replace index greater than child count: " + _childKey );
                                        break;
                                    }
                                    array[index].Replace( _value );
                                    break;
                                }
                        }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Compares by text form: the value at the path must print the same as the entry's value,
        /// so key order inside nested objects matters. An unusable array index logs and falls
        /// through to return false.
        /// </summary>
        private static bool Test( JToken _target, JToken _patch )
        {
            string op = _patch[ "op" ].ToString();
            if( "test" != op )
                return false; // Not a test should never happen.
            string path = _patch[ "path" ].ToString();
            JToken parent = GetParent( _target, path );
            string lastParentKey = path.Remove( 0, path.LastIndexOf( '/' ) + 1 );
            JToken patchValue = _patch[ "value" ];

            switch( parent.Type )
            {
                case JTokenType.Object:
                    {
                        return parent[ lastParentKey ].ToString() == patchValue.ToString();
                    }
                case JTokenType.Array:
                    {
                        int index = 0;
                        JToken[] array = parent.Children().ToArray();
                        if( false == int.TryParse( lastParentKey, out index ) )
                        {
                            if( System.Diagnostics.Debugger.IsAttached )
                                System.Diagnostics.Debugger.Break();
                            System.Console.WriteLine( "test array index invalid in patch data: " + lastParentKey );
                            break;
                        }

                        if( index >= array.Length )
                        {
                            if( System.Diagnostics.Debugger.IsAttached )
                                System.Diagnostics.Debugger.Break();
                            System.Console.WriteLine( "test index greater than child count: " + lastParentKey );
                            break;
                        }
                        return array[index].ToString() == patchValue.ToString();
                    }
            }

            return false;
        }

        /// <summary>
        /// Only entries whose op is "test" are checked, in order, stopping at the first mismatch;
        /// other entries are skipped, and a patch with no test entries returns true, as does empty
        /// patch text.
        /// </summary>
        public static bool Test( string _json, string _patch )
        {
            if( string.IsNullOrEmpty( _json ) ) _json = "{}";
            if( string.IsNullOrEmpty( _patch ) ) _patch = "{}";
            JToken target = JToken.Parse( _json );
            JToken patch = JToken.Parse( _patch );

            JsonSerializer serializer = JsonSerializer.CreateDefault();

            JToken[] operations = patch.Children().ToArray();
            for( int i = 0, z = operations.Length; i < z; i++ )
            {
                JToken operation = operations.ElementAt( i );
                if( "test" == operation["op"].ToString() )
                {
                    if( false == Test( target, operation ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The last segment is blanked first so the walk stops one level short: "/a/b/c" splits to
        /// "", "a", "b", "c" and visits "", "a", "b", "". A missing object key leaves the walk
        /// where it is and carries on, and an unparseable or too large array index stops it, so the
        /// result is the deepest existing ancestor rather than an error.
        /// </summary>
        private static JToken GetParent( JToken _target, string _path )
        {
            string[] parts = _path.Split( '/' );
            JToken returnToken = _target;
            parts[ parts.Length - 1 ] = "";
            foreach( string part in parts )
            {
                JToken tempToken;
                if( JTokenType.Array == returnToken.Type )
                {
                    int index = 0;
                    if( false == int.TryParse( part, out index ) )
                    {
                        return returnToken;
                    }

                    if( index >= returnToken.Children().Count() )
                    {
                        return returnToken; // Can't find, just return parent.
                    }
                    tempToken = returnToken.ElementAt( index );
                }
                else
                {
                    tempToken = returnToken[part];
                }
                if( null != tempToken )
                {
                    returnToken = tempToken;
                }
            }
            return returnToken;
        }
    }
}
