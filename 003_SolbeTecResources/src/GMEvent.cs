/*
 * Holds one event handler owned by an object or a timeline moment: its type, number, drag-and-drop
 * flag, optional collision target and optional script source and language. The code file's
 * location depends on the parent's kind, and a non-empty scriptSource overrides it. After
 * deserialisation, a collision event with no target is defaulted to its owning object. A target
 * whose runtime type is not exactly GMObject is then re-resolved by name against the project.
 * Version hooks strip the two script fields when downgrading to version 0.
 */
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMEvent : ResourceBase
    {
        public const int GMSCVersion = 1;

        private string mScriptSource = string.Empty;

        private string mScriptLanguageType = string.Empty;

        [DataMember]
        [InspectableIgnore]
        public bool isDnD
        {
            get { return GetValue(mIsDnD); }
            set { SetValueAndThrowChange(value, ref mIsDnD); }
        }

        [DataMember]
        [InspectableIgnore]
        public int eventNum
        {
            get { return GetValue(mEventNum); }
            set { SetValueAndThrowChange(value, ref mEventNum); }
        }

        [DataMember]
        [InspectableIgnore]
        public int eventType
        {
            get { return GetValue(mEventType); }
            set { SetValueAndThrowChange(value, ref mEventType); }
        }

        [DataMember]
        [GMSCSymbolicLink(typeof (ResourceSymbolicLink))]
        [InspectableReadOnly]
        public GMObject collisionObjectId
        {
            get { return GetValue(mCollisionObject); }
            set { UpdateResourceReference(value, ref mCollisionObject); }
        }

        [DataMember]
        [InspectableIgnore]
        public string scriptSource
        {
            get { return GetValue(mScriptSource); }
            set { SetValueAndThrowChange(value, ref mScriptSource); }
        }

        /// <summary>
        /// Named to pair with scriptSource under the ShouldSerialize&lt;Property&gt; convention, so
        /// a serializer honouring it omits the field while it is empty.
        /// </summary>
        public bool ShouldSerializescriptSource()
        {
            return !string.IsNullOrEmpty(mScriptSource);
        }

        [DataMember]
        [InspectableIgnore]
        public string scriptLanguageType
        {
            get { return GetValue(mScriptLanguageType); }
            set { SetValueAndThrowChange(value, ref mScriptLanguageType); }
        }

        public bool ShouldSerializescriptLanguageType()
        {
            return !string.IsNullOrEmpty(mScriptLanguageType);
        }

        public DocumentLink DocumentLink
        {
            get
            {
                string caption;
                string captionArguments;
                string iconPath;
                // Caption and icon depend on the parent's kind. For a moment the caption argument
                // is the event number in general format, e.g. eventNum 30 gives "30".
                if (parent is GMObject)
                {
                    caption = EventNames.GetShortName(this, out _, out captionArguments);
                    iconPath = EventNames.GetEventIconPath(eventType, eventNum);
                }
                else if (parent is GMMoment)
                {
                    caption = "TimelineEditorModule_Moment";
                    captionArguments = eventNum.ToString("G");
                    iconPath =
                        "[\"dope_sheet_icon_font\", \"ds_trackpanel_event\"]";
                }
                else
                {
                    caption = "_Argument0";
                    captionArguments = "<Unknown>";
                    iconPath = null;
                }

                // The path is passed as a lambda, so it is computed when the link asks for it and
                // reflects the code path at that time.
                return new DocumentLink(this,
                    () => this.ResFS_GetPathWithinOriginator(GetCodePath()),
                    caption, captionArguments, isDnD, iconPath);
            }
        }

        private bool mIsDnD;

        private int mEventNum;

        private int mEventType;

        private GMObject mCollisionObject;

        /// Part of GMEvent version 0 to version 1 upgrade.
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord jsonTree)
        {
            // The version 1 script fields may be absent, so a version 0 record is accepted
            // unchanged.
            return jsonTree;
        }

        /// Part of GMEvent version 1 to version 0 downgrade.
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord jsonTree)
        {
            return jsonTree.EnsureRemoved("scriptSource")
                .EnsureRemoved("scriptLanguageType");
        }

        public bool ShouldSerializecollisionObjectId()
        {
            // The target is omitted when it is the parent itself, because PostDeserialise2 and
            // PostImport restore that default for collision events.
            return !(mCollisionObject == parent);
        }

        public override string GetPath(string _name = null)
        {
            // An event has no path of its own; its location comes from the parent's directory plus
            // GetCodePath.
            return string.Empty;
        }

        public override string GetDirectory(string _name = null)
        {
            return parent?.GetDirectory(_name);
        }

        public string GetCodePath(string _name = null)
        {
            // An explicit scriptSource wins whatever the parent is.
            if (!string.IsNullOrEmpty(scriptSource))
            {
                return scriptSource;
            }

            if (project != null)
            {
                if (parent?.GetType() == typeof (GMMoment))
                {
                    // For example, eventNum 30 gives "moment_30.gml".
                    string str = "moment_" + eventNum + ".gml";
                    return str;
                }

                if (parent?.GetType() == typeof (GMObject))
                {
                    // A supplied name replaces the collision object's name in the generated file
                    // name.
                    string name = _name ?? collisionObjectId?.name;
                    return
                        EventToString.GetEventName_Simple(eventType,
                            eventNum, name) + ".gml";
                }
            }

            // Reached when there is no project or the parent's exact type is neither GMMoment nor
            // GMObject; subclasses also land here.
            return string.Empty;
        }

        public string GetFullCodePath(string _name = null)
        {
            // The full path joins the project folder, the parent's directory and the code file
            // name, and exact type checks send subclasses to the empty result.
            if (parent?.GetType() == typeof (GMMoment))
            {
                return FileIO.PathCombine(project.pathToProjectFolder,
                    GetDirectory(_name), GetCodePath(_name));
            }

            if (parent?.GetType() == typeof (GMObject))
            {
                return FileIO.PathCombine(project.pathToProjectFolder,
                    GetDirectory(_name), GetCodePath(_name));
            }

            return string.Empty;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // Default to the owning object if the field is not set.
            if (eventType == (int) GMObject.eEventType.Collision &&
                mCollisionObject == null)
            {
                mCollisionObject = parent as GMObject;
            }

            // A collision reference whose runtime type is not exactly GMObject is looked up by its
            // name among the project's objects and replaced by the match.
            if (mCollisionObject != null &&
                typeof (GMObject) != mCollisionObject.GetType())
            {
                var collisionObject =
                    _project.FindResourceByName(mCollisionObject.name,
                        typeof (GMObject)) as GMObject;
                // Outside import loads, a failed lookup sets the target to null. During an import
                // load, a new empty GMObject with the same name is created, added to the project
                // and storage, and used instead.
                if (collisionObject != null || !ProjectInfo.ImportLoad)
                {
                    mCollisionObject = collisionObject;
                }
                else if (collisionObject == null && ProjectInfo.ImportLoad)
                {
                    var newResource = new GMObject();
                    newResource.name = mCollisionObject.name;
                    _project.AddResource(newResource);
                    _project.AddResourceToStorage(newResource, true, true);
                    mCollisionObject = newResource;
                }
            }

            // The event's pending reference patches are appended to the parent's list.
            parent?.m_refPatchList.AddRange(m_refPatchList);
        }

        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);
            // Default to the owning object if the field is not set.
            if (eventType == (int) GMObject.eEventType.Collision &&
                mCollisionObject == null)
            {
                mCollisionObject = parent as GMObject;
            }
        }
    }
}
