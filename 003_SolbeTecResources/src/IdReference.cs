/*
 * Points to a resource either directly or by a name and path read from JSON. The first access to
 * resource resolves it through ProjectInfo.FindResource and caches the result. Equality is by
 * resolved identity: two references are equal when they are the same reference or resolve to the
 * same resource object.
 */
using System;
using System.Runtime.Serialization;
using System.Diagnostics;
using Newtonsoft.Json;

namespace SolbeTec.Resources
{
    [DataContract]
    [DebuggerDisplay("{name} - {type.ToString()} ({hostedPath})")]
    public sealed class IdReference : IEquatable<IdReference>
    {
        public readonly string      loadedName;
        public readonly string      loadedPath;

        private ResourceBase        mResource;
        /// <summary>
        /// A blank name or path, or a failed lookup, returns null without caching, so a later
        /// access tries the lookup again.
        /// </summary>
        public ResourceBase         resource
        {
            get
            {
                if(null == mResource)
                {
                    if (string.IsNullOrWhiteSpace(loadedName) || string.IsNullOrWhiteSpace(loadedPath) )
                    {
                        return null;
                    }
                    
                    var res         = ProjectInfo.FindResource(loadedName, loadedPath);
                    if(null == res)
                    {
                        // shouldn't reach here
                        return null;
                    }

                    mResource       = res;
                }

                return mResource;
            }
        }

        public string name => ToString();
        public Type type => resource?.GetType();
        public T adapter<T>() where T : ResourceAdapter => resource?.adapter<T>();

        public bool isLoaded()
        {
            return null != this.resource;
        }

        internal IdReference(ResourceBase _res)
        {
            this.mResource       = _res;
        }
        /// <summary>
        /// Builds an unresolved reference; the setter from GetFastSerialisationSetter lets a loader
        /// store the resource directly and skip the lookup. A value that is not a ResourceBase
        /// makes the cast throw.
        /// </summary>
        public static IdReference ConstructForFastSerialisation(string name, string path)
        {
            return new IdReference(name, path);
        }
        public Action<object> GetFastSerialisationSetter()
        {
            return (obj) => this.mResource = (ResourceBase)obj;
        }


        [JsonConstructor]
        internal IdReference(string name, string path)
        {
            // Backslashes become forward slashes so lookups see one separator style; a null path
            // becomes empty, which resource treats as unresolvable.
            path                = path?.Replace('\\', '/') ?? "";

            this.loadedName      = name;
            this.loadedPath      = path;
            this.mResource       = null;
        }

        public static explicit operator IdReference(ResourceBase _res) => _res?.id;
        public static bool operator ==(IdReference lhs, IdReference rhs)
        {
            if ((object)lhs == (object)rhs)
            {
                return true;
            }

            // If left hand side is null...
            if ((object)lhs == null)
            {
                // No match
                return false;
            }

            if ((object)rhs == null)
            {
                return false;
            }
            // Return true if the fields match:
            return lhs.Equals(rhs);
        }
        public static bool operator !=(IdReference lhs, IdReference rhs)
        {
            return !(lhs == rhs);
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as IdReference);
        }
        public override int GetHashCode()
        {
            // Only an already cached resource contributes to the hash; unresolved references hash
            // to 0.
            return null != mResource ? mResource.GetHashCode() : 0;
        }
        public bool Equals(IdReference _rhs)
        {
            if (null == _rhs)
            {
                return false;
            }

            if ((object)this == (object)_rhs)
            {
                return true;
            }

            // Both sides are forced to resolve here, so two unresolved references with identical
            // name and path still compare unequal.
            if(null == resource)
            {
                return false;
            }
            if (null == _rhs.resource)
            {
                return false;
            }
            if ((object)resource == (object)_rhs.resource)
            {
                return true;
            }

            return false;
        }
        public override string ToString()
        {
            // Prefers the resolved resource's current name, falling back to the name read from
            // JSON.
            return mResource?.name ?? loadedName;
        }
    }
}
