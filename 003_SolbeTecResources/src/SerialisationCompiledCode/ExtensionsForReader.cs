/*
 * Supplies the hooks a GMSC deserialiser calls while reading a file. The Resolve overloads turn
 * symbolic links found in the JSON back into resource objects, the NotifyCreated overloads react
 * to newly built objects, and ExtendedParseBodyFields lets registered parsers handle record
 * bodies. Most hooks cast the deserialiser to YYFile to reach the file's id, path and inward
 * linker, and the resolvers also cast the user parameter to LinkerBase for lookups. Folder
 * resolution does not attach the child directly; it queues a (folder, referrer) pair on the file's
 * inward linker for later assignment.
 */
using System;
using System.Collections.Generic;
using GMSCLibrary;
using GMSCJsonLibrary;
using SolbeTec.Resources;
using SolbeTec.Resources.YYPSerialiser.Linker;
using SolbeTec.Resources.YYPSerialiser.NoteTaking;
using SolbeTec.Resources.FastSerialisation;
using SolbeTec.Resources.YYPSerialiser;
using SolbeTec.Resources.YYPSerialiser.ExceptionTypes;

namespace SerialisationCompiledCode;

public static class ExtensionsForReader
{
    /// <summary>
    /// Looks the link up through the linker, keyed by this file's id, so the link is resolved
    /// relative to the file that holds it. A null link returns null before either cast is made, and
    /// referrer is not used.
    /// </summary>
    public static ResourceBase Resolve(this GMSCDeserialiserBase userDeserialisationContext,
                                   ResourceSymbolicLink resourceSymbolicLink,
                                   Object referrer,
                                   Object userParam)
    {
        if (resourceSymbolicLink.IsNull)
            return null;

        YYFile yYFile = (YYFile)userDeserialisationContext;
        LinkerBase linker = (LinkerBase)userParam;
        return linker.LookupResourceBase(yYFile.FileId, resourceSymbolicLink);
    }

    /// <summary>
    /// Finds a folder inside the project that owns this file, chosen by the file's package id and
    /// version link. A path equal to the project's own path resolves to the project itself as the
    /// root; otherwise the first folder with a matching path is taken, and no match throws
    /// YYPLinkerException.
    /// </summary>
    public static ResourceBase Resolve(this GMSCDeserialiserBase userDeserialisationContext,
                                       FolderSymbolicLink folderSymbolicLink,
                                       ResourceBase referrer,
                                       Object userParam)
    {
        if (folderSymbolicLink.IsNull)
            return null;
        
        YYFile yYFile = (YYFile)userDeserialisationContext;
        LinkerBase linker = (LinkerBase)userParam;
        
        GMProject gMProject       = linker.GetGMProjectByPackageIdAndVersionLink(yYFile.FileId.PackageIdAndVersionLink);
        string    targetPath      = folderSymbolicLink.path;
        ResourceBase targetFolder = (targetPath == gMProject.path) 
                ? gMProject 
                : gMProject.Folders.Find(f => f.path == targetPath);

        if(targetFolder is not null)
        {
            // The pair is queued on the file's inward linker rather than applied here, so the
            // referrer is placed into the folder at a later step.
            yYFile.InwardLinker.DeferredFolderAssignments.Add((targetFolder, referrer));
            return targetFolder;
        }

        throw new YYPLinkerException($"Cannot find folder path '{targetPath}'.");
    }

    
    
    /// <summary>
    /// Resolves a texture group in four steps: the exact path in the user project, then in the
    /// project owning this file, then the default group path in the user project, then in the
    /// owning project. An unknown path therefore falls back to DirectoryName + "/" +
    /// DefaultGroupName, and it throws only when even the default is absent.
    /// </summary>
    public static ResourceBase Resolve(this GMSCDeserialiserBase userDeserialisationContext,
                                   TextureGroupsSymbolicLink textureGroupsSymbolicLink,
                                   ResourceBase referrer,
                                   Object userParam)
    {
        YYFile yYFile = (YYFile)userDeserialisationContext;
        LinkerBase linker = (LinkerBase)userParam;
        
        GMProject userProject       = linker.GetUserProject();
        GMProject gMProject         = linker.GetGMProjectByPackageIdAndVersionLink(yYFile.FileId.PackageIdAndVersionLink);
        string    pathToFind        = textureGroupsSymbolicLink.path;
        
        if (textureGroupsSymbolicLink.IsNull)
            return null;

        GMTextureGroup result;

        // try in user project
        result = userProject?.TextureGroups.Find(f => f.path == pathToFind);
        // With no user project, the ?. leaves result null, so control falls through to the owning
        // project's list.
        if(result is not null) return (ResourceBase)result;

        // try in gmproject local cache
        result = gMProject.TextureGroups.Find(f => f.path == pathToFind);
        if(result is not null) return (ResourceBase)result;

        // try user default in user project
        string defaultPathToFind = GMTextureGroup.DirectoryName + "/" + GMTextureGroup.DefaultGroupName;
        // Same ?. fallthrough as above: a null user project skips straight to the owning project's
        // default group.
        result = userProject?.TextureGroups.Find(f => f.path == defaultPathToFind);
        if(result is not null) return (ResourceBase)result;

        // try user default in gmproject local cache
        result = gMProject.TextureGroups.Find(f => f.path == defaultPathToFind);
        if(result is not null) return (ResourceBase)result;

        throw new YYPLinkerException($"Cannot find texture group path '{pathToFind}'.");
    }



