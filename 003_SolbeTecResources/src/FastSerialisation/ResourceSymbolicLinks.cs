using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using GMSCLibrary;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;

namespace SolbeTec.Resources.FastSerialisation
{
    // Only literal file names and relative directory file names (dir hierarchy).  Do not store ids.
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    [GMSCNotifyCreated]
    [DebuggerDisplay("{DebugBrowserSummary,nq}")]
    public struct ResourceSymbolicLink : IEquatable<ResourceSymbolicLink>
    {
        /// <summary>
        /// Backing store for link; space characters are always stripped from it by the setter.
        /// </summary>
        private string? mLink;
        [DataMember] public string path;
        [DataMember] public string name;

        [DataMember]
        public string? link
        {
            get => mLink;
            set 
            {
                // Stripping happens on every assignment, deserialisation included, so "a b" is
                // stored as "ab" and compares equal to it.
                if (value != null && value.Contains(' '))
                {
                    // Strip the space characters so they don't end up in filenames, etc..
                    mLink = value.Replace(" ", string.Empty);
                }
                else
                {
                    mLink = value;
                }
            }
        }


        /// <summary>
        /// Follows the ShouldSerialize naming pattern, so link is left out when it is null or
        /// empty.
        /// </summary>
        public bool ShouldSerializelink()
        {
            return !string.IsNullOrEmpty(link);
        }

        /// <summary>
        /// True for the parameterless constructor and default(ResourceSymbolicLink); link is not
        /// checked.
        /// </summary>
        public bool IsNull
        {
            get { return name == null && path == null; }
        }


        public string UIString
        {
            get
            {
                // When link is blank the result is "path : name"; otherwise it reads "link path :
                // name".
                if (string.IsNullOrWhiteSpace(link))
                {
                    return path + " : " + name;
                }

                return $"{link} {path} : {name}";
            }
        }


        public ResourceSymbolicLink()
        {
            mLink = null;
            path = null!;
            name = null!;
            // make a non-usable link.
        }


        /// <summary>
        /// Stores the target's name and hosted file path; link is set only when the target belongs
        /// to a different project that has a package id and version.
        /// </summary>
        public ResourceSymbolicLink(object fileRootNode, ResourceBase targetObject)
        {
            mLink = null;
            path = null!;
            name = null!;

            if (fileRootNode is ResourceBase hostingResource)
            {
                // Both resources need a project, because links are told apart by comparing project
                // instances.
                var thisProject = hostingResource.project ?? throw new YYPLinkerException($"Link-hosting resource '{hostingResource.name}' is not linked to its GMProject object");

                var targetProject = targetObject.project ?? throw new YYPLinkerException($"{hostingResource.FullPath()}: Target resource '{targetObject.name}' is not linked to its GMProject object");
                // Within one project link stays empty, so ShouldSerializelink leaves it out.
                var link = string.Empty;

                // Projects are compared by reference, so two separately loaded instances of the
                // same project count as different.
                if (!ReferenceEquals(thisProject , targetProject))
                {
                    // Links into another project carry that project's package id and version.
                    if (targetProject.PackageIdAndVersion != null) link = targetProject.PackageIdAndVersion.Serialisation;
                }

                this.name = targetObject.name;
                this.path = targetObject.GetHostedFilePath();
                this.link = link;
            }
            else
            {
                // Any object that is not a ResourceBase is rejected, and null gets its own
                // message.
                if (fileRootNode != null) throw new Exception("ResourceSymbolicLink should be used with ResourceBase class only.");

                throw new Exception("fileRootNode should not be null");
            }
        }


        public bool Equals(ResourceSymbolicLink other)
        {
            // Ordinal comparison of all three members; null and empty link are not equal here even
            // though both are left out of serialisation.
            return string.Equals(link, other.link) && string.Equals(path, other.path) && string.Equals(name, other.name);
        }

        public override bool Equals(object? obj)
        {
            if (obj is ResourceSymbolicLink other)
            {
                return Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combines the hashes in the order link, path, name with 17 and 23, matching the
            // members that Equals compares.
            return ((17 * 23 + (link?.GetHashCode() ?? 0))
                * 23 + (path?.GetHashCode() ?? 0))
                * 23 + (name?.GetHashCode() ?? 0);
        }


        public static bool operator == (ResourceSymbolicLink left, ResourceSymbolicLink right)
        {
            return left.Equals(right);
        }

        public static bool operator != (ResourceSymbolicLink left, ResourceSymbolicLink right)
        {
            return !left.Equals(right);
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string DebugBrowserSummary => UIString;
    }



    // Only literal folder names and relative directory paths (dir hierarchy).  Do not store ids.
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    public struct FolderSymbolicLink
    {
        [DataMember] public string name;
        [DataMember] public string path;


        public bool IsNull
        {
            get { return name == null && path == null; }
        }


        public string UIString
        {
            get { return $"{{ GMProject.Folders path={path}, name={name} }}"; }
        }


        /// <summary>
        /// Both members null makes IsNull true.
        /// </summary>
        public FolderSymbolicLink()
        {
            name = null!;
            path = null!;
            // make a non-usable link.
        }


        /// <summary>
        /// Only name and hosted path are stored, keeping the link free of ids.
        /// </summary>
        public FolderSymbolicLink(ResourceBase resource)
        {
            name = null!;
            path = null!;
            this.name = resource.name;
            this.path = resource.GetHostedFilePath();
        }
    }



    // Only literal audio group names and relative directory paths (dir hierarchy).  Do not store ids.
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    public struct AudioGroupsSymbolicLink
    {
        [DataMember] public string name;
        [DataMember] public string path;


        public bool IsNull
        {
            get { return name == null && path == null; }
        }


        public string UIString
        {
            get { return $"{{ GMProject.AudioGroups path={path}, name={name} }}"; }
        }


        public AudioGroupsSymbolicLink()
        {
            name = null!;
            path = null!;
            // make a non-usable link.
        }


        /// <summary>
        /// Only name and hosted path are stored, keeping the link free of ids.
        /// </summary>
        public AudioGroupsSymbolicLink(ResourceBase resource)
        {
            name = null!;
            path = null!;
            this.name = resource.name;
            this.path = resource.GetHostedFilePath();
        }
    }



    // Only literal texture group names and relative directory paths (dir hierarchy).  Do not store ids.
    [DataContract] // utilisation of FastSerialisation tech (as supercedes YYPSerializer tech). So these objects & their relative members must now be marked DataContract or DataMember.
    public struct TextureGroupsSymbolicLink
    {
        [DataMember] public string name;
        [DataMember] public string path;


        public bool IsNull
        {
            get { return name == null && path == null; }
        }


        public string UIString
        {
            get { return $"{{ GMProject.TextureGroups path={path}, name={name} }}"; }
        }


        public TextureGroupsSymbolicLink()
        {
            name = null!;
            path = null!;
            // make a non-usable link.
        }


        /// <summary>
        /// Only name and hosted path are stored, keeping the link free of ids.
        /// </summary>
        public TextureGroupsSymbolicLink(ResourceBase resource)
        {
            name = null!;
            path = null!;
            this.name = resource.name;
            this.path = resource.GetHostedFilePath();
        }
    }
}
