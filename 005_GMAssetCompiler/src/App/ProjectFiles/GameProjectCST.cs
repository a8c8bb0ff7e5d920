/*
 * Holds identifiers and records for project files, groups and copy groups. Each new ProjectId
 * takes its first part from a shared static counter that advances per construction, and its other
 * two parts from fixed statics, so ids differ only in the first part. ProjectFile, ProjectGroup
 * and CopyGroup create ids in their constructors, and ProjectGroup.AddFile stamps its own GroupID
 * onto each file it receives.
 */
using System.Collections.Generic;
using System.IO;
using App.CopyGroups;
using App.ProjectFiles;

namespace App.ProjectFiles
{
    class ProjectId
    {
        public static uint NextSequence = 1792043939u;
        public static uint MachineSeed = 396954599u;
        public static uint FixedTail = 11761812u;

        public uint FirstPart { get; set; }
        public uint SecondPart { get; set; }
        public uint ThirdPart { get; set; }

        /// <summary>
        /// Every construction consumes one sequence number, so creation order decides the ids.
        /// </summary>
        public ProjectId()
        {
            FirstPart = NextSequence++;
            SecondPart = MachineSeed;
            ThirdPart = FixedTail;
        }

        public override string ToString()
        {
            // Each part is printed as eight uppercase hex digits, giving 24 characters; a
            // FirstPart of 26 prints as 0000001A.
            return string.Format("{0:X8}{1:X8}{2:X8}", FirstPart, SecondPart, ThirdPart);
        }
    }

    class ProjectFile {
        public string Name { get; set; }
        public string DestName { get; set; }
        public ProjectId BuildID { get; set; }
        public ProjectId FileRefID { get; set; }
        public ProjectId GroupID { get; set; }
        public ProjectId SourceID { get; set; }

        public string MacLoc { get; set; } = "";

        public string CompilerFlags { get; set; }

        public bool WeakRef { get; set; }

        public List<ProjectFile> Children;
        public List<ProjectFile> Dependencies;
        public CopyGroup Group;

        public ProjectFile(string iname, string idestname, string iflags)
        {
            Name = iname;
            DestName = idestname;
            // Four ids are made here, so each ProjectFile advances the counter by four.
            BuildID = new ProjectId();
            FileRefID = new ProjectId();
            GroupID = new ProjectId();
            SourceID = new ProjectId();
            CompilerFlags = iflags;
        }

        /// <summary>
        /// DestName defaults to the file name part of iname, e.g. a/b/c.png gives c.png, and the
        /// compiler flags are empty.
        /// </summary>
        public ProjectFile(string iname) : this(iname, Path.GetFileName(iname), "") { }

        /// <summary>
        /// Replaces the group id made by the chained constructor, whose sequence number is still
        /// consumed.
        /// </summary>
        public ProjectFile(string iname, string idestname, string iflags, ProjectId igroupguid) : this(iname, idestname, iflags)
        {
            GroupID = igroupguid;
        }
    }
}

namespace App.Json
{
    class ProjectGroup
    {
        public ProjectId GroupID { get; set; }
        public ProjectId GroupParentID { get; set; }
        public ProjectId GroupBuildStageID { get; set; }
        public string GroupName { get; set; }
        public string GroupTargetPath { get; set; }
        public string GroupParentPath { get; set; }

        List<ProjectFile> files = new List<ProjectFile>();
        public List<ProjectFile> Files => files;

        public ProjectGroup(ProjectId igroup, ProjectId igroupparent, string igroupname, string iparentpath, string igrouptarget)
        {
            GroupID = igroup;
            GroupParentID = igroupparent;
            GroupName = igroupname;
            GroupParentPath = iparentpath;
            GroupTargetPath = igrouptarget;
            GroupBuildStageID = new ProjectId();
        }

        public void AddFile(ProjectFile file)
        {
            // Overwrites the file's GroupID, so a file added to two groups keeps the last group's
            // id while it stays in both lists.
            Files.Add(file);
            file.GroupID = GroupID;
        }
    }
}

namespace App.CopyGroups
{
    class CopyGroup
    {
        public string DestPath { get; set; }
        public ProjectId GroupID { get; set; }

        public List<ProjectFile> Files { get; set; }

        public CopyGroup(string iname, ProjectId igroup = null)
        {
            DestPath = iname;
            // A null igroup gets a fresh id.
            GroupID = igroup == null ? new ProjectId() : igroup;
            Files = new List<ProjectFile>();
        }
    }
}
