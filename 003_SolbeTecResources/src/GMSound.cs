/*
 * Models a sound resource: its playback, compression and target-format settings, its audio group
 * link and the audio file stored beside its resource file. Most properties read through GetValue
 * and write through SetValueAndThrowChangeIn, while the audio group goes through the config
 * reference helpers. The path helpers build the sound file name from the resource name plus the
 * extension of soundFile. Rename, duplicate and file-list methods use them, so the audio file
 * follows the resource. After loading or importing, the audio group is re-pointed at the owning
 * project, and static steps convert stored records between versions 0, 1 and 2.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using static SolbeTec.Resources.Changeable;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;
using GMSCLibrary;
using SolbeTec.Inspector;
using SolbeTec.Resources.FastSerialisation;

namespace SolbeTec.Resources
{
    [DataContract]
    [InspectableClass]
    public class GMSound : ResourceBase, IResourceFileSystemCheck, IAmPrefabbable
    {
        #region GMSound Specifics

        /// <summary>
        /// The v1 to v2 upgrade step below is the last step, and it ends at this number.
        /// </summary>
        public const int GMSCVersion = 2;
        #endregion

        #region Properties

        public bool isPrefabSelectable => true;

        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode => IAmPrefabbable.eDefaultPrefabMode.Link;

        #region Basic Properties

        /// <summary>
        /// Passes straight through to the base name; what it adds is the %Name data member key and
        /// the sticky info-panel inspector layout.
        /// </summary>
        [DataMember(Name = "%Name")]
        [Inspectable(CustomLayout = "Inspector_SoundInfoPanel",
            Sticky = true,
            Order = 0,
            AllowCoalesce = false,
            PrefabProp = true)]
        public override string name
        {
            get { return base.name; }
            set { base.name = value; }
        }
        #endregion

        #region Options

        #region YYE-Specific Properties

        [DataMember]
        [Inspectable("SoundEditor_OggLabel",
            CustomLayout = "Inspector_Enum_Wrap",
            Category = "Inspector_Category_Attributes",
            Order = 210)]
        public eGMConversionMode conversionMode
        {
            get { return GetValue(mConversion); }
            set { SetValueAndThrowChangeIn(value, ref mConversion, this); }
        }
        private eGMConversionMode mConversion;


        [DataMember]
        [Inspectable("Inspector_Compression",
            CustomLayout = "Inspector_Enum_Wrap",
            Category = "Inspector_Category_Attributes",
            Order = 200,
            GhostEdit = true)]
        public eGMSoundCompression compression
        {
            get { return GetValue(mCompression); }
            set { SetValueAndThrowChangeIn(value, ref mCompression, this); }
        }
        private eGMSoundCompression mCompression;


        #endregion

        #region Sound Options

        /// <summary>
        /// The 0 to 1 range comes only from the inspector slider attribute; the setter shown here
        /// applies no range check of its own.
        /// </summary>
        [DataMember]
        [InspectableRange(
            LocalisedName = "Sequence_Volume",
            CustomLayout = "Inspector_AlignedSlider_Float",
            Category = "Sequence_Volume",
            Order = 100,
            MinRange = 0, MaxRange = 1,
            GhostEdit = true)]
        public float volume
        {
            get { return GetValue(mVolume); }
            set { SetValueAndThrowChangeIn(value, ref mVolume, this); }
        }
        float mVolume = 1.0f;

        [DataMember]
        public bool preload
        {
            get { return GetValue(mPreload); }
            set { SetValueAndThrowChangeIn(value, ref mPreload, this); }
        }
        private bool mPreload;




        [DataMember]
        [Inspectable("Inspector_CompressionQuality",
            CustomLayout = "Inspector_Sound_CompressionQuality",
            Category = "Inspector_Category_TargetOptions",
            Order = 330,
            GhostEdit = true)]
        public int compressionQuality
        {
            get { return GetValue(mCompressionQuality); }
            set { SetValueAndThrowChangeIn(value, ref mCompressionQuality, this); }
        }
        int mCompressionQuality = 4; // 128kbps

        [DataMember]
        [Inspectable("Inspector_SampleRate",
            CustomLayout = "Inspector_Sound_SampleRate",
            Category = "Inspector_Category_TargetOptions",
            Order = 310,
            GhostEdit = true)]
        public int sampleRate
        {
            get { return GetValue(mSampleRate); }
            set { SetValueAndThrowChangeIn(value, ref mSampleRate, this); }
        }
        public int mSampleRate = 44100;

        [DataMember]
        [Inspectable("Inspector_SoundChannelFormat",
            Category = "Inspector_Category_TargetOptions",
            Order = 300,
            GhostEdit = true)]
        public eGMSoundChannelFormat channelFormat
        {
            get { return GetValue(mChannelFormat); }
            set { SetValueAndThrowChangeIn(value, ref mChannelFormat, this); }
        }
        private eGMSoundChannelFormat mChannelFormat;


        [DataMember]
        [Inspectable("Inspector_SoundBitDepth",
            Category = "Inspector_Category_TargetOptions",
            Order = 320,
            GhostEdit = true)]
        public eGMSoundBitDepth bitDepth
        {
            get { return GetValue(mBitDepth); }
            set { SetValueAndThrowChangeIn(value, ref mBitDepth, this); }
        }
        private eGMSoundBitDepth mBitDepth = eGMSoundBitDepth._16bit;

        #endregion

        #region Audio Properties

        /// <summary>
        /// Unlike the other options, this reads through GetConfigValue and writes through
        /// UpdateConfigResourceReference because the value is a reference to another resource. The
        /// symbolic link attribute ties it to the project's audio groups.
        /// </summary>
        [DataMember]
        [Inspectable("Inspector_Group",
            CustomLayout = "Inspector_AudioGroupGadget",
            Category = "Inspector_Category_AudioGroup",
            Order = 410,
            GhostEdit = true)]
        [GMSCSymbolicLink(typeof(AudioGroupsSymbolicLink))]
        public GMAudioGroup audioGroupId
        {
            get { return GetConfigValue(mAudioGroup); }
            set { UpdateConfigResourceReference(value, ref mAudioGroup); }
        }


        private GMAudioGroup mAudioGroup;

        #endregion

        #region Export Option


        [DataMember]
        [Inspectable("Inspector_ExportDirectory",
            Category = "Inspector_Category_ExportOptions",
            Order = 420,
            GhostEdit = true)]
        public string exportDir
        {
            get { return GetValue(mExportDir); }
            set { SetValueAndThrowChangeIn(value, ref mExportDir, this); }
        }
        /// <summary>
        /// Starts empty, matching the empty string that the v0 to v1 upgrade writes for records
        /// lacking this key.
        /// </summary>
        private string mExportDir = string.Empty;

        #endregion

        #endregion

        #region GMS 2.1 Properties

        [DataMember]
        public string soundFile
        {
            get { return GetValue(mSoundFile); }
            // The incoming path is first passed through FileIO.ResourceReferencePath, and unlike
            // the other setters this one uses the Always variant of the change call.
            set { SetValueAndAlwaysThrowChangeIn(FileIO.ResourceReferencePath(value), ref mSoundFile, this); }
        }
        private string mSoundFile = string.Empty;

        [DataMember]
        public float duration
        {
            get { return GetValue(mDuration); }
            set { SetValueAndThrowChangeIn(value, ref mDuration, this); }
        }
        float mDuration;

        #endregion

        #endregion

        #region Overridden Methods

        #region Get Directory / FilePaths

        /// <summary>
        /// Example: a sound named snd_hit gets sounds combined with snd_hit; with neither an
        /// argument nor a name set, the second part is empty.
        /// </summary>
        public override string GetDirectory(string _name = null)
        {
            return FileIO.PathCombine("sounds", _name ?? name ?? "");
        }

        /// <summary>
        /// Builds the bare file name of the audio file: the given name, else the resource name,
        /// followed by FileIO.GetExtension of soundFile. Example: name snd_hit with soundFile
        /// snd_hit.wav gives snd_hit plus the extension of snd_hit.wav. With a blank soundFile it
        /// gives just snd_hit.
        /// </summary>
        public string GetSoundPath(string _name = null)
        {
            return (_name ?? name ?? "") +
                (string.IsNullOrWhiteSpace(soundFile) ? string.Empty : FileIO.GetExtension(soundFile));
        }

        /// <summary>
        /// Resolves the local sound file name through ResFS_GetPathWithinOriginator, always using
        /// the resource's own name.
        /// </summary>
        public string GetFullSoundPath()
        {
            var localPath = GetSoundPath(); // Don't pass name, it would be trouble in Prefabs
            return this.ResFS_GetPathWithinOriginator(localPath);
        }

        /// <summary>
        /// Works like GetFullSoundPath, but appends a caller-given extension verbatim instead of
        /// taking it from soundFile; a blank extension leaves just the name.
        /// </summary>
        public string GetFullSoundPathWith(string _soundExt)
        {
            var localPath = (name ?? string.Empty) // Don't pass .name through .GetSoundPath(), it would be trouble in Prefabs
                + (string.IsNullOrWhiteSpace(_soundExt) ? string.Empty : _soundExt);

            return this.ResFS_GetPathWithinOriginator(localPath);
        }

        public string SetSoundPath(string _extension)
        {
            // Takes the file name of the resource's own path, swaps its extension for the given
            // one and trims any trailing dots the change leaves. soundFile is set before
            // GetFullSoundPath runs, so the returned path already carries the new extension.
            soundFile = FileIO.ChangeExtension(FileIO.GetFileName(GetPath()), _extension).TrimEnd('.');
            return GetFullSoundPath();
        }
        #endregion

        protected override bool Rename(string _newName)
        {
            if (IsActive == false || project?.isReadOnly == true) return true; // Dependent objects get renamed by triggers.

            // The old name must be read before base.Rename changes it, because the old sound file
            // name is built from it.
            var oldName = name;
            if (base.Rename(_newName))
            {
                // Only a non-empty soundFile has an audio file to move. If the file move fails,
                // the whole rename reports false; on success, soundFile is rewritten to the new
                // name.
                if(soundFile != "")
                {
                    var oldSoundFile = GetSoundPath(oldName);
                    var newSoundFile = GetSoundPath(_newName);
                    if (!RenameResourceFile(_newName, oldSoundFile, newSoundFile)) return false;
                    soundFile = GetSoundPath(_newName);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Performs the same file move as Rename without renaming the resource itself; both names
        /// come from the arguments.
        /// </summary>
        public override bool RenameAssociatedFiles(string _oldName, string _newName)
        {
            if (soundFile != "")
            {
                var oldSoundFile = GetSoundPath(_oldName);
                var newSoundFile = GetSoundPath(_newName);
                if (!RenameResourceFile(_newName, oldSoundFile, newSoundFile)) return false;
                soundFile = GetSoundPath(_newName);
            }
            return true;
        }

        public override List<string> GetAllFilePaths()
        {
            List<string> list = new List<string>
            {
                GetPath()
            };
            // The audio file is listed after the resource file, and only when soundFile is
            // non-blank.
            if (string.IsNullOrWhiteSpace(soundFile) == false)
                list.Add(GetSoundPath());
            return list;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            // A missing group falls back to the first audio group of the project being loaded;
            // First needs that list to be non-empty.
            if (audioGroupId == null)
            {
                MessageIO.ShowInfo("AudioGroup missing for Sound - " + name + " - resetting to Default Audio Group");
                audioGroupId = _project.AudioGroups.First();
                SetDirty();
            }
            else if (audioGroupId.project != _project && _project.IsPrefabProject() == false)
            {
                // A group from another project is replaced by the first group of the current
                // project, or by null if there is none. Prefab projects keep foreign groups.
                audioGroupId = ProjectInfo.Current?.AudioGroups.FirstOrDefault();
                SetDirty();
            }
            // Whatever group remains registers this sound as a reference before the base step
            // runs.
            audioGroupId?.AddReference(this);
            base.PostDeserialise2(_project);
        }
        
        public override void PostImport(GMProject _project)
        {
            base.PostImport(_project);

            // This branch is also taken when the group is null, since a null group yields a null
            // project that differs from _project. It runs after base.PostImport and picks the
            // first group or null.
            if (audioGroupId?.project != _project)
            {
                audioGroupId = _project.AudioGroups.FirstOrDefault();
                audioGroupId?.AddReference(this);
                SetDirty();
            }
        }
        #region Import And Export

        /// <summary>
        /// Moves the audio file named after the source resource, inside this resource's own
        /// directory, to this resource's sound name; nothing moves if that file is absent.
        /// soundFile is renamed afterwards only if it was set.
        /// </summary>
        public override void PostDuplicate(ResourceBase _from)
        {
            // duplicate sound file
            string projDir = project.pathToProjectFolder;
            // source
            string srcSnd = FileIO.PathCombine(projDir, GetDirectory(), GetSoundPath(_from.name));
            // destination
            string destSnd = FileIO.PathCombine(projDir, GetDirectory(), GetSoundPath());
            // move
            if (FileIO.CheckFileExists(srcSnd))
                FileIO.MoveFile(srcSnd, destSnd);

            if (!string.IsNullOrEmpty(soundFile))
                soundFile = GetSoundPath();
        }

        /// <summary>
        /// Delegates to the default file-system status report.
        /// </summary>
        public IEnumerable<string> GetFileSystemStatusReport()
        {
            return this.GetDefaultFileSystemStatusReport();
        }

        #endregion

        #endregion

        #region Serialisation

        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Adds exportDir as an empty string; the v1 to v0 step below removes it again.
            rootRecord.Add("exportDir", GMString.Of(""));

            return rootRecord;
        }
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            rootRecord.Remove("exportDir");

            return rootRecord;
        }

        public static VersionChangeResult Serialisation_Upgrade_v1_to_v2(GMRecord rootRecord)
        {
            // The channel format value moves across unchanged from the old type key, and then type
            // is dropped.
            rootRecord.Add("channelFormat", rootRecord.ValueOf("type"));
            rootRecord.Remove("type");
            
            int targetValue;
            // The old bit rate is matched by its ToString() text, so only the exact forms listed
            // here hit a case, and anything else becomes 4. Several rates share an index: 8 to 48
            // give 0, 56 to 80 give 1, and 144 and 160 both give 5.
            var sourceValue = rootRecord.ValueOf("bitRate").ToString();
            switch (sourceValue)
            {
                case "8":   targetValue = 0; break; // low quality, small size, many artifacts
                case "16":  targetValue = 0; break;
                case "24":  targetValue = 0; break;
                case "32":  targetValue = 0; break;
                case "40":  targetValue = 0; break;
                case "48":  targetValue = 0; break;
                case "56":  targetValue = 1; break; // medium quality
                case "64":  targetValue = 1; break; // less artifacts for mono audio
                case "80":  targetValue = 1; break;
                case "96":  targetValue = 2; break;
                case "112": targetValue = 3; break;
                case "128": targetValue = 4; break; // default stereo quality
                case "144": targetValue = 5; break;
                case "160": targetValue = 5; break;
                case "192": targetValue = 6; break;
                case "224": targetValue = 7; break;
                case "256": targetValue = 8; break;
                case "320": targetValue = 9; break; // max official, reasonable quality
                case "512": targetValue = 10; break;
                default: targetValue = 4; break;
            }

            rootRecord.Add("compressionQuality", GMNumber.Of(targetValue));
            rootRecord.Remove("bitRate");

            return rootRecord;
        }

        public static VersionChangeResult Serialisation_Downgrade_v2_to_v1(GMRecord rootRecord)
        {
            rootRecord.Add("type", rootRecord.ValueOf("channelFormat"));
            rootRecord.Remove("channelFormat");

            int targetValue;
            // Each index maps back to one representative rate, and unknown ones map to 128. Round
            // trip: index 1 becomes 64, which the upgrade maps back to 1; index 0 becomes 32 and
            // returns to 0. An original rate of 8, however, comes back as 32.
            var sourceValue = rootRecord.ValueOf("compressionQuality").ToString();
            switch (sourceValue)
            {
                case "0":  targetValue = 32; break; // low quality, small size, many artifacts
                case "1":  targetValue = 64; break; // medium quality
                case "2":  targetValue = 96; break;
                case "3":  targetValue = 112; break;
                case "4":  targetValue = 128; break; // default stereo quality
                case "5":  targetValue = 160; break;
                case "6":  targetValue = 192; break;
                case "7":  targetValue = 224; break;
                case "8":  targetValue = 256; break;
                case "9":  targetValue = 320; break; // max official, reasonable quality
                case "10": targetValue = 512; break;
                default: targetValue = 128; break;
            }

            rootRecord.Add("bitRate", GMNumber.Of(targetValue));
            rootRecord.Remove("compressionQuality");
            
            return rootRecord;
        }

        #endregion
    }
}
