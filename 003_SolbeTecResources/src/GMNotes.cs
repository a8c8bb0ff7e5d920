/*
 * Describes a notes resource whose text lives in a separate .md file named after the resource
 * inside a notes folder, and keeps that file in step with the resource. Static version-change
 * methods move the side file between .txt and .md and strip fields older formats lack when a
 * stored record is upgraded or downgraded. Path helpers join the directory and file name. The
 * rename, duplicate and file-listing overrides use these helpers so the notes file follows the
 * resource. Properties read and write through GetValue and SetValueAndThrowChange, and the
 * text-provider interface exposes the notes path as a single document link.
 */
using SolbeTec.Inspector;
using SolbeTec.Json;
using GMSCJsonTree;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;

namespace SolbeTec.Resources
{
    [DataContract]
    [SolbeTec.Inspector.InspectableLayout(FillLayout = true)]
    public class GMNotes : ResourceBase, IProvideText, IAmPrefabbable
    {
        public const int GMSCVersion = 2;

        public bool isPrefabSelectable => true;
        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

        /// <summary>
        /// Starts true, so a note built in code counts as markdown until the property is set
        /// otherwise.
        /// </summary>
        private bool mIsMDFormat = true;

        /// <summary>
        /// Folder and name are read from the record before the updater is built, so the deferred
        /// file action uses the values stored in the v1 record. The move happens only when a .txt
        /// exists and no .md does yet; if both exist nothing moves, so an existing .md is not
        /// overwritten.
        /// </summary>
        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord jsonTree)
        {
            // We are converting *from* .txt *to* .md here.
            string pathToNote = FileIO.FolderName(jsonTree.ContainedInFile);
            string name = jsonTree.ValueOf("name").String;
            return VersionChangeResult.JsonTreeAndFileSystemUpdater(jsonTree, context => {
                string oldNotesPath = FileIO.PathCombine(pathToNote, name + ".txt");
                string newNotesPath = FileIO.PathCombine(pathToNote, name + ".md");
                if (FileIO.CheckFileExists(oldNotesPath) && !FileIO.CheckFileExists(newNotesPath)) {
                    FileIO.MoveFile(oldNotesPath, newNotesPath);
                }
            });
        }

