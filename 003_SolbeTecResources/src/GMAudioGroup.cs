/*
 * Defines an audio group resource that adds an export directory to the shared group behaviour and
 * sets how the group takes part in prefabs. The group named audiogroup_default cannot be selected
 * as a prefab, and prefab use defaults to linking. Paths resolve to the group name and one shared
 * directory. Two static hooks move stored records between version 0 and version 1 by adding or
 * dropping the exportDir field.
 */
using System.IO;
using System.Runtime.Serialization;
using GMSCJsonLibrary.Versioning;
using GMSCJsonTree;


namespace SolbeTec.Resources
{
    [DataContract]
    public class
        GMAudioGroup : GMBaseGroup,
            IAmPrefabbable
    {
        public const int GMSCVersion = 1;

        public bool isPrefabSelectable
        {
            get { return name != DefaultGroupName; }
        }

        public IAmPrefabbable.eDefaultPrefabMode
            DefaultPrefabMode
        {
            get
            {
                return IAmPrefabbable.eDefaultPrefabMode
                    .Link;
            }
        }

        [DataMember]
        public string exportDir
        {
            get { return Changeable.GetValue(mExportDir); }
            set
            {
                Changeable.SetValueAndThrowChangeIn(value, ref mExportDir,
                    this, nameof (exportDir), true);
            }
        }

        public override string GetPath(string _name = null)
        {
            // With no argument the group's own name is the path, e.g. a group named "sfx" gives
            // "sfx", while GetPath("music") gives "music".
            return _name ?? name;
        }

        public override string GetDirectory(string _name = null)
        {
            // The argument is ignored, so every audio group resolves to the same directory.
            return DirectoryName;
        }

        public static string DefaultGroupName = "audiogroup_default";

        /// <summary>
        /// Path.Combine with a single argument returns it unchanged, so this is just "audiogroups".
        /// </summary>
        public static string DirectoryName = Path.Combine("audiogroups");

        private string mExportDir = string.Empty;

        public GMAudioGroup()
        {
        }

        /// Part of GMAudioGroup version 0 to version 1 upgrade
        public static VersionChangeResult Serialisation_Upgrade_v0_to_v1(GMRecord rootRecord)
        {
            // Version 0 records have no exportDir, so it is added as an empty string, matching the
            // field's default.
            rootRecord.Add("exportDir", GMString.Of(string.Empty));
            return rootRecord;
        }

        /// Part of GMAudioGroup version 1 to version 0 downgrade
        public static VersionChangeResult Serialisation_Downgrade_v1_to_v0(GMRecord rootRecord)
        {
            rootRecord.Remove("exportDir");
            return rootRecord;
        }
    }
}
