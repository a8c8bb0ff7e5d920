/*
 * Identifies a value inside a resource as an anchor ResourceBase plus a breadcrumb path of
 * property names and list indices joined by '/', and only those two fields are serialised. The
 * IChangeable constructor builds the path by walking Owner links upward until it reaches a
 * ResourceBase. The ResourceBase constructor instead searches the anchor's properties downward for
 * the target resource. GetObject walks the breadcrumbs from the anchor, stopping before the last
 * crumb, and caches the object that holds the final member; GetProperty, GetField and GetListIndex
 * then resolve that last crumb against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;
using Newtonsoft.Json;

namespace SolbeTec.Resources
{
    [DataContract]
    public class ResourceLocator
    {
        public const char SEPARATOR = '/';

        [DataMember]
        private readonly ResourceBase Anchor;
        [DataMember]
        private readonly string Breadcrumbs;
        /// <summary>
        /// Cache behind GetObject; it is not a data member, so a deserialised locator rebuilds it
        /// on first use, while constructors may preset it.
        /// </summary>
        private object Object;

        /// <summary>
        /// Gets the name of the anchor so recipient can determine whether it's a room editor or whatever.
        /// </summary>
        public string GetAnchorName()
        {
            return Anchor.name;
        }

        internal ResourceBase GetAnchor()
        {
            return Anchor;
        }

        /// <summary>
        /// Climbs the parent chain from the anchor, stopping at the project, at null, or below a
        /// container that has children but no sub-resources. Example: a channel whose parent is a
        /// curve moves up to the curve, because a curve has no children; if the curve's parent is
        /// the project, the curve is returned.
        /// </summary>
        public ResourceBase GetResource()
        {
            ResourceBase res = Anchor;
            while (res.parent != res.project && res.parent != null)
            {
                IResourceContainer parent = res.parent as IResourceContainer;
                if ((parent != null) && parent.ContainsChildren() && !parent.ContainsSubResources())
                {
                    break;
                }

                res = res.parent;
            }
            return res;
        }

        public string GetPropertyName()
        {
            return Breadcrumbs;
        }

        public object GetObject()
        {
            if (Object == null)
            {
                // The last crumb is dropped, so "channels/2/colour" walks "channels" and then "2"
                // and yields channel 2, leaving "colour" for GetProperty. Empty breadcrumbs yield
                // the anchor itself, and Breadcrumbs must be non-null here.
                string[] Crumbs = Breadcrumbs.Split(SEPARATOR);
                Array.Resize(ref Crumbs, Crumbs.Length - 1);
                object result = Anchor;
                Type resultType = result.GetType();
                int idx = 0;
                foreach (var b in Crumbs)
                {
                    // A numeric crumb is a position in enumeration order; if the index is past the
                    // end, result stays on the collection itself.
                    if (int.TryParse(b, out idx))
                    {
                        var enu = (result as IEnumerable).GetEnumerator();
                        while (enu.MoveNext())
                        {
                            if (idx == 0) // sudo public indexer, 0 will have to do.
                            {
                                result = enu.Current;
                                break;
                            }
                            idx--;
                        }
                    }
                    else
                    {
                        // Looks up a public property first and then a public field; if the name
                        // matches neither, the walk continues from the same object.
                        var prop = resultType.GetProperty(b);
                        if (prop != null)
                        {
                            result = prop.GetValue(result);
                        }
                        else
                        {
                            var field = resultType.GetField(b);
                            if (field != null)
                            {
                                result = field.GetValue(result);
                            }
                        }
                    }
                    resultType = result.GetType();
                }
                Object = result;
            }

            return Object;
        }

        /// <summary>
        /// Returns only the final crumb, e.g. "colour" for "channels/2/colour", or the whole string
        /// when there is no separator.
        /// </summary>
        public string GetPropName()
        {
            string[] Crumbs = Breadcrumbs?.Split(SEPARATOR);
            if (Crumbs == null || Crumbs.Length == 0) return "";

            string crumb = Crumbs[Crumbs.Length - 1];

            return crumb;
        }

        /// <summary>
        /// Resolves the final crumb as a public or non-public instance property on the object from
        /// GetObject; returns null when there is no object, the crumb is blank or no such property
        /// exists.
        /// </summary>
        public Tuple<object, PropertyInfo> GetProperty()
        {
            object obj = GetObject();

            if (obj == null) return null;

            string[] Crumbs = Breadcrumbs?.Split(SEPARATOR);

            string crumb = Crumbs != null && Crumbs.Length != 0 ? Crumbs[Crumbs.Length - 1] : "";

            if (!String.IsNullOrWhiteSpace(crumb))
            {
                Type objType = obj.GetType();
                var property = objType.GetProperty(crumb, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null) return null;

                return new Tuple<object, PropertyInfo>(obj, property);
            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetProperty but for fields, so callers can try one and then the other.
        /// </summary>
        public Tuple<object, FieldInfo> GetField()
        {
            object obj = GetObject();

            if (obj == null) return null;

            string[] Crumbs = Breadcrumbs?.Split(SEPARATOR);

            string crumb = Crumbs != null && Crumbs.Length != 0? Crumbs[Crumbs.Length - 1]:"";

            if (!String.IsNullOrWhiteSpace(crumb))
            {
                Type objType = obj.GetType();
                var field = objType.GetField(crumb, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) return null;

                return new Tuple<object, FieldInfo>(obj, field);
            }

            return null;
        }

        /// <summary>
        /// For a path such as "channels/2", GetObject yields the channels list and this returns
        /// that list with index 2; the index is not range-checked against the list.
        /// </summary>
        public Tuple<IList, int> GetListIndex()
        {
            IList list = GetObject() as IList;

            if (list == null) return null;

            string[] breadcrumbs = Breadcrumbs?.Split(SEPARATOR);
            string crumb = breadcrumbs != null && breadcrumbs.Length != 0 ? breadcrumbs[breadcrumbs.Length - 1] : "";
            if (!String.IsNullOrWhiteSpace(crumb))
            {
                int idx = 0;
                if (int.TryParse(crumb, out idx))
                {
                    return new Tuple<IList, int>(list, idx);
                }
            }

            return null;
        }

        /// <summary>
        /// Lets Json.NET create an empty instance and then fill the readonly data members.
        /// </summary>
        [JsonConstructor]
        private ResourceLocator()
        {
        }

        /// <summary>
        /// When the object is itself a ResourceBase it becomes the anchor and _property is taken as
        /// the breadcrumbs as given; the object is cached only when _anchorObject is true.
        /// </summary>
        public ResourceLocator(IChangeable _object, string _property = "", bool _anchorObject=true)
        {
            this.Anchor = _object as ResourceBase;
            if (Anchor != null)
            {
                Breadcrumbs = _property;
                Object = _anchorObject?_object:null;
                return;
            }

            IChangeable parent = _object != null ? _object.Owner : null;
            this.Object = _object;
            object current = _object;
            this.Breadcrumbs = _property;
            string property = _property;
            // Each step prepends one crumb for the current object as seen from its owner. Example:
            // if a point's Owner is a channel's points list, the list adds "3" (the point's
            // position) to give "3/x"; the channel then matches the list through its "points"
            // property, giving "points/3/x" with the channel as anchor.
            while (parent != null)
            {
                // The anchor is overwritten at every step, so if no owner's property matches, it
                // ends as the last owner examined cast to ResourceBase, possibly null.
                Anchor = parent as ResourceBase;
                if (Anchor != null)
                {
                    PropertyInfo[] properties = parent.GetType().GetProperties();
                    foreach (PropertyInfo pInfo in properties)
                    {
                        object pObject = pInfo.GetValue(parent);
                        // The operands are typed as object, so this is a reference comparison; a
                        // property holding an equal copy does not match.
                        if (pObject == current)
                        {
                            property = pInfo.Name + (!string.IsNullOrWhiteSpace(property) ? SEPARATOR.ToString() + property : "");
                            Breadcrumbs = property;
                            return;
                        }
                    }
                }

                if (parent is IEnumerable)
                {
                    var enu = (parent as IEnumerable).GetEnumerator();
                    int idx = 0;
                    while (enu.MoveNext())
                    {
                        if (current == enu.Current)
                        {
                            // If current is not found while enumerating, no index crumb is added
                            // for this step.
                            property = idx.ToString() + (!string.IsNullOrWhiteSpace(property) ? SEPARATOR.ToString() + property : "");
                            break;
                        }
                        idx++;
                    }
                }
                else
                {
                    // An owner that is neither a matching resource nor enumerable contributes its
                    // type name as the crumb.
                    property = parent.GetType().Name + (!string.IsNullOrWhiteSpace(property) ? SEPARATOR.ToString() + property : "");
                }
                current = parent;
                parent = parent.Owner;
            }
        }

        public ResourceLocator(IChangeable _object, ResourceBase _property)
        {
            this.Anchor = FindAnchor(_object as ResourceBase);
            this.Object = _object;
            bool found = false;
            // If the search fails, the top-level trail "" is returned, so Breadcrumbs becomes
            // empty and GetObject yields the anchor.
            this.Breadcrumbs = FindResource(Anchor, _property, out found, new List<object>() { Anchor }, "");
        }

        private ResourceBase FindAnchor(ResourceBase _object)
        {
            // Climbs until the parent is null, a folder or the project; a channel inside a curve
            // whose parent is a folder anchors on the curve.
            if (_object?.parent == null || _object?.parent is GMFolder || _object?.parent is GMProject)
            {
                return _object;
            }

            return FindAnchor(_object?.parent);
        }

        /// <summary>
        /// Recursion. Don't approach unless you can guarantee fixed size data types.
        /// </summary>
        private string FindResource(object _object, ResourceBase _property, out bool _isFound, List<object> _callstack, string _trail = "")
        {
            PropertyInfo[] properties = _object?.GetType().GetProperties();
            var ignoreParent = _object as ResourceBase;
            if (properties != null)
            {
                foreach (PropertyInfo pInfo in properties)
                {
                    // Primary check
                    if (typeof(ResourceBase).IsAssignableFrom(pInfo.PropertyType))
                    {
                        object pObject = pInfo.GetValue(_object);
                        // This compares the property value with the target, not _object itself, so
                        // a match is always reported through a named property.
                        if (_property == (pObject as ResourceBase))
                        {
                            _isFound = true;
                            return (!string.IsNullOrWhiteSpace(_trail) ? _trail + SEPARATOR : "") + pInfo.Name;
                        }
                    }
                }

                // Two parts so we can give priority to the top level properties
                foreach (PropertyInfo pInfo in properties)
                {
                    if (pInfo.PropertyType.IsGenericType)
                    {
                        var tryList = pInfo.GetValue(_object) as System.Collections.IEnumerable;
                        // A generic value that is not enumerable is searched like any other nested
                        // object.
                        if (tryList == null)
                        {
                            bool found = false;
                            object value = pInfo.GetValue(_object);
                            if (!_callstack.Contains(value))
                            {
                                _callstack.Add(value);
                                string result = FindResource(value, _property, out found, _callstack, ((!string.IsNullOrWhiteSpace(_trail) ? _trail + SEPARATOR : "")) + pInfo.Name);
                                _callstack.Remove(value);
                                if (found)
                                {
                                    _isFound = found;
                                    return result;
                                }
                            }
                            continue;
                        }
                        else
                        {
                            // List elements are recursed into without being pushed onto
                            // _callstack; null elements are skipped but still counted.
                            var enu = tryList?.GetEnumerator();
                            int idx = 0;
                            while (enu?.MoveNext() == true)
                            {
                                // Null elements are skipped but still counted in idx, so indices
                                // match enumeration positions the way GetObject counts them.
                                if (enu.Current == null) // reuse of idx
                                {
                                    ++idx;
                                    continue;
                                }

                                bool found = false;
                                string result = FindResource(enu.Current, _property, out found, _callstack, ((!string.IsNullOrWhiteSpace(_trail) ? _trail + SEPARATOR : "")) + pInfo.Name + SEPARATOR + idx.ToString());
                                if (found)
                                {
                                    _isFound = found;
                                    return result;
                                }
                                ++idx;
                            }
                        }
                    }
                    else if (typeof(IChangeable).IsAssignableFrom(pInfo.PropertyType))
                    {
                        bool found = false;
                        IChangeable tryObj = pInfo.GetValue(_object) as IChangeable;
                        // Skips the owning resource's parent so the search does not climb back up
                        // the tree.
                        if (tryObj != ignoreParent?.parent && !_callstack.Contains(tryObj))
                        {
                            _callstack.Add(tryObj);
                            string result = FindResource(tryObj, _property, out found, _callstack, ((!string.IsNullOrWhiteSpace(_trail) ? _trail + SEPARATOR : "")) + pInfo.Name);
                            _callstack.Remove(tryObj);
                            if (found)
                            {
                                _isFound = found;
                                return result;
                            }
                        }
                    }
                }
            }

            // On failure the incoming trail is returned with _isFound false; callers ignore the
            // text unless a match was found.
            _isFound = false;
            return _trail;
        }
    }
}