    /// <summary>
    /// Same four-step lookup as the texture group resolver, applied to audio groups and their
    /// default group. The host parameter is not used.
    /// </summary>
    public static ResourceBase Resolve(this GMSCDeserialiserBase userDeserialisationContext,
                                       AudioGroupsSymbolicLink audioGroupsSymbolicLink,
                                       ResourceBase host,
                                       Object userParam)
    {
        YYFile yYFile = (YYFile)userDeserialisationContext;
        LinkerBase linker = (LinkerBase)userParam;

        GMProject userProject       = linker.GetUserProject();
        GMProject gMProject         = linker.GetGMProjectByPackageIdAndVersionLink(yYFile.FileId.PackageIdAndVersionLink);
        string    pathToFind        = audioGroupsSymbolicLink.path;
        
        if (audioGroupsSymbolicLink.IsNull)
            return null;

        GMAudioGroup result;

        // try in user project
        result = userProject?.AudioGroups.Find(f => f.path == pathToFind);
        if(result is not null) return (ResourceBase)result;

        // try in gmproject local cache
        result = gMProject.AudioGroups.Find(f => f.path == pathToFind);
        if (result is not null) return (ResourceBase)result;

        // try user default in user project
        string defaultPathToFind = GMAudioGroup.DirectoryName + "/" + GMAudioGroup.DefaultGroupName;
        result = userProject?.AudioGroups.Find(f => f.path == defaultPathToFind);
        if(result is not null) return (ResourceBase)result;

        // try user default in gmproject local cache
        result = gMProject.AudioGroups.Find(f => f.path == defaultPathToFind);
        if (result is not null) return (ResourceBase)result;

        throw new YYPLinkerException($"Cannot find audio group path '{pathToFind}'.");
    }



    /// <summary>
    /// Wraps the link in an OutwardFileLinkNote and returns that as the note for this link. The
    /// context and the parentage stack are not consulted.
    /// </summary>
    public static Object NotifyCreated(this GMSCDeserialiserBase userContext,
                                   ref ResourceSymbolicLink link,
                                   List<Object> parentageStack)
    {
        var note = new OutwardFileLinkNote(link);
        return note;
    }


    /// <summary>
    /// Builds the creation note for a resource. A project first gets its path set to this file's
    /// path, and the note records whether the resource has a parent resource.
    /// </summary>
    public static Object NotifyCreated(this GMSCDeserialiserBase userContext,
                                   ResourceBase resourceInstance,
                                   List<Object> parentageStack)
    {
        YYFile yYFile = (YYFile)userContext;
        
        if(resourceInstance is GMProject project)
            project.SerialiserSetpathToYYP(yYFile.FilePath);

        ResourceBase parentNode = null;
        bool actuallyHasParentage = false;
        int n = parentageStack.Count;

        // The parent is the top of the parentage stack (its last element) and counts only when
        // that element is a ResourceBase. For an empty stack, or a top that is some other object,
        // the note records no parentage and a null parent.
        if (n > 0)
        {
            ResourceBase nodeParent;
            ResourceBase nodeChild;

            nodeParent = parentageStack[n-1] as ResourceBase;
            nodeChild  = resourceInstance;

            if (nodeParent is not null && nodeChild is not null)
            {
                actuallyHasParentage = true;
                parentNode = nodeParent;
            }
        }

        var note = new ResourceBaseItemCreatedNote(resourceInstance, actuallyHasParentage, (ResourceBase)parentNode);

        return note;
    }


    /// <summary>
    /// Passes this file's path to the tile map's post-creation step and returns null, so no note is
    /// produced for tile maps.
    /// </summary>
    public static Object NotifyCreated(this GMSCDeserialiserBase userContext,
                                           TileMap tileMap,
                                           List<Object> parentageStack)
    {
        YYFile yYFile = userContext as YYFile;
        string filePath = yYFile.FilePath;

        tileMap.AfterCreationByGMSCSerialiser(filePath);
        return null;
    }
    

    /// <summary>
    /// Parsers tried in list order by ExtendedParseBodyFields. Because this is a shared static
    /// list, anything registered here applies to every reader.
    /// </summary>
    public static List<ExtendedParserFunction> ExtendedParserFunctions = new List<ExtendedParserFunction>();

    /// <summary>
    /// Returns the first non-null result from the registered parsers. It returns null when the list
    /// is empty or every parser declines, and in that case the reader is left at its starting
    /// position.
    /// </summary>
    public static object ExtendedParseBodyFields(this GMSCDeserialiserBase userContext,
                                                 RecordHeader header, 
                                                 GMSCJsonReader rdr,
                                                 Type baseClassType)
    {
        int    c     = ExtendedParserFunctions.Count;
        for(int i = 0; i < c; i++)
        {
            var oldPosition = rdr.Position;
            ExtendedParserFunction parser = ExtendedParserFunctions[i];
            // A parser that returns null hands over to the next one. The reader is rewound
            // between attempts, so each parser starts at the same position.
            object instance = parser(header, rdr, baseClassType);
            if(instance is not null)
                return instance;
            rdr.Position = oldPosition;
        }
        return null;
    }

    /// <summary>
    /// Signature of a registered body parser: it returns null to decline a record, or an object to
    /// claim it.
    /// </summary>
    public delegate object ExtendedParserFunction(RecordHeader header, GMSCJsonReader rdr, Type type);
}
