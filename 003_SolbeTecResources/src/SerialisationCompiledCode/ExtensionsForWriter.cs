/*
 * Supplies the writer-side hooks that mirror the reader. The GetSymbolicLink overloads turn
 * resource references, single or in lists, into the link types that the reader's Resolve overloads
 * take back. ExtendedWriteBodyFields hands an object to a writer registered for its exact runtime
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GMSCLibrary;
using GMSCJsonLibrary;
using SolbeTec.Resources;
using SolbeTec.Resources.FastSerialisation;

namespace SerialisationCompiledCode;

public static class ExtensionsForWriter
{
    /// <summary>
    /// Builds one ResourceSymbolicLink per list entry, each tied to the file's root node, in the
    /// list's order.
    /// </summary>
    public static void GetSymbolicLink<T>(Object fileRootNode, List<T> listOfResources, out List<ResourceSymbolicLink> result)
        where T : ResourceBase
    {
        result = listOfResources.Select(resourceBase => new ResourceSymbolicLink(fileRootNode, resourceBase)).ToList();
    }


    /// <summary>
    /// Same as the list overload, but reads from a ResourceList.
    /// </summary>
    public static void GetSymbolicLink<T>(Object fileRootNode, ResourceList<T> resourceList, out List<ResourceSymbolicLink> result)
        where T : ResourceBase
    {
        result = resourceList.Select(resourceBase => new ResourceSymbolicLink(fileRootNode, resourceBase)).ToList();
    }


    public static void GetSymbolicLink(Object fileRootNode,
                                       ResourceBase resourceBase,
                                       out ResourceSymbolicLink result)
    {
        result = new ResourceSymbolicLink(fileRootNode, resourceBase);
    }



    /// <summary>
    /// Folder, texture group and audio group links are built from the resource alone, and
    /// fileRootNode is not used for them.
    /// </summary>
    public static void GetSymbolicLink(Object fileRootNode,
                                       ResourceBase resourceBase,
                                       out FolderSymbolicLink result)
    {
        result = new FolderSymbolicLink(resourceBase);
    }



    public static void GetSymbolicLink(Object fileRootNode,
                                       ResourceBase resourceBase,
                                       out TextureGroupsSymbolicLink result)
    {
        result = new TextureGroupsSymbolicLink(resourceBase);
    }



    public static void GetSymbolicLink(Object fileRootNode,
                                       ResourceBase resourceBase,
                                       out AudioGroupsSymbolicLink result)
    {
        result = new AudioGroupsSymbolicLink(resourceBase);
    }

    


    public delegate void ExtendedWriterFunction(Object source, GMSCJsonWriter wtr);

    /// <summary>
    /// Keyed by exact runtime type, so a writer registered for a base class is not found for
    /// instances of derived classes.
    /// </summary>
    public static Dictionary<Type, ExtendedWriterFunction> ExtendedWriterFunctions = new Dictionary<Type, ExtendedWriterFunction>();

    /// <summary>
    /// Returns true after the registered writer has written the body. It returns false when no
    /// writer matches the type, and then nothing has been written.
    /// </summary>
    public static bool ExtendedWriteBodyFields(Object source, GMSCJsonWriter wtr)
    {
        Type type = source.GetType();
        bool success = ExtendedWriterFunctions.TryGetValue(type, out var extendedWriterFunction);
        
        if (success)
        {
            extendedWriterFunction(source, wtr);
            return true;
        }

        return false;
    }
}