        /// <summary>
        /// Mirror of the upgrade: removes isMDFormat from the record, then renames name.md back to
        /// name.txt under the same existence checks.
        /// </summary>
        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord jsonTree)
        {
            // We are converting *back* from .md *to* .txt here.
            string pathToNote = FileIO.FolderName(jsonTree.ContainedInFile);
            string name = jsonTree.ValueOf("name").String;
            return VersionChangeResult.JsonTreeAndFileSystemUpdater(jsonTree.EnsureRemoved("isMDFormat"), context => {
                string oldNotesPath = FileIO.PathCombine(pathToNote, name + ".md");
                string newNotesPath = FileIO.PathCombine(pathToNote, name + ".txt");
                if (FileIO.CheckFileExists(oldNotesPath) && !FileIO.CheckFileExists(newNotesPath)) {
                    FileIO.MoveFile(oldNotesPath, newNotesPath);
                }
            });
        }

        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
        {
            // The record passes through unchanged going from v0 to v1.
            return jsonTree;
        }

        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
        {
            // The two open-on-load flags are removed going down to v0.
            return jsonTree
                .EnsureRemoved("shouldOpenOnLoad")
                .EnsureRemoved("openedOnFirstLoad");
        }

        public override string GetDirectory(string _name = null)
        {
            return FileIO.PathCombine("notes", _name ?? this.name ?? string.Empty);
        }

        public string GetNotesPath(string _name = null)
        {
            return (_name ?? this.name) + ".md";
        }
        /// <summary>
        /// Resolved through the originator's file helper rather than the project folder;
        /// GetFullNotesPath returns this when no name is passed.
        /// </summary>
        [Inspectable("Inspector_Notes", _order: 101, CustomLayout = "Inspector_DocPreview", AllowCoalesce = false, AutoExpand = false, PrefabProp = true, Order = 0)]
        public string NotesPath { get => this.ResFS_GetPathWithinOriginator(GetNotesPath()); }

        public string GetFullNotesPath(string _name = null)
        {
            // With a name, the path is built from the project folder plus that name's directory
            // and file, e.g. <project>/notes/Old/Old.md.
            if (_name == null) {
                return this.NotesPath;
            }
            return FileIO.PathCombine(project.pathToProjectFolder, GetDirectory(_name), GetNotesPath(_name));
        }

        [DataMember]
        [Inspectable("Note_OpenOnLoad", "Note_OpenOnLoad_Tooltip", _order: 122, Category = "Inspector_Category_Properties", Order = 1)]
        public bool shouldOpenOnLoad
        {
            get { return GetValue (mShouldOpenOnLoad, nameof(shouldOpenOnLoad));}
            set { SetValueAndThrowChange (value, ref mShouldOpenOnLoad, nameof(shouldOpenOnLoad)); }
        }
        bool mShouldOpenOnLoad;
        /// <summary>
        /// Returns the flag itself, so this member is asked to be written only when it is true.
        /// </summary>
        public bool ShouldSerializeshouldOpenOnLoad() { return mShouldOpenOnLoad; }

        [DataMember]
        public bool openedOnFirstLoad
        {
            get { return GetValue (mOpenedOnFirstLoad, nameof(openedOnFirstLoad));}
            set { SetValueAndThrowChange (value, ref mOpenedOnFirstLoad, nameof(openedOnFirstLoad)); }
        }
        bool mOpenedOnFirstLoad;
        public bool ShouldSerializeopenedOnFirstLoad() { return mOpenedOnFirstLoad; }

        [DataMember]
        public bool isMDFormat
        {
            get { return GetValue (mIsMDFormat, nameof(isMDFormat));}
            set { SetValueAndThrowChange (value, ref mIsMDFormat, nameof(isMDFormat)); }
        }
        /// <summary>
        /// Always false, so isMDFormat is never asked to be written, whatever its value.
        /// </summary>
        public bool ShouldSerializeisMDFormat() { return false; }

        /// <summary>
        /// A new array is built on each read. The path is passed as a lambda, so the link reads
        /// NotesPath when it evaluates it rather than when the array is built.
        /// </summary>
        IReadOnlyList<DocumentLink> IProvideText.DocumentLinks => new DocumentLink[] {
            new DocumentLink(this, () => NotesPath, "_Argument0", name, false, null)
        };

        string IProvideText.CreateNewDocumentCommand => null;
        string IProvideText.DeleteDocumentCommand => null;
        string IProvideText.DocumentContextMenuCommand => null;
        string IProvideText.DocumentLinksSourceProperty => null;

        /// <summary>
        /// The notes entry is the bare file name from GetNotesPath, not a path joined with the
        /// directory.
        /// </summary>
        public override List<string> GetAllFilePaths()
        {
            return new List<string>(2)
            {
                GetPath(),
                GetNotesPath()
            };
        }

        protected override bool Rename(string _newName)
        {
            // An inactive resource or a read-only project skips the rename but still reports
            // success.
            if (!IsActive || project?.isReadOnly == true)
            {
                return true;
            }

            // Captured first so the old notes file name is still known after the base rename runs.
            var oldName = this.name;
            if (base.Rename(_newName))
            {
                string oldNotesPath = GetNotesPath(oldName);
                string newNotesPath = GetNotesPath(_newName);
                // The notes file is renamed only after the base rename returns true; if this step
                // fails, false is returned after the base rename has already happened.
                if (!RenameResourceFile(_newName, oldNotesPath, newNotesPath)) return false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same notes-file step as Rename, for example Old.md to New.md, without the active and
        /// read-only checks or the base rename.
        /// </summary>
        public override bool RenameAssociatedFiles(string _oldName, string _newName)
        {
            string oldNotesPath = GetNotesPath(_oldName);
            string newNotesPath = GetNotesPath(_newName);
            if (!RenameResourceFile(_newName, oldNotesPath, newNotesPath)) return false;
            return true;
        }

        public override void PostDuplicate(ResourceBase _from)
        {
            // Both paths sit in this copy's directory. The source uses the original's name and the
            // destination this resource's name, so notes/Copy/Original.md moves to
            // notes/Copy/Copy.md.
            string projFolder = project.pathToProjectFolder;
            string notesSourcePath = FileIO.PathCombine(projFolder, GetDirectory(), GetNotesPath(_from.name));
            string notesDestPath = FileIO.PathCombine(projFolder, GetDirectory(), GetNotesPath());

            // Any file already at the destination is removed first so the move does not meet it.
            // If no source file exists, the destination simply stays removed.
            FileIO.DeleteFile(notesDestPath);
            if (FileIO.CheckFileExists(notesSourcePath))
                FileIO.MoveFile(notesSourcePath, notesDestPath);
        }

        public override bool ReferencedByName()
        {
            return false;
        }
    }
}
